using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>Observer for the source stream in a TakeUntil subscription.</summary>
/// <typeparam name="T">The element type.</typeparam>
[DebuggerDisplay("TakeUntilSourceWitness<T>: Coordinator = {_coordinator}")]
public sealed class TakeUntilSourceWitness<T> : IObserver<T>
{
    private readonly TakeUntilCoordinator<T> _coordinator;

    /// <summary>Initializes a new instance of the <see cref="TakeUntilSourceWitness{T}"/> class.</summary>
    /// <param name="coordinator">The shared coordinator.</param>
    public TakeUntilSourceWitness(TakeUntilCoordinator<T> coordinator)
    {
        _coordinator = coordinator;
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnNext(T value)
    {
        // Values are forwarded only through the coordinator, which drops them once either stream
        // has stopped.
        _coordinator.Next(value);
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnError(Exception error)
    {
        _coordinator.Error(error);
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnCompleted()
    {
        // Completion goes through the shared stop flag, so a later signal from the control stream
        // is ignored.
        _coordinator.Complete();
    }
}
