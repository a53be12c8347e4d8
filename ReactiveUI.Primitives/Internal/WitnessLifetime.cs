/*
 * The stop flag and upstream subscription of a witness, kept in the witness's own fields and
 * updated here by reference. The first terminal event or disposal sets the flag; a terminal event
 * reaches downstream once, then the subscription is released. A subscription handed over after
 * the stop is disposed at once. The released slot holds EmptyDisposable.Instance as its marker.
 */
namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Lifetime helpers shared by witnesses that keep a stop flag and an upstream subscription.
/// </summary>
internal static class WitnessLifetime
{
    /// <summary>Returns whether the witness has stopped.</summary>
    /// <param name="stopped">The stop flag.</param>
    /// <returns><see langword="true"/> after a terminal event or disposal.</returns>
    internal static bool IsStopped(ref int stopped) => Volatile.Read(ref stopped) != 0;

    /// <summary>Stores the upstream subscription, or disposes it when the witness has stopped.</summary>
    /// <param name="stopped">The stop flag.</param>
    /// <param name="subscription">The subscription field.</param>
    /// <param name="value">The upstream subscription.</param>
    internal static void SetSubscription(ref int stopped, ref IDisposable? subscription, IDisposable value)
    {
        if (Interlocked.CompareExchange(ref subscription, value, null) is not null)
        {
            // Already released (or already set): the late subscription is not kept.
            value.Dispose();
            return;
        }

        // A stop that ran between the caller's Subscribe and this store could not see the value.
        if (IsStopped(ref stopped))
        {
            Release(ref subscription);
        }
    }

    /// <summary>Stops the witness and disposes the upstream subscription.</summary>
    /// <param name="stopped">The stop flag.</param>
    /// <param name="subscription">The subscription field.</param>
    internal static void Dispose(ref int stopped, ref IDisposable? subscription)
    {
        Volatile.Write(ref stopped, 1);
        Release(ref subscription);
    }

    /// <summary>Sends the error downstream once, then releases the subscription.</summary>
    /// <param name="stopped">The stop flag.</param>
    /// <param name="subscription">The subscription field.</param>
    /// <param name="observer">The downstream observer.</param>
    /// <param name="error">The error.</param>
    internal static void Error<T>(ref int stopped, ref IDisposable? subscription, IObserver<T> observer, Exception error)
    {
        if (Interlocked.Exchange(ref stopped, 1) != 0)
        {
            return;
        }

        try
        {
            observer.OnError(error);
        }
        finally
        {
            Release(ref subscription);
        }
    }

    /// <summary>Sends completion downstream once, then releases the subscription.</summary>
    /// <param name="stopped">The stop flag.</param>
    /// <param name="subscription">The subscription field.</param>
    /// <param name="observer">The downstream observer.</param>
    internal static void Complete<T>(ref int stopped, ref IDisposable? subscription, IObserver<T> observer)
    {
        if (Interlocked.Exchange(ref stopped, 1) != 0)
        {
            return;
        }

        try
        {
            observer.OnCompleted();
        }
        finally
        {
            Release(ref subscription);
        }
    }

    private static void Release(ref IDisposable? subscription) =>
        Interlocked.Exchange(ref subscription, EmptyDisposable.Instance)?.Dispose();
}
