/*
 * Delays the values of a source by an absolute due time. It follows the same flow as the
 * delay-start signal: construction only stores settings, and Subscribe passes them to
 * AbsoluteDueTime.Subscribe with a factory for ShiftSignal<T>. It also implements
 * IRequireCurrentThread. It reports that subscription must happen on the current thread only when
 * its scheduler is the very instance Sequencer.CurrentThread, compared by reference rather than by
 * type.
 */
using System.Diagnostics;
using ReactiveUI.Primitives.Concurrency;

using ExceptionHelpers = ReactiveUI.Primitives.Internal.ArgumentExceptionHelper;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// An observable sequence that is shifted in time by a specified absolute time. That is, the values in the source sequence 
/// will be delayed by the specified absolute time.
/// </summary>
/// <typeparam name="T">The type of the values in the source sequence.</typeparam>
[DebuggerDisplay("AbsoluteShiftSignal: Source = {_source}")]
public sealed class AbsoluteShiftSignal<T> : IRequireCurrentThread<T>
{
    /// <summary>
    /// Fixed at construction and shared by all subscriptions. The due time stays absolute and is
    /// only turned into a delay when Subscribe runs.
    /// </summary>
    private readonly IObservable<T> _source;
    private readonly DateTimeOffset _dueTime;
    private readonly ISequencer _scheduler;

    /// <summary>
    /// Initializes a new instance of the <see cref="AbsoluteShiftSignal{T}" /> class.
    /// </summary>
    /// <param name="source">Source sequence to shift by the given absolute time.</param>
    /// <param name="dueTime">Absolute time to shift the source by.</param>
    public AbsoluteShiftSignal(IObservable<T> source, DateTimeOffset dueTime) :
        this(source, dueTime, ThreadPoolSequencer.Instance)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="AbsoluteShiftSignal{T}" /> class.
    /// </summary>
    /// <param name="source">Source sequence to shift by the given absolute time.</param>
    /// <param name="dueTime">Absolute time to shift the source by.</param>
    /// <param name="scheduler">Scheduler to run time shifting on.</param>
    /// <exception cref="ArgumentNullException">
    /// <para><paramref name="source"/> is <see langword="null"/>.</para>
    /// <para>-or-</para>
    /// <para><paramref name="scheduler"/> is <see langword="null"/>.</para>
    /// </exception>
    public AbsoluteShiftSignal(IObservable<T> source, DateTimeOffset dueTime, ISequencer scheduler)
    {
        // A null source or scheduler throws here. The two-argument constructor never fails the
        // scheduler check, because it always passes ThreadPoolSequencer.Instance.
        ExceptionHelpers.ThrowIfNull(source, nameof(source));
        ExceptionHelpers.ThrowIfNull(scheduler, nameof(scheduler));

        _source = source;
        _dueTime = dueTime;
        _scheduler = scheduler;
    }

    /// <summary>
    /// Lets other code in the assembly see which scheduler was chosen, including the thread pool
    /// default.
    /// </summary>
    internal ISequencer Scheduler => _scheduler;

    /// <summary>
    /// Creates an observable sequence that is shifted in time by a specified absolute time. That is, the values in the source sequence
    /// will be delayed by the specified absolute time.
    /// </summary>
    /// <param name="source">Source sequence to shift by the given absolute time.</param>
    /// <param name="dueTime">Absolute time to shift the source by.</param>
    /// <param name="scheduler">Scheduler to run time shifting on.</param>
    /// <returns><see cref="IObservable{T}" /> instance encapsulating the desired behavior.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is <see langword="null"/>.</exception>
    public static AbsoluteShiftSignal<T> Create(IObservable<T> source, DateTimeOffset dueTime, ISequencer? scheduler)
    {
        // Only the source is validated here; the scheduler is handled on the next line.
        ExceptionHelpers.ThrowIfNull(source, nameof(source));

        // A null scheduler is replaced by ThreadPoolSequencer.Instance before the constructor's
        // own null check runs, so Create never throws for it.
        return new AbsoluteShiftSignal<T>(source, dueTime, scheduler ?? ThreadPoolSequencer.Instance);
    }

    /// <inheritdoc/>
    public bool IsRequiredSubscribeOnCurrentThread() => ReferenceEquals(_scheduler, Sequencer.CurrentThread);

    /// <inheritdoc/>
    /// <exception cref="ArgumentNullException"><paramref name="observer"/> is <see langword="null"/>.</exception>
    public IDisposable Subscribe(IObserver<T> observer)
    {
        // The observer is checked before any scheduler time is read, so a null observer fails
        // without a delay being computed.
        ExceptionHelpers.ThrowIfNull(observer, nameof(observer));

        // Each call computes a fresh delay from the current time. For example, a subscription made
        // one second after another gets a delay one second shorter, and both reach the same
        // absolute time. Int RangeSignal sources bypass this factory and go to
        // ShiftedRangeSignal<T>.
        return AbsoluteDueTime.Subscribe(_source, _dueTime, _scheduler, observer, static (source, delay, scheduler) => new ShiftSignal<T>(source, delay, scheduler));
    }
}
