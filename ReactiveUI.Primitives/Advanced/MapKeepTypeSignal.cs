using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;
using static ReactiveUI.Primitives.Internal.ArgumentExceptionHelper;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>Projects to an interface or base type and emits only values that can be cast to <typeparamref name="TResult"/>.</summary>
/// <typeparam name="TSource">The source value type.</typeparam>
/// <typeparam name="TResult">The assignable target type for the boxed projector.</typeparam>
[DebuggerDisplay("MapKeepTypeSignal: Source = {_source}")]
public sealed class MapKeepTypeSignal<TSource, TResult> : IRequireCurrentThread<TResult>, IInlineSignal<TResult>
{
    private readonly IObservable<TSource> _source;
    private readonly Func<TSource, object?> _selector;

    /// <summary>Initializes a new instance.</summary>
    /// <param name="source">The source sequence.</param>
    /// <param name="selector">The projection whose boxed results are filtered by runtime type.</param>
    public MapKeepTypeSignal(IObservable<TSource> source, Func<TSource, object?> selector)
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
        ThrowIfNull(observer);
        // Filtering is by runtime type: a null result or one that is not TResult is dropped rather
        // than failing the stream.
        if (_source.TrySubscribeFilteredProjection(
            _selector,
            static (item, selector) =>
            {
                // Reinterpreting the selector as taking int is sound only on the int-source path.
                var projectedObject = Unsafe.As<Func<int, object?>>(selector)(item);
                // When TResult is a value type, the is pattern unboxes only exact matches; for
                // example a boxed int passes for TResult int but not for long.
                return projectedObject is TResult projected
                    ? new ProjectedOutcome<TResult>(true, projected)
                    : default;
            },
            static (item, selector) =>
            {
                var projectedObject = selector(item);
                return projectedObject is TResult projected
                    ? new ProjectedOutcome<TResult>(true, projected)
                    : default;
            },
            observer))
        {
            return EmptyDisposable.Instance;
        }

        // The witness applies the same rule as the fast path: only values assignable to TResult
        // are forwarded, and all others are dropped silently.
        var witness = new MapKeepTypeWitness<TSource, TResult>(observer, _selector);
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    /// <inheritdoc/>
    public IDisposable Subscribe(Action<TResult> onNext, Action<Exception> onError, Action onCompleted)
    {
        _ = DirectSequenceEmission.ValidateCallbacks(onNext, onError, onCompleted);
        return Subscribe(new EmptyWitness<TResult>(onNext, onError, onCompleted));
    }
}

/// <summary>One subscription that filters boxed results by runtime type without allocating stage pairs.</summary>
/// <typeparam name="TSource">The source value type.</typeparam>
/// <typeparam name="TResult">The assignable target type for the boxed projector.</typeparam>
[DebuggerDisplay("MapKeepTypeWitness: Observer = {_observer}")]
public sealed class MapKeepTypeWitness<TSource, TResult> : IObserver<TSource>, IDisposable
{
    private readonly IObserver<TResult> _observer;
    private readonly Func<TSource, object?> _selector;
    /// <summary>
    /// The slot is a mutable struct, so it must remain an unshared field and never be copied.
    /// </summary>
    private UnaryWitnessSlot _slot;

    /// <summary>Initializes a new instance.</summary>
    /// <param name="observer">The downstream observer to receive assignable results.</param>
    /// <param name="selector">The projection whose boxed results are filtered by runtime type.</param>
    public MapKeepTypeWitness(IObserver<TResult> observer, Func<TSource, object?> selector)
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
            // A null projection never matches the is pattern, so null is dropped even when TResult
            // is nullable.
            var projectedObject = selector(item);
            return projectedObject is TResult projected
                ? new ProjectedOutcome<TResult>(true, projected)
                : default;
        },
        _observer,
        this);
}
