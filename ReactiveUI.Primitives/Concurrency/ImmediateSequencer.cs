/*
 * Runs each item at once on the calling thread; an item with a due time blocks the calling thread
 * until it falls due.
 */
namespace ReactiveUI.Primitives.Concurrency;

/// <summary>
/// The sequencer behind <see cref="Sequencer.Immediate"/>.
/// </summary>
internal sealed class ImmediateSequencer : ISequencer
{
    /// <inheritdoc />
    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    /// <inheritdoc />
    public long Timestamp => Stopwatch.GetTimestamp();

    /// <inheritdoc />
    public bool IsImmediate => true;

    /// <inheritdoc />
    public void Schedule(IWorkItem item) => Sequencer.Run(item);

    /// <inheritdoc />
    public void Schedule(IWorkItem item, long dueTimestamp)
    {
        Sequencer.WaitUntil(dueTimestamp);
        Sequencer.Run(item);
    }
}
