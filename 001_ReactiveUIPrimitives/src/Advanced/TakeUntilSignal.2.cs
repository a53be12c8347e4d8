using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>Multi-shot signal that completes the source stream when another stream signals.</summary>
/// <typeparam name="T">The element type.</typeparam>
/// <typeparam name="TOther">The element type of the control observable.</typeparam>
[DebuggerDisplay("TakeUntilSignal: Source = {_source}")]
public sealed class TakeUntilSignal<T, TOther> : IObservable<T>
{
    private readonly IObservable<T> _source;
    private readonly IObservable<TOther> _other;

    /// <summary>Initializes a new instance of the <see cref="TakeUntilSignal{T, TOther}"/> class.</summary>
    /// <param name="source">The source stream.</param>
    /// <param name="other">The control stream.</param>
    public TakeUntilSignal(IObservable<T> source, IObservable<TOther> other)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(other, nameof(other));

        _source = source;
        _other = other;
    }

    /// <summary>
    /// Factory that fuses trivial stop conditions before creating a subscription.
    /// </summary>
    /// <param name="source">The source stream.</param>
    /// <param name="other">The control stream.</param>
    /// <returns>An <see cref="IObservable{T}"/>.</returns>
    public static IObservable<T> Create(IObservable<T> source, IObservable<TOther> other)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(other, nameof(other));
        // A control stream that never emits a value can never stop the source.
        if (other is ImmutableEmptySignal<TOther> or ImmutableNeverSignal<TOther>)
        {
            return source switch
            {
                ImmutableEmptySignal<T> or ImmutableNeverSignal<T> or RangeSignal or ImmediateReturnSignal<T> => source,
                _ => new TakeUntilSignal<T, TOther>(source, other)
            };
        }

        return new TakeUntilSignal<T, TOther>(source, other);
    }

    /// <summary>Adds cancellation-token completion without identity fusion for the same token.</summary>
    /// <param name="source">The source stream.</param>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>An <see cref="IObservable{T}"/>.</returns>
    public static IObservable<T> CreateWithCancellation(
        IObservable<T> source,
        CancellationToken cancellationToken)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        // An already cancelled token yields an immediate completion without subscribing to the
        // source.
        if (cancellationToken.IsCancellationRequested)
        {
            return ImmutableEmptySignal<T>.Instance;
        }

        // A token that can never be cancelled cannot stop the source, and an empty source has
        // nothing to cut short.
        if (!cancellationToken.CanBeCanceled || source is ImmutableEmptySignal<T>)
        {
            return source;
        }

        return new TakeUntilSignal<T, RxVoid>(source, new CancellationSignal(cancellationToken));
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));

        // The trampoline is used if either stream needs current-thread scheduling.
        if ((CurrentThreadRequirement.IsRequired<T>(_source) || CurrentThreadRequirement.IsRequired<TOther>(_other))
            && CurrentThreadSequencer.IsScheduleRequired)
        {
            return CurrentThreadSequencer.RunTrampoline(
                (this, observer),
                static s => s.Item1.SubscribeCore(s.Item2));
        }

        return SubscribeCore(observer);
    }

    private TakeUntilCoordinator<T> SubscribeCore(IObserver<T> observer)
    {
        var coordinator = new TakeUntilCoordinator<T>(observer);
        // The other stream is subscribed first, so a control stream that signals synchronously
        // stops everything before the source starts.
        coordinator.Add(_other.Subscribe(new TakeUntilOtherWitness<T, TOther>(coordinator)));

        // Stop here if the control stream has already ended the output, so the source is never
        // subscribed.
        if (coordinator.IsStopped)
        {
            return coordinator;
        }

        coordinator.Add(_source.Subscribe(new TakeUntilSourceWitness<T>(coordinator)));
        return coordinator;
    }
}
