/*
 * Identified, equatable view whose Save returns a value of type K.
 */
using System;

namespace Pelrevio.App.Interfaces;

public interface IView<T, out K> : IEquatable<T>
{
    long Id { get; }
    K Model { get; }
    K Save();
}
