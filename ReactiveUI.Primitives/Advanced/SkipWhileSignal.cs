/*
 * Drops values from the start of a source while the predicate holds, then forwards every value
 * after the first one that fails it. Create returns empty and never sources as they are instead of
 * wrapping them. Subscribe runs synchronous loops for int ranges and read-only lists, returning a
 * no-op disposable since everything has been sent by then, and otherwise subscribes a
 * SkipWhileWitness that holds the upstream subscription.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

[DebuggerDisplay("SkipWhileSignal: Source = {_source}")]
public sealed class SkipWhileSignal<T> : IObservable<T>
{
    private readonly IObservable<T> _source;
    private readonly Func<T, bool> _predicate;

    public SkipWhileSignal(IObservable<T> source, Func<T, bool> predicate)
    {

        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(predicate, nameof(predicate));

        _source = source;
        _predicate = predicate;
    }

    public static IObservable<T> Create(
        IObservable<T> source,
        Func<T, bool> predicate)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(predicate, nameof(predicate));

        return source is ImmutableEmptySignal<T> or ImmutableNeverSignal<T>
            ? source
            : new SkipWhileSignal<T>(source, predicate);
    }

    public IDisposable Subscribe(IObserver<T> observer)
    {

        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));

        // The type check proves T is int, so the predicate and observer are reinterpreted as their
        // int forms with no allocation or conversion.
        if (typeof(T) == typeof(int)
            && _source is RangeSignal range)
        {

            EmitRange(
                range,
                Unsafe.As<Func<int, bool>>(_predicate),
                Unsafe.As<IObserver<int>>(observer));

            return EmptyDisposable.Instance;
        }

        if (_source is FromEnumerableSignal<T> enumerableSignal
            && enumerableSignal.TryGetReadOnlyValues(out var readOnlyValues))
        {

            EmitReadOnlyList(readOnlyValues, _predicate, observer);

            return EmptyDisposable.Instance;
        }

        // The witness is the disposable returned to the caller, so it takes ownership of the
        // upstream subscription after subscribing.
        var witness = new SkipWhileWitness<T>(observer, _predicate);

        witness.SetSubscription(_source.Subscribe(witness));

        return witness;
    }

    private static void EmitRange(
        RangeSignal range,
        Func<int, bool> predicate,
        IObserver<int> observer)
    {

        var start = range.Start;
        var count = range.Count;
        var index = 0;

        // The predicate is only tested until it first fails; e.g. start 1, count 5, predicate x <
        // 3 drops 1 and 2, then emits 3, 4, 5 without calling the predicate again.
        while (index < count && predicate(start + index))
        {
            index++;
        }

        while (index < count)
        {
            observer.OnNext(start + index);
            index++;
        }

        observer.OnCompleted();
    }

    private static void EmitReadOnlyList(
        IReadOnlyList<T> values,
        Func<T, bool> predicate,
        IObserver<T> observer)
    {

        var index = 0;

        // Same two-phase scan as EmitRange; an exception from the predicate propagates to the
        // caller of Subscribe, not to OnError, since nothing here catches it.
        while (index < values.Count && predicate(values[index]))
        {
            index++;
        }

        while (index < values.Count)
        {
            observer.OnNext(values[index]);
            index++;
        }

        // When every element matches the predicate, this completion is the only notification sent.
        observer.OnCompleted();
    }

}
