using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>Applies a class projector and not-null filter in one subscribe wrapper.</summary>
/// <typeparam name="TSource">The source value type.</typeparam>
/// <typeparam name="TResult">The projected class type.</typeparam>
[DebuggerDisplay("MapKeepNotNullSignal: Source = {_source}")]
public sealed class MapKeepNotNullSignal<TSource, TResult> : IRequireCurrentThread<TResult>, IInlineSignal<TResult>
    where TResult : class
{
    private readonly IObservable<TSource> _source;
    private readonly Func<TSource, TResult?> _selector;

    /// <summary>Initializes a new instance.</summary>
    /// <param name="source">The source sequence.</param>
    /// <param name="selector">The projection applied before dropping null results.</param>
    public MapKeepNotNullSignal(IObservable<TSource> source, Func<TSource, TResult?> selector)
    {
        _source = source;
        _selector = selector;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsRequiredSubscribeOnCurrentThread() => _source.RequiresCurrentThread();

    /// <inheritdoc/>
    public IDisposable Subscribe(IObserver<TResult> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        // A null outcome is a default ProjectedOutcome whose Pass is false, so the fast path drops
        // that item and emits nothing for it.
        if (_source.TrySubscribeFilteredProjection(
            _selector,
            static (item, selector) =>
            {
                // The reinterpretation assumes TSource is int on this path; the selector is not
                // checked.
                var projectedObject = Unsafe.As<Func<int, TResult?>>(selector)(item);
                return projectedObject is null
                    ? default
                    : new ProjectedOutcome<TResult>(true, projectedObject);
            },
            static (item, selector) =>
            {
                var projected = selector(item);
                return projected is null
                    ? default
                    : new ProjectedOutcome<TResult>(true, projected);
            },
            observer))
        {
            // The filtered projection has already completed synchronously, so there is nothing to
            // dispose.
            return EmptyDisposable.Instance;
        }

        // The slower path keeps the same rule: null results are dropped and every other value is
        // forwarded unchanged.
        var witness = new MapKeepNotNullWitness<TSource, TResult>(observer, _selector);
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    /// <inheritdoc/>
    public IDisposable Subscribe(Action<TResult> onNext, Action<Exception> onError, Action onCompleted)
    {
        _ = DirectSequenceEmission.ValidateCallbacks(onNext, onError, onCompleted);
        // A single non-null result is emitted per source item at most; completion and errors pass
        // through.
        return Subscribe(new EmptyWitness<TResult>(onNext, onError, onCompleted));
    }
}

/// <summary>One subscription that applies a class projector and not-null filter without allocating stage pairs.</summary>
/// <typeparam name="TSource">The source value type.</typeparam>
/// <typeparam name="TResult">The projected class type.</typeparam>
[DebuggerDisplay("MapKeepNotNullWitness: Observer = {_observer}")]
public sealed class MapKeepNotNullWitness<TSource, TResult> : IObserver<TSource>, IDisposable
    where TResult : class
{
    private readonly IObserver<TResult> _observer;
    private readonly Func<TSource, TResult?> _selector;
    /// <summary>
    /// The slot is a mutable struct field; it must stay a field and never be copied.
    /// </summary>
    private UnaryWitnessSlot _slot;

    /// <summary>Initializes a new instance.</summary>
    /// <param name="observer">The downstream observer to receive non-null results.</param>
    /// <param name="selector">The projection applied before dropping null results.</param>
    public MapKeepNotNullWitness(IObserver<TResult> observer, Func<TSource, TResult?> selector)
    {
        _observer = observer;
        _selector = selector;
    }

    /// <summary>Attaches the upstream subscription after it is registered.</summary>
    /// <param name="subscription">The upstream subscription to own.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetSubscription(IDisposable subscription) => _slot.Attach(subscription);

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose() => _slot.Dispose();

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnCompleted() => _slot.Complete(_observer, this);

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnError(Exception error) => _slot.Fault(_observer, error, this);

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnNext(TSource value) => _slot.NextFilteredProjection(
        value,
        _selector,
        static (item, selector) =>
        {
            // The selector runs exactly once per item, so side effects in it happen even for items
            // that are later dropped.
            var projected = selector(item);
            return projected is null
                ? default
                : new ProjectedOutcome<TResult>(true, projected);
        },
        _observer,
        this);
}
