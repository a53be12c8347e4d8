/*
 * Cancels a token source that another thread may be disposing, turning the ObjectDisposedException
 * from that race into a false result so callers can branch instead of catching.
 */
namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Helpers for safe cancellation when another thread may be disposing concurrently.
/// <see cref="CancellationTokenSource.Cancel()"/> can throw <see cref="ObjectDisposedException"/>
/// when the source has been disposed between a check and the Cancel call.
/// </summary>
internal static class CancellationRaceHelper
{
    /// <summary>
    /// Cancels the supplied <see cref="CancellationTokenSource"/>, suppressing
    /// <see cref="ObjectDisposedException"/> if a concurrent Dispose has already disposed the
    /// CTS. Returns <see langword="true"/> if the Cancel call succeeded (the CTS was alive
    /// at the time of the call), <see langword="false"/> if the CTS had been disposed by a
    /// concurrent path before the Cancel call could complete.
    /// </summary>
    /// <param name="cts">Source to cancel.</param>
    /// <returns><see langword="true"/> if Cancel completed; <see langword="false"/> if the CTS had been disposed concurrently.</returns>
    internal static bool TryCancel(CancellationTokenSource cts)
    {
        try
        {
            // A disposed check beforehand would not help, because disposal can still land between
            // the check and this call; only the catch covers that window.
            cts.Cancel();
            return true;
        }
        catch (ObjectDisposedException)
        {
            // Only ObjectDisposedException is swallowed, so an AggregateException thrown by
            // registered callbacks still reaches the caller.
            return false;
        }
    }
}
