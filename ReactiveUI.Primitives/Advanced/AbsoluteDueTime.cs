/*
 * Turns an absolute due time into a relative delay at subscription time and picks the signal that
 * serves the observer. The delay-start and shift signals both call this, differing only in the
 * factory they pass.
 */
using ReactiveUI.Primitives.Concurrency;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Provides common extracted behavior for shift and start signals.
/// </summary>
internal static class AbsoluteDueTime
{
    /// <summary>
    /// Subscribes the observer to the shifted/delayed input signal.
    /// </summary>
    /// <typeparam name="T">Type of the items in the source signal.</typeparam>
    /// <param name="source">Source sequence to signal.</param>
    /// <param name="dueTime">Absolute time to wait to signal.</param>
    /// <param name="scheduler">Scheduler to run signals on.</param>
    /// <param name="observer">Observer to signal for.</param>
    /// <param name="relative">Relative signal creator.</param>
    /// <returns>Disposable object through which the subscription can be terminated.</returns>
    internal static IDisposable Subscribe<T>(
        IObservable<T> source,
        DateTimeOffset dueTime,
        ISequencer scheduler,
        IObserver<T> observer,
        Func<IObservable<T>, TimeSpan, ISequencer, IObservable<T>> relative)
    {
        // The scheduler's Now is read at subscribe time, not at construction. For example, a due
        // time five seconds after scheduler.Now gives a 5 second TimeSpan, which then goes through
        // Sequencer.Normalize.
        var normalized = Sequencer.Normalize(dueTime - scheduler.Now);
        // The typeof check limits this path to int elements. For such a source, both callers end
        // up here alike, whatever factory they supplied.
        if (source is RangeSignal range && typeof(T) == typeof(int))
        {
            // Optimize for range with asynchronous scheduler
            return new ShiftedRangeSignal<T>(range, normalized, scheduler).Subscribe(observer);
        }

        // Every other source uses the caller's factory with the same normalized delay and
        // scheduler.
        return relative(source, normalized, scheduler).Subscribe(observer);
    }
}
