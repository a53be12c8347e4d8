/*
 * Lets a sequencer ask a scheduled work item whether it was cancelled, so that it can skip the
 * item instead of running it.
 */
namespace ReactiveUI.Primitives.Disposables;

/// <summary>
/// A disposable that reports whether it has been disposed.
/// </summary>
public interface IsDisposed : IDisposable
{
    /// <summary>Gets a value indicating whether the object has been disposed.</summary>
    bool IsDisposed { get; }
}
