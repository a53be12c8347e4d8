/*
 * Counts the source items that pass a predicate and emits that count once as a long, then
 * completes. When the source is a RangeSignal and T is int, Subscribe works out the count
 * synchronously by looping over the range and returns an empty disposable. Otherwise it subscribes
 * an AggregateWitness built around a LongCountPredicateAggregator, which does the counting and is
 * returned as the subscription handle.
 */
using System;
using System.Diagnostics;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>Counts items matching a predicate and emits the total once as <see cref="long"/>.</summary>
/// <typeparam name="T">Source element type.</typeparam>
[DebuggerDisplay("LongCountPredicateSignal: Source = {_source}")]
public sealed class LongCountPredicateSignal<T> : IRequireCurrentThread<long>
{
    private readonly IObservable<T> _source;
    private readonly Func<T, bool> _predicate;

    /// <summary>Initializes a new instance.</summary>
    /// <param name="source">The source sequence.</param>
    /// <param name="predicate">The inclusion predicate used by the long-count fast path.</param>
    /// <exception cref="ArgumentNullException"><paramref name="predicate"/> or <paramref name="source"/> is <see langword="null"/>.</exception>
    public LongCountPredicateSignal(IObservable<T> source, Func<T, bool> predicate)
    {
        ArgumentExceptionHelper.ThrowIfNull(predicate);
        ArgumentExceptionHelper.ThrowIfNull(source);
        _source = source;
        _predicate = predicate;
    }

    /// <inheritdoc/>
    public bool IsRequiredSubscribeOnCurrentThread() =>
        _source is IRequireCurrentThread<T> awareness && awareness.IsRequiredSubscribeOnCurrentThread();

    /// <inheritdoc/>
    public IDisposable Subscribe(IObserver<long> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        // The typeof check guards the cast in EmitLongCountRange, which is only valid when T is
        // int.
        if (_source is RangeSignal range && typeof(T) == typeof(int))
        {
            EmitLongCountRange(range, _predicate, observer);
            return EmptyDisposable.Instance;
        }

        var witness = new AggregateWitness<T, long, LongCountPredicateAggregator<T>>(observer, new LongCountPredicateAggregator<T>(_predicate));
        // The upstream subscription is attached to the witness after Subscribe returns, so
        // disposing the returned witness also releases the source.
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    private static void EmitLongCountRange(RangeSignal range, Func<T, bool> predicate, IObserver<long> observer)
    {
        try
        {
            // Casting through object is allowed here because T is int, so the predicate is a
            // Func<int, bool>.
            var intPredicate = (Func<int, bool>)(object)predicate;
            var count = 0L;
            for (var i = 0; i < range.Count; i++)
            {
                // For example, Start 5 and Count 3 test the values 5, 6 and 7.
                if (intPredicate(range.Start + i))
                {
                    count = checked(count + 1);
                }
            }

            observer.OnNext(count);
            observer.OnCompleted();
        }
        catch (Exception ex) when (!FatalExceptionHelper.IsFatal(ex))
        {
            // Non-fatal exceptions, such as one thrown by the predicate, reach the observer as an
            // error, while fatal ones propagate.
            observer.OnError(ex);
        }
    }
}
