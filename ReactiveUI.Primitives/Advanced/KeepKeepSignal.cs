/*
 * Filters a source sequence through two predicates in turn and passes on only the items for which
 * both return true. Subscribe first offers the source to DirectSequenceEmission with an
 * int-specialised filter and a general filter. If that path takes the subscription, an empty
 * disposable is returned. Otherwise a KeepKeepWitness is subscribed to the source and returned as
 * the handle.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

[DebuggerDisplay("KeepKeepSignal: Source = {_source}")]
public sealed class KeepKeepSignal<T> : IRequireCurrentThread<T>, IObservable<T>, IInlineSignal<T>
{
    private readonly Func<T, bool> _first;
    private readonly IObservable<T> _source;
    private readonly Func<T, bool> _second;

    public KeepKeepSignal(IObservable<T> source, Func<T, bool> first, Func<T, bool> second)
    {
        _source = source;
        _first = first;
        _second = second;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsRequiredSubscribeOnCurrentThread() => DirectSequenceEmission.RequiresCurrentThread(_source);

    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);

        // Both delegates travel in one StagePair because the static lambdas below cannot capture
        // fields.
        StagePair<Func<T, bool>, Func<T, bool>> predicates = new(_first, _second);

        if (DirectSequenceEmission.TrySubscribeFiltered(
             _source,
             predicates,
            static (int item, StagePair<Func<T, bool>, Func<T, bool>> p) =>
            {
                // This reinterprets the delegates as int predicates without any type check, so the
                // lambda relies on T being int whenever the helper calls it.
                Func<int, bool> first = Unsafe.As<Func<int, bool>>(p.First);
                Func<int, bool> second = Unsafe.As<Func<int, bool>>(p.Second);
                // && short-circuits: with first x > 0 and second x even, item -2 stops at first
                // and second never runs, 3 passes first but fails second, and 4 is kept.
                return first(item) && second(item);
            },
            static (T item, StagePair<Func<T, bool>, Func<T, bool>> p) => p.First(item) && p.Second(item),
            observer))
        {
            return EmptyDisposable.Instance;
        }

        KeepKeepWitness<T> witness = new(observer, _first, _second);
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    public IDisposable Subscribe(Action<T> onNext, Action<Exception> onError, Action onCompleted)
    {
        DirectSequenceEmission.ValidateCallbacks(onNext, onError, onCompleted);

        return Subscribe(new EmptyWitness<T>(onNext, onError, onCompleted));
    }
}
