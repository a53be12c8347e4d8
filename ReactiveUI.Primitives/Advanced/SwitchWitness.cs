/*
 * Switch-to-latest: subscribes to the outer source, and each new inner replaces (disposes) the one
 * before it, so only the newest inner's values go downstream. Each inner observer carries the
 * number of its inner, and notifications of an older one are dropped. The output completes when
 * the outer and the newest inner have both completed; an error from either ends it; disposing ends
 * both. One gate orders every step, downstream calls included.
 */
namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// The per-subscription state of <see cref="SwitchSignal{T}"/>.
/// </summary>
/// <typeparam name="T">The inner element type.</typeparam>
[DebuggerDisplay("SwitchWitness: Latest = {_latest}")]
public sealed class SwitchWitness<T> : IObserver<IObservable<T>>, IDisposable
{
    private readonly IObserver<T> _observer;
    private readonly object _gate = new();
    private IDisposable? _outer;
    private IDisposable? _inner;
    private long _latest;
    private bool _innerActive;
    private bool _outerCompleted;
    private bool _stopped;

    /// <summary>Initializes a new instance of the <see cref="SwitchWitness{T}"/> class.</summary>
    /// <param name="observer">The downstream observer.</param>
    public SwitchWitness(IObserver<T> observer) => _observer = observer;

    /// <summary>Subscribes to the outer source.</summary>
    /// <param name="sources">The outer source.</param>
    /// <returns>The subscription, which is this witness.</returns>
    public IDisposable Run(IObservable<IObservable<T>> sources)
    {
        var outer = sources.Subscribe(this);
        lock (_gate)
        {
            if (!_stopped)
            {
                _outer = outer;
                return this;
            }
        }

        outer.Dispose();
        return this;
    }

    /// <inheritdoc />
    public void OnNext(IObservable<T> value)
    {
        IDisposable? previous;
        long id;
        lock (_gate)
        {
            if (_stopped)
            {
                return;
            }

            id = ++_latest;
            previous = _inner;
            _inner = null;
            _innerActive = true;
        }

        previous?.Dispose();
        var subscription = value.Subscribe(new InnerWitness(this, id));
        lock (_gate)
        {
            // The inner stays held only while it is still the newest one.
            if (!_stopped && _latest == id)
            {
                _inner = subscription;
                return;
            }
        }

        subscription.Dispose();
    }

    /// <inheritdoc />
    public void OnError(Exception error) => Stop(error);

    /// <inheritdoc />
    public void OnCompleted()
    {
        lock (_gate)
        {
            _outerCompleted = true;
            if (_innerActive)
            {
                return;
            }
        }

        Stop(null);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        lock (_gate)
        {
            _stopped = true;
        }

        Release();
    }

    private void Stop(Exception? error)
    {
        lock (_gate)
        {
            if (_stopped)
            {
                return;
            }

            _stopped = true;
            if (error is null)
            {
                _observer.OnCompleted();
            }
            else
            {
                _observer.OnError(error);
            }
        }

        Release();
    }

    private void Release()
    {
        IDisposable? outer;
        IDisposable? inner;
        lock (_gate)
        {
            (outer, inner) = (_outer, _inner);
            (_outer, _inner) = (null, null);
        }

        outer?.Dispose();
        inner?.Dispose();
    }

    private sealed class InnerWitness(SwitchWitness<T> parent, long id) : IObserver<T>
    {
        public void OnNext(T value)
        {
            lock (parent._gate)
            {
                if (!parent._stopped && parent._latest == id)
                {
                    parent._observer.OnNext(value);
                }
            }
        }

        public void OnError(Exception error)
        {
            if (Volatile.Read(ref parent._latest) == id)
            {
                parent.Stop(error);
            }
        }

        public void OnCompleted()
        {
            lock (parent._gate)
            {
                if (parent._latest != id)
                {
                    return;
                }

                parent._innerActive = false;
                if (!parent._outerCompleted)
                {
                    return;
                }
            }

            parent.Stop(null);
        }
    }
}
