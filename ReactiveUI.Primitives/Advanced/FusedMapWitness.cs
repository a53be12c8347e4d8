using System.Diagnostics;
using System.Runtime.CompilerServices;

using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// An observer witness that projects elements to downstream delivery.
/// </summary>
/// <typeparam name="TSource">The type of elements in the source sequence.</typeparam>
/// <typeparam name="TResult">The type of elements in the projected sequence.</typeparam>
[DebuggerDisplay("FusedMapWitness: Observer = {" + nameof(_observer) + "}")]
public sealed class FusedMapWitness<TSource, TResult> : IObserver<TSource>, IDisposable
{
    private readonly IObserver<TResult> _observer;
    private readonly Func<TSource, TResult> _selector;
    /// <summary>
    /// Mutable struct slot holding the upstream handle and the terminal state; copying it would
    /// split that state.
    /// </summary>
    private UnaryWitnessSlot _slot;

    /// <summary>
    /// Initializes a new instance of the <see cref="FusedMapWitness{TSource, TResult}"/> class.
    /// </summary>
    public FusedMapWitness(IObserver<TResult> observer, Func<TSource, TResult> selector)
    {
        _observer = observer;
        _selector = selector;
    }

    /// <summary>Attaches the upstream subscription for cancellation tracking.</summary>
    /// <param name="subscription">Subscription to attach.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetSubscription(IDisposable subscription) => _slot.Attach(subscription);

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose() => _slot.Dispose();

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnCompleted() => _slot.Complete(_observer, this);

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnError(Exception error) => _slot.Fault(_observer, error, this);

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnNext(TSource value)
        => _slot.NextProjected(
            value,
            _selector,
            static (item, sel) => sel(item),
            _observer,
            this);
}
