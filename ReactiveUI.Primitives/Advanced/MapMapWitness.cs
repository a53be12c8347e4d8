using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// The driver witness a <see cref="MapMapSignal{TSource,TMiddle,TResult}"/>
/// hands to its upstream: carries both selectors together, whose
/// subscription is linked onto this witness as that subscription is
/// taken, and which disposes that subscription on every terminal
/// event <em>before</em> handing it downstream — no per-event or
/// per-subscription counter, because each is proven single-threaded by
/// the upstream's own discipline on the direct path.  On the
/// requires-current-thread path the protocol is unchanged; ordering and
/// thread affinity rely, as those paths always do, on the source
/// honouring its own declared discipline.  Not itself a public
/// appliance: it implements <see cref="IObserver{T}"/> only so an
/// upstream can point at it; user code never reaches it.
/// </summary>
[DebuggerDisplay("MapMapWitness: Observer = {_observer}")]
public sealed class MapMapWitness<TSource, TMiddle, TResult> : IObserver<TSource>, IDisposable
{
    /// <summary>
    /// Receives only the composed result; the middle value never reaches this observer.
    /// </summary>
    private readonly IObserver<TResult> _observer;
    /// <summary>
    /// Both selectors travel as one pair, so the static lambda in OnNext captures nothing.
    /// </summary>
    private readonly StagePair<Func<TSource, TMiddle>, Func<TMiddle, TResult>> _stages;
    /// <summary>
    /// A mutable struct slot kept in a writable field, so every claim updates the witness's own
    /// state rather than a copy.
    /// </summary>
    private UnaryWitnessSlot _slot;

    /// <summary>Initializes a new instance.</summary>
    public MapMapWitness(IObserver<TResult> observer, Func<TSource, TMiddle> first, Func<TMiddle, TResult> second)
    {
        // Kept without a null check; the MapMapSignal that builds this witness has already checked
        // the observer.
        _observer = observer;
        // Built once per witness; the first selector's output goes straight into the second inside
        // a single call.
        _stages = new StagePair<Func<TSource, TMiddle>, Func<TMiddle, TResult>>(first, second);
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

    /// <summary>Applies both selectors in one forward and forwards the result.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnNext(TSource value)
    {
        // Both selectors ride one value in a single call forward the JIT
        // can inline at both on the direct protocol — no intermediate
        // sequence and no staging carried between the two.
        _slot.NextProjected(value, _stages, static (item, s) => s.Second(s.First(item)), _observer, this);
    }
}
