/*
 * A signal of one value, emitted inside Subscribe, followed by completion.
 */
namespace ReactiveUI.Primitives.Signals;

/// <summary>
/// Emits one value, then completes.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
[DebuggerDisplay("ImmediateReturnSignal: Value = {_value}")]
public sealed class ImmediateReturnSignal<T> : IObservable<T>
{
    private readonly T _value;

    /// <summary>Initializes a new instance of the <see cref="ImmediateReturnSignal{T}"/> class.</summary>
    /// <param name="value">The value.</param>
    public ImmediateReturnSignal(T value) => _value = value;

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        observer.OnNext(_value);
        observer.OnCompleted();
        return EmptyDisposable.Instance;
    }
}
