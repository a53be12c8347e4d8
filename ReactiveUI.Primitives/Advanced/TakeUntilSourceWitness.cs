/*
 * Relays each source notification (item, error or completion) straight to the shared coordinator,
 * keeping no state of its own. Its sibling witness for the other stream feeds the same
 * coordinator, so both sides act on one shared state.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Witness for the source.
/// </summary>
/// <typeparam name="T">The source type.</typeparam>
/// <remarks>
/// Initializes a new instance of the <see cref="TakeUntilSourceWitness{T}"/> class.
/// </remarks>
/// <param name="coordinator">The coordinator.</param>
/// <seealso cref="IObserver{T}"/>
[DebuggerDisplay("TakeUntilSourceWitness<T>: Coordinator = {_coordinator}")]
public sealed class TakeUntilSourceWitness<T>(TakeUntilCoordinator<T> coordinator) : IObserver<T>
{
    /// <summary>
    /// This is the same coordinator instance that TakeUntilSignal.SubscribeCore also passes to the
    /// other-stream witness.
    /// </summary>
    private readonly TakeUntilCoordinator<T> _coordinator = coordinator;

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnNext(T value) => _coordinator.Next(value);

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnError(Exception error) => _coordinator.Error(error);

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnCompleted() => _coordinator.Complete();
}
