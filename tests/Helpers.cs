// Test helpers: an observer that records what it gets, and a hand-made source that emits when the
// test says so and counts its subscriptions and their disposals.
// The timing tests wait on the thread pool; run one class at a time so they do not starve it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

internal sealed class Recorder<T> : IObserver<T>
{
    public List<T> Values { get; } = [];

    public Exception? Error { get; private set; }

    public int Completions { get; private set; }

    public void OnNext(T value) => Values.Add(value);

    public void OnError(Exception error) => Error = error;

    public void OnCompleted() => Completions++;

    public IDisposable SubscribeCallbacks(ReactiveUI.Primitives.IInlineSignal<T> signal) => signal.Subscribe(OnNext, OnError, OnCompleted);
}

internal sealed class ManualSource<T> : IObservable<T>
{
    private readonly List<IObserver<T>> _observers = [];

    public int Subscriptions { get; private set; }

    public int Disposals { get; private set; }

    public int Active => _observers.Count;

    public IDisposable Subscribe(IObserver<T> observer)
    {
        Subscriptions++;
        _observers.Add(observer);
        return new Unsubscribe(this, observer);
    }

    public void Next(params T[] values)
    {
        foreach (var value in values)
        {
            foreach (var observer in _observers.ToArray())
            {
                observer.OnNext(value);
            }
        }
    }

    public void Complete()
    {
        foreach (var observer in _observers.ToArray())
        {
            observer.OnCompleted();
        }
    }

    public void Fail(Exception error)
    {
        foreach (var observer in _observers.ToArray())
        {
            observer.OnError(error);
        }
    }

    private sealed class Unsubscribe(ManualSource<T> owner, IObserver<T> observer) : IDisposable
    {
        public void Dispose()
        {
            if (owner._observers.Remove(observer))
            {
                owner.Disposals++;
            }
        }
    }
}
