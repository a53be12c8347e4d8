/*
 * The witnesses that hold values until the source completes: buffers by count and skip, one array
 * or list of everything, and an aggregate such as a count. What is still held is emitted at
 * completion, before the completion itself; an error drops it.
 */
namespace ReactiveUI.Primitives.Advanced;

/// <summary>Emits buffers of <c>count</c> values, a new one starting every <c>skip</c> values.</summary>
/// <typeparam name="T">The element type.</typeparam>
internal sealed class BufferWitness<T>(IObserver<IList<T>> observer, int count, int skip) : ForwardingWitness<T, IList<T>>(observer)
{
    private readonly int _skip = skip == 0 ? count : skip;
    private readonly Queue<List<T>> _open = new();
    private long _index;

    /// <inheritdoc />
    public override void OnNext(T value)
    {
        if (_index++ % _skip == 0)
        {
            _open.Enqueue(new List<T>(count));
        }

        foreach (var buffer in _open)
        {
            buffer.Add(value);
        }

        if (_open.Count > 0 && _open.Peek().Count == count)
        {
            Next(_open.Dequeue());
        }
    }

    /// <inheritdoc />
    public override void OnCompleted()
    {
        while (_open.Count > 0)
        {
            Next(_open.Dequeue());
        }

        base.OnCompleted();
    }
}

/// <summary>Emits one array of all values at completion.</summary>
/// <typeparam name="T">The element type.</typeparam>
internal sealed class CollectArrayWitness<T>(IObserver<T[]> observer) : ForwardingWitness<T, T[]>(observer)
{
    private readonly List<T> _values = [];

    /// <inheritdoc />
    public override void OnNext(T value) => _values.Add(value);

    /// <inheritdoc />
    public override void OnCompleted()
    {
        Next([.. _values]);
        base.OnCompleted();
    }
}

/// <summary>Emits one list of all values at completion.</summary>
/// <typeparam name="T">The element type.</typeparam>
internal sealed class CollectListWitness<T>(IObserver<IList<T>> observer) : ForwardingWitness<T, IList<T>>(observer)
{
    private readonly List<T> _values = [];

    /// <inheritdoc />
    public override void OnNext(T value) => _values.Add(value);

    /// <inheritdoc />
    public override void OnCompleted()
    {
        Next(_values);
        base.OnCompleted();
    }
}

/// <summary>Folds values into an accumulate that an aggregator keeps.</summary>
/// <typeparam name="T">The element type.</typeparam>
/// <typeparam name="TAccumulate">The result type.</typeparam>
internal interface IAggregator<in T, out TAccumulate>
{
    /// <summary>Gets the result so far.</summary>
    TAccumulate Result { get; }

    /// <summary>Folds in one value.</summary>
    /// <param name="value">The value.</param>
    void Add(T value);
}

/// <summary>Counts values; <c>default</c> is a count of zero.</summary>
/// <typeparam name="T">The element type.</typeparam>
internal struct LongCountAggregator<T> : IAggregator<T, long>
{
    /// <inheritdoc />
    public long Result { get; private set; }

    /// <inheritdoc />
    public void Add(T value) => Result = checked(Result + 1);
}

/// <summary>Counts the values that satisfy a predicate.</summary>
/// <typeparam name="T">The element type.</typeparam>
internal struct LongCountPredicateAggregator<T>(Func<T, bool> predicate) : IAggregator<T, long>
{
    /// <inheritdoc />
    public long Result { get; private set; }

    /// <inheritdoc />
    public void Add(T value)
    {
        if (predicate(value))
        {
            Result = checked(Result + 1);
        }
    }
}

/// <summary>Emits the aggregate once at completion; a throwing aggregator ends in OnError.</summary>
/// <typeparam name="T">The element type.</typeparam>
/// <typeparam name="TAccumulate">The result type.</typeparam>
/// <typeparam name="TAggregator">The aggregator, a mutable struct held in a field.</typeparam>
internal sealed class AggregateWitness<T, TAccumulate, TAggregator>(IObserver<TAccumulate> observer, TAggregator aggregator)
    : ForwardingWitness<T, TAccumulate>(observer)
    where TAggregator : struct, IAggregator<T, TAccumulate>
{
    private TAggregator _aggregator = aggregator;

    /// <inheritdoc />
    public override void OnNext(T value)
    {
        if (IsStopped)
        {
            return;
        }

        try
        {
            _aggregator.Add(value);
        }
        catch (Exception error) when (!error.IsFatal())
        {
            OnError(error);
        }
    }

    /// <inheritdoc />
    public override void OnCompleted()
    {
        Next(_aggregator.Result);
        base.OnCompleted();
    }
}
