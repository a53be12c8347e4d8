using System;
using System.Diagnostics;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;
namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// The <c>Switch</c> operator, backed by <see cref="SwitchWitness{T}"/>. It wraps an
/// <c>IObservable&lt;IObservable&lt;T&gt;&gt;</c> so that only the
/// latest inner observable's values flow to the observer.
/// </summary>
/// <typeparam name="T">The type of the values transformed by the switch operator.</typeparam>
[DebuggerDisplay("SwitchSignal: Sources = {Sources}")]
public sealed class SwitchSignal<T> : IObservable<T>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="SwitchSignal{T}"/> class.
    /// </summary>
    /// <param name="sources">The sources to switch over.</param>
    /// <exception cref="ArgumentNullException"><paramref name="sources"/> is null.</exception>
    public SwitchSignal(IObservable<IObservable<T>> sources)
    {
        ArgumentExceptionHelper.ThrowIfNull(sources, nameof(sources));

        Sources = sources;
    }

    private IObservable<IObservable<T>> Sources { get; }

    /// <summary>
    /// Creates a <see cref="SwitchSignal{T}"/> that switches over the
    /// specified sources. If <paramref name="sources"/> is a statically
    /// empty or never observable, it is shared rather than wrapped (so
    /// an empty source never allocates an operator node).
    /// </summary>
    /// <param name="sources">The sources to switch over.</param>
    /// <returns>
    /// A <see cref="SwitchSignal{T}"/> that switches over the
    /// specified sources.
    /// </returns>
    public static IObservable<T> Create(IObservable<IObservable<T>> sources)
    {
        ArgumentExceptionHelper.ThrowIfNull(sources, nameof(sources));

        // An empty outer source can never produce an inner stream, so the result is the shared
        // empty instance for T. This keeps empty input from allocating an operator node.
        if (sources is ImmutableEmptySignal<IObservable<T>>)
        {
            return ImmutableEmptySignal<T>.Instance;
        }
        // A never-ending outer source never produces an inner stream, so the result never signals
        // either. The shared never instance is returned.
        if (sources is ImmutableNeverSignal<IObservable<T>>)
        {
            return ImmutableNeverSignal<T>.Instance;
        }

        // Sources that support map fusion build their own switch. This skips the generic
        // SwitchWitness path entirely.
        if (sources is IMapFusable<IObservable<T>> mapFusable)
        {
            return mapFusable.FuseSwitch<T>();
        }

        // Any other source is wrapped. The null check above means Sources is never null.
        return new SwitchSignal<T>(sources);
    }

    /// <summary>
    /// Notifies the provided observer of the switch-transformed
    /// elements of the source.
    /// </summary>
    /// <param name="observer">The observer to notify of updates.</param>
    /// <returns>
    /// An <see cref="IDisposable"/> handle to the subscription. Dispose of this handle
    /// to unsubscribe the observer.
    /// </returns>
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));

        // When the optimizer handles range-based sources itself, the values are already delivered
        // synchronously. Nothing remains to cancel, so the shared empty disposable is returned.
        if (SwitchRangeOptimizer.TrySubscribeRanges<T>(Sources, observer))
        {
            return EmptyDisposable.Instance;
        }

        // General path: SwitchWitness subscribes to the outer source and forwards only values from
        // the most recently arrived inner stream.
        return new SwitchWitness<T>(observer).Run(Sources);
    }
}
