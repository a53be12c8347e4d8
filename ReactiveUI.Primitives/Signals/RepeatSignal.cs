/*
 * One value a fixed number of times. It knows its count, so counting it needs no emission.
 */
namespace ReactiveUI.Primitives.Signals;

/// <summary>
/// Emits one value <c>count</c> times, then completes.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
[DebuggerDisplay("RepeatSignal: Value = {_value}, Count = {_count}")]
public sealed class RepeatSignal<T> : IObservable<T>, ICountSource
{
    private readonly T _value;
    private readonly int _count;

    /// <summary>Initializes a new instance of the <see cref="RepeatSignal{T}"/> class.</summary>
    /// <param name="value">The value.</param>
    /// <param name="count">How many times it is emitted.</param>
    public RepeatSignal(T value, int count)
    {
        _value = value;
        _count = count;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        for (var i = 0; i < _count; i++)
        {
            observer.OnNext(_value);
        }

        observer.OnCompleted();
        return EmptyDisposable.Instance;
    }

    /// <inheritdoc />
    public IDisposable SubscribeLongCount(IObserver<long> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        observer.OnNext(_count);
        observer.OnCompleted();
        return EmptyDisposable.Instance;
    }
}
