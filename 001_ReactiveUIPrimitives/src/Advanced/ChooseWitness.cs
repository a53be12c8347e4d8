using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// One-shot observer that maps accepted source values and suppresses rejected values.
/// </summary>
/// <typeparam name="TIn">Source value type.</typeparam>
/// <typeparam name="TOut">Output value type.</typeparam>
[DebuggerDisplay("ChooseWitness: Subscription = {_subscription}")]
public sealed class ChooseWitness<TIn, TOut> : IObserver<TIn>, IDisposable
{
    private IObserver<TOut> _downstream;
    private Func<TIn, (bool accepted, TOut value)> _chooser;
    private IDisposable? _subscription;
    private int _stopped;

    /// <summary>
    /// Initializes a new instance of the <see cref="ChooseWitness{TIn, TOut}"/> class.
    /// </summary>
    /// <param name="downstream">Downstream output observer.</param>
    /// <param name="chooser">Projection and filter delegate.</param>
    public ChooseWitness(
        IObserver<TOut> downstream,
        Func<TIn, (bool accepted, TOut value)> chooser)
    {
        _downstream = downstream;
        _chooser = chooser;
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose() => WitnessLifetime.Dispose(ref _stopped, ref _subscription);

    /// <summary>
    /// Adopts a refcounted source subscription for synchronous disposal.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetSubscription(IDisposable subscription) => WitnessLifetime.SetSubscription(ref _stopped, ref _subscription, subscription);

    /// <inheritdoc />
    public void OnNext(TIn value)
    {
        // Values arriving after completion, error or disposal are dropped so the downstream never
        // sees OnNext after a terminal signal.
        if (WitnessLifetime.IsStopped(ref _stopped))
        {
            return;
        }

        (bool accepted, TOut value) candidate;
        try
        {
            // The chooser runs once per value and decides both acceptance and the mapped value, so
            // a rejected value never has its projection delivered.
            candidate = _chooser(value);
        }
        catch (Exception ex) when (!FatalExceptionHelper.IsFatal(ex))
        {
            WitnessLifetime.Error(ref _stopped, ref _subscription, _downstream, ex);
            return;
        }

        // A rejected value is skipped without any signal, so the downstream sees fewer values than
        // the source and no gap marker.
        if (!candidate.accepted)
        {
            return;
        }

        // The witness itself is passed along so delivery can stop this subscription if the
        // downstream throws.
        SinkDelivery.Next(_downstream, candidate.value, this);
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnError(Exception error) => WitnessLifetime.Error(ref _stopped, ref _subscription, _downstream, error);

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnCompleted() => WitnessLifetime.Complete(ref _stopped, ref _subscription, _downstream);
}
