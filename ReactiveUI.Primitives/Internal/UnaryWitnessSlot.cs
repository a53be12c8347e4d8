/*
 * The mutable struct that every map/keep witness keeps in a field: the upstream subscription and
 * the stop flag, with one terminal claim. Downstream gets its completion or error first, then the
 * held subscription is disposed; nothing reaches downstream after a terminal event or Dispose, and
 * a subscription attached after either is disposed at once. A predicate or selector that throws a
 * non-fatal exception faults the stream.
 */
namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Subscription and terminal state of a unary witness.
/// </summary>
internal struct UnaryWitnessSlot
{
    private IDisposable? _subscription;
    private int _stopped;

    /// <summary>Attaches the upstream subscription.</summary>
    /// <param name="subscription">The upstream subscription.</param>
    public void Attach(IDisposable subscription) => WitnessLifetime.SetSubscription(ref _stopped, ref _subscription, subscription);

    /// <summary>Stops delivery and disposes the upstream subscription.</summary>
    public void Dispose() => WitnessLifetime.Dispose(ref _stopped, ref _subscription);

    /// <summary>Completes downstream once, then disposes the upstream subscription.</summary>
    /// <param name="observer">The downstream observer.</param>
    /// <param name="owner">The witness that holds this slot.</param>
    public void Complete<T>(IObserver<T> observer, IDisposable owner) =>
        WitnessLifetime.Complete(ref _stopped, ref _subscription, observer);

    /// <summary>Faults downstream once, then disposes the upstream subscription.</summary>
    /// <param name="observer">The downstream observer.</param>
    /// <param name="error">The error.</param>
    /// <param name="owner">The witness that holds this slot.</param>
    public void Fault<T>(IObserver<T> observer, Exception error, IDisposable owner) =>
        WitnessLifetime.Error(ref _stopped, ref _subscription, observer, error);

    /// <summary>Forwards <paramref name="value"/> when the predicate accepts it.</summary>
    public void NextFiltered<T, TState>(T value, TState state, Func<T, TState, bool> predicate, IObserver<T> observer, IDisposable owner) =>
        NextFilteredProjection(
            value,
            new StateCallbackPair<TState, Func<T, TState, bool>>(state, predicate),
            static (item, pair) => new ProjectedOutcome<T>(pair.Callback(item, pair.State), item),
            observer,
            owner);

    /// <summary>Forwards the projection of <paramref name="value"/>.</summary>
    public void NextProjected<TSource, TState, TResult>(TSource value, TState state, Func<TSource, TState, TResult> selector, IObserver<TResult> observer, IDisposable owner) =>
        NextFilteredProjection(
            value,
            new StateCallbackPair<TState, Func<TSource, TState, TResult>>(state, selector),
            static (item, pair) => new ProjectedOutcome<TResult>(true, pair.Callback(item, pair.State)),
            observer,
            owner);

    /// <summary>Forwards the outcome's value when it has one.</summary>
    public void NextFilteredProjection<TSource, TState, TResult>(TSource value, TState state, Func<TSource, TState, ProjectedOutcome<TResult>> evaluate, IObserver<TResult> observer, IDisposable owner)
    {
        if (WitnessLifetime.IsStopped(ref _stopped))
        {
            return;
        }

        ProjectedOutcome<TResult> outcome;
        try
        {
            outcome = evaluate(value, state);
        }
        catch (Exception error) when (!error.IsFatal())
        {
            Fault(observer, error, owner);
            return;
        }

        if (outcome.HasValue)
        {
            SinkDelivery.Next(observer, outcome.Value, owner);
        }
    }
}
