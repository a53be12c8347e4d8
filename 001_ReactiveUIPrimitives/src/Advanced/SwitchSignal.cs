using System;
using System.Diagnostics;

using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Synchronous switch-to-latest over a signal of signals. An empty or never-completing
/// source collapses to the matching immutable signal.
/// </summary>
[DebuggerDisplay ("SwitchSignal: Sources = {Sources}")]
public sealed class SwitchSignal<T> : IObservable<T>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SwitchSignal{T}"/> class.
    /// </summary>
    /// <param name="sources">The source observable.</param>
    public SwitchSignal(IObservable<IObservable<T>> sources)
    {
        ArgumentExceptionHelper.ThrowIfNull(sources);
        Sources = sources;
    }

    private IObservable<IObservable<T>> Sources { get; }

    /// <summary>Create an instance.</summary>
    /// <param name="sources">The source for the switch.</param>
    /// <returns>The signal to subscribe to for the switch events.</returns>
    public static IObservable<T> Create(IObservable<IObservable<T>> sources)
    {
        // Needed here because the shortcuts below never reach the constructor's check.
        ArgumentExceptionHelper.ThrowIfNull(sources);
        // An empty source has no inner signal to forward, so it collapses to the shared empty
        // signal.
        if (sources is ImmutableEmptySignal<IObservable<T>>)
        {
            return ImmutableEmptySignal<T>.Instance;
        }

        if (sources is ImmutableNeverSignal<IObservable<T>>)
        {
            return ImmutableNeverSignal<T>.Instance;
        }

        // A fusable source builds its own switch, skipping the wrapper.
        return sources is IMapFusable<IObservable<T>> fusable
            ? fusable.FuseSwitch<T>()
            : new SwitchSignal<T>(sources);
    }

    /// <inheritdoc/>
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        // A null from the range optimizer means it declined; only then does a new witness
        // subscribe.
        return SwitchRangeOptimizer.TrySubscribeRanges(Sources, observer) ??
               new SwitchWitness<T>(observer).Run(Sources);
    }
}
