using System.Diagnostics;
using System.Runtime.CompilerServices;

using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>Represents an observable sequence that passes elements through a predicate and fuses with an ancestor filter.</summary>
/// <typeparam name="T">The type of elements in the sequence.</typeparam>
[DebuggerDisplay("FusedKeepSignal: Source = {" + nameof(_source) + "}")]
public sealed class FusedKeepSignal<T> : IRequireCurrentThread<T>, IInlineSignal<T>
{
    private readonly IObservable<T> _source;
    private readonly Func<T, bool> _predicate;

    /// <summary>
    /// Initializes a new instance of the <see cref="FusedKeepSignal{T}" /> class.
    /// </summary>
    /// <param name="source">Source.</param>
    /// <param name="predicate">The predicate.</param>
    public FusedKeepSignal(IObservable<T> source, Func<T, bool> predicate)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(predicate, nameof(predicate));

        _source = source;
        _predicate = predicate;
    }

    // Exposes the source and predicate within this assembly for fusion.
    internal IObservable<T> Source => _source;

    internal Func<T, bool> Predicate => _predicate;

    /// <summary>Creates or fuses a signal containing elements that pass the specified predicate.</summary>
    /// <param name="source">The upstream observable sequence.</param>
    /// <param name="predicate">A function to test each element for a condition.</param>
    /// <returns>An observable sequence that contains elements from the source sequence that pass the predicate.</returns>
    public static IObservable<T> Create(IObservable<T> source, Func<T, bool> predicate)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(predicate, nameof(predicate));

        // Two stacked filters collapse into one step holding both predicates, the earlier
        // predicate first, so each item is tested in the order the filters were applied.
        return source switch
        {
            ImmutableEmptySignal<T> => source,
            ImmutableNeverSignal<T> => source,
            FusedKeepSignal<T> existing => new KeepKeepSignal<T>(existing.Source, existing.Predicate, predicate),
            IMapFusable<T> fusable => fusable.FuseKeep(predicate),
            _ => new FusedKeepSignal<T>(source, predicate),
        };
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsRequiredSubscribeOnCurrentThread()
        => DirectSequenceEmission.RequiresCurrentThread(_source);

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));

        // The first callback is reached by reinterpreting the predicate as a Func<int, bool>,
        // which only holds when the direct path has found an int-typed source; the second callback
        // covers every other in-memory source.
        if (DirectSequenceEmission.TrySubscribeFiltered<T, Func<T, bool>>(
            _source,
            _predicate,
            static (item, pred) => Unsafe.As<Func<int, bool>>(pred)(item),
            static (item, pred) => pred(item),
            observer))
        {
            // A direct emission has already run to completion, so there is no upstream
            // subscription left to cancel.
            return EmptyDisposable.Instance;
        }

        // The witness is created before the upstream subscribe so items emitted synchronously are
        // filtered too.
        FusedKeepWitness<T> witness = new(observer, _predicate);
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(Action<T> onNext, Action<Exception> onError, Action onCompleted)
    {
        DirectObserverCallbacks<T> callbacks = DirectSequenceEmission.ValidateCallbacks(onNext, onError, onCompleted);

        // Only the int-range shortcut exists for callbacks; other sources fall through to the
        // witness path below.
        if (DirectSequenceEmission.TrySubscribeRangeFilteredCallbacks<T, Func<T, bool>>(
            _source,
            _predicate,
            static (item, pred) => Unsafe.As<Func<int, bool>>(pred)(item),
            callbacks))
        {
            return EmptyDisposable.Instance;
        }

        return Subscribe(new EmptyWitness<T>(onNext, onError, onCompleted));
    }
}
