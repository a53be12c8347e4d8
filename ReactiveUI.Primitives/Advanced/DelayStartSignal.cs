/*
 * Subscribes to the source once a span has passed and forwards everything unchanged. The
 * subscription is a scheduled item whose action subscribes: disposed before it runs, the source is
 * never subscribed; disposed after, it disposes the source subscription.
 */
namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Delays the subscription to a source.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
[DebuggerDisplay("DelayStartSignal: Source = {_source}")]
public sealed class DelayStartSignal<T> : IObservable<T>
{
    private readonly IObservable<T> _source;
    private readonly TimeSpan _delay;
    private readonly ISequencer _sequencer;

    /// <summary>Initializes a new instance of the <see cref="DelayStartSignal{T}"/> class.</summary>
    /// <param name="source">The source.</param>
    /// <param name="delay">How long to wait before subscribing.</param>
    /// <param name="sequencer">The sequencer that waits.</param>
    public DelayStartSignal(IObservable<T> source, TimeSpan delay, ISequencer sequencer)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);
        ArgumentExceptionHelper.ThrowIfNull(sequencer);
        _source = source;
        _delay = delay;
        _sequencer = sequencer;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        var source = _source;
        var start = new ScheduledItem<long>(Sequencer.DueTimestamp(_sequencer.Timestamp, _delay), Comparer<long>.Default, _ => source.Subscribe(observer));
        Sequencer.Schedule(_sequencer, start);
        return start;
    }
}
