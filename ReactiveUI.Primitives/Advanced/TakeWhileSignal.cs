/*
 * Passes source items downstream until the predicate first returns false, then completes. Create
 * returns the shared Empty and Never signal instances unwrapped. Subscribe has two synchronous
 * fast paths, one for an int RangeSignal and one for an enumerable source that yields a read-only
 * list. Each emits straight to the observer and returns EmptyDisposable. Every other source goes
 * through a TakeWhileWitness, possibly on the trampoline.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Take items in a sequence while a predicate is satisfied.
/// </summary>
/// <typeparam name="T">The item type.</typeparam>
/// <seealso cref="IObservable{T}"/>
[DebuggerDisplay("TakeWhileSignal: Source = {_source}")]
public sealed class TakeWhileSignal<T> : IObservable<T>
{
    private readonly IObservable<T> _source;
    private readonly Func<T, bool> _predicate;

    /// <summary>
    /// Initializes a new instance of the <see cref="TakeWhileSignal{T}"/> class.
    /// </summary>
    /// <param name="source">The source.</param>
    /// <param name="predicate">The predicate.</param>
    public TakeWhileSignal(IObservable<T> source, Func<T, bool> predicate)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(predicate, nameof(predicate));
        _source = source;
        _predicate = predicate;
    }

    /// <summary>
    /// Creates a observable that will stop at the first value false of the predicate.
    /// </summary>
    /// <param name="source">The source observable.</param>
    /// <param name="predicate">The predicate function.</param>
    /// <returns>A new observable.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="source"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="predicate"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentNullException">
    /// The item type is a reference type and the predicate returns <c>null</c> at some point.
    /// </exception>
    public static IObservable<T> Create(IObservable<T> source, Func<T, bool> predicate)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        ArgumentExceptionHelper.ThrowIfNull(predicate, nameof(predicate));

        // Already finite.
        if (source is not
                (ImmutableEmptySignal<T>
                or ImmutableNeverSignal<T>))
        {
            // Every source other than the shared Empty and Never instances is wrapped. Those two
            // are returned unchanged further below.
            return new TakeWhileSignal<T>(source, predicate);
        }

        return source;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));

        // Special case: Range(int, count).TakeWhile(x => x < limit) - emit indices directly.
        if (typeof(T) == typeof(int) && _source is RangeSignal range)
        {
            // The typeof check proves that T is int, which is what makes the Unsafe.As casts in
            // EmitRange valid.
            EmitRange(range, _predicate, observer);
            // All items and the completion have already been delivered by this point, so the
            // subscription has nothing left to cancel.
            return EmptyDisposable.Instance;
        }

        // Special case: FromEnumerable<T>(...) materialized as list.
        if (_source is FromEnumerableSignal<T> { } enumerableSource &&
            enumerableSource.TryGetReadOnlyValues(out var values))
        {
            EmitReadOnlyList(values, _predicate, observer);
            return EmptyDisposable.Instance;
        }

        return SubscriptionScheduling.NowOrOnTrampoline(
            DirectSequenceEmission.RequiresCurrentThread(_source),
            (this, observer),
            static s => s.Item1.SubscribeCore(s.Item2));
    }

    private static void EmitRange(RangeSignal range, Func<T, bool> predicate, IObserver<T> observer)
    {
        // Unsafe.As reinterprets the reference without any type check. It is correct only because
        // Subscribe confirmed that T is int.
        var typedPredicate = Unsafe.As<Func<int, bool>>(predicate);
        var typedObserver = Unsafe.As<IObserver<int>>(observer);
        var start = range.Start;
        var count = range.Count;
        // For example, with Start 5, Count 4 and predicate x < 7, the loop emits 5 and 6. It
        // breaks at 7 and then completes.
        for (var i = 0; i < count; i++)
        {
            var value = start + i;
            if (!typedPredicate(value))
            {
                break;
            }

            typedObserver.OnNext(value);
        }

        // Completion is sent both after an early break and after the range runs out. The base
        // observer is the same object as typedObserver.
        observer.OnCompleted();
    }

    private static void EmitReadOnlyList(IReadOnlyList<T> values, Func<T, bool> predicate, IObserver<T> observer)
    {
        for (var i = 0; i < values.Count; i++)
        {
            var value = values[i];
            // The predicate and the observer are called without a try/catch, so any exception they
            // throw leaves Subscribe directly.
            if (!predicate(value))
            {
                break;
            }

            observer.OnNext(value);
        }

        observer.OnCompleted();
    }

    private TakeWhileWitness<T> SubscribeCore(IObserver<T> observer)
    {
        var witness = new TakeWhileWitness<T>(observer, _predicate);
        // The witness receives its source subscription only after Subscribe returns, which is
        // after any synchronous emission by the source.
        witness.SetSubscription(_source.Subscribe(witness));

        return witness;
    }
}
