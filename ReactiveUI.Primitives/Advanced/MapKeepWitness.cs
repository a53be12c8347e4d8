using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// The driver witness a <see cref="MapKeepSignal{TSource,TResult}"/>
/// hands to its upstream: forwards each projected value the predicate
/// accepts, whose subscription is linked onto this witness as that
/// subscription is taken, and which disposes that subscription on
/// every terminal event <em>before</em> handing it downstream — no
/// per-event or per-subscription counter, because each is proven
/// single-threaded by the upstream's own discipline on the direct
/// path.  On the requires-current-thread path the protocol is
/// unchanged; ordering and thread affinity rely, as those paths
/// always do, on the source honouring its own declared discipline.
/// Not itself a public appliance: it implements <see cref="IObserver{T}"/>
/// only so an upstream can point at it; user code never reaches it.
/// </summary>
[DebuggerDisplay("MapKeepWitness: Observer = {_observer}")]
public sealed class MapKeepWitness<TSource, TResult> : IObserver<TSource>, IDisposable
{
    /// <summary>
    /// Every result goes to this observer, and only after the predicate accepts it; terminal events
    /// reach it through the slot, ahead of the upstream teardown.
    /// </summary>
    private readonly IObserver<TResult> _observer;
    /// <summary>
    /// Selector and predicate are kept as one pair so OnNext can pass both to a static lambda,
    /// which captures nothing and needs no closure allocated per subscription.
    /// </summary>
    private readonly StagePair<Func<TSource, TResult>, Func<TResult, bool>> _stages;
    /// <summary>
    /// A mutable struct held in a non-readonly field, so Attach, Dispose and the terminal claims
    /// change this field itself and never act on a copy.
    /// </summary>
    private UnaryWitnessSlot _slot;

    /// <summary>Initializes a new instance.</summary>
    public MapKeepWitness(IObserver<TResult> observer, Func<TSource, TResult> selector, Func<TResult, bool> predicate)
    {
        // Stored as given; the constructor does no null check of its own.
        _observer = observer;
        // The pair is built once here, so the same selector and predicate serve every value this
        // witness sees.
        _stages = new StagePair<Func<TSource, TResult>, Func<TResult, bool>>(selector, predicate);
    }

    /// <summary>Attaches the subscription taken from the upstream — the lifecycle link.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetSubscription(IDisposable subscription)
    {
        // The lifecycle link: two ordinary fields on this witness, written
        // once as it is attached — no delegate, and under the direct
        // protocol no lock of any kind.  A terminal event that outran it
        // has already disposed this witness, so the slot releases a late
        // subscription itself rather than keeping it alive for good.
        _slot.Attach(subscription);
    }

    /// <summary>Releases the attached upstream subscription at once — the claim named by the witness protocol.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose()
    {
        // The one early-release protocol every pushed operator's witness
        // shares (UnaryWitnessSlot): dispose the held subscription at once,
        // which for a normal source is what cuts its own subscription off
        // — and for the direct protocol it is the only teardown that can
        // reach an operator whose upstream stops when its downstream does.
        _slot.Dispose();
    }

    /// <summary>Completes downstream, then releases the subscription — the claims named by the witness protocol.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnCompleted()
    {
        // Downstream completes first — the observer contract holds
        // regardless of the teardown that follows — then the attached
        // subscription is disposed in the same indivisible claim.
        _slot.Complete(_observer, this);
    }

    /// <summary>Faults downstream, then releases the subscription — the claims named by the witness protocol.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnError(Exception error)
    {
        // Downstream faults first — the observer contract holds regardless
        // of the teardown that follows — then the attached subscription is
        // disposed in the same indivisible claim.
        _slot.Fault(_observer, error, this);
    }

    /// <summary>Applies both stages; forwards only a result the predicate accepts.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnNext(TSource value)
    {
        // Both stages ride the value before anything downstream sees it:
        // the projection runs first (and never for a terminal — the
        // claim still wins), then the predicate decides whether the
        // resulting value is what downstream observes.  Nothing is held
        // between — the pipeline stays element-at-a-time.
        _slot.NextFilteredProjection(value, _stages, static (item, s) =>
        {
            // The projection always runs, even for values the predicate then rejects, so a
            // selector with side effects fires once for every upstream value.
            TResult mapped = s.First(item);
            // The predicate sees the projected value, not the source value. The outcome carries
            // both the verdict and that value, so the slot can forward it without running the
            // selector again.
            return new ProjectedOutcome<TResult>(s.Second(mapped), mapped);
        }, _observer, this);
    }
}
