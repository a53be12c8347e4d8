/*
 * Applies a selector to each source element and lets neighbouring operators merge into a single
 * stage. Create maps empty and never sources to result-typed singletons, lets an IMapFusable
 * source absorb the selector, or merges a preceding FusedKeepSignal into a KeepMapSignal. The
 * IMapFusable members let a following map, filter, null filter, type filter, cast or switch fold
 * into one signal built from the original source and selector. Subscribe tries
 * DirectSequenceEmission first and otherwise relays through a FusedMapWitness.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>Represents an observable sequence that projects elements from a source sequence and fuses with an ancestor mapping.</summary>
/// <typeparam name="TSource">The type of elements in the source sequence.</typeparam>
/// <typeparam name="TResult">The type of elements in the projected sequence.</typeparam>
[DebuggerDisplay("FusedMapSignal: Source = {" + nameof(_source) + "}")]
public sealed class FusedMapSignal<TSource, TResult> : IRequireCurrentThread<TResult>, IInlineSignal<TResult>, IMapFusable<TResult>
{
    private readonly IObservable<TSource> _source;
    private readonly Func<TSource, TResult> _selector;

    /// <summary>
    /// Initializes a new instance of the <see cref="FusedMapSignal{TSource, TResult}" /> class.
    /// </summary>
    /// <param name="source">Source.</param>
    /// <param name="selector">The selector.</param>
    public FusedMapSignal(IObservable<TSource> source, Func<TSource, TResult> selector)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(selector, nameof(selector));

        _source = source;
        _selector = selector;
    }

    /// <summary>Creates or fuses a mapped signal.</summary>
    /// <param name="source">The upstream observable sequence.</param>
    /// <param name="selector">A transform function to apply to each element.</param>
    /// <returns>An observable sequence whose elements are the result of invoking the transform function on each element of the source sequence.</returns>
    public static IObservable<TResult> Create(IObservable<TSource> source, Func<TSource, TResult> selector)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(selector, nameof(selector));

        // A FusedKeepSignal source is unwrapped to its own source and predicate, so
        // filter-then-map runs as one KeepMapSignal rather than two chained subscriptions.
        return source switch
        {
            ImmutableEmptySignal<TSource> => ImmutableEmptySignal<TResult>.Instance,
            ImmutableNeverSignal<TSource> => ImmutableNeverSignal<TResult>.Instance,
            IMapFusable<TSource> fusable => fusable.FuseMap(selector),
            FusedKeepSignal<TSource> existing => new KeepMapSignal<TSource, TResult>(existing.Source, existing.Predicate, selector),
            _ => new FusedMapSignal<TSource, TResult>(source, selector),
        };
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsRequiredSubscribeOnCurrentThread()
        => DirectSequenceEmission.RequiresCurrentThread(_source);

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    IObservable<TNext> IMapFusable<TResult>.FuseMap<TNext>(Func<TResult, TNext> nextSelector)
        => new MapMapSignal<TSource, TResult, TNext>(_source, _selector, nextSelector);

    /// <summary>
    /// A following filter becomes a MapKeepSignal built from the original source, this selector and
    /// the predicate.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    IObservable<TResult> IMapFusable<TResult>.FuseKeep(Func<TResult, bool> predicate)
        => new MapKeepSignal<TSource, TResult>(_source, _selector, predicate);

    /// <summary>
    /// TNonNull has no compile-time link to TResult, so the selector delegate is reinterpreted with
    /// Unsafe.As. No new delegate is created and no runtime type check is made.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    IObservable<TNonNull> IMapFusable<TResult>.FuseKeepNotNull<TNonNull>()
        => new MapKeepNotNullSignal<TSource, TNonNull>(_source, Unsafe.As<Func<TSource, TNonNull>>(_selector));

    /// <summary>
    /// Type filtering reads the selector as returning object?, reusing the same delegate instance.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    IObservable<TTarget> IMapFusable<TResult>.FuseKeepType<TTarget>()
        => new MapKeepTypeSignal<TSource, TTarget>(_source, Unsafe.As<Func<TSource, object?>>(_selector));

    /// <summary>
    /// This uses the same object? reinterpretation as the type filter, here feeding MapCastSignal.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    IObservable<TTarget> IMapFusable<TResult>.FuseCast<TTarget>()
        => new MapCastSignal<TSource, TTarget>(_source, Unsafe.As<Func<TSource, object?>>(_selector));

    /// <inheritdoc />
    IObservable<TInner> IMapFusable<TResult>.FuseSwitch<TInner>()
    {
        // Switch fusion treats the mapped values as observables of TInner and reinterprets the
        // selector to match.
        Func<TSource, IObservable<TInner>> innerSelector = Unsafe.As<Func<TSource, IObservable<TInner>>>(_selector);

        // A source without switch-select support gets a plain SwitchMapSignal. Otherwise the
        // source decides how to merge; for example, a FusedKeepNotNullSignal source returns its
        // own SwitchMapSignal.
        if (_source is not ISwitchSelectFusable<TSource> sourceFusable)
        {
            return new SwitchMapSignal<TSource, TInner>(_source, innerSelector);
        }

        return sourceFusable.FuseSwitchSelect(innerSelector);
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<TResult> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));
        // Two projectors are supplied. The first takes an int item and calls the selector
        // reinterpreted as Func<int, TResult>. The second calls the selector directly.
        if (DirectSequenceEmission.TrySubscribeProjected<TSource, Func<TSource, TResult>, TResult>(
            _source,
            _selector,
            static (item, sel) => Unsafe.As<Func<int, TResult>>(sel)(item),
            static (item, sel) => sel(item),
            observer))
        {
            // A true result means the helper already delivered everything, so no subscription
            // remains.
            return EmptyDisposable.Instance;
        }

        // The witness applies the selector per element. It subscribes first and then receives the
        // upstream handle, and it is what the caller disposes.
        FusedMapWitness<TSource, TResult> witness = new(observer, _selector);
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(Action<TResult> onNext, Action<Exception> onError, Action onCompleted)
    {
        DirectObserverCallbacks<TResult> callbacks = DirectSequenceEmission.ValidateCallbacks(onNext, onError, onCompleted);

        // This is the callback form of the same shortcut, using the callbacks validated once
        // above.
        if (DirectSequenceEmission.TrySubscribeProjectedCallbacks<TSource, Func<TSource, TResult>, TResult>(
            _source,
            _selector,
            static (item, sel) => Unsafe.As<Func<int, TResult>>(sel)(item),
            static (item, sel) => sel(item),
            callbacks))
        {
            return EmptyDisposable.Instance;
        }

        // The fallback goes through the observer overload, so the direct path is tried once more
        // before the witness path.
        return Subscribe(new EmptyWitness<TResult>(onNext, onError, onCompleted));
    }
}
