/*
 * Observes one collection observable: each collection value is combined with the bound outer value
 * by the selector and the result is passed on, while completion and errors are forwarded
 * unchanged. When used through FlatMapResultSignal, the observer it forwards to is the
 * coordinator's inner observer. Completion here then ends only this collection and lets the next
 * queued one start, and an error ends the whole stream.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Forwards each collection value of <typeparamref name="TCollection"/> through a captured selector to a
/// downstream <see cref="IObserver{TResult}"/>.
/// </summary>
/// <typeparam name="TSource">Type of the outer-source value the collection selector was applied to.</typeparam>
/// <typeparam name="TCollection">Type of the values produced by the collection observable.</typeparam>
/// <typeparam name="TResult">Type of the final emitted value.</typeparam>
[DebuggerDisplay("FlatMapResultWitness: SourceValue = {_sourceValue}")]
public sealed class FlatMapResultWitness<TSource, TCollection, TResult> : IObserver<TCollection>
{
    private readonly TSource _sourceValue;
    private readonly Func<TSource, TCollection, TResult> _selector;
    private readonly IObserver<TResult> _observer;

    /// <summary>Initializes a new instance of the <see cref="FlatMapResultWitness{TSource, TCollection, TResult}"/> class.</summary>
    /// <param name="sourceValue">The outer value the collection selector was applied to, bound for use by <paramref name="selector"/>.</param>
    /// <param name="selector">Selector invoked per collection value.</param>
    /// <param name="observer">The downstream observer.</param>
    public FlatMapResultWitness(TSource sourceValue, Func<TSource, TCollection, TResult> selector, IObserver<TResult> observer)
    {
        _sourceValue = sourceValue;
        _selector = selector;
        _observer = observer;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnCompleted() => _observer.OnCompleted();

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnError(Exception error) => _observer.OnError(error);

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnNext(TCollection value) => _observer.OnNext(_selector(_sourceValue, value));
}
