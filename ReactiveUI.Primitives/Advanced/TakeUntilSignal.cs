/*
 * Ends a source stream when a second stream signals or a cancellation token fires. The two factory
 * methods first look for cases where no wrapper is needed. One case is a source and an other
 * stream of the listed built-in types. Another is a token that is already cancelled or can never
 * be cancelled. When a subscription does start, it may be deferred to the trampoline. Both streams
 * then report to one shared TakeUntilCoordinator, with the other stream always subscribed before
 * the source.
 */
using System;
using System.Diagnostics;
using System.Threading;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Stop the source when another observable signals.
/// </summary>
/// <typeparam name="T">The item type.</typeparam>
/// <typeparam name="TOther">The signal type.</typeparam>
/// <seealso cref="IObservable{T}"/>
[DebuggerDisplay("TakeUntilSignal: Source = {_source}")]
public sealed class TakeUntilSignal<T, TOther> : IObservable<T>
{
    private readonly IObservable<T> _source;
    private readonly IObservable<TOther> _other;

    /// <summary>
    /// Initializes a new instance of the <see cref="TakeUntilSignal{T, TOther}"/> class.
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="other">The cancellation signal.</param>
    public TakeUntilSignal(IObservable<T> source, IObservable<TOther> other)
    {
        // The constructor is public, so a direct call always builds the wrapper and skips the
        // shortcuts in Create.
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(other, nameof(other));
        _source = source;
        _other = other;
    }

    /// <summary>
    /// Creates a observable that will stop at the first signal publish on the other.
    /// </summary>
    /// <param name="source">The source observable.</param>
    /// <param name="other">The other observable.</param>
    /// <returns>A new observable.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="other"/> is <c>null</c>.</exception>
    public static IObservable<T> Create(IObservable<T> source, IObservable<TOther> other)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(other, nameof(other));

        // Only the shared Empty and Never signal types of TOther count here. Any other stream,
        // even one that emits at once, always gets the wrapper.
        var otherNeverEmits = other is ImmutableEmptySignal<TOther> or ImmutableNeverSignal<TOther>;
        if (otherNeverEmits)
        {
            var sourceIsBuiltIn = source is
                ImmutableEmptySignal<T> or
                ImmutableNeverSignal<T> or
                RangeSignal or
                ImmediateReturnSignal<T>;
            // For example, a RangeSignal source paired with an ImmutableNeverSignal other is
            // returned as it is, with no wrapper allocated.
            if (sourceIsBuiltIn)
            {
                return source;
            }
        }

        return new TakeUntilSignal<T, TOther>(source, other);
    }

    /// <summary>
    /// Creates a observable that will stop at the cancellation token.
    /// </summary>
    /// <param name="source">The source observable.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>A new observable.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is <c>null</c>.</exception>
    public static IObservable<T> CreateWithCancellation(IObservable<T> source, CancellationToken cancellationToken)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));

        // It's already cancelled.
        if (cancellationToken.IsCancellationRequested)
        {
            // Direct alloc avoidance
            return ImmutableEmptySignal<T>.Instance;
        }

        // It can't become cancelled, or it's already finite.
        if (!cancellationToken.CanBeCanceled || source is ImmutableEmptySignal<T>)
        {
            // A token such as CancellationToken.None reports CanBeCanceled as false, so the source
            // is passed back unchanged.
            return source;
        }

        // The token is wrapped in a CancellationSignal, which takes the place of the other stream
        // with RxVoid items.
        return new TakeUntilSignal<T, RxVoid>(source, new CancellationSignal(cancellationToken));
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));

        // The trampoline is used if either stream requires it. The tuple state and the static
        // lambda avoid allocating a closure.
        var requiresTrampoline = DirectSequenceEmission.RequiresCurrentThread(_source)
            || DirectSequenceEmission.RequiresCurrentThread(_other);
        return SubscriptionScheduling.NowOrOnTrampoline(
            requiresTrampoline,
            (this, observer),
            static s => s.Item1.SubscribeCore(s.Item2));
    }

    private TakeUntilCoordinator<T> SubscribeCore(IObserver<T> observer)
    {
        var coordinator = new TakeUntilCoordinator<T>(observer);
        // The other stream is subscribed first. A signal raised during that call stops the
        // coordinator before the source is ever subscribed.
        coordinator.Add(_other.Subscribe(new TakeUntilOtherWitness<T, TOther>(coordinator)));

        // Avoid allocations if "finishing" already.
        if (coordinator.IsStopped)
        {
            return coordinator;
        }

        // Both subscriptions are added to the same coordinator that the witnesses report to.
        coordinator.Add(_source.Subscribe(new TakeUntilSourceWitness<T>(coordinator)));
        return coordinator;
    }
}
