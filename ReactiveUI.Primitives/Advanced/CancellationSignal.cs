/*
 * Turns a CancellationToken into an observable. Each subscriber gets one RxVoid value when the
 * token's cancellation is requested, and nothing otherwise. Subscribe checks the observer and then
 * registers a callback on the token. That registration is itself the returned subscription, so
 * disposing it removes the callback.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// A push source backed by a CancellationToken — fires RxVoid if/when the token is cancelled,
/// or never if it isn't.
/// </summary>
[DebuggerDisplay("CancellationSignal: CancellationToken = {_cancellationToken}")]
public sealed class CancellationSignal : IObservable<RxVoid>
{
    private readonly CancellationToken _cancellationToken;

    /*************************************************************************************/
    /// <summary>
    /// Initializes a new instance of the <see cref="CancellationSignal"/> class.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token observed by this signal.</param>
    public CancellationSignal(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
    }

    /*************************************************************************************/
    /// <summary>
    /// Subscribes the <paramref name="observer"/> to cancellation notifications.
    /// </summary>
    /// <param name="observer">The observer that receives <see cref="RxVoid.Default"/> if the token is cancelled.</param>
    /// <returns>A subscription that disposes the underlying cancellation registration.</returns>
    public IDisposable Subscribe(IObserver<RxVoid> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));
        // The static lambda gets the observer as its state argument instead of capturing it, so no
        // closure is allocated for each subscription. Only OnNext is ever called here; neither
        // OnCompleted nor OnError is sent.
        return _cancellationToken.UnsafeRegister(static state => ((IObserver<RxVoid>)state).OnNext(RxVoid.Default), observer);
    }
}
