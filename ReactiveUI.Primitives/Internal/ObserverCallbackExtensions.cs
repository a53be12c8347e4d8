/*
 * Subscribes three callbacks to any signal: a signal that takes callbacks itself gets them
 * directly, any other one gets them wrapped in an EmptyWitness.
 */
using ReactiveUI.Primitives.Advanced;

namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Callback subscription for signals.
/// </summary>
internal static class ObserverCallbackExtensions
{
    /// <summary>Subscribes the callbacks to <paramref name="source"/>.</summary>
    /// <param name="source">The source.</param>
    /// <param name="onNext">Called for each value.</param>
    /// <param name="onError">Called when the source fails.</param>
    /// <param name="onCompleted">Called when the source completes.</param>
    /// <returns>The subscription.</returns>
    internal static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> onError, Action onCompleted) =>
        source is IInlineSignal<T> inline
            ? inline.Subscribe(onNext, onError, onCompleted)
            : source.Subscribe(new EmptyWitness<T>(onNext, onError, onCompleted));
}
