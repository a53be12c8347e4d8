/*
 * Exposes a family of Subscribe and SubscribeErrors entry points, each forwarding straight to the
 * matching static method on SubscribeSafeWitness<T>. Each one either passes the given observer
 * through or first builds one from the supplied callbacks with Witness.Create. The overloads come
 * in three groups: reference types, nullable value types (where the sequence is typed T?), and
 * plain value types. No state is kept, and each call returns whatever subscription object the
 * generic type produces.
 */
using System;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Internal;
namespace ReactiveUI.Primitives.Advanced;
/// <summary>
/// The trailing params arrays are never read, and callers can simply omit them. Their element type
/// is bool for the reference and nullable overloads and byte for the plain value-type overloads.
/// This gives otherwise identical signatures different parameter lists, because C# cannot overload
/// on generic constraints alone.
/// </summary>
public static class SubscribeSafeWitness
{
    /// <summary>
    /// Every overload here has priority 1, so among themselves the ordinary resolution rules
    /// decide.
    /// </summary>
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T> Subscribe<T>(IObservable<T> source, IObserver<T> observer, params bool[] allowNullable) where T : class
    {
        return SubscribeSafeWitness<T>.Subscribe(source, observer);
    }
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T?> Subscribe<T>(IObservable<T?> source, IObserver<T?> observer, params bool[] allowNullable) where T : struct
    {
        return SubscribeSafeWitness<T?>.Subscribe(source, observer);
    }
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T> Subscribe<T>(IObservable<T> source, Action<T> onNext, Action<Exception>? onError, params bool[] allowNullable) where T : class
    {
        // Checking here makes a null onNext fail at subscription with its own parameter name.
        // Without it, the wrapping lambda would capture null and throw only when the first value
        // arrives.
        ArgumentExceptionHelper.ThrowIfNull(onNext, nameof(onNext));
        return SubscribeSafeWitness<T>.Subscribe(source, Witness.Create<T>(onNext: value => onNext(value), onError));
    }
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T?> Subscribe<T>(IObservable<T?> source, Action<T?> onNext, Action<Exception>? onError, params bool[] allowNullable) where T : struct
    {
        // Unlike the reference-type overload, onNext is not checked here before it reaches
        // Witness.Create.
        return SubscribeSafeWitness<T?>.Subscribe(source, Witness.Create<T?>(onNext, onError));
    }
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T> Subscribe<T>(IObservable<T> source, Action<T> onNext, Action<Exception>? onError, Action? onCompleted, params bool[] allowNullable) where T : class
    {
        ArgumentExceptionHelper.ThrowIfNull(onNext, nameof(onNext));
        // Same wrapping as the two-callback form, with onCompleted also passed on, possibly null.
        return SubscribeSafeWitness<T>.Subscribe(source, Witness.Create<T>(onNext: value => onNext(value), onError, onCompleted));
    }
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T?> Subscribe<T>(IObservable<T?> source, Action<T?> onNext, Action<Exception>? onError, Action? onCompleted, params bool[] allowNullable) where T : struct
    {
        return SubscribeSafeWitness<T?>.Subscribe(source, Witness.Create<T?>(onNext, onError, onCompleted));
    }
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T> Subscribe<T>(IObservable<T> source, Action<T> onNext, params bool[] allowNullable) where T : class
    {
        ArgumentExceptionHelper.ThrowIfNull(onNext, nameof(onNext));
        return SubscribeSafeWitness<T>.Subscribe(source, Witness.Create<T>(onNext: value => onNext(value)));
    }
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T?> Subscribe<T>(IObservable<T?> source, Action<T?> onNext, params bool[] allowNullable) where T : struct
    {
        return SubscribeSafeWitness<T?>.Subscribe(source, Witness.Create<T?>(onNext));
    }
    /// <summary>
    /// For IObservable&lt;int&gt; with Action&lt;int&gt;, the class overload fails its constraint
    /// and the T? overload cannot infer T from int, so this overload is chosen.
    /// </summary>
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T> Subscribe<T>(IObservable<T> source, Action<T> onNext, params byte[] allowValueType) where T : struct
    {
        return SubscribeSafeWitness<T>.Subscribe(source, Witness.Create<T>(onNext: onNext));
    }
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T> Subscribe<T>(IObservable<T> source, IObserver<T> observer, params byte[] allowValueType) where T : struct
    {
        return SubscribeSafeWitness<T>.Subscribe(source, observer);
    }
    /// <summary>
    /// Both onNext and onError may be null here, and both go to Witness.Create as given.
    /// </summary>
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T> Subscribe<T>(IObservable<T> source, Action<T>? onNext, Action<Exception>? onError, params byte[] allowValueType) where T : struct
    {
        return SubscribeSafeWitness<T>.Subscribe(source, Witness.Create<T>(onNext, onError));
    }
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T> Subscribe<T>(IObservable<T> source, Action<T>? onNext, Action<Exception>? onError, Action? onCompleted, params byte[] allowValueType) where T : struct
    {
        return SubscribeSafeWitness<T>.Subscribe(source, Witness.Create<T>(onNext, onError, onCompleted));
    }
    /// <summary>
    /// No onNext is taken; the source and onError go unchanged to
    /// SubscribeSafeWitness&lt;T&gt;.SubscribeErrors.
    /// </summary>
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T> SubscribeErrors<T>(IObservable<T> source, Action<Exception> onError, params bool[] allowNullable) where T : class
    {
        return SubscribeSafeWitness<T>.SubscribeErrors(source, onError);
    }
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T?> SubscribeErrors<T>(IObservable<T?> source, Action<Exception> onError, params bool[] allowNullable) where T : struct
    {
        return SubscribeSafeWitness<T?>.SubscribeErrors(source, onError);
    }
    /// <summary>
    /// Here onError is nullable, unlike in the single-callback form, and onCompleted is passed
    /// along with it.
    /// </summary>
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T> SubscribeErrors<T>(IObservable<T> source, Action<Exception>? onError, Action? onCompleted, params bool[] allowNullable) where T : class
    {
        return SubscribeSafeWitness<T>.SubscribeErrors(source, onError, onCompleted);
    }
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T?> SubscribeErrors<T>(IObservable<T?> source, Action<Exception>? onError, Action? onCompleted, params bool[] allowNullable) where T : struct
    {
        return SubscribeSafeWitness<T?>.SubscribeErrors(source, onError, onCompleted);
    }
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T> SubscribeErrors<T>(IObservable<T> source, Action<Exception> onError, params byte[] allowValueType) where T : struct
    {
        return SubscribeSafeWitness<T>.SubscribeErrors(source, onError);
    }
    /// <summary>
    /// Value-type counterpart of the two-callback SubscribeErrors, told apart from the reference
    /// version only by the byte[] marker.
    /// </summary>
    [OverloadResolutionPriority(1)]
    public static SubscribeSafeWitness<T> SubscribeErrors<T>(IObservable<T> source, Action<Exception>? onError, Action? onCompleted, params byte[] allowValueType) where T : struct
    {
        return SubscribeSafeWitness<T>.SubscribeErrors(source, onError, onCompleted);
    }
}
