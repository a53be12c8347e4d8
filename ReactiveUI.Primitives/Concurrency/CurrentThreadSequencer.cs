/*
 * The current-thread trampoline. The first piece of work on a thread starts a trampoline; work
 * scheduled while it runs is queued on that thread instead of running nested, and the trampoline
 * runs the queue in due order (waiting for an item that is not yet due) before it returns.
 */
namespace ReactiveUI.Primitives.Concurrency;

/// <summary>
/// Runs work on the current thread's trampoline.
/// </summary>
public sealed class CurrentThreadSequencer : ISequencer
{
    [ThreadStatic]
    private static PriorityQueue<IWorkItem, (long Due, long Order)>? _queue;

    [ThreadStatic]
    private static long _order;

    internal CurrentThreadSequencer()
    {
    }

    /// <summary>Gets a value indicating whether this thread runs no trampoline yet.</summary>
    public static bool IsScheduleRequired => _queue is null;

    /// <inheritdoc />
    public DateTimeOffset Now => DateTimeOffset.UtcNow;

    /// <inheritdoc />
    public long Timestamp => Stopwatch.GetTimestamp();

    /// <summary>Runs <paramref name="func"/> on a new trampoline, then everything queued on it meanwhile.</summary>
    /// <param name="state">The state for <paramref name="func"/>.</param>
    /// <param name="func">The first piece of work.</param>
    /// <returns>What <paramref name="func"/> returned.</returns>
    public static TResult RunTrampoline<TState, TResult>(TState state, Func<TState, TResult> func)
    {
        ArgumentExceptionHelper.ThrowIfNull(func);
        var queue = _queue = new PriorityQueue<IWorkItem, (long Due, long Order)>();
        try
        {
            var result = func(state);
            while (queue.TryDequeue(out var item, out var due))
            {
                Sequencer.WaitUntil(due.Due);
                Sequencer.Run(item);
            }

            return result;
        }
        finally
        {
            _queue = null;
        }
    }

    /// <inheritdoc />
    public void Schedule(IWorkItem item) => Schedule(item, Stopwatch.GetTimestamp());

    /// <inheritdoc />
    public void Schedule(IWorkItem item, long dueTimestamp)
    {
        ArgumentExceptionHelper.ThrowIfNull(item);
        if (_queue is { } queue)
        {
            queue.Enqueue(item, (dueTimestamp, _order++));
            return;
        }

        RunTrampoline((item, dueTimestamp), static s =>
        {
            Sequencer.WaitUntil(s.dueTimestamp);
            Sequencer.Run(s.item);
            return 0;
        });
    }
}
