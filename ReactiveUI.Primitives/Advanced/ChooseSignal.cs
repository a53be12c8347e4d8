/*
 * Filters and projects a push stream in one step: each source value goes through a chooser that
 * returns an accept flag and a result, and only accepted results reach the observer. For each
 * subscription, ChooseSignal builds a ChooseWitness that subscribes to the source and is handed
 * back as the subscription. The witness keeps a stop flag and the upstream subscription, which the
 * WitnessLifetime helpers update together on error, completion and disposal. OnNext drops values
 * once that flag reads as stopped.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Composes a source and a chooser: whenever the source emits, the chooser is evaluated and emits
/// a derived value only when the chooser returns <c>(true, value)</c>.
/// </summary>
/// <typeparam name="TIn">Source value type.</typeparam>
/// <typeparam name="TOut">Output value type.</typeparam>
[DebuggerDisplay("ChooseSignal<{typeof(TIn).Name,nq}>")]
public sealed class ChooseSignal<TIn, TOut> : IObservable<TOut>
{
    private readonly IObservable<TIn> _source;
    /// <summary>
    /// For example, with x =&gt; (x &gt; 0, x * 2), a source value of 3 sends 6 downstream, while
    /// -1 sends nothing.
    /// </summary>
    private readonly Func<TIn, (bool ok, TOut value)> _chooser;

    /*************************************************************************************/
    /// <summary>
    /// Initializes a new instance of the <see cref="ChooseSignal{TIn, TOut}"/> class.
    /// </summary>
    /// <param name="source">The source observable.</param>
    /// <param name="chooser">Maps each source value to an accept flag and a projected value.</param>
    public ChooseSignal(IObservable<TIn> source, Func<TIn, (bool ok, TOut value)> chooser)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(chooser, nameof(chooser));
        _source = source;
        _chooser = chooser;
    }

    /*************************************************************************************/
    /// <summary>
    /// Creates a choose projection, routed through <c>EmptyOrNever.Map</c>.
    /// </summary>
    /// <param name="source">The source observable.</param>
    /// <param name="chooser">Maps each source value to an accept flag and a projected value.</param>
    /// <returns>An observable projection of accepted source values.</returns>
    public static IObservable<TOut> Create(IObservable<TIn> source, Func<TIn, (bool ok, TOut value)> chooser)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(chooser, nameof(chooser));
        // Arguments are checked here as well as in the constructor, so a null fails before
        // EmptyOrNever.Map runs. The static factory gets the source and chooser as parameters, so
        // no closure is captured.
        return EmptyOrNever.Map(source, chooser, static (s, a) => new ChooseSignal<TIn, TOut>(s, a));
    }

    /*************************************************************************************/
    /// <summary>
    /// Subscribes the <paramref name="observer"/> to accepted projected values.
    /// </summary>
    /// <param name="observer">The observer that receives projected values accepted by the chooser.</param>
    /// <returns>A subscription that disposes the upstream source subscription.</returns>
    public IDisposable Subscribe(IObserver<TOut> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));
        // A new witness for each subscription keeps each observer's stop flag and upstream
        // subscription separate.
        var witness = new ChooseWitness<TIn, TOut>(observer, _chooser);
        // The witness has to exist before subscribing because the source delivers to it. The
        // upstream handle only exists once Subscribe returns, so it is assigned last, and a source
        // that errors or completes synchronously inside Subscribe may already have stopped the
        // witness by then.
        witness.SetSubscription(_source.Subscribe(witness));
        // Returning the witness instead of the upstream handle means disposal also stops the
        // witness, so later source values are ignored.
        return witness;
    }
}

/*************************************************************************************/
/// <summary>
/// The per-subscription witness for <see cref="ChooseSignal{TIn, TOut}"/>. Evaluates the chooser
/// inline on every OnNext and only forwards the projected value when the chooser accepts it.
/// </summary>
/// <typeparam name="TIn">Source value type.</typeparam>
/// <typeparam name="TOut">Output value type.</typeparam>
[DebuggerDisplay("ChooseWitness: Subscription = {_subscription}")]
public sealed class ChooseWitness<TIn, TOut> : IObserver<TIn>, IDisposable
{
    private IObserver<TOut> _downstream;
    private Func<TIn, (bool ok, TOut value)> _chooser;

    private IDisposable? _subscription;
    /// <summary>
    /// This stop flag is passed by reference, together with _subscription, to every WitnessLifetime
    /// call. OnNext reads it before doing any work.
    /// </summary>
    private int _stopped;

    /*************************************************************************************/
    /// <summary>
    /// Initializes a new instance of the <see cref="ChooseWitness{TIn, TOut}"/> class.
    /// </summary>
    /// <param name="downstream">The downstream observer receiving accepted projected values.</param>
    /// <param name="chooser">Maps each source value to an accept flag and a projected value.</param>
    public ChooseWitness(IObserver<TOut> downstream, Func<TIn, (bool ok, TOut value)> chooser)
    {
        _downstream = downstream;
        _chooser = chooser;
    }

    /*************************************************************************************/
    /// <summary>
    /// Stops this witness and disposes the upstream subscription immediately.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose() => WitnessLifetime.Dispose(ref _stopped, ref _subscription);

    /*************************************************************************************/
    /// <summary>
    /// Assigns the upstream subscription to this witness, disposing it if already stopped.
    /// </summary>
    /// <param name="subscription">The upstream subscription to assign.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetSubscription(IDisposable subscription) => WitnessLifetime.SetSubscription(ref _stopped, ref _subscription, subscription);

    /*************************************************************************************/
    /// <summary>
    /// Evaluates the chooser for a source value and forwards the projected value when accepted.
    /// </summary>
    /// <param name="value">The source value to evaluate.</param>
    public void OnNext(TIn value)
    {
        // Values that arrive after an error, completion or disposal are dropped without calling
        // the chooser.
        if (WitnessLifetime.IsStopped(ref _stopped))
        {
            return;
        }

        (bool ok, TOut outValue) decision;
        try
        {
            // The chooser runs synchronously on the thread that called OnNext.
            decision = _chooser(value);
        }
        catch (Exception e) when (!FatalExceptionHelper.IsFatal(e))
        {
            // A non-fatal chooser exception ends the stream: it goes downstream through the same
            // path as OnError, and returning here skips delivery. Fatal exceptions are not caught
            // and propagate back to the source.
            WitnessLifetime.Error(ref _stopped, ref _subscription, _downstream, e);
            return;
        }

        // A rejected value is skipped silently, its projected value is discarded, and the witness
        // stays active for the next value.
        if (!decision.ok)
        {
            return;
        }

        // Only accepted results reach this call, which hands them to SinkDelivery together with
        // the witness itself.
        SinkDelivery.Next(_downstream, decision.outValue, this);
    }

    /*************************************************************************************/
    /// <summary>
    /// Forwards an error to downstream and stops the witness.
    /// </summary>
    /// <param name="error">The error to forward.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnError(Exception error) => WitnessLifetime.Error(ref _stopped, ref _subscription, _downstream, error);

    /*************************************************************************************/
    /// <summary>
    /// Forwards completion to downstream and stops the witness.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnCompleted() => WitnessLifetime.Complete(ref _stopped, ref _subscription, _downstream);
}
