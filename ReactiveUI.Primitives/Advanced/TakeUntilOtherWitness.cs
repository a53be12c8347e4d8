using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>Observer for the "other" stream in a TakeUntil subscription.</summary>
/// <typeparam name="T">The element type.</typeparam>
/// <typeparam name="TOther">The control element type.</typeparam>
[DebuggerDisplay("TakeUntilOtherWitness<T, TOther>: Coordinator = {_coordinator}")]
public sealed class TakeUntilOtherWitness<T, TOther> : IObserver<TOther>
{
    private readonly TakeUntilCoordinator<T> _coordinator;

    /// <summary>Initializes a new instance of the <see cref="TakeUntilOtherWitness{T, TOther}"/> class.</summary>
    /// <param name="coordinator">The shared coordinator.</param>
    public TakeUntilOtherWitness(TakeUntilCoordinator<T> coordinator)
    {
        _coordinator = coordinator;
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnNext(TOther value)
    {
        // The first value from the other stream, of any kind, ends the output with a completion.
        _coordinator.Complete();
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnError(Exception error)
    {
        // An error on the control stream is passed on as the result's error.
        _coordinator.Error(error);
    }

    /// <inheritdoc />
    public void OnCompleted()
    {
    }
}
