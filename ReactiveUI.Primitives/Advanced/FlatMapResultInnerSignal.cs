/*
 * Binds one outer value, the collection observable built from it and the result selector, so each
 * subscription maps collection values to results. Subscribe wraps the observer in a
 * FlatMapResultWitness that holds the same outer value and subscribes it to the collection
 * observable. The disposable it returns is that collection subscription.
 */
using System;
using System.Diagnostics;

using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// &quot;Inner observable&quot; produced by <see cref="FlatMapResultSignal{TSource, TCollection, TResult}"/>:
/// a <see cref="IObservable{TResult}"/> that subscribes to the supplied collection observable and maps each
/// collection item to its result via the supplied result selector before forwarding it to the downstream observer.
/// </summary>
/// <typeparam name="TSource">Type of the source value the collection selector was applied to.</typeparam>
/// <typeparam name="TCollection">Type of the values produced by the collection observable.</typeparam>
/// <typeparam name="TResult">Type of the final emitted value.</typeparam>
/// <remarks>
/// Used internally by <see cref="FlatMapResultSignal{TSource, TCollection, TResult}"/> so that the outer hop
/// emits observables of <typeparamref name="TResult"/> that can be fed to
/// <see cref="FlatMapCoordinator{TSource, TResult}"/>.
/// </remarks>
[DebuggerDisplay("FlatMapResultInnerSignal: SourceValue = {_sourceValue}")]
public sealed class FlatMapResultInnerSignal<TSource, TCollection, TResult> : IObservable<TResult>
{
    private readonly TSource _sourceValue;
    private readonly IObservable<TCollection> _source;
    private readonly Func<TSource, TCollection, TResult> _selector;

    /// <summary>Initializes a new instance of the <see cref="FlatMapResultInnerSignal{TSource, TCollection, TResult}"/> class.</summary>
    /// <param name="sourceValue">The outer value the collection and result selectors are bound to.</param>
    /// <param name="source">The inner collection observable.</param>
    /// <param name="selector">The per-item selector.</param>
    public FlatMapResultInnerSignal(TSource sourceValue, IObservable<TCollection> source, Func<TSource, TCollection, TResult> selector)
    {
        _sourceValue = sourceValue;
        // This constructor runs inside the coordinator's selector call, so a null collection
        // observable throws there and reaches downstream through the coordinator's error path.
        _source = source ?? throw new InvalidOperationException("The FlatMap collection selector returned null.");
        _selector = selector;
    }

    /// <inheritdoc/>
    public IDisposable Subscribe(IObserver<TResult> observer)
    {
        // The observer is checked before the collection observable is subscribed, so a null
        // observer never causes a subscription.
        ArgumentExceptionHelper.ThrowIfNull(observer);
        return _source.Subscribe(new FlatMapResultWitness<TSource, TCollection, TResult>(_sourceValue, _selector, observer));
    }
}
