/*
 * Builds scheduled items that run a state-carrying action at an absolute due time. The
 * four-argument overload supplies Comparer<TAbsolute>.Default and forwards to the five-argument
 * one. That overload checks its inputs and folds the scheduler, state and action into one callback
 * for the ScheduledItem<TAbsolute> constructor.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Concurrency;

/// <summary>
/// Provides factory methods for scheduled actions.
/// </summary>
public static class ScheduledItem
{
    /// <summary>
    /// Creates an action scheduled for execution at the specified absolute time.
    /// </summary>
    /// <typeparam name="TAbsolute">The type of the absolute time.</typeparam>
    /// <typeparam name="TValue">The type of value used for the state.</typeparam>
    /// <param name="scheduler">The scheduler to execute the action on.</param>
    /// <param name="state">The value to use as the state.</param>
    /// <param name="action">The action to call against the scheduler.</param>
    /// <param name="dueTime">The time when the action is due.</param>
    /// <param name="comparer">The comparer to use.</param>
    /// <returns>A new scheduled action.</returns>
    public static ScheduledItem<TAbsolute> Create<TAbsolute, TValue>(
        ISequencer scheduler,
        TValue state,
        Func<ISequencer, TValue, IDisposable> action,
        TAbsolute dueTime,
        IComparer<TAbsolute> comparer)
    where TAbsolute : IComparable<TAbsolute>
    {
        // Scheduler and action are checked here because the closure below only uses them when the
        // item runs. A null would otherwise show up later inside the scheduler instead of at the
        // call site.
        if (scheduler is null)
        {
            throw new ArgumentNullException(nameof(scheduler));
        }

        if (action is null)
        {
            throw new ArgumentNullException(nameof(action));
        }

        // The closure ignores the argument it is handed and calls action with the captured
        // scheduler and state. So the item always runs against the scheduler given to Create.
        // State is not checked and is passed through as given, null included.
        return new ScheduledItem<TAbsolute>(
            dueTime,
            comparer,
            _ => action.Invoke(scheduler, state));
    }

    /// <summary>
    /// Creates an action scheduled for execution at the specified absolute time.
    /// </summary>
    /// <typeparam name="TAbsolute">The type of the absolute time.</typeparam>
    /// <typeparam name="TValue">The type of value used for the state.</typeparam>
    /// <param name="scheduler">The scheduler to execute the action on.</param>
    /// <param name="state">The value to use as the state.</param>
    /// <param name="action">The action to call against the scheduler.</param>
    /// <param name="dueTime">The time when the action is due.</param>
    /// <returns>A new scheduled action.</returns>
    /// <exception cref="System.ArgumentNullException">scheduler.</exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ScheduledItem<TAbsolute> Create<TAbsolute, TValue>(
        ISequencer scheduler,
        TValue state,
        Func<ISequencer, TValue, IDisposable> action,
        TAbsolute dueTime)
    where TAbsolute : IComparable<TAbsolute> => Create(scheduler, state, action, dueTime, Comparer<TAbsolute>.Default);
}
