/*
 * A singleton signal that delivers one RxVoid.Default and then completes, synchronously inside
 * Subscribe.
 */
using System.Runtime.CompilerServices;

using ReactiveUI.Primitives.Disposables;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Sequence emitting exactly one <see cref="RxVoid.Default"/> element followed by OnCompleted, without allocating.
/// </summary>
public sealed class ImmutableReturnRxVoidSignal : IRequireCurrentThread<RxVoid>, IInlineSignal<RxVoid>
{
    /// <summary>Singleton instance.</summary>
    public static readonly ImmutableReturnRxVoidSignal Instance = new();

    /// <summary>
    /// The private constructor keeps Instance the only object of this type.
    /// </summary>
    private ImmutableReturnRxVoidSignal()
    {
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool IsRequiredSubscribeOnCurrentThread() => false;

    /// <inheritdoc/>
    public IDisposable Subscribe(IObserver<RxVoid> observer)
    {
        // The value and completion both arrive before Subscribe returns, so the returned handle
        // has nothing to dispose.
        observer.OnNext(RxVoid.Default);
        observer.OnCompleted();
        return EmptyDisposable.Instance;
    }

    /// <inheritdoc/>
    public IDisposable Subscribe(Action<RxVoid> onNext, Action<Exception> onError, Action onCompleted)
    {
        // onError is never called on this path.
        onNext(RxVoid.Default);
        onCompleted();
        return EmptyDisposable.Instance;
    }
}
