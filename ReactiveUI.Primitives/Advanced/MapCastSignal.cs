using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;
using static ReactiveUI.Primitives.Internal.ArgumentExceptionHelper;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>Applies a boxed projector and boxed result cast in one subscribe wrapper.</summary>
/// <typeparam name="TSource">The source value type.</typeparam>
/// <typeparam name="TResult">The strongly typed projected value type.</typeparam>
[DebuggerDisplay("MapCastSignal: Source = {_source}")]
public sealed class MapCastSignal<TSource, TResult> : IRequireCurrentThread<TResult>, IInlineSignal<TResult>
{
    private readonly IObservable<TSource> _source;
    private readonly Func<TSource, object?> _selector;

    /// <summary>Initializes a new instance.</summary>
    /// <param name="source">The source sequence.</param>
    /// <param name="selector">The projection whose boxed result is cast to <typeparamref name="TResult"/>.</param>
    public MapCastSignal(IObservable<TSource> source, Func<TSource, object?> selector)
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
        // When the source can emit synchronously, the projection runs inline and no witness is
        // allocated.
        if (_source.TrySubscribeProjected(
            _selector,
            static (item, selector) => (TResult)Unsafe.As<Func<int, object?>>(selector)(item)!,
            static (item, selector) => (TResult)selector(item!)!,
            observer))
        {
            // Emission has already finished, so nothing remains to cancel.
            return EmptyDisposable.Instance;
        }

        var witness = new MapCastWitness<TSource, TResult>(observer, _selector);
        // SetSubscription runs after Subscribe returns, so values delivered synchronously before
        // that already reach the observer through the slot.
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    /// <inheritdoc/>
    public IDisposable Subscribe(Action<TResult> onNext, Action<Exception> onError, Action onCompleted)
    {
        _ = DirectSequenceEmission.ValidateCallbacks(onNext, onError, onCompleted);
        // The callbacks were checked for null first, so a null callback fails here rather than on
        // the first notification.
        return Subscribe(new EmptyWitness<TResult>(onNext, onError, onCompleted));
    }
}

/// <summary>One subscription that applies a boxed projector and boxed result cast.</summary>
/// <typeparam name="TSource">The source value type.</typeparam>
/// <typeparam name="TResult">The strongly typed projected value type.</typeparam>
[DebuggerDisplay("MapCastWitness: Observer = {_observer}")]
public sealed class MapCastWitness<TSource, TResult> : IObserver<TSource>, IDisposable
{
    private readonly IObserver<TResult> _observer;
    private readonly Func<TSource, object?> _selector;
    /// <summary>
    /// The slot is a mutable struct field and must not be copied, or attach and dispose would act
    /// on a copy.
    /// </summary>
    private UnaryWitnessSlot _slot;

    /// <summary>Initializes a new instance.</summary>
    /// <param name="observer">The downstream observer to receive the cast values.</param>
    /// <param name="selector">The projection whose boxed result is cast to <typeparamref name="TResult"/>.</param>
    public MapCastWitness(IObserver<TResult> observer, Func<TSource, object?> selector)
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
    public void OnNext(TSource value) => _slot.NextProjected(
        value,
        _selector,
        static (item, selector) => (TResult)selector(item!)!,
        _observer,
        this);
}
