/*
 * Subscribes now, or on the current thread's trampoline when the source needs it and this thread
 * runs no trampoline yet.
 */
namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Chooses where a subscription runs.
/// </summary>
internal static class SubscriptionScheduling
{
    /// <summary>Runs <paramref name="subscribe"/> now or on a new current-thread trampoline.</summary>
    /// <param name="requiresTrampoline">Whether the source must be subscribed on the trampoline.</param>
    /// <param name="state">The state for <paramref name="subscribe"/>.</param>
    /// <param name="subscribe">Subscribes and returns the subscription.</param>
    /// <returns>The subscription.</returns>
    internal static IDisposable NowOrOnTrampoline<TState>(bool requiresTrampoline, TState state, Func<TState, IDisposable> subscribe) =>
        requiresTrampoline && CurrentThreadSequencer.IsScheduleRequired
            ? CurrentThreadSequencer.RunTrampoline(state, subscribe)
            : subscribe(state);
}
