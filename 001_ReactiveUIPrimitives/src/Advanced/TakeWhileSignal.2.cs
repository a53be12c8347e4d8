using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Signal that emits elements while the source elements satisfy a predicate, then completes.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
[DebuggerDisplay("TakeWhileSignal: Source = {_source}")]
public sealed class TakeWhileSignal<T> : IObservable<T>
{
    private readonly IObservable<T> _source;
    private readonly Func<T, bool> _predicate;

    /// <summary>Initializes a new instance of the <see cref="TakeWhileSignal{T}"/> class.</summary>
    /// <param name="source">The source observable.</param>
    /// <param name="predicate">The predicate that must remain true.</param>
    public TakeWhileSignal(IObservable<T> source, Func<T, bool> predicate)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(predicate, nameof(predicate));

        _source = source;
        _predicate = predicate;
    }

    /// <summary>Factory that returns empty and never-completing sources unchanged.</summary>
    /// <param name="source">The source observable.</param>
    /// <param name="predicate">The predicate that must remain true.</param>
    /// <returns>An <see cref="IObservable{T}"/>.</returns>
    public static IObservable<T> Create(IObservable<T> source, Func<T, bool> predicate)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(predicate, nameof(predicate));

        if (source is ImmutableEmptySignal<T> or ImmutableNeverSignal<T>)
        {
            return source;
        }

        return new TakeWhileSignal<T>(source, predicate);
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));

        // The int type check makes the reinterpreting casts in EmitRange valid.
        if (typeof(T) == typeof(int) && _source is RangeSignal rangeSignal)
        {
            EmitRange(rangeSignal, _predicate, observer);
            return EmptyDisposable.Instance;
        }

        // In-memory values are emitted synchronously, so there is nothing to cancel and an empty
        // disposable is returned.
        if (_source is FromEnumerableSignal<T> sourceSignal
            && sourceSignal.TryGetReadOnlyValues(out var values))
        {
            EmitReadOnlyList(values, _predicate, observer);
            return EmptyDisposable.Instance;
        }

        // Subscribing through the trampoline queues the subscription instead of recursing when the
        // current-thread sequencer needs it.
        if (CurrentThreadRequirement.IsRequired<T>(_source)
            && CurrentThreadSequencer.IsScheduleRequired)
        {
            return CurrentThreadSequencer.RunTrampoline(
                (this, observer),
                static s => s.Item1.SubscribeCore(s.Item2));
        }

        return SubscribeCore(observer);
    }

    private static void EmitRange(
        RangeSignal range,
        Func<T, bool> predicate,
        IObserver<T> observer)
    {
        var intPredicate = Unsafe.As<Func<int, bool>>(predicate);
        var intObserver = Unsafe.As<IObserver<int>>(observer);
        var start = range.Start;
        var count = range.Count;
        // Values are computed as needed. Range(5, 10) with predicate x < 8 emits 5, 6 and 7, then
        // completes.
        for (var i = 0; i < count; i++)
        {
            var value = start + i;
            if (!intPredicate(value))
            {
                // The first failing element is not emitted, and nothing after it is checked.
                break;
            }

            intObserver.OnNext(value);
        }

        // Completion is sent both when the predicate fails and when the range runs out.
        observer.OnCompleted();
    }

    private static void EmitReadOnlyList(
        IReadOnlyList<T> values,
        Func<T, bool> predicate,
        IObserver<T> observer)
    {
        for (var i = 0; i < values.Count; i++)
        {
            var value = values[i];
            if (!predicate(value))
            {
                break;
            }

            observer.OnNext(value);
        }

        // An empty list completes at once.
        observer.OnCompleted();
    }

    private TakeWhileWitness<T> SubscribeCore(IObserver<T> observer)
    {
        var witness = new TakeWhileWitness<T>(observer, _predicate);
        // The witness is returned before the source's subscription is known, so it must accept the
        // handle through SetSubscription.
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }
}
