/*
 * An int range that is emitted, with its completion, once a span has passed. Disposing the
 * subscription before then cancels it, and disposing it during the emission stops it.
 */
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Emits a range after a delay.
/// </summary>
/// <typeparam name="T">The element type, <see cref="int"/>.</typeparam>
[DebuggerDisplay("ShiftedRangeSignal: Range = {_range}")]
public sealed class ShiftedRangeSignal<T> : IObservable<T>
{
    private readonly RangeSignal _range;
    private readonly TimeSpan _delay;
    private readonly ISequencer _sequencer;

    /// <summary>Initializes a new instance of the <see cref="ShiftedRangeSignal{T}"/> class.</summary>
    /// <param name="range">The range.</param>
    /// <param name="delay">How long to wait before emitting.</param>
    /// <param name="sequencer">The sequencer that waits and emits.</param>
    public ShiftedRangeSignal(RangeSignal range, TimeSpan delay, ISequencer sequencer)
    {
        ArgumentExceptionHelper.ThrowIfNull(range);
        ArgumentExceptionHelper.ThrowIfNull(sequencer);
        _range = range;
        _delay = delay;
        _sequencer = sequencer;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        var range = _range;
        // T is int wherever this signal is built.
        var values = Unsafe.As<IObserver<int>>(observer);
        var emit = new ScheduledItem<long>(Sequencer.DueTimestamp(_sequencer.Timestamp, _delay), Comparer<long>.Default, item =>
        {
            for (var i = 0; i < range.Count && !item.IsDisposed; i++)
            {
                values.OnNext(range.Start + i);
            }

            if (!item.IsDisposed)
            {
                observer.OnCompleted();
            }

            return EmptyDisposable.Instance;
        });
        Sequencer.Schedule(_sequencer, emit);
        return emit;
    }
}
