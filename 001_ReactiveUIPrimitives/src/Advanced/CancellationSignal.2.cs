using System.Diagnostics;

using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// An observable sequence that registers with a cancellation token and emits a notification when cancelled.
/// </summary>
[DebuggerDisplay("CancellationSignal: CancellationToken = {_cancellationToken}")]
public sealed class CancellationSignal
    : IObservable<RxVoid>
{
    private readonly CancellationToken _cancellationToken;

    /// <summary>
    /// Initializes a new instance of the <see cref="CancellationSignal"/> class, which registers with a cancellation token.
    /// </summary>
    /// <param name="cancellationToken">Cancellation token to register with.</param>
    public CancellationSignal(CancellationToken cancellationToken)
    {
        _cancellationToken = cancellationToken;
    }

    /// <summary>
    /// Subscribes an observer to the source observable sequence.
    /// </summary>
    /// <param name="observer">Observer that will receive notifications.</param>
    /// <returns>Subscription with which the observer can be unsubscribed early.</returns>
    public IDisposable Subscribe(IObserver<RxVoid> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);

        // The callback runs at most once, and it runs immediately during registration if the token
        // is already cancelled. Only OnNext is sent and the sequence never completes. Disposing
        // the returned registration removes the callback. UnsafeRegister does not flow the
        // execution context to the callback.
        return _cancellationToken.UnsafeRegister(static state =>
        {
            ((IObserver<RxVoid>)state!).OnNext(RxVoid.Default);
        }, observer);
    }
}
