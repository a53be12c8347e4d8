/*
 * Stand-in for DisposableAsync of the library's separate async package, which cannot be had here:
 * only the shared no-op Empty that the bridge generators' emitted code returns.
 */
namespace ReactiveUI.Primitives.Async.Disposables;

/// <summary>Asynchronous disposables (stand-in).</summary>
public static class DisposableAsync
{
    /// <summary>Gets an asynchronous disposable that does nothing.</summary>
    public static IAsyncDisposable Empty { get; } = new EmptyAsyncDisposable();

    private sealed class EmptyAsyncDisposable : IAsyncDisposable
    {
        public ValueTask DisposeAsync() => default;
    }
}
