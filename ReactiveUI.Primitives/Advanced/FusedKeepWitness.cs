using System.Diagnostics;
using System.Runtime.CompilerServices;

using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// An observer witness that evaluates a predicate prior to downstream delivery.
/// </summary>
/// <typeparam name="T">The type of elements in the sequence.</typeparam>
[DebuggerDisplay("FusedKeepWitness: Observer = {" + nameof(_observer) + "}")]
public sealed class FusedKeepWitness<T> : IObserver<T>, IDisposable
{
    private readonly IObserver<T> _observer;
    private readonly Func<T, bool> _predicate;
    /// <summary>
    /// The slot holds the upstream handle and the terminal state; it is a mutable struct field, so
    /// it must stay a field and never be copied into a local.
    /// </summary>
    private UnaryWitnessSlot _slot;

    /// <summary>
    /// Initializes a new instance of the <see cref="FusedKeepWitness{T}"/> class.
    /// </summary>
    public FusedKeepWitness(IObserver<T> observer, Func<T, bool> predicate)
    {
        _observer = observer;
        _predicate = predicate;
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
    public void OnNext(T value)
        => _slot.NextFiltered(
            value,
            _predicate,
            static (item, pred) => pred(item),
            _observer,
            this);
}
