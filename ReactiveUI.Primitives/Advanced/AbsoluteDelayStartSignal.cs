/*
 * Defers subscribing to a source until an absolute point in time, then passes its notifications
 * through unchanged. The constructors and Create only store the source, due time and scheduler.
 * All timing work happens in Subscribe, which hands off to AbsoluteDueTime.Subscribe with a
 * factory for DelayStartSignal<T>. The delay is computed per subscription, so each subscriber
 * waits only for whatever time remains until the due time when it subscribes.
 */
using System.Diagnostics;
using ReactiveUI.Primitives.Concurrency;

using ExceptionHelpers = ReactiveUI.Primitives.Internal.ArgumentExceptionHelper;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// An observable sequence that starts sending notifications at a specified time, exclusively.
/// </summary>
/// <typeparam name="T">The type of the values in the source sequence.</typeparam>
[DebuggerDisplay("AbsoluteDelayStartSignal: Source = {_source}")]
public sealed class AbsoluteDelayStartSignal<T> : IObservable<T>
{
    /// <summary>
    /// These settings never change after construction, so one instance can be subscribed any number
    /// of times.
    /// </summary>
    private readonly IObservable<T> _source;
    private readonly DateTimeOffset _dueTime;
    private readonly ISequencer _scheduler;

    /// <summary>
    /// Initializes a new instance of the <see cref="AbsoluteDelayStartSignal{T}" /> class.
    /// </summary>
    /// <param name="source">Source sequence to signal exclusively at a given absolute time.</param>
    /// <param name="dueTime">Absolute time to wait before delegating to the source.</param>
    public AbsoluteDelayStartSignal(IObservable<T> source, DateTimeOffset dueTime) :
        this(source, dueTime, ThreadPoolSequencer.Instance)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AbsoluteDelayStartSignal{T}" /> class.
    /// </summary>
    /// <param name="source">Source sequence to signal exclusively at a given absolute time.</param>
    /// <param name="dueTime">Absolute time to wait before delegating to the source.</param>
    /// <param name="scheduler">Scheduler to use for scheduling work.</param>
    /// <exception cref="ArgumentNullException">
    /// <para><paramref name="source"/> is <see langword="null"/>.</para>
    /// <para>-or-</para>
    /// <para><paramref name="scheduler"/> is <see langword="null"/>.</para>
    /// </exception>
    public AbsoluteDelayStartSignal(IObservable<T> source, DateTimeOffset dueTime, ISequencer scheduler)
    {
        // Both arguments are checked up front. Unlike Create, this constructor does not substitute
        // a default for a null scheduler.
        ExceptionHelpers.ThrowIfNull(source, nameof(source));
        ExceptionHelpers.ThrowIfNull(scheduler, nameof(scheduler));

        _source = source;
        _dueTime = dueTime;
        _scheduler = scheduler;
    }

    /// <summary>
    /// Exposes the chosen scheduler, including the thread pool default, to other code in the
    /// assembly without making the field public.
    /// </summary>
    internal ISequencer Scheduler => _scheduler;

    /// <summary>
    /// Creates an observable sequence that starts sending notifications at a specified absolute time.
    /// </summary>
    /// <param name="source">Source sequence to signal exclusively at a given absolute time.</param>
    /// <param name="dueTime">Absolute time to wait before delegating to the source.</param>
    /// <param name="scheduler">Scheduler to use for scheduling work.</param>
    /// <returns><see cref="IObservable{T}" /> instance encapsulating the desired behavior.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is <see langword="null"/>.</exception>
    public static AbsoluteDelayStartSignal<T> Create(IObservable<T> source, DateTimeOffset dueTime, ISequencer? scheduler)
    {
        ExceptionHelpers.ThrowIfNull(source, nameof(source));

        // A null scheduler falls back to ThreadPoolSequencer.Instance, the same default the
        // two-argument constructor uses.
        return new AbsoluteDelayStartSignal<T>(source, dueTime, scheduler ?? ThreadPoolSequencer.Instance);
    }

    /// <inheritdoc/>
    /// <exception cref="ArgumentNullException"><paramref name="observer"/> is <see langword="null"/>.</exception>
    public IDisposable Subscribe(IObserver<T> observer)
    {
        // The observer is checked before any scheduler time is read, so a null observer fails
        // without a delay being computed.
        ExceptionHelpers.ThrowIfNull(observer, nameof(observer));

        // The factory is static, so it captures nothing. It is only called when the source is not
        // an int RangeSignal, because those sources go to ShiftedRangeSignal<T> instead.
        return AbsoluteDueTime.Subscribe(_source, _dueTime, _scheduler, observer, static (source, delay, scheduler) => new DelayStartSignal<T>(source, delay, scheduler));
    }
}
