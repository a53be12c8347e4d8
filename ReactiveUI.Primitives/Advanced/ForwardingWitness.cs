/*
 * The common body of the per-subscription witnesses: a downstream observer, a stop flag and the
 * upstream subscription, kept through WitnessLifetime. A subclass decides what OnNext forwards;
 * errors pass on, and nothing is delivered after a terminal event or Dispose.
 */
namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Base of the witnesses that turn source values into downstream values.
/// </summary>
/// <typeparam name="TSource">The source element type.</typeparam>
/// <typeparam name="TResult">The downstream element type.</typeparam>
internal abstract class ForwardingWitness<TSource, TResult> : IObserver<TSource>, IDisposable
{
    private IDisposable? _subscription;
    private int _stopped;

    /// <summary>Initializes a new instance of the <see cref="ForwardingWitness{TSource, TResult}"/> class.</summary>
    /// <param name="observer">The downstream observer.</param>
    protected ForwardingWitness(IObserver<TResult> observer) => Observer = observer;

    /// <summary>Gets the downstream observer.</summary>
    protected IObserver<TResult> Observer { get; }

    /// <summary>Gets a value indicating whether a terminal event or Dispose has stopped the witness.</summary>
    protected bool IsStopped => WitnessLifetime.IsStopped(ref _stopped);

    /// <summary>Assigns the upstream subscription, disposing it if already stopped.</summary>
    /// <param name="subscription">The upstream subscription.</param>
    public void SetSubscription(IDisposable subscription) => WitnessLifetime.SetSubscription(ref _stopped, ref _subscription, subscription);

    /// <inheritdoc />
    public void Dispose() => WitnessLifetime.Dispose(ref _stopped, ref _subscription);

    /// <inheritdoc />
    public abstract void OnNext(TSource value);

    /// <inheritdoc />
    public void OnError(Exception error) => WitnessLifetime.Error(ref _stopped, ref _subscription, Observer, error);

    /// <inheritdoc />
    public virtual void OnCompleted() => WitnessLifetime.Complete(ref _stopped, ref _subscription, Observer);

    /// <summary>Delivers a value downstream unless stopped.</summary>
    /// <param name="value">The value.</param>
    protected void Next(TResult value)
    {
        if (!IsStopped)
        {
            SinkDelivery.Next(Observer, value, this);
        }
    }

    /// <summary>Evaluates a user callback; a non-fatal exception from it ends the stream in OnError.</summary>
    /// <param name="callback">The callback.</param>
    /// <param name="value">The value it is called with.</param>
    /// <param name="result">What it returned.</param>
    /// <returns><see langword="false"/> when the callback threw.</returns>
    protected bool TryInvoke<TArgument, TOut>(Func<TArgument, TOut> callback, TArgument value, out TOut result)
    {
        try
        {
            result = callback(value);
            return true;
        }
        catch (Exception error) when (!error.IsFatal())
        {
            result = default!;
            OnError(error);
            return false;
        }
    }
}
