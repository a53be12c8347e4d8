/*
 * Holds several subscriptions and disposes them together. Once disposed, anything added later is
 * disposed at once, so a subscription that arrives after the owner stopped is never kept alive.
 */
namespace ReactiveUI.Primitives.Disposables;

/// <summary>
/// A group of disposables that are disposed together.
/// </summary>
[DebuggerDisplay("MultipleDisposable: Count = {_items.Count}")]
public sealed class MultipleDisposable : IDisposable
{
    private readonly List<IDisposable> _items = [];
    private bool _disposed;

    /// <summary>Adds a disposable, or disposes it at once when the group is already disposed.</summary>
    /// <param name="item">The disposable to add.</param>
    public void Add(IDisposable item)
    {
        lock (_items)
        {
            if (!_disposed)
            {
                _items.Add(item);
                return;
            }
        }

        item.Dispose();
    }

    /// <summary>Disposes every disposable added so far; later calls do nothing.</summary>
    public void Dispose()
    {
        IDisposable[] items;
        lock (_items)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            items = [.. _items];
            _items.Clear();
        }

        // Disposal runs outside the lock, so a subscription whose Dispose calls back into this
        // group cannot deadlock.
        foreach (var item in items)
        {
            item.Dispose();
        }
    }
}
