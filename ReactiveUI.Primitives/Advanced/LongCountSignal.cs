using System;
using System.Diagnostics;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>Counts items and emits the total once as <see cref="long"/>.</summary>
/// <typeparam name="T">Source element type.</typeparam>
[DebuggerDisplay("LongCountSignal: Source = {_source}")]
public sealed class LongCountSignal<T> : IRequireCurrentThread<long>
{
    private readonly IObservable<T> _source;

    /// <summary>Initializes a new instance.</summary>
    /// <param name="source">The source sequence.</param>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is <see langword="null"/>.</exception>
    public LongCountSignal(IObservable<T> source)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);
        _source = source;
    }

    /// <summary>Returns a <see langword="long"/> count signal, using a predicate fast path when the source is a fused keep signal.</summary>
    /// <param name="source">The source sequence.</param>
    /// <returns>A signal emitting the item count as <see langword="long"/>.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is <see langword="null"/>.</exception>
    public static IObservable<long> Create(IObservable<T> source)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);
        // Counting a fused keep signal directly on its underlying source with its predicate skips
        // one subscription stage; the emitted total is the same.
        return source is FusedKeepSignal<T> fused
            ? new LongCountPredicateSignal<T>(fused.Source, fused.Predicate)
            : new LongCountSignal<T>(source);
    }

    /// <inheritdoc/>
    public bool IsRequiredSubscribeOnCurrentThread() =>
        _source is IRequireCurrentThread<T> awareness && awareness.IsRequiredSubscribeOnCurrentThread();

    /// <inheritdoc/>
    public IDisposable Subscribe(IObserver<long> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        // The range count is known without iteration; an empty range emits 0 and completes at
        // once.
        if (_source is RangeSignal range)
        {
            observer.OnNext(range.Count);
            observer.OnCompleted();
            return EmptyDisposable.Instance;
        }

        // Sources that can report their count themselves get the chance to skip per-item
        // observation.
        if (_source is ICountSource countSource)
        {
            return countSource.SubscribeLongCount(observer);
        }

        // default gives the aggregator its initial state; the witness is returned so that
        // disposing it also disposes the upstream subscription.
        var witness = new AggregateWitness<T, long, LongCountAggregator<T>>(observer, default);
        // The witness is created before subscribing so that values arriving synchronously during
        // Subscribe already have a target.
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }
}
