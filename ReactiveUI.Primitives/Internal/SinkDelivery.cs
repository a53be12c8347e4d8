/*
 * Delivers one value downstream on behalf of a witness. When downstream throws, the witness is
 * disposed so the upstream subscription stops, and the exception goes on to the caller.
 */
namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Value delivery for witnesses.
/// </summary>
internal static class SinkDelivery
{
    /// <summary>Delivers <paramref name="value"/> to <paramref name="observer"/>.</summary>
    /// <param name="observer">The downstream observer.</param>
    /// <param name="value">The value.</param>
    /// <param name="owner">The witness to dispose when downstream throws.</param>
    internal static void Next<T>(IObserver<T> observer, T value, IDisposable owner)
    {
        try
        {
            observer.OnNext(value);
        }
        catch
        {
            owner.Dispose();
            throw;
        }
    }
}
