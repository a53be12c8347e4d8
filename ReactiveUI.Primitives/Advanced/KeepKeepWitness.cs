/*
 * Observer that KeepKeepSignal subscribes to the source when the direct path is not taken. It
 * keeps the target observer and the two predicates, and routes every notification and disposal
 * through a UnaryWitnessSlot.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

[DebuggerDisplay("KeepKeepWitness: Observer = {_observer}")]
public sealed class KeepKeepWitness<T> : IObserver<T>, IDisposable
{
    private readonly IObserver<T> _observer;
    /// <summary>
    /// The pair is built once here so that OnNext can hand it to a static lambda that captures
    /// nothing.
    /// </summary>
    private readonly StagePair<Func<T, bool>, Func<T, bool>> _predicates;
    private UnaryWitnessSlot _slot;

    public KeepKeepWitness(IObserver<T> observer, Func<T, bool> first, Func<T, bool> second)
    {
        _observer = observer;
        _predicates = new StagePair<Func<T, bool>, Func<T, bool>>(first, second);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetSubscription(IDisposable subscription) => _slot.Attach(subscription);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose() => _slot.Dispose();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnCompleted() => _slot.Complete(_observer, this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnError(Exception error) => _slot.Fault(_observer, error, this);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnNext(T value) =>
        _slot.NextFiltered<T, StagePair<Func<T, bool>, Func<T, bool>>>(
            value,
            _predicates,
            static (T item, StagePair<Func<T, bool>, Func<T, bool>> p) => p.First(item) && p.Second(item),
            _observer,
            this);
}
