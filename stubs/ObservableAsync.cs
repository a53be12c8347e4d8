/*
 * Stand-in for the asynchronous observable types of the library's separate async package
 * (IObservableAsync<T>, IObserverAsync<T>, SignalAsync<T>), which cannot be had here. Only the
 * members the bridge generators' emitted code calls are declared; SignalAsync checks the observer
 * and hands the subscription to its subclass.
 */
namespace ReactiveUI.Primitives.Async;

/// <summary>An asynchronous push source (stand-in).</summary>
/// <typeparam name="T">The element type.</typeparam>
public interface IObservableAsync<out T>
{
    /// <summary>Subscribes an asynchronous observer.</summary>
    /// <param name="observer">The observer.</param>
    /// <param name="cancellationToken">Cancels the subscription.</param>
    /// <returns>The subscription.</returns>
    ValueTask<IAsyncDisposable> SubscribeAsync(IObserverAsync<T> observer, CancellationToken cancellationToken);
}

/// <summary>An asynchronous observer (stand-in).</summary>
/// <typeparam name="T">The element type.</typeparam>
public interface IObserverAsync<in T> : IAsyncDisposable
{
    /// <summary>Receives a value.</summary>
    /// <param name="value">The value.</param>
    /// <param name="cancellationToken">Cancels the handling.</param>
    /// <returns>A task that completes when the value is handled.</returns>
    ValueTask OnNextAsync(T value, CancellationToken cancellationToken);

    /// <summary>Receives an error after which the stream goes on.</summary>
    /// <param name="error">The error.</param>
    /// <param name="cancellationToken">Cancels the handling.</param>
    /// <returns>A task that completes when the error is handled.</returns>
    ValueTask OnErrorResumeAsync(Exception error, CancellationToken cancellationToken);

    /// <summary>Receives the end of the stream, a success or a failure.</summary>
    /// <param name="result">How the stream ended.</param>
    /// <returns>A task that completes when the end is handled.</returns>
    ValueTask OnCompletedAsync(Result result);
}

/// <summary>Base of asynchronous signals (stand-in).</summary>
/// <typeparam name="T">The element type.</typeparam>
public abstract class SignalAsync<T> : IObservableAsync<T>
{
    /// <inheritdoc />
    public ValueTask<IAsyncDisposable> SubscribeAsync(IObserverAsync<T> observer, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(observer);
        return SubscribeAsyncCore(observer, cancellationToken);
    }

    /// <summary>Subscribes a checked observer.</summary>
    /// <param name="observer">The observer.</param>
    /// <param name="cancellationToken">Cancels the subscription.</param>
    /// <returns>The subscription.</returns>
    protected abstract ValueTask<IAsyncDisposable> SubscribeAsyncCore(IObserverAsync<T> observer, CancellationToken cancellationToken);
}
