/*
 * Serializes notifications that may come from two streams on two threads, so the observer sees
 * them one at a time, in the order they were accepted, never overlapping. A caller that finds no
 * delivery running delivers its value itself; otherwise the value is queued and whoever is
 * delivering drains it. Once a terminal event has been accepted nothing more is taken.
 */
namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Drains the pending notifications of a <see cref="SerializedDelivery{T}"/> to its observer.
/// </summary>
internal interface IDrainTarget
{
    /// <summary>Delivers what is pending.</summary>
    void Drain();
}

/// <summary>
/// One-at-a-time delivery of notifications to an observer; a mutable struct kept in a field.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
internal struct SerializedDelivery<T>
{
    private readonly object _gate;
    private readonly Queue<(T Value, Exception? Error, bool Terminal)> _pending;
    private bool _delivering;
    private bool _terminated;

    /// <summary>Initializes a new instance of the <see cref="SerializedDelivery{T}"/> struct.</summary>
    public SerializedDelivery()
    {
        _gate = new object();
        _pending = new Queue<(T Value, Exception? Error, bool Terminal)>();
    }

    /// <summary>Delivers a value at once when nothing else is being delivered, else queues it.</summary>
    public void OnNext<TDrain>(IObserver<T> observer, T value, TDrain drain)
        where TDrain : struct, IDrainTarget
    {
        lock (_gate)
        {
            if (_terminated)
            {
                return;
            }

            if (_delivering || _pending.Count != 0)
            {
                _pending.Enqueue((value, null, false));
                return;
            }

            _delivering = true;
        }

        try
        {
            observer.OnNext(value);
        }
        finally
        {
            lock (_gate)
            {
                _delivering = false;
            }
        }

        // Whatever was queued while this value was being delivered goes out now.
        drain.Drain();
    }

    /// <summary>Queues completion and drains.</summary>
    public void OnCompleted<TDrain>(TDrain drain)
        where TDrain : struct, IDrainTarget => Terminate(null, drain);

    /// <summary>Queues the error and drains.</summary>
    public void OnError<TDrain>(Exception error, TDrain drain)
        where TDrain : struct, IDrainTarget => Terminate(error, drain);

    /// <summary>Delivers every queued notification unless another caller is already delivering.</summary>
    /// <param name="observer">The observer.</param>
    public void DrainTo(IObserver<T> observer)
    {
        lock (_gate)
        {
            if (_delivering)
            {
                return;
            }

            _delivering = true;
        }

        while (true)
        {
            (T Value, Exception? Error, bool Terminal) item;
            lock (_gate)
            {
                if (!_pending.TryDequeue(out item))
                {
                    _delivering = false;
                    return;
                }
            }

            if (!item.Terminal)
            {
                observer.OnNext(item.Value);
            }
            else if (item.Error is not null)
            {
                observer.OnError(item.Error);
            }
            else
            {
                observer.OnCompleted();
            }
        }
    }

    private void Terminate<TDrain>(Exception? error, TDrain drain)
        where TDrain : struct, IDrainTarget
    {
        lock (_gate)
        {
            if (_terminated)
            {
                return;
            }

            _terminated = true;
            _pending.Enqueue((default!, error, true));
        }

        drain.Drain();
    }
}
