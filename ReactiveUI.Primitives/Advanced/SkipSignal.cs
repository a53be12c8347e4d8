/*
 * Drops the first count values of a source observable and forwards the rest. Create folds trivial
 * and mergeable sources into simpler signals before falling back to a SkipSignal. Subscribe either
 * replays a read-only list synchronously or subscribes a SkipWitness that does the counting and
 * holds the upstream subscription.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

[DebuggerDisplay("SkipSignal: Source = {_source}")]
public sealed class SkipSignal<T> : IObservable<T>
{
    private readonly IObservable<T> _source;
    /// <summary>
    /// Always non-negative, since both the constructor and Create reject negative counts.
    /// </summary>
    private readonly int _count;

    public SkipSignal(IObservable<T> source, int count)
    {

        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));

        ArgumentOutOfRangeExceptionHelper.ThrowIfNegative(count, nameof(count));

        _source = source;
        _count = count;
    }

    /// <summary>
    /// Exposed so Create can merge a skip of a skip into a single SkipSignal over the inner source.
    /// </summary>
    internal IObservable<T> Source => _source;
    internal int Count => _count;

    public static IObservable<T> Create(
        IObservable<T> source,
        int count)
    {

        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));

        ArgumentOutOfRangeExceptionHelper.ThrowIfNegative(count, nameof(count));

        // Skipping nothing leaves the sequence unchanged, so no wrapper is allocated.
        if (count == 0)
        {
            return source;
        }

        switch (source)
        {
            case ImmutableEmptySignal<T>:
            case ImmutableNeverSignal<T>:
                return source;

            // T is int here, so the new RangeSignal can be reinterpreted as IObservable<T>;
            // skipping 3 from start 5, count 10 gives start 8, count 7, and skipping at least
            // Count gives the empty signal.
            case RangeSignal range when typeof(T) == typeof(int):
            {
                return count < range.Count
                    ? Unsafe.As<IObservable<T>>(new RangeSignal(range.Start + count, range.Count - count))
                    : ImmutableEmptySignal<T>.Instance;
            }

            case SkipSignal<T> skip:
            {
                // Chained skips add up, e.g. 3 then 4 becomes one skip of 7; the sum saturates at
                // int.MaxValue instead of overflowing.
                var totalCount = skip.Count >= int.MaxValue - count
                    ? int.MaxValue
                    : skip.Count + count;

                return new SkipSignal<T>(skip.Source, totalCount);
            }

            default:
                return new SkipSignal<T>(source, count);
        }

    }

    public IDisposable Subscribe(IObserver<T> observer)
    {

        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));

        // In-memory values are pushed synchronously from index count onward, so emission has
        // finished before the no-op disposable is returned.
        if (_source is FromEnumerableSignal<T> enumerableSignal
            && enumerableSignal.TryGetReadOnlyValues(out var readOnlyValues))
        {

            EmitReadOnlyList(readOnlyValues, _count, observer);

            return EmptyDisposable.Instance;
        }

        // The witness, not the caller's observer, is subscribed, and the witness is the disposable
        // handed back, so it must receive the upstream subscription through SetSubscription.
        var witness = new SkipWitness<T>(observer, _count);

        witness.SetSubscription(_source.Subscribe(witness));

        return witness;
    }

    private static void EmitReadOnlyList(
        IReadOnlyList<T> values,
        int skipCount,
        IObserver<T> observer)
    {

        // If skipCount is at least the list length, the loop runs zero times and only OnCompleted
        // is sent.
        for (var index = skipCount; index < values.Count; index++)
        {
            observer.OnNext(values[index]);
        }

        observer.OnCompleted();
    }

}
