using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;
using static ReactiveUI.Primitives.Internal.ArgumentExceptionHelper;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>Applies a typed projector then a predicate on the projected value in one subscribe wrapper.</summary>
/// <typeparam name="TSource">The source value type.</typeparam>
/// <typeparam name="TResult">The projected value type.</typeparam>
[DebuggerDisplay("MapKeepSignal: Source = {_source}")]
public sealed class MapKeepSignal<TSource, TResult> : IRequireCurrentThread<TResult>, IInlineSignal<TResult>
{
    private readonly IObservable<TSource> _source;
    private readonly Func<TSource, TResult> _selector;
    private readonly Func<TResult, bool> _predicate;

    /// <summary>Initializes a new instance.</summary>
    /// <param name="source">The source sequence.</param>
    /// <param name="selector">The projection applied before the predicate.</param>
    /// <param name="predicate">The predicate evaluated on the projected value.</param>
    public MapKeepSignal(IObservable<TSource> source, Func<TSource, TResult> selector, Func<TResult, bool> predicate)
    {
        _source = source;
        _selector = selector;
        _predicate = predicate;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsRequiredSubscribeOnCurrentThread() => _source.RequiresCurrentThread();

    /// <inheritdoc/>
    public IDisposable Subscribe(IObserver<TResult> observer)
    {
        ThrowIfNull(observer);
        // The selector and predicate travel as one state value so that both static lambdas avoid
        // capturing closures.
        var state = new StagePair<Func<TSource, TResult>, Func<TResult, bool>>(_selector, _predicate);
        if (_source.TrySubscribeFilteredProjection(
            state,
            static (item, s) =>
                Evaluate(Unsafe.As<Func<int, TResult>>(s.First)(item), s.Second),
            static (item, s) =>
                Evaluate(s.First(item), s.Second),
            observer))
        {
            return EmptyDisposable.Instance;
        }

        var witness = new MapKeepWitness<TSource, TResult>(observer, _selector, _predicate);
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    /// <inheritdoc/>
    public IDisposable Subscribe(Action<TResult> onNext, Action<Exception> onError, Action onCompleted)
    {
        var callbacks = DirectSequenceEmission.ValidateCallbacks(onNext, onError, onCompleted);
        var state = new StagePair<Func<TSource, TResult>, Func<TResult, bool>>(_selector, _predicate);
        // The callback overload first tries a range-only path that calls the callbacks directly,
        // with no observer allocation.
        if (_source.TrySubscribeRangeFilteredProjectionCallbacks(
            state,
            static (item, s) =>
                Evaluate(Unsafe.As<Func<int, TResult>>(s.First)(item), s.Second),
            callbacks))
        {
            return EmptyDisposable.Instance;
        }

        // Otherwise the callbacks are wrapped and take the normal observer route, which may still
        // use the synchronous fast path.
        return Subscribe(new EmptyWitness<TResult>(onNext, onError, onCompleted));
    }

    /// <summary>Evaluates the predicate on an already projected value.</summary>
    /// <param name="projected">The projected value about to pass through the keep predicate.</param>
    /// <param name="predicate">The predicate to evaluate on the projected value.</param>
    /// <returns>An outcome whose <see cref="ProjectedOutcome{TResult}.Pass"/> reflects the predicate verdict.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static ProjectedOutcome<TResult> Evaluate(TResult projected, Func<TResult, bool> predicate)
        => new(predicate(projected), projected);
}
