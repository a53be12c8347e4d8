/*
 * Filters a source with a predicate and projects each kept item through a selector, all in one
 * stage. Subscribe first offers the source to DirectSequenceEmission with an int-specialised and a
 * general filter-and-project lambda. If that path takes the subscription, an empty disposable is
 * returned. Otherwise a KeepMapWitness is subscribed to the source and returned as the handle. The
 * callback overload wraps its actions in an EmptyWitness and goes the same way.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;

using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

[DebuggerDisplay("KeepMapSignal: Source = {_source}")]
public sealed class KeepMapSignal<TSource, TResult> : IRequireCurrentThread<TResult>, IObservable<TResult>, IInlineSignal<TResult>
{
    private readonly Func<TSource, bool> _predicate;
    private readonly Func<TSource, TResult> _selector;
    private readonly IObservable<TSource> _source;

    public KeepMapSignal(IObservable<TSource> source, Func<TSource, bool> predicate, Func<TSource, TResult> selector)
    {
        _source = source;
        _predicate = predicate;
        _selector = selector;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsRequiredSubscribeOnCurrentThread() => DirectSequenceEmission.RequiresCurrentThread(_source);

    public IDisposable Subscribe(IObserver<TResult> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);

        StagePair<Func<TSource, bool>, Func<TSource, TResult>> pair = new(_predicate, _selector);

        if (DirectSequenceEmission.TrySubscribeFilteredProjection(
             _source,
             pair,
            static (int item, StagePair<Func<TSource, bool>, Func<TSource, TResult>> s) =>
            {
                // This reinterprets both delegates for int input without a type check, so the
                // lambda relies on TSource being int whenever the helper calls it.
                Func<int, bool> predicate = Unsafe.As<Func<int, bool>>(s.First);
                if (!predicate(item))
                {
                    // A rejected item yields default rather than an outcome built with true, so
                    // the selector never runs for it: with predicate x > 0 and selector x * 10, -1
                    // gives default and 2 gives (true, 20).
                    return default;
                }

                Func<int, TResult> selector = Unsafe.As<Func<int, TResult>>(s.Second);
                return new ProjectedOutcome<TResult>(true, selector(item));
            },
            static (TSource item, StagePair<Func<TSource, bool>, Func<TSource, TResult>> s) =>
            {
                if (!s.First(item))
                {
                    return default;
                }

                return new ProjectedOutcome<TResult>(true, s.Second(item));
            },
            observer))
        {
            return EmptyDisposable.Instance;
        }

        KeepMapWitness<TSource, TResult> witness =
            new(observer, _predicate, _selector);
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }

    public IDisposable Subscribe(Action<TResult> onNext, Action<Exception> onError, Action onCompleted)
    {
        DirectSequenceEmission.ValidateCallbacks(onNext, onError, onCompleted);

        return Subscribe(new EmptyWitness<TResult>(onNext, onError, onCompleted));
    }
}
