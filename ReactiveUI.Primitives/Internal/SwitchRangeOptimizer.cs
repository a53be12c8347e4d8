/*
 * Switch over a list of int ranges: each range runs to its end inside its own Subscribe, before the
 * next one arrives, so switching gives every range in turn and then completes. That is emitted
 * directly; any other outer source is declined.
 */
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Direct emission of a switch over synchronous ranges.
/// </summary>
internal static class SwitchRangeOptimizer
{
    /// <summary>Emits the ranges of a list outer source one after the other.</summary>
    /// <param name="sources">The outer source.</param>
    /// <param name="observer">The observer.</param>
    /// <returns><see langword="true"/> when the switch was emitted; <see langword="false"/> when declined.</returns>
    internal static bool TrySubscribeRanges<T>(IObservable<IObservable<T>> sources, IObserver<T> observer)
    {
        if (typeof(T) != typeof(int)
            || sources is not FromEnumerableSignal<IObservable<T>> list
            || !list.TryGetReadOnlyValues(out var inners))
        {
            return false;
        }

        for (var i = 0; i < inners.Count; i++)
        {
            if (inners[i] is not RangeSignal)
            {
                return false;
            }
        }

        // T is int, so the observer can take the raw values.
        var values = Unsafe.As<IObserver<int>>(observer);
        for (var i = 0; i < inners.Count; i++)
        {
            var range = (RangeSignal)(object)inners[i];
            for (var j = 0; j < range.Count; j++)
            {
                values.OnNext(range.Start + j);
            }
        }

        observer.OnCompleted();
        return true;
    }
}
