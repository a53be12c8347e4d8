using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Shared state for a TakeUntil subscription. Owns both source and other subscriptions.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
[DebuggerDisplay("TakeUntilCoordinator<T>: Observer = {_observer}")]
public sealed class TakeUntilCoordinator<T> : IDisposable
{
    private readonly IObserver<T> _observer;
    private readonly MultipleDisposable _subscriptions = new();
    /// <summary>
    /// This field is deliberately not readonly, so calls mutate the stored delivery state in place
    /// and not a copy.
    /// </summary>
    private SerializedDelivery<T> _delivery = new();
    /// <summary>
    /// Holds 0 while running and 1 after completion or error. It is set only through
    /// Interlocked.Exchange.
    /// </summary>
    private int _stopped;

    /// <summary>Initializes a new instance of the <see cref="TakeUntilCoordinator{T}" /> class.</summary>
    /// <param name="observer">The destination observer.</param>
    public TakeUntilCoordinator(IObserver<T> observer)
    {
        _observer = observer;
    }

    internal bool IsStopped => Volatile.Read(ref _stopped) != 0;

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose()
    {
        _subscriptions.Dispose();
    }

    /// <summary>Adds a child subscription.</summary>
    /// <param name="subscription">The subscription handle.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Add(IDisposable subscription)
    {
        _subscriptions.Add(subscription);
    }

    /// <summary>Delivers <paramref name="value"/> to the observer unless an earlier event already stopped the stream.</summary>
    /// <param name="value">The value.</param>
    internal void Next(T value)
    {
        // This check is a fast path only. Deliveries that race with a stop are ordered by the
        // serialized delivery.
        if (IsStopped)
        {
            return;
        }

        _delivery.OnNext(_observer, value, new PendingDrain(this));
    }

    /// <summary>Marks the stream as completed and drops every subscription.</summary>
    internal void Complete()
    {
        // Only the first terminal event from either stream gets through, so the observer sees at
        // most one completion or error.
        if (Interlocked.Exchange(ref _stopped, 1) is not 0)
        {
            return;
        }

        _delivery.OnCompleted(new PendingDrain(this));
        // Subscriptions are disposed after the terminal event is queued, which also stops the
        // stream that is still running.
        _subscriptions.Dispose();
    }

    /// <summary>Marks the stream as failed and drops every subscription.</summary>
    /// <param name="exception">The exception.</param>
    internal void Error(Exception exception)
    {
        if (Interlocked.Exchange(ref _stopped, 1) is not 0)
        {
            return;
        }

        _delivery.OnError(exception, new PendingDrain(this));
        _subscriptions.Dispose();
    }

    /// <summary>Drains pending deliveries of the <see cref="TakeUntilCoordinator{T}"/> to its observer.</summary>
    /// <param name="Owner">The owning coordinator.</param>
    private readonly record struct PendingDrain(TakeUntilCoordinator<T> Owner) : IDrainTarget
    {
        /// <inheritdoc />
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Drain() => Owner._delivery.DrainTo(Owner._observer);
    }
}
