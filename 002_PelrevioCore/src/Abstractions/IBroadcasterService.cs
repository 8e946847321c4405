/*
 * Message contract in which callbacks are subscribed and unsubscribed by string id, and the Send
 * overloads take a Message, a Message plus an id, or a string with an optional argument.
 */
using System;
using System.Collections.Concurrent;
using Pelrevio.Core.Models.Domain;

namespace Pelrevio.Core.Abstractions;

public interface IBroadcasterService
{
    void Send(Message message);
    void Send(Message message, string id);
    void Send(string message, object arg = null);
    void Subscribe(string id, Action<Message> messageCallback);
    void Unsubscribe(string id);
}
