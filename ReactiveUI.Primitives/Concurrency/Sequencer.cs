/*
 * The shared sequencers and the time arithmetic the time operators use: a negative span counts as
 * zero, and a span turns into a due timestamp in Stopwatch ticks.
 */
namespace ReactiveUI.Primitives.Concurrency;

/// <summary>
/// Shared sequencers and helpers.
/// </summary>
public static class Sequencer
{
    /// <summary>Gets the sequencer that runs work at once on the calling thread.</summary>
    public static ISequencer Immediate { get; } = new ImmediateSequencer();

    /// <summary>Gets the sequencer that runs work on the current thread's trampoline.</summary>
    public static ISequencer CurrentThread { get; } = new CurrentThreadSequencer();

    /// <summary>Returns the span, or zero when it is negative.</summary>
    /// <param name="timeSpan">The span.</param>
    /// <returns>The normalized span.</returns>
    public static TimeSpan Normalize(TimeSpan timeSpan) => timeSpan < TimeSpan.Zero ? TimeSpan.Zero : timeSpan;

    /// <summary>Runs the item on <paramref name="sequencer"/> at its due timestamp, or at once when that has passed.</summary>
    /// <param name="sequencer">The sequencer.</param>
    /// <param name="item">The work item, due at a timestamp in <see cref="Stopwatch"/> ticks.</param>
    internal static void Schedule(ISequencer sequencer, ScheduledItem<long> item)
    {
        if (item.DueTime <= sequencer.Timestamp)
        {
            sequencer.Schedule(item);
            return;
        }

        sequencer.Schedule(item, item.DueTime);
    }

    /// <summary>Returns the timestamp <paramref name="delay"/> after <paramref name="timestamp"/>.</summary>
    /// <param name="timestamp">The start, in <see cref="Stopwatch"/> ticks.</param>
    /// <param name="delay">The delay.</param>
    /// <returns>The due timestamp, in <see cref="Stopwatch"/> ticks.</returns>
    internal static long DueTimestamp(long timestamp, TimeSpan delay)
    {
        var ticks = Normalize(delay).TotalSeconds * Stopwatch.Frequency;
        return ticks >= long.MaxValue - timestamp ? long.MaxValue : timestamp + (long)Math.Ceiling(ticks);
    }

    /// <summary>Runs the item unless it has been disposed.</summary>
    /// <param name="item">The work item.</param>
    internal static void Run(IWorkItem item)
    {
        if (item is not IsDisposed { IsDisposed: true })
        {
            item.Execute();
        }
    }

    /// <summary>Blocks the calling thread until <paramref name="dueTimestamp"/>.</summary>
    /// <param name="dueTimestamp">The due timestamp, in <see cref="Stopwatch"/> ticks.</param>
    internal static void WaitUntil(long dueTimestamp)
    {
        var remaining = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), dueTimestamp);
        if (remaining > TimeSpan.Zero)
        {
            Thread.Sleep(remaining);
        }
    }
}
