using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.Primitives.Core;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;
using ReactiveUI.Primitives.Signals;
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

[DebuggerDisplay("TimestampRangeSignal: Range = {_range}")]
public sealed class TimestampRangeSignal<T> : IInlineSignal<Moment<T>>
{
    private readonly RangeSignal _range;

    private readonly ISequencer _sequencer;

    public TimestampRangeSignal(RangeSignal range, ISequencer sequencer)
    {
        ArgumentExceptionHelper.ThrowIfNull(range);
        ArgumentExceptionHelper.ThrowIfNull(sequencer);

        this._range = range;
        this._sequencer = sequencer;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IObservable<Moment<T>> Create(IObservable<T> source) =>
        Create(source, Sequencer.Immediate);

    public static IObservable<Moment<T>> Create(IObservable<T> source, ISequencer scheduler)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);

        scheduler = scheduler ?? Sequencer.Immediate;

        // The range fast path is taken only when T is int, because items are reinterpreted from
        // int to T.
        if (source is RangeSignal range && typeof(T) == typeof(int))
        {
            return new TimestampRangeSignal<T>(range, scheduler);
        }

        // Every other source is mapped item by item, reading the scheduler's time when each item
        // arrives.
        return new MapWithSignal<T, ISequencer, Moment<T>>(source, scheduler, CreateMoment);
    }

    public IDisposable Subscribe(IObserver<Moment<T>> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);

        // Emission is synchronous and finishes before Subscribe returns, so there is nothing to
        // dispose.
        Emit(observer);

        observer.OnCompleted();
        return EmptyDisposable.Instance;
    }

    public IDisposable Subscribe(
        Action<Moment<T>> onNext,
        Action<Exception> onError,
        Action onCompleted)
    {
        ArgumentExceptionHelper.ThrowIfNull(onNext);

        // onError is never called here; a throwing onNext propagates out of Subscribe.
        Emit(onNext);

        onCompleted();
        return EmptyDisposable.Instance;
    }

    private static Moment<T> CreateMoment(ISequencer scheduler, T value) =>
        new(value, scheduler.Now);

    private void Emit(Action<Moment<T>> onNext)
    {
        if (_sequencer.IsImmediate)
        {
            // For Range, one Now is sufficient — all values share the same timestamp.
            var now = _sequencer.Now;

            for (var i = 0; i < _range.Count; i++)
            {
                var next = _range.Start + i;
                // The reinterpretation from int is only meaningful when T is int, which Create
                // checks.
                onNext(new(Unsafe.As<int, T>(ref next), now));
            }

            return;
        }

        // Non-immediate sequencer: each emission may be on a different clock tick.
        // Capture per iteration so the timestamp reflects the sequencer's actual
        // observed time, not a stale capture from before the loop started.
        for (var i = 0; i < _range.Count; i++)
        {
            var next = _range.Start + i;
            onNext(new(Unsafe.As<int, T>(ref next), _sequencer.Now));
        }
    }

    private void Emit(IObserver<Moment<T>> observer)
    {
        if (_sequencer.IsImmediate)
        {
            // For Range, one Now is sufficient — all values share the same timestamp.
            var now = _sequencer.Now;

            for (var i = 0; i < _range.Count; i++)
            {
                var next = _range.Start + i;
                observer.OnNext(new(Unsafe.As<int, T>(ref next), now));
            }

            return;
        }

        // Non-immediate sequencer: each emission may be on a different clock tick.
        // Capture per iteration so the timestamp reflects the sequencer's actual
        // observed time, not a stale capture from before the loop started.
        for (var i = 0; i < _range.Count; i++)
        {
            var next = _range.Start + i;
            observer.OnNext(new(Unsafe.As<int, T>(ref next), _sequencer.Now));
        }
    }
}
