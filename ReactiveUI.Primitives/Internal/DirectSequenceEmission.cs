/*
 * Runs filter, map, side-effect, filter-then-map and running-total operators as plain loops when
 * the source is a recognised range signal or a finite enumerable signal that can expose a
 * read-only list. Each public TrySubscribe method checks the source's shape and the element type
 * first. On a match it runs the whole stream synchronously inside the call and returns true. A
 * false return means nothing was emitted and the caller must subscribe normally. Every loop calls
 * the user callback inside a try block, sends a non-fatal exception to OnError and stops, and
 * otherwise forwards values and ends with OnCompleted, so each run ends with exactly one terminal
 * signal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Advanced;
using Unsafe = System.Runtime.CompilerServices.Unsafe;

namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Recognised-signal loops and sinks for unary direct operators.
/// </summary>
internal static class DirectSequenceEmission
{
    /// <summary>
    /// True only when the source implements IRequireCurrentThread and also reports that it needs
    /// subscribing on the current thread; any other source gives false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool RequiresCurrentThread<TSource>(this IObservable<TSource> source) =>
        source is IRequireCurrentThread<TSource> requirer && requirer.IsRequiredSubscribeOnCurrentThread();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static DirectObserverCallbacks<T> ValidateCallbacks<T>(
        Action<T> onNext,
        Action<Exception> onError,
        Action onCompleted)
    {
        // All three checks run before the bundle is built, so a null callback throws here rather
        // than partway through emission.
        ArgumentExceptionHelper.ThrowIfNull(onNext, nameof(onNext));
        ArgumentExceptionHelper.ThrowIfNull(onError, nameof(onError));
        ArgumentExceptionHelper.ThrowIfNull(onCompleted, nameof(onCompleted));
        return new DirectObserverCallbacks<T>(onNext, onError, onCompleted);
    }

    /// <summary>
    /// The filter decides which values are forwarded unchanged. Ranges test the raw int through
    /// acceptInt; lists test each element through acceptItem. The shared context is passed on every
    /// call, so the delegates need not capture state.
    /// </summary>
    internal static bool TrySubscribeFiltered<TSource, TContext>(
        IObservable<TSource> source,
        TContext context,
        Func<int, TContext, bool> acceptInt,
        Func<TSource, TContext, bool> acceptItem,
        IObserver<TSource> observer)
    {
        // The element-type check guards the Unsafe.As reinterpretation inside EmitRangeFiltered,
        // which hands ints to the observer; without it a range could feed ints to an observer of
        // another type.
        if (typeof(TSource) == typeof(int) && source is RangeSignal range)
        {
            EmitRangeFiltered(range, context, acceptInt, observer);
            return true;
        }

        // A finite signal whose values cannot be exposed as a read-only list falls through to
        // false rather than being enumerated here.
        if (source is FromEnumerableSignal<TSource> finite
            && finite.TryGetReadOnlyValues(out IReadOnlyList<TSource>? values))
        {
            EmitListFiltered(values, context, acceptItem, observer);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Both paths wrap the observer in the struct ObserverSink, so one generic loop body serves
    /// both this observer path and the callback path in TrySubscribeProjectedCallbacks.
    /// </summary>
    internal static bool TrySubscribeProjected<TSource, TContext, TResult>(
        this IObservable<TSource> source,
        TContext context,
        Func<int, TContext, TResult> projectInt,
        Func<TSource, TContext, TResult> projectItem,
        IObserver<TResult> observer)
    {
        if (typeof(TSource) == typeof(int) && source is RangeSignal range)
        {
            EmitRangeProjected<TContext, TResult, ObserverSink<TResult>>(
                range, context, projectInt, new ObserverSink<TResult>(observer));
            return true;
        }

        if (source is FromEnumerableSignal<TSource> finite
            && finite.TryGetReadOnlyValues(out IReadOnlyList<TSource>? values))
        {
            EmitListProjected<TSource, TContext, TResult, ObserverSink<TResult>>(
                values, context, projectItem, new ObserverSink<TResult>(observer));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Passes a null completion action, so the stream completes straight to the observer with no
    /// extra step.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static bool TrySubscribeTapped<TSource, TState>(
        IObservable<TSource> source,
        StateCallbackPair<TState, Action<TState, TSource>> tap,
        IObserver<TSource> observer) =>
        TrySubscribeTapped(source, tap, null, observer);

    /// <summary>
    /// Each value goes to the tap callback with its state before the observer sees it. onCompleted,
    /// when given, runs before the observer's completion.
    /// </summary>
    internal static bool TrySubscribeTapped<TSource, TState>(
        IObservable<TSource> source,
        StateCallbackPair<TState, Action<TState, TSource>> tap,
        Action? onCompleted,
        IObserver<TSource> observer)
    {
        if (typeof(TSource) == typeof(int) && source is RangeSignal range)
        {
            EmitRangeTapped(range, tap, onCompleted, observer);
            return true;
        }

        if (source is FromEnumerableSignal<TSource> finite
            && finite.TryGetReadOnlyValues(out IReadOnlyList<TSource>? values))
        {
            EmitListTapped(values, tap, onCompleted, observer);
            return true;
        }

        return false;
    }

    /// <summary>
    /// evaluateInt and evaluateItem filter and project in one call. An outcome with HasValue false
    /// drops the item; otherwise Value is forwarded.
    /// </summary>
    internal static bool TrySubscribeFilteredProjection<TSource, TContext, TResult>(
        this IObservable<TSource> source,
        TContext context,
        Func<int, TContext, ProjectedOutcome<TResult>> evaluateInt,
        Func<TSource, TContext, ProjectedOutcome<TResult>> evaluateItem,
        IObserver<TResult> observer)
    {
        if (typeof(TSource) == typeof(int) && source is RangeSignal range)
        {
            EmitRangeFilteredProjection(range, context, evaluateInt, observer);
            return true;
        }

        if (source is FromEnumerableSignal<TSource> finite
            && finite.TryGetReadOnlyValues(out IReadOnlyList<TSource>? values))
        {
            EmitListFilteredProjection(values, context, evaluateItem, observer);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Fused range loop that applies the raw-value filter and hands accepted values
    /// straight to the callbacks; only range sources are handled.
    /// </summary>
    internal static bool TrySubscribeRangeFilteredCallbacks<TSource, TContext>(
        IObservable<TSource> source,
        TContext context,
        Func<int, TContext, bool> acceptInt,
        DirectObserverCallbacks<TSource> callbacks)
    {
        // Only ranges are fused here; a list source returns false even when its values are
        // available.
        if (typeof(TSource) != typeof(int) || source is not RangeSignal range)
        {
            return false;
        }

        // Reinterpreting OnNext as Action<int> is valid only because the check above proved
        // TSource is int.
        Action<int> intOnNext = Unsafe.As<Action<int>>(callbacks.OnNext);
        int start = range.Start;
        int count = range.Count;
        // Raw values run from Start upward, so Start 5 and Count 3 give 5, 6 and 7, and Count 0
        // goes straight to completion.
        for (int index = 0; index < count; index++)
        {
            int raw = start + index;
            bool accepted;
            try
            {
                accepted = acceptInt(raw, context);
            }
            catch (Exception error) when (!FatalExceptionHelper.IsFatal(error))
            {
                // Only non-fatal exceptions thrown by the filter are caught; an exception from the
                // OnNext callback below is outside the try and propagates to the caller. True is
                // still returned because the stream has been fully handled by ending in an error.
                callbacks.OnError(error);
                return true;
            }

            if (accepted)
            {
                intOnNext(raw);
            }
        }

        callbacks.OnCompleted();
        return true;
    }

    internal static bool TrySubscribeProjectedCallbacks<TSource, TContext, TResult>(
        IObservable<TSource> source,
        TContext context,
        Func<int, TContext, TResult> projectInt,
        Func<TSource, TContext, TResult> projectItem,
        DirectObserverCallbacks<TResult> callbacks)
    {
        // The range path never reads projectItem; only the list path below needs it.
        if (typeof(TSource) == typeof(int) && source is RangeSignal range)
        {
            EmitRangeProjected(range, context, projectInt, callbacks);
            return true;
        }

        // A null projectItem disables the list path, so such a call only fuses range sources and
        // returns false for lists.
        if (projectItem is not null
            && source is FromEnumerableSignal<TSource> finite
            && finite.TryGetReadOnlyValues(out IReadOnlyList<TSource>? values))
        {
            EmitListProjected(values, context, projectItem, callbacks);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Range-driven filtered projection delivered to callbacks; only range sources are handled.
    /// </summary>
    internal static bool TrySubscribeRangeFilteredProjectionCallbacks<TSource, TContext, TResult>(
        this IObservable<TSource> source,
        TContext context,
        Func<int, TContext, ProjectedOutcome<TResult>> evaluateInt,
        DirectObserverCallbacks<TResult> callbacks)
    {
        // As with the filtered callbacks, list sources are left to the caller even when finite.
        if (typeof(TSource) != typeof(int) || source is not RangeSignal range)
        {
            return false;
        }

        int start = range.Start;
        int count = range.Count;
        for (int index = 0; index < count; index++)
        {
            ProjectedOutcome<TResult> outcome;
            try
            {
                // Start 10 and index 2 evaluate the value 12; the outcome's HasValue decides
                // whether anything is delivered.
                outcome = evaluateInt(start + index, context);
            }
            catch (Exception error) when (!FatalExceptionHelper.IsFatal(error))
            {
                callbacks.OnError(error);
                return true;
            }

            if (outcome.HasValue)
            {
                callbacks.OnNext(outcome.Value);
            }
        }

        callbacks.OnCompleted();
        return true;
    }

    /// <summary>
    /// Accumulating fusion needs exact signal evidence: value identity lives in the element
    /// type, so the range never invents values the declared source would not contain.
    /// </summary>
    internal static bool TrySubscribeAccumulated<TSource, TAccumulate>(
        IObservable<TSource> source,
        TAccumulate seed,
        Func<TAccumulate, TSource, TAccumulate> accumulator,
        bool emitEachStep,
        IObserver<TAccumulate> observer)
    {
        // With emitEachStep true every element yields the new total; with false only the final
        // total is sent. The seed is never sent on its own, except that an empty source with
        // emitEachStep false sends the seed as the final total.
        if (typeof(TSource) == typeof(int)
            && source is RangeSignal range)
        {
            EmitRangeAccumulated(range, seed, accumulator, emitEachStep, observer);
            return true;
        }

        if (source is FromEnumerableSignal<TSource> finite
            && finite.TryGetReadOnlyValues(out IReadOnlyList<TSource>? values))
        {
            EmitListAccumulated(values, seed, accumulator, emitEachStep, observer);
            return true;
        }

        return false;
    }

    private static void EmitRangeFiltered<TSource, TContext>(
        RangeSignal range,
        TContext context,
        Func<int, TContext, bool> acceptInt,
        IObserver<TSource> observer)
    {
        // Only OnNext goes through the reinterpreted reference; errors and completion use the
        // original observer, which is the same object.
        IObserver<int> intObserver = Unsafe.As<IObserver<int>>(observer);
        int start = range.Start;
        int count = range.Count;
        for (int index = 0; index < count; index++)
        {
            int raw = start + index;
            bool accepted;
            try
            {
                accepted = acceptInt(raw, context);
            }
            catch (Exception error) when (!FatalExceptionHelper.IsFatal(error))
            {
                observer.OnError(error);
                return;
            }

            if (accepted)
            {
                // Exceptions from the observer's OnNext are not caught, so they leave the loop
                // rather than becoming OnError.
                intObserver.OnNext(raw);
            }
        }

        observer.OnCompleted();
    }

    private static void EmitListFiltered<TSource, TContext>(
        IReadOnlyList<TSource> values,
        TContext context,
        Func<TSource, TContext, bool> acceptItem,
        IObserver<TSource> observer)
    {
        // Count and the indexer are read on every pass, so values are taken from the list as it
        // stands at each step.
        for (int index = 0; index < values.Count; index++)
        {
            TSource value = values[index];
            bool accepted;
            try
            {
                accepted = acceptItem(value, context);
            }
            catch (Exception error) when (!FatalExceptionHelper.IsFatal(error))
            {
                observer.OnError(error);
                return;
            }

            if (accepted)
            {
                observer.OnNext(value);
            }
        }

        observer.OnCompleted();
    }

    /// <summary>
    /// The struct constraint on TSink lets the sink's methods be called directly on the concrete
    /// type, without boxing the sink through its interface.
    /// </summary>
    private static void EmitRangeProjected<TContext, TResult, TSink>(
        RangeSignal range,
        TContext context,
        Func<int, TContext, TResult> projectInt,
        TSink sink)
        where TSink : struct, IDirectSink<TResult>
    {
        int start = range.Start;
        int count = range.Count;
        for (int index = 0; index < count; index++)
        {
            TResult result;
            try
            {
                // The projection is the only call inside the try. A failure in sink.Next therefore
                // propagates instead of being reported to the same sink as an error.
                result = projectInt(start + index, context);
            }
            catch (Exception error) when (!FatalExceptionHelper.IsFatal(error))
            {
                sink.Error(error);
                return;
            }

            // Every projected value is forwarded; unlike the filtering loops, no item is dropped.
            sink.Next(result);
        }

        sink.Completed();
    }

    private static void EmitListProjected<TSource, TContext, TResult, TSink>(
        IReadOnlyList<TSource> values,
        TContext context,
        Func<TSource, TContext, TResult> projectItem,
        TSink sink)
        where TSink : struct, IDirectSink<TResult>
    {
        for (int index = 0; index < values.Count; index++)
        {
            TResult result;
            // The element is read outside the try, so an exception from the list's indexer is not
            // turned into OnError.
            TSource value = values[index];
            try
            {
                result = projectItem(value, context);
            }
            catch (Exception error) when (!FatalExceptionHelper.IsFatal(error))
            {
                sink.Error(error);
                return;
            }

            sink.Next(result);
        }

        sink.Completed();
    }

    private static void EmitRangeTapped<TSource, TState>(
        RangeSignal range,
        StateCallbackPair<TState, Action<TState, TSource>> tap,
        Action? onCompleted,
        IObserver<TSource> observer)
    {
        // The tap delegate was typed for TSource; reinterpreting it as taking an int relies on
        // TSource being int, which the caller checked.
        Action<TState, int> callback = Unsafe.As<Action<TState, int>>(tap.Callback);
        IObserver<int> intObserver = Unsafe.As<IObserver<int>>(observer);
        TState state = tap.State;
        int start = range.Start;
        int count = range.Count;
        for (int index = 0; index < count; index++)
        {
            int raw = start + index;
            try
            {
                // The tap runs before delivery. If it throws on 7 in a range starting at 5, the
                // observer sees 5 and 6 and then the error, never 7.
                callback(state, raw);
            }
            catch (Exception error) when (!FatalExceptionHelper.IsFatal(error))
            {
                observer.OnError(error);
                return;
            }

            intObserver.OnNext(raw);
        }

        // Reached only when every tap call succeeded.
        CompleteTapped(onCompleted, observer);
    }

    private static void EmitListTapped<TSource, TState>(
        IReadOnlyList<TSource> values,
        StateCallbackPair<TState, Action<TState, TSource>> tap,
        Action? onCompleted,
        IObserver<TSource> observer)
    {
        (TState state, Action<TState, TSource> callback) = tap;
        // The state and callback were unpacked once above, so the loop reads no fields of the pair
        // per item.
        for (int index = 0; index < values.Count; index++)
        {
            TSource value = values[index];
            try
            {
                callback(state, value);
            }
            catch (Exception error) when (!FatalExceptionHelper.IsFatal(error))
            {
                observer.OnError(error);
                return;
            }

            observer.OnNext(value);
        }

        CompleteTapped(onCompleted, observer);
    }

    private static void CompleteTapped<TSource>(Action? onCompleted, IObserver<TSource> observer)
    {
        // A null action skips straight to normal completion.
        if (onCompleted is not null)
        {
            try
            {
                onCompleted();
            }
            catch (Exception error) when (!FatalExceptionHelper.IsFatal(error))
            {
                // A failing completion action replaces completion with an error, so the observer
                // still receives exactly one terminal signal.
                observer.OnError(error);
                return;
            }
        }

        observer.OnCompleted();
    }

    private static void EmitRangeFilteredProjection<TContext, TResult>(
        RangeSignal range,
        TContext context,
        Func<int, TContext, ProjectedOutcome<TResult>> evaluateInt,
        IObserver<TResult> observer)
    {
        int start = range.Start;
        int count = range.Count;
        for (int index = 0; index < count; index++)
        {
            ProjectedOutcome<TResult> outcome;
            try
            {
                // The raw value is start plus index, as in the other range loops.
                outcome = evaluateInt(start + index, context);
            }
            catch (Exception error) when (!FatalExceptionHelper.IsFatal(error))
            {
                observer.OnError(error);
                return;
            }

            // Skipped items send nothing, so a range where every outcome lacks a value completes
            // without any OnNext.
            if (outcome.HasValue)
            {
                observer.OnNext(outcome.Value);
            }
        }

        observer.OnCompleted();
    }

    private static void EmitListFilteredProjection<TSource, TContext, TResult>(
        IReadOnlyList<TSource> values,
        TContext context,
        Func<TSource, TContext, ProjectedOutcome<TResult>> evaluateItem,
        IObserver<TResult> observer)
    {
        // Items are read by index each pass, the same pattern as the other list loops.
        for (int index = 0; index < values.Count; index++)
        {
            ProjectedOutcome<TResult> outcome;
            TSource value = values[index];
            try
            {
                outcome = evaluateItem(value, context);
            }
            catch (Exception error) when (!FatalExceptionHelper.IsFatal(error))
            {
                observer.OnError(error);
                return;
            }

            if (outcome.HasValue)
            {
                observer.OnNext(outcome.Value);
            }
        }

        observer.OnCompleted();
    }

    private static void EmitRangeAccumulated<TSource, TAccumulate>(
        RangeSignal range,
        TAccumulate seed,
        Func<TAccumulate, TSource, TAccumulate> accumulator,
        bool emitEachStep,
        IObserver<TAccumulate> observer)
    {
        // Valid only because TSource is int here, as checked in TrySubscribeAccumulated.
        Func<TAccumulate, int, TAccumulate> intAccumulator =
            Unsafe.As<Func<TAccumulate, int, TAccumulate>>(accumulator);
        // With seed 0, a range from 1 to 3 and an adding accumulator, emitEachStep true sends 1, 3
        // and 6, while false sends only 6.
        TAccumulate current = seed;
        int start = range.Start;
        int count = range.Count;
        for (int index = 0; index < count; index++)
        {
            // A failed step has already sent OnError, so returning here keeps OnCompleted from
            // following the error.
            if (!TryStepAccumulator(intAccumulator, ref current, start + index, observer))
            {
                return;
            }

            if (emitEachStep)
            {
                observer.OnNext(current);
            }
        }

        // The final total is sent once, after the last step and before completion.
        if (!emitEachStep)
        {
            observer.OnNext(current);
        }

        observer.OnCompleted();
    }

    private static void EmitListAccumulated<TSource, TAccumulate>(
        IReadOnlyList<TSource> values,
        TAccumulate seed,
        Func<TAccumulate, TSource, TAccumulate> accumulator,
        bool emitEachStep,
        IObserver<TAccumulate> observer)
    {
        TAccumulate current = seed;
        for (int index = 0; index < values.Count; index++)
        {
            // Each element folds into current in list order; the first exception ends the stream
            // through the helper.
            if (!TryStepAccumulator(accumulator, ref current, values[index], observer))
            {
                return;
            }

            if (emitEachStep)
            {
                observer.OnNext(current);
            }
        }

        if (!emitEachStep)
        {
            observer.OnNext(current);
        }

        observer.OnCompleted();
    }

    private static bool TryStepAccumulator<TItem, TAccumulate>(
        Func<TAccumulate, TItem, TAccumulate> accumulator,
        ref TAccumulate current,
        TItem item,
        IObserver<TAccumulate> observer)
    {
        // current is assigned only when the accumulator returns, so after a throw it keeps the
        // previous total. The caller stops the loop in that case anyway.
        try
        {
            current = accumulator(current, item);
            return true;
        }
        catch (Exception error) when (!FatalExceptionHelper.IsFatal(error))
        {
            observer.OnError(error);
            return false;
        }
    }
}

/// <summary>
/// Zero-allocation <see cref="IDirectSink{T}"/> adapter over a generic <see cref="IObserver{T}"/>.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
/// <param name="Observer">The presented observer.</param>
internal readonly record struct ObserverSink<T>(IObserver<T> Observer) : IDirectSink<T>
{
    /// <summary>
    /// Each member forwards to the wrapped observer and catches nothing, so observer exceptions
    /// surface in the loop that made the call.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Next(T value) => Observer.OnNext(value);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Error(Exception error) => Observer.OnError(error);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Completed() => Observer.OnCompleted();
}
