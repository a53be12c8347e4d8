/*
 * A work item with a due time. Running it calls its action once and keeps what the action
 * returned; disposing it before it runs cancels it, and disposing it later disposes that result.
 * Items order by due time through the comparer given to them.
 */
namespace ReactiveUI.Primitives.Concurrency;

/// <summary>
/// An action scheduled for a due time.
/// </summary>
/// <typeparam name="TAbsolute">The type of the due time.</typeparam>
[DebuggerDisplay("ScheduledItem: DueTime = {DueTime}")]
public sealed class ScheduledItem<TAbsolute> : IWorkItem, IsDisposed, IComparable<ScheduledItem<TAbsolute>>
    where TAbsolute : IComparable<TAbsolute>
{
    private readonly IComparer<TAbsolute> _comparer;
    private Func<ScheduledItem<TAbsolute>, IDisposable>? _action;
    private IDisposable? _result;
    private int _disposed;

    /// <summary>Initializes a new instance of the <see cref="ScheduledItem{TAbsolute}"/> class.</summary>
    /// <param name="dueTime">The due time.</param>
    /// <param name="comparer">Orders due times.</param>
    /// <param name="action">The action; it gets this item and returns what disposing the item disposes.</param>
    public ScheduledItem(TAbsolute dueTime, IComparer<TAbsolute> comparer, Func<ScheduledItem<TAbsolute>, IDisposable> action)
    {
        ArgumentExceptionHelper.ThrowIfNull(action);
        DueTime = dueTime;
        _comparer = comparer;
        _action = action;
    }

    /// <summary>Gets the due time.</summary>
    public TAbsolute DueTime { get; }

    /// <inheritdoc />
    public bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>Runs the action, once, unless the item has been disposed.</summary>
    public void Execute()
    {
        var action = Interlocked.Exchange(ref _action, null);
        if (action is null || IsDisposed)
        {
            return;
        }

        var result = action(this);
        // A Dispose that ran while the action did has not seen the result: it is released here.
        if (Interlocked.CompareExchange(ref _result, result, null) is not null)
        {
            result.Dispose();
        }
    }

    /// <summary>Cancels the item, or disposes what its action returned.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            Interlocked.Exchange(ref _result, EmptyDisposable.Instance)?.Dispose();
        }
    }

    /// <inheritdoc />
    public int CompareTo(ScheduledItem<TAbsolute>? other) =>
        other is null ? 1 : _comparer.Compare(DueTime, other.DueTime);
}
