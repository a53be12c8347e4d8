/*
 * Turns each value of an outer observable into an inner observable and forwards that inner's
 * values downstream, with at most one inner running at a time. The outer OnNext builds the inner
 * with the selector, then either subscribes it at once or queues it. When an inner completes,
 * Drain starts the next queued inner. Once the outer has completed and nothing is left, Drain
 * completes downstream instead. One gate guards all flags, the queue and both subscriptions, while
 * downstream callbacks and subscription disposal run outside it. The first error, completion or
 * Dispose sets _disposed, so downstream sees at most one terminal event.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

using ReactiveUI.Primitives.Disposables;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Shared state machine for the "for each value in the source, subscribe to a derived inner observable
/// and forward everything it emits" operators.
/// </summary>
/// <typeparam name="TSource">Type of the outer source values.</typeparam>
/// <typeparam name="TResult">Type of the values emitted by the inner observables.</typeparam>
/// <remarks>
/// <para>
/// Every outer value is transformed into an inner observable by the selector on the outer observer's
/// <c>OnNext</c> call stack. Only one inner observable is active at a time; inner observables produced while
/// another is active are queued and subscribed in FIFO order once the active one completes.
/// </para>
/// <para>
/// The downstream observer completes once the outer source has completed, the queue is empty and no inner
/// observable is active. An error from the outer source, an inner observable or the selector disposes every
/// subscription and is forwarded downstream.
/// </para>
/// <para>
/// The coordinator dispatches inner values to the downstream observer without holding the gate, so the
/// consumer's callback can re-entrantly produce new outer values in the same call stack without deadlocking.
/// </para>
/// </remarks>
[DebuggerDisplay("FlatMapCoordinator: Gate = {_gate}")]
public sealed class FlatMapCoordinator<TSource, TResult> : IObserver<TSource>, IDisposable
{
    private readonly IObservable<TSource> _source;
    private readonly Func<TSource, IObservable<TResult>> _selector;
    private readonly IObserver<TResult> _observer;
    /// <summary>
    /// A single observer instance serves every inner subscription and routes its callbacks back to
    /// this coordinator.
    /// </summary>
    private readonly InnerWitness _innerObserver;
    private readonly object _gate = new();

    /// <summary>
    /// Created only when an inner arrives while another is active; holds waiting inners in arrival
    /// order and is set to null on error or Dispose.
    /// </summary>
    private Queue<IObservable<TResult>>? _queue;
    private IDisposable? _outer;
    private IDisposable? _inner;
    /// <summary>
    /// True from the moment an inner is chosen for subscription until it completes or fails, so any
    /// inner produced meanwhile is queued instead of running alongside it.
    /// </summary>
    private bool _active;
    private bool _outerCompleted;
    private bool _disposed;
    /// <summary>
    /// Together with the next flag, this detects an inner that completes synchronously inside its
    /// own Subscribe call: OnInnerCompleted only records the completion, and the subscribing loop
    /// moves on.
    /// </summary>
    private bool _subscribingInner;
    private bool _completedInnerWhileSubscribing;

    /// <summary>Initializes a new instance of the <see cref="FlatMapCoordinator{TSource, TResult}"/> class.</summary>
    /// <param name="source">The outer observable sequence.</param>
    /// <param name="selector">The per-value selector that maps each outer value to an inner observable.</param>
    /// <param name="observer">The downstream observer.</param>
    public FlatMapCoordinator(
        IObservable<TSource> source,
        Func<TSource, IObservable<TResult>> selector,
        IObserver<TResult> observer)
    {
        _source = source;
        _selector = selector;
        _observer = observer;
        _innerObserver = new InnerWitness(this);
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void IObserver<TSource>.OnNext(TSource value) => OnOuterNext(value);

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void IObserver<TSource>.OnError(Exception error) => OnError(error);

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void IObserver<TSource>.OnCompleted() => OnOuterCompleted();

    /// <summary>
    /// Disposes the outer and current inner subscriptions and drops the queue. Further source events are ignored.
    /// </summary>
    public void Dispose()
    {
        IDisposable? outerToDispose;
        IDisposable? innerToDispose;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            outerToDispose = _outer;
            innerToDispose = _inner;
            _outer = null;
            _inner = null;
            _queue = null;
        }

        // Subscriptions are detached under the gate but disposed after it is released, so their
        // Dispose code never runs while the gate is held; a second call returns at the _disposed
        // check.
        outerToDispose?.Dispose();
        innerToDispose?.Dispose();
    }

    /// <summary>Subscribes to the outer source and returns the disposable that wires both outer and inner subscriptions together.</summary>
    /// <returns>An <see cref="IDisposable"/> that owns both the outer subscription and every future inner subscription.</returns>
    internal IDisposable Run()
    {
        // The source is subscribed before the gate is taken, so it may emit, complete or fail
        // synchronously here while _outer is still null.
        IDisposable sourceSubscription = _source.Subscribe(this);

        lock (_gate)
        {
            // If the source already ended the coordinator during Subscribe, the new subscription
            // is released at once and the caller gets an empty disposable.
            if (_disposed)
            {
                sourceSubscription.Dispose();
                return EmptyDisposable.Instance;
            }

            _outer = sourceSubscription;
            // Returning the coordinator means disposing the handle goes through Dispose, which
            // tears down the outer subscription and the current inner subscription.
            return this;
        }
    }

    /// <summary>
    /// Subscribes inners one after another. If an inner completed during its Subscribe, the loop
    /// disposes it and takes the next queued inner in the same loop, not through a nested call. If
    /// the inner is still running, the method returns, and that inner's later OnCompleted resumes
    /// the chain through Drain.
    /// </summary>
    internal void SubscribeInner(IObservable<TResult> inner)
    {
        IObservable<TResult> current = inner;

        while (BeginSubscribe())
        {
            IDisposable innerSubscription;
            bool disposeNow;
            IObservable<TResult>? next;

            try
            {
                // A throwing Subscribe clears the active state and ends the stream with that
                // error.
                innerSubscription = current.Subscribe(_innerObserver);
            }
            catch (Exception ex) when (!FatalExceptionHelper.IsFatal(ex))
            {
                CompleteSubscribe(ex);
                return;
            }

            // False means either the coordinator was disposed meanwhile (disposeNow, since Dispose
            // could not see this subscription) or the inner is still live and is now stored in
            // _inner.
            if (!CompleteSubscribe(innerSubscription, out disposeNow))
            {
                if (disposeNow)
                {
                    innerSubscription.Dispose();
                }

                return;
            }

            // Reached only when the inner completed during Subscribe, so its subscription is
            // released before moving on.
            innerSubscription.Dispose();

            if (!TryDequeueOrComplete(out next))
            {
                return;
            }

            current = next!;
        }
    }

    private bool BeginSubscribe()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            _subscribingInner = true;
            _completedInnerWhileSubscribing = false;
            return true;
        }
    }

    /// <summary>
    /// Returns true with the next inner only when idle and the queue is non-empty, marking it
    /// active first so a concurrent OnOuterNext queues instead. Example: the outer emits A, B and C
    /// while A runs, then completes. After C completes, the queue is empty and _outerCompleted is
    /// set, so downstream completes.
    /// </summary>
    private bool TryDequeueOrComplete(out IObservable<TResult>? next)
    {
        next = null;
        IDisposable? outerToDispose = null;
        var complete = false;

        lock (_gate)
        {
            // While an inner is active, its own completion will drain later.
            if (_disposed || _active)
            {
                return false;
            }

            Queue<IObservable<TResult>>? q = _queue;
            if (q is { Count: > 0 })
            {
                _active = true;
                next = q.Dequeue();
                return true;
            }

            if (_outerCompleted)
            {
                _disposed = true;
                outerToDispose = _outer;
                _outer = null;
                complete = true;
            }
        }

        if (complete)
        {
            try
            {
                // The finally still releases the outer subscription if the downstream OnCompleted
                // throws.
                _observer.OnCompleted();
            }
            finally
            {
                outerToDispose?.Dispose();
            }
        }

        return false;
    }

    private void OnOuterNext(TSource value)
    {
        IObservable<TResult> inner;
        try
        {
            // A null inner becomes an exception so it takes the same error path as a throwing
            // selector.
            inner = _selector(value)
                ?? throw new InvalidOperationException("The FlatMap selector returned null.");
        }
        catch (Exception ex)
        {
            // Fatal exceptions are rethrown to the source; all others end the stream through
            // OnError.
            if (FatalExceptionHelper.IsFatal(ex))
            {
                throw;
            }

            OnError(ex);
            return;
        }

        // Only the call that switched the coordinator from idle to active subscribes; otherwise
        // the inner was queued or the coordinator is disposed.
        if (!TryStartOrQueue(inner))
        {
            return;
        }

        SubscribeInner(inner);
    }

    private void OnOuterCompleted()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _outerCompleted = true;
        }

        // Completes downstream now if no inner is active and the queue is empty; otherwise the
        // last inner's completion does it.
        Drain();
    }

    private void OnInnerNext(TResult value)
    {
        // Uses a volatile read instead of the gate, so values reach downstream with no lock held
        // and its callback may re-enter the outer OnNext.
        if (Volatile.Read(ref _disposed))
        {
            return;
        }

        _observer.OnNext(value);
    }

    private void OnInnerCompleted()
    {
        IDisposable? innerToDispose;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            // During the inner's own Subscribe, _inner is not yet set, so completion is only
            // recorded and SubscribeInner's loop advances.
            if (_subscribingInner)
            {
                _completedInnerWhileSubscribing = true;
                return;
            }

            innerToDispose = _inner;
            _inner = null;
            _active = false;
        }

        innerToDispose?.Dispose();
        Drain();
    }

    /// <summary>
    /// Shared by the outer source, every inner and the subscribe path. The first call drops both
    /// subscriptions and the queue, then forwards the error outside the gate.
    /// </summary>
    private void OnError(Exception error)
    {
        IDisposable? outerToDispose;
        IDisposable? innerToDispose;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            outerToDispose = _outer;
            innerToDispose = _inner;
            _outer = null;
            _inner = null;
            _queue = null;
        }

        outerToDispose?.Dispose();
        innerToDispose?.Dispose();
        _observer.OnError(error);
    }

    /// <summary>
    /// If idle with nothing queued, claims the active slot and returns true so the caller subscribes
    /// on the current stack; otherwise the inner is queued in FIFO order, behind the inners that the
    /// pending Drain will start first.
    /// </summary>
    private bool TryStartOrQueue(IObservable<TResult> inner)
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            if (!_active && _queue is not { Count: > 0 })
            {
                _active = true;
                return true;
            }

            (_queue ??= new Queue<IObservable<TResult>>()).Enqueue(inner);
            return false;
        }
    }

    private void CompleteSubscribe(Exception error)
    {
        lock (_gate)
        {
            _subscribingInner = false;
            _active = false;
        }

        OnError(error);
    }

    /// <summary>
    /// Returns true only when the inner completed during Subscribe, telling the loop to dispose it
    /// and continue.
    /// </summary>
    private bool CompleteSubscribe(IDisposable subscription, out bool disposeNow)
    {
        lock (_gate)
        {
            _subscribingInner = false;
            if (_disposed)
            {
                disposeNow = true;
                return false;
            }

            if (_completedInnerWhileSubscribing)
            {
                _completedInnerWhileSubscribing = false;
                _active = false;
                disposeNow = true;
                return true;
            }

            _inner = subscription;
            disposeNow = false;
            return false;
        }
    }

    /// <summary>
    /// Runs after outer or inner completion and starts the next ready inner on the current stack.
    /// </summary>
    private void Drain()
    {
        if (TryDequeueOrComplete(out IObservable<TResult>? next))
        {
            SubscribeInner(next!);
        }
    }

    /// <summary>
    /// Errors from any inner go to the shared OnError, so one failing inner ends the whole stream.
    /// </summary>
    private sealed class InnerWitness(FlatMapCoordinator<TSource, TResult> parent) : IObserver<TResult>
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void OnNext(TResult value) => parent.OnInnerNext(value);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void OnError(Exception error) => parent.OnError(error);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void OnCompleted() => parent.OnInnerCompleted();
    }
}
