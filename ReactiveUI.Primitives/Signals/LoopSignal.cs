/*
 * One value without end. The loop runs on the thread pool, so Subscribe returns at once, and it
 * stops when the subscription is disposed.
 */
namespace ReactiveUI.Primitives.Signals;

/// <summary>
/// Emits <see cref="Value"/> again and again until the subscription is disposed.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
[DebuggerDisplay("LoopSignal: Value = {Value}")]
public sealed class LoopSignal<T> : IObservable<T>
{
    /// <summary>Initializes a new instance of the <see cref="LoopSignal{T}"/> class.</summary>
    /// <param name="value">The value.</param>
    public LoopSignal(T value) => Value = value;

    /// <summary>Gets the value.</summary>
    public T Value { get; }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        var value = Value;
        // The scheduled item is the subscription: disposing it ends the loop.
        var loop = new ScheduledItem<long>(0, Comparer<long>.Default, item =>
        {
            while (!item.IsDisposed)
            {
                observer.OnNext(value);
            }

            return EmptyDisposable.Instance;
        });
        ThreadPoolSequencer.Instance.Schedule(loop);
        return loop;
    }
}
