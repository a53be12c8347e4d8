/*
 * The scheduling contract of the time operators. Timestamps count Stopwatch ticks
 * (Stopwatch.Frequency a second), so a due time is a timestamp, not a TimeSpan.
 */
namespace ReactiveUI.Primitives.Concurrency;

/// <summary>
/// Runs work items, now or at a due timestamp.
/// </summary>
public interface ISequencer
{
    /// <summary>Gets the current time.</summary>
    DateTimeOffset Now { get; }

    /// <summary>Gets the current timestamp, in <see cref="Stopwatch"/> ticks.</summary>
    long Timestamp { get; }

    /// <summary>Gets a value indicating whether the sequencer runs work on the calling thread at once.</summary>
    bool IsImmediate => false;

    /// <summary>Runs the item as soon as possible.</summary>
    /// <param name="item">The work item.</param>
    void Schedule(IWorkItem item);

    /// <summary>Runs the item when <see cref="Timestamp"/> reaches <paramref name="dueTimestamp"/>.</summary>
    /// <param name="item">The work item.</param>
    /// <param name="dueTimestamp">The due timestamp, in <see cref="Stopwatch"/> ticks.</param>
    void Schedule(IWorkItem item, long dueTimestamp);
}

/// <summary>
/// A unit of work that a sequencer runs.
/// </summary>
public interface IWorkItem
{
    /// <summary>Runs the work.</summary>
    void Execute();
}
