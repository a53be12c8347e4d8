/*
 * Pairs each source value with every value of the collection observable built from it, emitting
 * resultSelector(source value, collection value). Subscribe creates a FlatMapCoordinator whose
 * selector wraps each collection in a FlatMapResultInnerSignal. As a result, collections run one
 * at a time in source order, and each collection's completion only advances the coordinator.
 * Create passes both selectors as a tuple to EmptyOrNever.Map along with a static factory.
 */
using System;
using System.Diagnostics;

using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// <see cref="IObservable{TResult}"/> that, for each source value, subscribes to a collection
/// observable and maps every collection value to a result through a captured closure, then forwards the result to
/// the downstream observer.
/// </summary>
/// <typeparam name="TSource">Type of the source values.</typeparam>
/// <typeparam name="TCollection">Type of the values in each produced inner collection observable.</typeparam>
/// <typeparam name="TResult">Type of the values produced by the signal.</typeparam>
/// <remarks>
/// Equivalent of Rx.Net's <c>Observable.SelectMany(source, collectionSelector, resultSelector)</c>: the outer
/// source values are bound into the result selector at capture time so no intermediate anonymous type is allocated.
/// Subscriptions propagate inside the outer <c>OnNext</c> call stack.
/// </remarks>
[DebuggerDisplay("FlatMapResultSignal: Source = {_source}")]
public sealed class FlatMapResultSignal<TSource, TCollection, TResult> : IObservable<TResult>
{
    private readonly IObservable<TSource> _source;
    private readonly Func<TSource, IObservable<TCollection>> _collectionSelector;
    private readonly Func<TSource, TCollection, TResult> _resultSelector;

    /// <summary>
    /// Initializes a new instance of the <see cref="FlatMapResultSignal{TSource, TCollection, TResult}"/> class.
    /// </summary>
    /// <param name="source">The observable sequence whose values drive the produced collections.</param>
    /// <param name="collectionSelector">A transform function producing an observable sequence for each source value.</param>
    /// <param name="resultSelector">A transform function mapping `(source, collection)` to the emitted result.</param>
    public FlatMapResultSignal(IObservable<TSource> source, Func<TSource, IObservable<TCollection>> collectionSelector, Func<TSource, TCollection, TResult> resultSelector)
    {
        ArgumentExceptionHelper.ThrowIfNull(collectionSelector);
        ArgumentExceptionHelper.ThrowIfNull(resultSelector);
        ArgumentExceptionHelper.ThrowIfNull(source);

        _source = source;
        _collectionSelector = collectionSelector;
        _resultSelector = resultSelector;
    }

    /// <summary>
    /// Creates a <see cref="FlatMapResultSignal{TSource,TCollection,TResult}"/> with empty-source shortcut and
    /// never-source shortcut applied to <paramref name="source"/> (the OUTER source).
    /// </summary>
    /// <param name="source">The observable sequence whose values drive the produced collections.</param>
    /// <param name="collectionSelector">A transform function producing an observable sequence for each source value.</param>
    /// <param name="resultSelector">A transform function mapping `(source, collection)` to the emitted result.</param>
    /// <returns>A <see cref="IObservable{TResult}"/> with the empty-source and never-source fast-paths applied.</returns>
    public static IObservable<TResult> Create(IObservable<TSource> source, Func<TSource, IObservable<TCollection>> collectionSelector, Func<TSource, TCollection, TResult> resultSelector)
    {
        ArgumentExceptionHelper.ThrowIfNull(collectionSelector);
        ArgumentExceptionHelper.ThrowIfNull(resultSelector);
        ArgumentExceptionHelper.ThrowIfNull(source);

        // The static lambda cannot capture, so the selectors travel as the tuple state and are
        // unpacked as Item1 and Item2.
        return EmptyOrNever.Map(source, (collectionSelector, resultSelector), static (s, a) => new FlatMapResultSignal<TSource, TCollection, TResult>(s, a.Item1, a.Item2));
    }

    /// <inheritdoc/>
    public IDisposable Subscribe(IObserver<TResult> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        // Copying the fields into locals makes the lambda below capture these two delegates
        // instead of this instance.
        Func<TSource, IObservable<TCollection>> collectionSelector = _collectionSelector;
        Func<TSource, TCollection, TResult> resultSelector = _resultSelector;
        // Example: the source emits 1 and 2, each collection emits "a" then "b", and
        // resultSelector concatenates; the output is "1a", "1b", "2a", "2b", because the
        // collection for 2 waits until the one for 1 completes. A throwing collectionSelector or a
        // null collection raises inside the coordinator's selector call and ends the stream with
        // an error. Every subscription gets its own coordinator.
        return new FlatMapCoordinator<TSource, TResult>(_source, value => new FlatMapResultInnerSignal<TSource, TCollection, TResult>(value, collectionSelector(value), resultSelector), observer).Run();
    }
}
