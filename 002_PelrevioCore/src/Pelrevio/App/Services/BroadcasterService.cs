/*
 * Keeps a map from subscriber id to callback and delivers Message objects either to every
 * subscriber or to one chosen id. Each callback runs on its own thread-pool task, so Send returns
 * without waiting, and a callback's exception is logged instead of reaching the sender. Every read
 * or change of the map happens under one shared lock, so subscribing and unsubscribing can run
 * while messages are being sent.
 */
using Pelrevio.Core.Abstractions;
using Pelrevio.Core.Models.Domain;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Pelrevio.App.Services
{
    public class BroadcasterService : IBroadcasterService
    {
        private readonly ILogger _logger;
        private readonly Dictionary<string, Action<Message>> _subscribers;
        /// <summary>
        /// Guards _subscribers; every method that touches the dictionary takes this lock first.
        /// </summary>
        private object _myLock = new object();

        public BroadcasterService(ILogger logger)
        {
            _logger = logger;
            _subscribers = new Dictionary<string, Action<Message>>();
        }

        // Send this message to all subscribers whoever they are
        public void Send(Message message)
        {
            lock (_myLock)
            {
                foreach (var sub in _subscribers)
                {
                    // The discarded task is never awaited, so the lock is released once all tasks
                    // are queued, not when callbacks finish; foreach gives each iteration its own
                    // sub, so each task calls its own entry.
                    _ = Task.Run(() =>
                      {
                          try
                          {
                              sub.Value.Invoke(message);
                          }
                          catch (Exception e)
                          {
                              _logger.Exception(e);
                          }
                      });
                }
            }
        }

        // Send this message to the specified subscriber
        public void Send(Message message, string id)
        {
            // A null, empty or whitespace id sends nothing.
            if (String.IsNullOrWhiteSpace(id))
                return;

            lock (_myLock)
            {
                if (_subscribers.TryGetValue(id, out var action))
                {
                    _ = Task.Run(() =>
                    {
                        try
                        {
                            action.Invoke(message);
                        }
                        catch (Exception e)
                        {
                            _logger.Exception(e);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Wraps the command and optional argument into a Message and broadcasts it to all
        /// subscribers.
        /// </summary>
        public void Send(string command, object arg = null)
        {
            var message = new Message
            {
                Command = command,
                Data = arg
            };

            Send(message);
        }

        public void Subscribe(string id, Action<Message> messageCallback)
        {
            lock (_myLock)
            {
                // Indexer assignment adds a new id or replaces the callback of an existing one.
                _subscribers[id] = messageCallback;
            }
        }

        public void Unsubscribe(string id)
        {
            lock (_myLock)
            {
                if (_subscribers.ContainsKey(id))
                {
                    _subscribers.Remove(id);
                }
            }
        }
    }
}
