using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// A stage-fusion opportunity of its own: two adjacent projections
/// composed into one traversal without materializing the intermediate
/// as its own operator.  Forwards <see cref="IRequireCurrentThread{T}"/>
/// from the source so discipline is never erased by fusion.
/// </summary>
[DebuggerDisplay("MapMapSignal: Source = {_source}")]
public sealed class MapMapSignal<TSource, TMiddle, TResult> : IRequireCurrentThread<TResult>, IObservable<TResult>, IInlineSignal<TResult>
{
    /// <summary>
    /// The upstream this fused stage subscribes to, once per Subscribe call. Whether it asks for
    /// the current thread decides IsRequiredSubscribeOnCurrentThread.
    /// </summary>
    private readonly IObservable<TSource> _source;
    /// <summary>
    /// The first projection. Its output is only ever passed straight into the second and never
    /// reaches an observer on its own.
    /// </summary>
    private readonly Func<TSource, TMiddle> _first;
    private readonly Func<TMiddle, TResult> _second;

    /// <summary>Initializes a new instance.</summary>
    public MapMapSignal(IObservable<TSource> source, Func<TSource, TMiddle> first, Func<TMiddle, TResult> second)
    {
        // Nothing is subscribed here; each Subscribe call builds its own stages and its own
        // witness.
        _source = source;
        _first = first;
        _second = second;
    }

    /// <summary>Reports whether the pipeline demands the current-thread observer.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsRequiredSubscribeOnCurrentThread() =>
        DirectSequenceEmission.RequiresCurrentThread(_source);

    /// <summary>Observes.</summary>
    public IDisposable Subscribe(IObserver<TResult> observer)
    {
        // The null check comes before any upstream work, so a null observer never triggers a
        // subscription on the source.
        ArgumentExceptionHelper.ThrowIfNull(observer);

        // Both stages ride one value in a single call chain the JIT can
        // inline at both on the direct protocol — no intermediate
        // materialization and no staging.
        StagePair<Func<TSource, TMiddle>, Func<TMiddle, TResult>> stages = new(_first, _second);
        // The direct path goes first. Only when the source cannot run it does the code fall back
        // to a witness subscribing through the ordinary IObservable protocol.
        if (DirectSequenceEmission.TrySubscribeProjected(
                _source,
                stages,
                static (item, s) => s.Second(Unsafe.As<Func<int, TMiddle>>(s.First)(item)),
                static (item, s) => s.Second(s.First(item)),
                observer))
        {
            // On the direct path the emission has already run to its end, so there is nothing to
            // hold and the shared no-op disposable is enough.
            return EmptyDisposable.Instance;
        }

        // The witness is created before the upstream subscription, so the source already has a
        // target for values it pushes during Subscribe.
        MapMapWitness<TSource, TMiddle, TResult> witness = new(observer, _first, _second);
        // Subscribe may emit and even terminate before it returns. In that case the witness has
        // already been disposed, and the slot releases the late subscription as soon as it is
        // attached.
        witness.SetSubscription(_source.Subscribe(witness));
        // The witness itself is returned, so when the caller disposes it, the attached upstream
        // subscription is released.
        return witness;
    }

    /// <summary>Observes callbacks.</summary>
    public IDisposable Subscribe(Action<TResult> onNext, Action<Exception> onError, Action onCompleted)
    {
        // The callbacks are checked once, up front, before either the direct path or the fallback
        // touches the source.
        DirectObserverCallbacks<TResult> callbacks = DirectSequenceEmission.ValidateCallbacks(onNext, onError, onCompleted);

        // Both stages ride one value in a single call chain the JIT can
        // inline at both on the direct protocol — no intermediate
        // materialization and no staging.
        StagePair<Func<TSource, TMiddle>, Func<TMiddle, TResult>> stages = new(_first, _second);
        // Unlike the observer overload, this passes null for the second projection, so the
        // callback path offers only the first lambda to the direct protocol.
        if (DirectSequenceEmission.TrySubscribeProjectedCallbacks(
                _source,
                stages,
                static (item, s) => s.Second(Unsafe.As<Func<int, TMiddle>>(s.First)(item)),
                null,
                callbacks))
        {
            // The direct protocol ran the whole pipeline with callbacks
            // the source invokes itself — no observer to park, no
            // per-operator witnesses.  Every disposal is an ordinary no-op.
            return EmptyDisposable.Instance;
        }

        // The fallback wraps the callbacks in an observer and reuses the observer overload. That
        // overload runs the direct attempt again before it builds the witness.
        return Subscribe(new EmptyWitness<TResult>(onNext, onError, onCompleted));
    }
}
