/*
 * Limits a source to its first count elements and then completes. Create simplifies known sources
 * when the operator is built: empty and never signals pass through, a loop signal becomes a repeat
 * signal, an int range is shortened, and nested takes keep the smaller count. Subscribe completes
 * at once for a zero count and replays a read-only list directly. Otherwise it subscribes a
 * TakeWitness to the source, running inside a current-thread trampoline when the source requires
 * one.
 */
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>Signal that emits only the first N elements, then completes.</summary>
/// <typeparam name="T">Element type.</typeparam>
[DebuggerDisplay("TakeSignal: Source = {_source}")]
public sealed class TakeSignal<T> : IObservable<T>
{
    private readonly IObservable<T> _source;
    private readonly int _count;

    /// <summary>Initializes a new instance of the <see cref="TakeSignal{T}"/> class.</summary>
    /// <param name="source">The source.</param>
    /// <param name="count">Maximum number of elements to emit.</param>
    public TakeSignal(IObservable<T> source, int count)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        // A negative count is rejected, but zero is allowed and means complete with no elements.
        ArgumentOutOfRangeExceptionHelper.ThrowIfNegative(count, nameof(count));

        _source = source;
        _count = count;
    }

    internal IObservable<T> Source => _source;

    internal int Count => _count;

    /// <summary>Factory that fuses adjacent take operators and degrades to ImmutableEmptySignal when count == 0.</summary>
    /// <param name="source">The source.</param>
    /// <param name="count">The count.</param>
    /// <returns>An <see cref="IObservable{T}"/>.</returns>
    public static IObservable<T> Create(IObservable<T> source, int count)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentOutOfRangeExceptionHelper.ThrowIfNegative(count, nameof(count));

        // Zero returns the shared empty signal, so the zero branch in Subscribe is reached only
        // for instances built with the constructor.
        if (count == 0)
        {
            return ImmutableEmptySignal<T>.Instance;
        }

        // For example, taking 3 from a range of 10 starting at 5 gives a range of 3 starting at 5,
        // while taking 20 returns the range unchanged. Taking 5 of a take of 2 keeps the take of
        // 2, because 5 is not less than 2. The Unsafe.As cast is valid only because T is int in
        // that branch.
        return source switch
        {
            ImmutableEmptySignal<T> or ImmutableNeverSignal<T> => source,
            LoopSignal<T> loopSignal => new RepeatSignal<T>(loopSignal.Value, count),
            RangeSignal rangeSignal when typeof(T) == typeof(int) => count >= rangeSignal.Count
                ? source
                : Unsafe.As<IObservable<T>>(new RangeSignal(rangeSignal.Start, count)),
            TakeSignal<T> takeSignal => count < takeSignal.Count
                ? new TakeSignal<T>(takeSignal.Source, count)
                : source,
            _ => new TakeSignal<T>(source, count)
        };
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));

        if (_count == 0)
        {
            observer.OnCompleted();
            return EmptyDisposable.Instance;
        }

        // The list is emitted by index with no witness, so nothing stays subscribed and an empty
        // disposable is returned.
        if (_source is FromEnumerableSignal<T> sourceSignal
            && sourceSignal.TryGetReadOnlyValues(out var values))
        {
            EmitReadOnlyList(values, _count, observer);
            return EmptyDisposable.Instance;
        }

        if (DirectSequenceEmission.RequiresCurrentThread(_source)
            && CurrentThreadSequencer.IsScheduleRequired)
        {
            return CurrentThreadSequencer.RunTrampoline(
                (this, observer),
                static s => s.Item1.SubscribeCore(s.Item2));
        }

        return SubscribeCore(observer);
    }

    private static void EmitReadOnlyList(IReadOnlyList<T> values, int maxCount, IObserver<T> observer)
    {
        // For example, a list of 2 values with a count of 5 emits 2 values and then completes.
        var count = Math.Min(values.Count, maxCount);
        for (var i = 0; i < count; i++)
        {
            observer.OnNext(values[i]);
        }

        observer.OnCompleted();
    }

    private TakeWitness<T> SubscribeCore(IObserver<T> observer)
    {
        var witness = new TakeWitness<T>(observer, _count);
        // The witness is subscribed to the source first and then given the resulting handle. The
        // witness itself is returned to the caller as the disposable.
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }
}
