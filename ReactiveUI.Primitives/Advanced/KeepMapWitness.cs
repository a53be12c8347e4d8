/*
 * Observer used when KeepMapSignal does not take the direct path. Each value is tested by the
 * predicate and, if kept, projected by the selector before the slot forwards it to the target
 * observer. Completion, error and disposal all go through the same UnaryWitnessSlot, which also
 * holds the source subscription attached through SetSubscription.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

[DebuggerDisplay("KeepMapWitness: Observer = {_observer}")]
public sealed class KeepMapWitness<TSource, TResult> : IObserver<TSource>, IDisposable
{
    private readonly IObserver<TResult> _observer;
    private readonly StagePair<Func<TSource, bool>, Func<TSource, TResult>> _stages;
    private UnaryWitnessSlot _slot;

    public KeepMapWitness(IObserver<TResult> observer, Func<TSource, bool> predicate, Func<TSource, TResult> selector)
    {
        _observer = observer;
        // The predicate goes in First and the selector in Second, and the OnNext lambda reads them
        // in that order.
        _stages = new StagePair<Func<TSource, bool>, Func<TSource, TResult>>(predicate, selector);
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
    public void OnNext(TSource value) =>
        _slot.NextFilteredProjection<TSource, StagePair<Func<TSource, bool>, Func<TSource, TResult>>, TResult>(
            value,
            _stages,
            static (TSource item, StagePair<Func<TSource, bool>, Func<TSource, TResult>> s) =>
            {
                // This follows the same rule as the signal's general lambda: rejected items return
                // default and skip the selector, while kept items are wrapped with true and the
                // projected value.
                if (!s.First(item))
                {
                    return default;
                }

                return new ProjectedOutcome<TResult>(true, s.Second(item));
            },
            _observer,
            this);
}
