using System;
using System.Runtime.CompilerServices;
using ReactiveUI.Primitives.Advanced;

namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Internal helper arm used by wide <c>CombineLatest</c> paths. It forwards each incoming value to
/// the owning coordinator through the provided callbacks.
/// </summary>
/// <typeparam name="TOwner">The owning coordinator type.</typeparam>
/// <typeparam name="T">The source element type.</typeparam>
internal sealed class ForwardingObserverArm<TOwner, T> : IObserver<T>, IDisposable
{
    /// <summary>
    /// Every callback is passed the owner, so callbacks can be static delegates that capture no
    /// state. One arm type then serves every coordinator.
    /// </summary>
    private TOwner? _owner;
    private BinaryArmCallbacks<TOwner, T> _callbacks;
    private IDisposable? _subscription;

    /// <summary>Initializes a new instance of the <see cref="ForwardingObserverArm{TOwner, T}"/> class.</summary>
    /// <param name="owner">Coordinator receiving callbacks.</param>
    /// <param name="callbacks">Callbacks used to forward observer notifications.</param>
    public ForwardingObserverArm(TOwner owner, BinaryArmCallbacks<TOwner, T> callbacks)
    {
        _owner = owner;
        _callbacks = callbacks;
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnNext(T value)
    {
        // There is no null check here. The constructor sets the owner, and nothing in this class
        // ever clears it.
        _callbacks.OnNext(_owner!, value);
    }

    /// <inheritdoc/>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void OnError(Exception error)
    {
        _callbacks.OnError(_owner!, error);
    }

    /// <inheritdoc/>
    public void OnCompleted()
    {
        // The upstream is released before the coordinator is told about completion, so a completed
        // source drops its subscription even if the OnCompleted callback throws. The callbacks
        // choose this through DisposeArmOnCompleted.
        if (_callbacks.DisposeArmOnCompleted)
        {
            Dispose();
        }

        _callbacks.OnCompleted(_owner!);
    }

    /// <summary>Disposes the upstream subscription owned by this arm.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Dispose()
    {
        // Disposal goes through SinkSubscription on the shared field, so Dispose may be called
        // more than once, for example once on completion and again when the coordinator tears
        // down.
        SinkSubscription.Dispose(ref _subscription);
    }

    /// <summary>Stores the upstream subscription for disposal.</summary>
    /// <param name="subscription">The subscription to store.</param>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void Attach(IDisposable subscription)
    {
        // The subscription is stored through SinkSubscription rather than assigned directly, so an
        // Attach that arrives after Dispose is handled by that helper instead of being silently
        // kept.
        SinkSubscription.Set(ref _subscription, subscription);
    }
}
