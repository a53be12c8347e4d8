/*
 * The witness behind the SubscribeSafeWitness helpers: it forwards to its observer, ends the
 * upstream subscription when disposed, and when the source's own Subscribe throws it reports that
 * exception through OnError instead of throwing it at the caller.
 */
namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// A subscription whose Subscribe never throws at the caller.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
[DebuggerDisplay("SubscribeSafeWitness: Subscription = {_subscription}")]
public sealed class SubscribeSafeWitness<T> : IObserver<T>, IDisposable
{
    private readonly IObserver<T> _observer;
    private IDisposable? _subscription;
    private int _stopped;

    private SubscribeSafeWitness(IObserver<T> observer) => _observer = observer;

    /// <summary>Subscribes <paramref name="observer"/> to <paramref name="source"/>.</summary>
    /// <param name="source">The source.</param>
    /// <param name="observer">The observer.</param>
    /// <returns>The witness, which is the subscription.</returns>
    public static SubscribeSafeWitness<T> Subscribe(IObservable<T> source, IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);
        ArgumentExceptionHelper.ThrowIfNull(observer);
        var witness = new SubscribeSafeWitness<T>(observer);
        try
        {
            witness.SetSubscription(source.Subscribe(witness));
        }
        catch (Exception error) when (!error.IsFatal())
        {
            witness.OnError(error);
        }

        return witness;
    }

    /// <summary>Subscribes for errors only; values are ignored.</summary>
    /// <param name="source">The source.</param>
    /// <param name="onError">Called on error.</param>
    /// <returns>The witness, which is the subscription.</returns>
    public static SubscribeSafeWitness<T> SubscribeErrors(IObservable<T> source, Action<Exception> onError) =>
        Subscribe(source, Witness.Create<T>(null, onError));

    /// <summary>Subscribes for errors and completion only; values are ignored.</summary>
    /// <param name="source">The source.</param>
    /// <param name="onError">Called on error.</param>
    /// <param name="onCompleted">Called on completion.</param>
    /// <returns>The witness, which is the subscription.</returns>
    public static SubscribeSafeWitness<T> SubscribeErrors(IObservable<T> source, Action<Exception>? onError, Action? onCompleted) =>
        Subscribe(source, Witness.Create<T>(null, onError, onCompleted));

    /// <summary>Assigns the upstream subscription, disposing it if already stopped.</summary>
    /// <param name="subscription">The upstream subscription.</param>
    public void SetSubscription(IDisposable subscription) => WitnessLifetime.SetSubscription(ref _stopped, ref _subscription, subscription);

    /// <inheritdoc />
    public void Dispose() => WitnessLifetime.Dispose(ref _stopped, ref _subscription);

    /// <inheritdoc />
    public void OnNext(T value)
    {
        if (!WitnessLifetime.IsStopped(ref _stopped))
        {
            SinkDelivery.Next(_observer, value, this);
        }
    }

    /// <inheritdoc />
    public void OnError(Exception error) => WitnessLifetime.Error(ref _stopped, ref _subscription, _observer, error);

    /// <inheritdoc />
    public void OnCompleted() => WitnessLifetime.Complete(ref _stopped, ref _subscription, _observer);
}
