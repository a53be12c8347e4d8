/*
 * Emits each integer of a range, reinterpreted as T, paired with the time elapsed since the
 * previous item, all synchronously within Subscribe, and then completes. Both Subscribe overloads
 * route to a matching Emit loop. An immediate sequencer gives every item a zero interval, while
 * any other sequencer is read once per item so the intervals follow its clock.
 */
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.Primitives.Core;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

[DebuggerDisplay("TimeIntervalRangeSignal: Range = {_range}")]
public sealed class TimeIntervalRangeSignal<T> : IInlineSignal<TimeInterval<T>>
{
    private readonly RangeSignal _range;

    private readonly ISequencer _sequencer;

    public TimeIntervalRangeSignal(RangeSignal range, ISequencer sequencer)
    {
        this._range = range;
        this._sequencer = sequencer;
    }

    public IDisposable Subscribe(IObserver<TimeInterval<T>> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);

        // The whole range is delivered before Subscribe returns, so the returned disposable has
        // nothing left to cancel.
        Emit(observer);

        observer.OnCompleted();
        return EmptyDisposable.Instance;
    }

    public IDisposable Subscribe(
        Action<TimeInterval<T>> onNext,
        Action<Exception> onError,
        Action onCompleted)
    {
        ArgumentExceptionHelper.ThrowIfNull(onNext);

        Emit(onNext);

        onCompleted();
        return EmptyDisposable.Instance;
    }

    private void Emit(Action<TimeInterval<T>> onNext)
    {
        if (_sequencer.IsImmediate)
        {
            for (var i = 0; i < _range.Count; i++)
            {
                var next = _range.Start + i;
                // Unsafe.As reinterprets the int's bits as T without any conversion, and on this
                // immediate path the clock is never read.
                onNext(new(Unsafe.As<int, T>(ref next), TimeSpan.Zero));
            }

            return;
        }

        var previous = _sequencer.Now;

        for (var i = 0; i < _range.Count; i++)
        {
            var current = _sequencer.Now;
            // The first item always reports zero, and later items get the gap between consecutive
            // Now reads; for example, reads at 10 ms and 13 ms for items 0 and 1 give item 1 an
            // interval of 3 ms.
            var elapsed = i == 0 ? TimeSpan.Zero : current - previous;
            previous = current;

            var next = _range.Start + i;
            onNext(new(Unsafe.As<int, T>(ref next), elapsed));
        }
    }

    private void Emit(IObserver<TimeInterval<T>> observer)
    {
        if (_sequencer.IsImmediate)
        {
            for (var i = 0; i < _range.Count; i++)
            {
                var next = _range.Start + i;
                observer.OnNext(new(Unsafe.As<int, T>(ref next), TimeSpan.Zero));
            }

            return;
        }

        var previous = _sequencer.Now;

        for (var i = 0; i < _range.Count; i++)
        {
            var current = _sequencer.Now;
            var elapsed = i == 0 ? TimeSpan.Zero : current - previous;
            previous = current;

            var next = _range.Start + i;
            observer.OnNext(new(Unsafe.As<int, T>(ref next), elapsed));
        }
    }
}
