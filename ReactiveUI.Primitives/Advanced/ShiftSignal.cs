/*
 * Shifts a source in time: each value and the completion arrive a span after the source sent them,
 * in order. An error arrives at once and drops what is still pending. The witness keeps the
 * pending notifications with their due timestamps and has one drain item scheduled at a time, for
 * the earliest one, so deliveries never overlap or reorder.
 */
namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Delays each notification of a source by a span.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
[DebuggerDisplay("ShiftSignal: Source = {_source}")]
public sealed class ShiftSignal<T> : IObservable<T>
{
    private readonly IObservable<T> _source;
    private readonly TimeSpan _delay;
    private readonly ISequencer _sequencer;

    /// <summary>Initializes a new instance of the <see cref="ShiftSignal{T}"/> class.</summary>
    /// <param name="source">The source.</param>
    /// <param name="delay">How long each notification is delayed.</param>
    /// <param name="sequencer">The sequencer that delivers.</param>
    public ShiftSignal(IObservable<T> source, TimeSpan delay, ISequencer sequencer)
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
        var witness = new ShiftWitness(observer, _delay, _sequencer);
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    private sealed class ShiftWitness(IObserver<T> observer, TimeSpan delay, ISequencer sequencer) : ForwardingWitness<T, T>(observer)
    {
        private readonly Queue<(long Due, T Value, bool Completed)> _pending = new();
        private ScheduledItem<long>? _drain;

        public override void OnNext(T value) => Enqueue(value, false);

        public override void OnCompleted() => Enqueue(default!, true);

        private void Enqueue(T value, bool completed)
        {
            var due = Sequencer.DueTimestamp(sequencer.Timestamp, delay);
            lock (_pending)
            {
                if (IsStopped)
                {
                    return;
                }

                _pending.Enqueue((due, value, completed));
                if (_pending.Count > 1 || _drain is not null)
                {
                    return;
                }
            }

            ScheduleDrain(due);
        }

        private void ScheduleDrain(long due)
        {
            var drain = new ScheduledItem<long>(due, Comparer<long>.Default, Drain);
            lock (_pending)
            {
                _drain = drain;
            }

            Sequencer.Schedule(sequencer, drain);
        }

        private IDisposable Drain(ScheduledItem<long> item)
        {
            long next;
            while (true)
            {
                (long Due, T Value, bool Completed) entry;
                lock (_pending)
                {
                    if (IsStopped || !_pending.TryPeek(out entry))
                    {
                        _drain = null;
                        return EmptyDisposable.Instance;
                    }

                    if (entry.Due > sequencer.Timestamp)
                    {
                        next = entry.Due;
                        break;
                    }

                    _pending.Dequeue();
                }

                if (entry.Completed)
                {
                    base.OnCompleted();
                }
                else
                {
                    Next(entry.Value);
                }
            }

            ScheduleDrain(next);
            return EmptyDisposable.Instance;
        }
    }
}
