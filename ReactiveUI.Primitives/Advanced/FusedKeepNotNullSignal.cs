/*
 * Wraps a reference-type observable so subscribers see only its non-null elements. Create
 * collapses empty and never sources to singletons, reuses an existing instance, or lets an
 * IMapFusable upstream absorb the filter. Otherwise it makes a new wrapper. Subscribe walks a
 * FromEnumerableSignal's read-only list directly when one is available, and otherwise relays
 * through a KeepNotNullWitness.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Represents an observable sequence that emits only non-null elements.
/// </summary>
/// <typeparam name="T">The type of elements in the sequence.</typeparam>
[DebuggerDisplay("FusedKeepNotNullSignal: Source = {" + nameof(_source) + "}")]
public sealed class FusedKeepNotNullSignal<T> : IRequireCurrentThread<T>, IInlineSignal<T>, ISwitchSelectFusable<T>
    where T : class
{
    private readonly IObservable<T> _source;

    /// <summary>
    /// Initializes a new instance of the <see cref="FusedKeepNotNullSignal{T}"/> class.
    /// </summary>
    /// <param name="source">Source.</param>
    public FusedKeepNotNullSignal(IObservable<T> source)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        _source = source;
    }

    /// <summary>Creates or fuses a nullable-filtered signal.</summary>
    /// <param name="source">The upstream observable sequence.</param>
    /// <returns>An observable that emits only non-null values as <typeparamref name="T"/>.</returns>
    public static IObservable<T> Create(IObservable<T> source)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        // Case order matters. A FusedKeepNotNullSignal source is returned unchanged because a
        // second null filter removes nothing more. The IMapFusable case lets a preceding map build
        // one combined stage instead of a chain.
        return source switch
        {
            ImmutableEmptySignal<T> => ImmutableEmptySignal<T>.Instance,
            ImmutableNeverSignal<T> => ImmutableNeverSignal<T>.Instance,
            FusedKeepNotNullSignal<T> existing => existing,
            IMapFusable<T> fusable => fusable.FuseKeepNotNull<T>(),
            _ => new FusedKeepNotNullSignal<T>(source),
        };
    }

    /// <inheritdoc/>
    public bool IsRequiredSubscribeOnCurrentThread()
    {
        // Returns true only when the source implements IRequireCurrentThread<T> and reports true;
        // any other source yields false.
        return _source is IRequireCurrentThread<T> requireCurrentThread && requireCurrentThread.IsRequiredSubscribeOnCurrentThread();
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    IObservable<TInner> ISwitchSelectFusable<T>.FuseSwitchSelect<TInner>(Func<T, IObservable<TInner>> selector)
        => new SwitchMapSignal<T, TInner>(_source, selector, preserveSourceElements: true);

    /// <inheritdoc/>
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));
        // When the source yields its values as a read-only list, elements are delivered in place,
        // with no witness and no upstream subscription.
        if (_source is FromEnumerableSignal<T> enumerableSignal &&
            enumerableSignal.TryGetReadOnlyValues(out IReadOnlyList<T>? values))
        {
            EmitList(values, observer);
            // Emission has already finished here, so there is nothing left to cancel.
            return EmptyDisposable.Instance;
        }

        // The witness exists before subscribing so it can take elements at once. SetSubscription
        // then attaches the upstream handle, and the caller disposes through the witness.
        KeepNotNullWitness<T> witness = new(observer);
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    /// <inheritdoc/>
    public IDisposable Subscribe(Action<T> onNext, Action<Exception> onError, Action onCompleted)
    {
        ArgumentExceptionHelper.ThrowIfNull(onNext, nameof(onNext));
        ArgumentExceptionHelper.ThrowIfNull(onError, nameof(onError));
        ArgumentExceptionHelper.ThrowIfNull(onCompleted, nameof(onCompleted));

        // This is the same list shortcut, written against the callbacks. onError is not invoked on
        // this path.
        if (_source is FromEnumerableSignal<T> enumerableSignal &&
            enumerableSignal.TryGetReadOnlyValues(out IReadOnlyList<T>? values))
        {
            int count = values.Count;
            for (int index = 0; index < count; index++)
            {
                T value = values[index];
                if (value is not null)
                {
                    onNext(value);
                }
            }

            onCompleted();
            return EmptyDisposable.Instance;
        }

        // Other sources wrap the callbacks in an EmptyWitness and go through the observer
        // overload.
        return Subscribe(new EmptyWitness<T>(onNext, onError, onCompleted));
    }

    /// <summary>
    /// Walks indices 0 to Count-1, forwards non-null values in order, then completes. For example,
    /// [a, null, b] gives OnNext(a), OnNext(b), OnCompleted. An empty list gives only OnCompleted.
    /// </summary>
    private static void EmitList(IReadOnlyList<T> values, IObserver<T> observer)
    {
        int count = values.Count;
        for (int index = 0; index < count; index++)
        {
            T value = values[index];
            if (value is not null)
            {
                observer.OnNext(value);
            }
        }

        observer.OnCompleted();
    }
}
