/*
 * Forwards a source's items but drops any item whose key, under the given comparer, equals the key
 * of the item last forwarded, so consecutive duplicates collapse while a key may still reappear
 * later. Subscribe picks one of three paths. An int range or a materialized read-only list is
 * walked synchronously, with TryAcceptKey deciding each item; any other source is handled by
 * subscribing a UniqueByWitness to it. On the synchronous paths, a throwing key selector or
 * comparer ends the sequence with OnError instead of OnCompleted.
 */
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;
using ReactiveUI.Primitives.Signals;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Advanced;

[DebuggerDisplay("UniqueBySignal: Source = {_source}")]
public sealed class UniqueBySignal<T, TKey> : IObservable<T>
{
    private readonly IObservable<T> _source;

    private readonly Func<T, TKey> _keySelector;

    private readonly IEqualityComparer<TKey> _comparer;

    public UniqueBySignal(IObservable<T> source, Func<T, TKey> keySelector)
        : this(source, keySelector, EqualityComparer<TKey>.Default)
    {
    }

    public UniqueBySignal(IObservable<T> source, Func<T, TKey> keySelector, IEqualityComparer<TKey> comparer)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);
        ArgumentExceptionHelper.ThrowIfNull(keySelector);
        ArgumentExceptionHelper.ThrowIfNull(comparer);

        this._source = source;
        this._keySelector = keySelector;
        this._comparer = comparer;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static IObservable<T> Create(IObservable<T> source, Func<T, TKey> keySelector) =>
        Create(source, keySelector, null);

    public static IObservable<T> Create(IObservable<T> source, Func<T, TKey> keySelector, IEqualityComparer<TKey>? comparer)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);
        ArgumentExceptionHelper.ThrowIfNull(keySelector);

        // Empty and never sources are returned unchanged because filtering cannot alter them, and
        // a null comparer falls back to the default equality comparer.
        if (source is ImmutableEmptySignal<T> || source is ImmutableNeverSignal<T>)
        {
            return source;
        }

        return new UniqueBySignal<T, TKey>(source, keySelector, comparer ?? EqualityComparer<TKey>.Default);
    }

    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);

        // Bulk-source hot-path.
        if (typeof(T) == typeof(int) && _source is RangeSignal range)
        {
            EmitRange(range, _keySelector, _comparer, observer);
            return EmptyDisposable.Instance;
        }

        // A list source is read by index without subscribing to it, and the empty disposable is
        // returned because delivery has finished before Subscribe returns.
        if (_source is FromEnumerableSignal<T> materialized &&
            materialized.TryGetReadOnlyValues(out var values))
        {
            EmitReadOnlyList(values, _keySelector, _comparer, observer);
            return EmptyDisposable.Instance;
        }

        var witness = new UniqueByWitness<T, TKey>(observer, _keySelector, _comparer);
        // The witness is given the source subscription only after Subscribe returns, and the
        // witness itself is handed back as the caller's disposable.
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    // Range bulk path stays monomorphic by using delegate casts.
    private static void EmitRange(
        RangeSignal range,
        Func<T, TKey> keySelector,
        IEqualityComparer<TKey> comparer,
        IObserver<T> observer)
    {
        // The typeof(int) check in Subscribe makes these reinterpreting casts valid, because
        // Func<T, TKey> and IObserver<T> are then Func<int, TKey> and IObserver<int>.
        var typedKeySelector = Unsafe.As<Func<int, TKey>>(keySelector);
        var typedObserver = Unsafe.As<IObserver<int>>(observer);

        var hasLast = false;
        // hasLast keeps the first item from being compared to this default value, so a first key
        // of 0 is still accepted.
        TKey last = default!;

        var start = range.Start;
        var count = range.Count;

        for (var i = 0; i < count; i++)
        {
            var value = start + i;
            if (!TryAcceptKey(value, typedKeySelector, comparer, ref hasLast, ref last, observer, out var accepted))
            {
                // OnError has already been sent at this point, so the loop stops without calling
                // OnCompleted.
                return;
            }

            if (accepted)
            {
                typedObserver.OnNext(value);
            }
        }

        observer.OnCompleted();
    }

    private static void EmitReadOnlyList(
        IReadOnlyList<T> values,
        Func<T, TKey> keySelector,
        IEqualityComparer<TKey> comparer,
        IObserver<T> observer)
    {
        var hasLast = false;
        TKey last = default!;

        for (var i = 0; i < values.Count; i++)
        {
            var value = values[i];
            if (!TryAcceptKey(value, keySelector, comparer, ref hasLast, ref last, observer, out var accepted))
            {
                return;
            }

            if (accepted)
            {
                observer.OnNext(value);
            }
        }

        observer.OnCompleted();
    }

    private static bool TryAcceptKey<TItem>(
        TItem value,
        Func<TItem, TKey> keySelector,
        IEqualityComparer<TKey> comparer,
        ref bool hasLast,
        ref TKey last,
        IObserver<T> observer,
        out bool accepted)
    {
        TKey key;
        bool sameAsLast;

        try
        {
            key = keySelector(value);
            // For example, keys a, a, b, a forward the first, third and fourth items.
            sameAsLast = hasLast && comparer.Equals(last, key);
        }
        catch (Exception ex) when (!ex.IsFatal())
        {
            accepted = false;
            observer.OnError(ex);
            return false;
        }

        if (sameAsLast)
        {
            accepted = false;
            return true;
        }

        // The key is recorded only when the item is accepted, since a rejected key already equals
        // last under the comparer.
        hasLast = true;
        last = key;
        accepted = true;
        return true;
    }
}
