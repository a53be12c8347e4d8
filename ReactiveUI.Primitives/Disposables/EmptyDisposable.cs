/*
 * The shared no-op subscription handed back by signals that finish inside Subscribe, so that
 * nothing is left for the caller to cancel.
 */
namespace ReactiveUI.Primitives.Disposables;

/// <summary>
/// A disposable whose <see cref="Dispose"/> does nothing.
/// </summary>
public sealed class EmptyDisposable : IDisposable
{
    /// <summary>The single shared instance.</summary>
    public static readonly EmptyDisposable Instance = new();

    private EmptyDisposable()
    {
    }

    /// <inheritdoc />
    public void Dispose()
    {
    }
}
