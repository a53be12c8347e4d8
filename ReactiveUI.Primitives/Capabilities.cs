/*
 * The capability interfaces that operators test for: a signal that must be subscribed on the
 * current thread, one that takes callbacks directly, one that can fuse a following map, filter or
 * switch into itself, and one that can report its count without emitting its values.
 */
namespace ReactiveUI.Primitives;

/// <summary>
/// A signal that can report whether it must be subscribed on the current thread's trampoline.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
public interface IRequireCurrentThread<out T> : IObservable<T>
{
    /// <summary>Returns whether subscription must go through the current-thread trampoline.</summary>
    /// <returns><see langword="true"/> when subscription must happen on the trampoline.</returns>
    bool IsRequiredSubscribeOnCurrentThread();
}

/// <summary>
/// A signal that takes the three observer callbacks directly, without an observer object.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
public interface IInlineSignal<out T> : IObservable<T>
{
    /// <summary>Subscribes the callbacks.</summary>
    /// <param name="onNext">Called for each value.</param>
    /// <param name="onError">Called when the signal fails.</param>
    /// <param name="onCompleted">Called when the signal completes.</param>
    /// <returns>The subscription.</returns>
    IDisposable Subscribe(Action<T> onNext, Action<Exception> onError, Action onCompleted);
}

/// <summary>
/// A mapped signal that can absorb a following operator into one step.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
public interface IMapFusable<T> : IObservable<T>
{
    /// <summary>Fuses a following map.</summary>
    /// <typeparam name="TNext">The projected type.</typeparam>
    /// <param name="selector">The following projection.</param>
    /// <returns>The fused signal.</returns>
    IObservable<TNext> FuseMap<TNext>(Func<T, TNext> selector);

    /// <summary>Fuses a following filter.</summary>
    /// <param name="predicate">The following predicate.</param>
    /// <returns>The fused signal.</returns>
    IObservable<T> FuseKeep(Func<T, bool> predicate);

    /// <summary>Fuses a following not-null filter.</summary>
    /// <typeparam name="TNonNull">The element type, a reference type.</typeparam>
    /// <returns>The fused signal.</returns>
    IObservable<TNonNull> FuseKeepNotNull<TNonNull>()
        where TNonNull : class;

    /// <summary>Fuses a following filter by runtime type.</summary>
    /// <typeparam name="TTarget">The type to keep.</typeparam>
    /// <returns>The fused signal.</returns>
    IObservable<TTarget> FuseKeepType<TTarget>();

    /// <summary>Fuses a following cast.</summary>
    /// <typeparam name="TTarget">The type to cast to.</typeparam>
    /// <returns>The fused signal.</returns>
    IObservable<TTarget> FuseCast<TTarget>();

    /// <summary>Fuses a following switch; <typeparamref name="T"/> is then a signal of <typeparamref name="TInner"/>.</summary>
    /// <typeparam name="TInner">The inner element type.</typeparam>
    /// <returns>The fused signal.</returns>
    IObservable<TInner> FuseSwitch<TInner>();
}

/// <summary>
/// A signal that can absorb a following select-then-switch into one step.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
public interface ISwitchSelectFusable<T> : IObservable<T>
{
    /// <summary>Fuses a projection to inner signals followed by a switch.</summary>
    /// <typeparam name="TInner">The inner element type.</typeparam>
    /// <param name="selector">The projection to inner signals.</param>
    /// <returns>The fused signal.</returns>
    IObservable<TInner> FuseSwitchSelect<TInner>(Func<T, IObservable<TInner>> selector);
}

/// <summary>
/// A signal that knows how many values it emits.
/// </summary>
public interface ICountSource
{
    /// <summary>Emits the number of values, then completes.</summary>
    /// <param name="observer">The observer of the count.</param>
    /// <returns>The subscription.</returns>
    IDisposable SubscribeLongCount(IObserver<long> observer);
}
