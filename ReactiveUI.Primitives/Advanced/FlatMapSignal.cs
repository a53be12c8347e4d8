/*
 * Entry point for the one-inner-at-a-time flat map. It stores the source and selector, and each
 * subscription builds a fresh FlatMapCoordinator, runs it and returns its handle. No state is
 * shared between subscriptions, so each subscriber gets its own outer subscription, queue and
 * chain of inners. Create and CreateBind validate their arguments and hand the source and selector
 * to EmptyOrNever.Map with the same static factory, so both build the same kind of signal.
 */
using System;
using System.Diagnostics;

using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// <see cref="IObservable{TResult}"/>: for each value of the outer
/// <see cref="_source"/> sequence, <see cref="_selector"/> is invoked to derive an inner observable, and every
/// value the inner observable emits is forwarded downstream. Inner subscriptions are serialized; the next inner
/// observable is subscribed only after the current inner subscription terminates.
/// </summary>
/// <typeparam name="TSource">Type of the source values.</typeparam>
/// <typeparam name="TResult">Type of the produced values.</typeparam>
/// <remarks>
/// This is a thin wrapper around <see cref="FlatMapCoordinator{TSource, TResult}"/>. The coordinator guards its
/// state with a single <c>lock</c>, queues inner observables produced while another is active, and forwards
/// inner values downstream without holding that lock.
/// </remarks>
[DebuggerDisplay("FlatMapSignal: Source = {_source}")]
public sealed class FlatMapSignal<TSource, TResult> : IObservable<TResult>
{
    private readonly IObservable<TSource> _source;
    private readonly Func<TSource, IObservable<TResult>> _selector;

    /// <summary>Initializes a new instance of the <see cref="FlatMapSignal{TSource,TResult}"/> class.</summary>
    /// <param name="source">The source observable sequence whose values are passed to <paramref name="selector"/>.</param>
    /// <param name="selector">The per-value selector that produces the inner observable.</param>
    public FlatMapSignal(IObservable<TSource> source, Func<TSource, IObservable<TResult>> selector)
    {
        // Null arguments are rejected at construction, not later at Subscribe.
        ArgumentExceptionHelper.ThrowIfNull(source);
        ArgumentExceptionHelper.ThrowIfNull(selector);

        _source = source;
        _selector = selector;
    }

    /// <summary>
    /// Creates a <see cref="FlatMapSignal{TSource, TResult}"/> with the empty-source and never-source fast paths
    /// applied via <see cref="EmptyOrNever"/>.
    /// </summary>
    /// <param name="source">The source observable sequence.</param>
    /// <param name="selector">The per-value selector that produces the inner observable.</param>
    /// <returns>An observable that emits the values of the inner observables concatenated in source order.</returns>
    public static IObservable<TResult> Create(IObservable<TSource> source, Func<TSource, IObservable<TResult>> selector)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);
        ArgumentExceptionHelper.ThrowIfNull(selector);

        // The selector is passed as the state argument because the static lambda cannot capture
        // it.
        return EmptyOrNever.Map(source, selector, static (src, sel) => new FlatMapSignal<TSource, TResult>(src, sel));
    }

    /// <summary>
    /// <see cref="Create(IObservable{TSource}, Func{TSource, IObservable{TResult}})"/> alias.
    /// </summary>
    /// <param name="source">The source observable sequence.</param>
    /// <param name="selector">The per-value selector that produces the inner observable.</param>
    /// <returns>An observable that emits the values of the inner observables concatenated in source order.</returns>
    public static IObservable<TResult> CreateBind(IObservable<TSource> source, Func<TSource, IObservable<TResult>> selector)
    {
        ArgumentExceptionHelper.ThrowIfNull(selector);
        ArgumentExceptionHelper.ThrowIfNull(source);

        return EmptyOrNever.Map(source, selector, static (src, sel) => new FlatMapSignal<TSource, TResult>(src, sel));
    }

    /// <inheritdoc/>
    public IDisposable Subscribe(IObserver<TResult> observer)
    {
        // The observer is checked before any coordinator is built or the source is subscribed.
        ArgumentExceptionHelper.ThrowIfNull(observer);

        var coordinator = new FlatMapCoordinator<TSource, TResult>(_source, _selector, observer);
        // Run returns an empty disposable instead of the coordinator when the source completes or
        // fails during its own Subscribe call.
        return coordinator.Run();
    }
}
