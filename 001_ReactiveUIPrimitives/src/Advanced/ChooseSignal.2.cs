using System.Diagnostics;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Combined project/filter stream that signals only values accepted by a tuple decision.
/// </summary>
/// <typeparam name="TIn">Source value type.</typeparam>
/// <typeparam name="TOut">Output value type.</typeparam>
[DebuggerDisplay("ChooseSignal<{typeof(TIn).Name,nq}>")]
public sealed class ChooseSignal<TIn, TOut> : IObservable<TOut>
{
    private readonly IObservable<TIn> _source;
    private readonly Func<TIn, (bool accepted, TOut value)> _chooser;

    /// <summary>
    /// Initializes a new instance of the <see cref="ChooseSignal{TIn, TOut}"/> class.
    /// </summary>
    /// <param name="source">Source sequence.</param>
    /// <param name="chooser">Projection and filter delegate.</param>
    public ChooseSignal(IObservable<TIn> source, Func<TIn, (bool accepted, TOut value)> chooser)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(chooser, nameof(chooser));

        _source = source;
        _chooser = chooser;
    }

    /// <summary>
    /// Creates a chooser while preserving known trivial sources.
    /// </summary>
    /// <param name="source">Source sequence.</param>
    /// <param name="chooser">Projection and filter delegate.</param>
    /// <returns>A choosing sequence.</returns>
    public static IObservable<TOut> Create(
        IObservable<TIn> source,
        Func<TIn, (bool accepted, TOut value)> chooser)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(chooser, nameof(chooser));

        // Empty and never sources map to the shared instances of the output type, since neither
        // ever calls the chooser; the chooser is still null-checked first so both paths reject the
        // same input.
        IObservable<TOut> result = source switch
        {
            ImmutableEmptySignal<TIn> => ImmutableEmptySignal<TOut>.Instance,
            ImmutableNeverSignal<TIn> => ImmutableNeverSignal<TOut>.Instance,
            _ => new ChooseSignal<TIn, TOut>(source, chooser)
        };
        return result;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<TOut> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));

        // The witness is built before subscribing so a source that signals synchronously during
        // Subscribe already has a downstream to deliver to.
        var witness = new ChooseWitness<TIn, TOut>(observer, _chooser);
        // The subscription is handed over after Subscribe returns; if the witness stopped in the
        // meantime, disposal of that subscription is left to WitnessLifetime.
        witness.SetSubscription(_source.Subscribe(witness));
        // Returning the witness lets the caller's Dispose stop delivery and release the source
        // subscription together.
        return witness;
    }
}
