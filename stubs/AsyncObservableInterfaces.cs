/*
 * Stand-in for System.IAsyncObservable<T> and System.IAsyncObserver<T> of the asynchronous
 * Reactive Extensions package, which no registry here serves. Only the members the bridge
 * generator's emitted code calls are declared.
 */
namespace System;

/// <summary>An asynchronous push source (stand-in).</summary>
/// <typeparam name="T">The element type.</typeparam>
public interface IAsyncObservable<out T>
{
    /// <summary>Subscribes an asynchronous observer.</summary>
    /// <param name="observer">The observer.</param>
    /// <returns>The subscription.</returns>
    ValueTask<IAsyncDisposable> SubscribeAsync(IAsyncObserver<T> observer);
}

/// <summary>An asynchronous observer (stand-in).</summary>
/// <typeparam name="T">The element type.</typeparam>
public interface IAsyncObserver<in T>
{
    /// <summary>Receives a value.</summary>
    /// <param name="value">The value.</param>
    /// <returns>A task that completes when the value is handled.</returns>
    ValueTask OnNextAsync(T value);

    /// <summary>Receives the error that ends the stream.</summary>
    /// <param name="error">The error.</param>
    /// <returns>A task that completes when the error is handled.</returns>
    ValueTask OnErrorAsync(Exception error);

    /// <summary>Receives the completion that ends the stream.</summary>
    /// <returns>A task that completes when the completion is handled.</returns>
    ValueTask OnCompletedAsync();
}
