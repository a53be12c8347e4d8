/*
 * Awaits a task's result, then always disposes the given resource asynchronously, even when the
 * task faults or is cancelled.
 */
using System.Diagnostics.CodeAnalysis;

namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Helpers for disposing resources produced by an asynchronous operation once it has completed.
/// </summary>
internal static class AsyncDisposal
{
    [ExcludeFromCodeCoverage]
    internal static async Task<TResult> DisposeAfterAsync<TResource, TResult>(TResource resource, Task<TResult> work)
        where TResource : IAsyncDisposable
    {
        try
        {
            return await work.ConfigureAwait(false);
        }
        finally
        {
            // Disposal runs only after the work completes; an exception thrown here replaces any
            // exception from the work.
            await resource.DisposeAsync().ConfigureAwait(false);
        }
    }
}
