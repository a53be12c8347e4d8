/*
 * Runs items on the thread pool; an item with a due time is queued there when it falls due.
 */
namespace ReactiveUI.Primitives.Concurrency;

/// <summary>
/// The thread-pool sequencer.
/// </summary>
public sealed class ThreadPoolSequencer : ISequencer
{
    /// <summary>The single shared instance.</summary>
    public static readonly ThreadPoolSequencer Instance = new();

    private ThreadPoolSequencer()
    {
    }

    /// <inheritdoc />
    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    /// <inheritdoc />
    public long Timestamp => Stopwatch.GetTimestamp();

    /// <inheritdoc />
    public void Schedule(IWorkItem item)
    {
        ArgumentExceptionHelper.ThrowIfNull(item);
        ThreadPool.UnsafeQueueUserWorkItem(static item => Sequencer.Run(item), item, preferLocal: false);
    }

    /// <inheritdoc />
    public void Schedule(IWorkItem item, long dueTimestamp)
    {
        ArgumentExceptionHelper.ThrowIfNull(item);
        var delay = Stopwatch.GetElapsedTime(Stopwatch.GetTimestamp(), dueTimestamp);
        if (delay <= TimeSpan.Zero)
        {
            Schedule(item);
            return;
        }

        Task.Delay(delay).ContinueWith(static (_, state) => Sequencer.Run((IWorkItem)state!), item, TaskScheduler.Default);
    }
}
