using System.Diagnostics;
using System.Runtime.CompilerServices;

using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// An observable sequence that combines items from a source observable sequence into buffers with either a number of consecutive items or discrete lists of items determined
/// by two counts, from the beginning of a buffer to the beginning of the next buffer, and a maximum capacity.
/// </summary>
/// <typeparam name="T">Item type.</typeparam>
[DebuggerDisplay("BufferCountSignal: Source = {_source}")]
public sealed class BufferCountSignal<T>
    : IObservable<IList<T>>
{
    private readonly IObservable<T> _source;
    private readonly int _count;
    private readonly int _skip;

    /// <summary>
    /// Initializes a new instance of the <see cref="BufferCountSignal{T}"/> class, which combines items from a source observable sequence into buffers.
    /// </summary>
    /// <param name="source">Source observable sequence.</param>
    /// <param name="count">Maximum number of items to be passed on per buffer. The last buffer may be smaller if less items are received.</param>
    public BufferCountSignal(IObservable<T> source, int count)
        : this(source, count, 0)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BufferCountSignal{T}"/> class, which combines items from a source observable sequence into buffers.
    /// </summary>
    /// <param name="source">Source observable sequence.</param>
    /// <param name="count">Maximum number of items to be passed on per buffer. The last buffer may be smaller if less items are received.</param>
    /// <param name="skip">Number of items to skip between creation of consecutive buffers. A value of zero means buffers follow one another without overlap.</param>
    public BufferCountSignal(IObservable<T> source, int count, int skip)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);
        ArgumentOutOfRangeExceptionHelper.ThrowIfNegativeOrZero(count);
        // Zero is allowed here and means consecutive, non-overlapping batches, the same as skip
        // equal to count.
        ArgumentOutOfRangeExceptionHelper.ThrowIfNegative(skip);

        _source = source;
        _count = count;
        _skip = skip;
    }

    /// <summary>
    /// Creates and initializes a new instance of the <see cref="BufferCountSignal{T}"/> class, which combines items from a source observable sequence into buffers.
    /// </summary>
    /// <param name="source">Source observable sequence.</param>
    /// <param name="count">Maximum number of items to be passed on per buffer. The last buffer may be smaller if less items are received.</param>
    /// <param name="skip">Number of items to skip between creation of consecutive buffers. Must be greater than zero.</param>
    /// <returns>The new buffering sequence.</returns>
    public static BufferCountSignal<T> Create(IObservable<T> source, int count, int skip)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);
        ArgumentOutOfRangeExceptionHelper.ThrowIfNegativeOrZero(count);
        ArgumentOutOfRangeExceptionHelper.ThrowIfNegativeOrZero(skip);

        return new(source, count, skip);
    }

    /// <summary>
    /// Subscribes an observer to the source observable sequence.
    /// </summary>
    /// <param name="observer">Observer that will receive notifications.</param>
    /// <returns>Subscription with which the observer can be unsubscribed early.</returns>
    public IDisposable Subscribe(IObserver<IList<T>> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);

        // Fast path for non-overlapping windows over RangeSignal<int> - emit arrays directly without combiner
        if ((_skip == 0 || _skip == _count) && typeof(T) == typeof(int))
        {
            // The fast path applies only when T is int and the source is a RangeSignal; otherwise
            // batches go through BufferWitness.
            if (_source is RangeSignal range)
            {
                EmitNonOverlappingRange(range, _count, observer);
                // Every batch and the completion are delivered synchronously before this point, so
                // there is nothing left to cancel.
                return EmptyDisposable.Instance;
            }
        }

        // The witness is both the observer of the source and the handle returned to the caller, so
        // disposing it is what ends the source subscription.
        var witness = new BufferWitness<T>(observer, _count, _skip);
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    private static void EmitNonOverlappingRange(RangeSignal range, int windowSize, IObserver<IList<T>> observer)
    {
        // This reinterpretation has no runtime check; it holds only because T was confirmed to be
        // int before this call.
        var intObserver = Unsafe.As<IObserver<IList<int>>>(observer);
        var start = range.Start;
        var count = range.Count;
        var pos = 0;

        while (pos < count)
        {
            // The last batch may be shorter. For example, Count 10 with window 4 gives batches of
            // 4, 4 and 2.
            var size = Math.Min(windowSize, count - pos);
            var items = new int[size];
            for (var i = 0; i < size; i++)
            {
                // Values are computed rather than read from the range. For example, with start 5
                // and window 4, the second batch is 9, 10, 11, 12.
                items[i] = start + pos + i;
            }

            intObserver.OnNext(items);
            // Advancing by the full window size keeps batches contiguous and non-overlapping.
            pos += windowSize;
        }

        observer.OnCompleted();
    }
}
