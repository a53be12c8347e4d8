/*
 * An observer made of three callbacks, any of which may be missing: a missing onNext or
 * onCompleted does nothing, a missing onError rethrows the error. Witness.Create builds one.
 */
using System.Runtime.ExceptionServices;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Observer that forwards to callbacks.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
[DebuggerDisplay("EmptyWitness<{typeof(T).Name,nq}>")]
public sealed class EmptyWitness<T> : IObserver<T>
{
    private readonly Action<T>? _onNext;
    private readonly Action<Exception>? _onError;
    private readonly Action? _onCompleted;

    /// <summary>Initializes a new instance of the <see cref="EmptyWitness{T}"/> class.</summary>
    /// <param name="onNext">Called for each value.</param>
    /// <param name="onError">Called on error; when missing the error is rethrown.</param>
    /// <param name="onCompleted">Called on completion.</param>
    public EmptyWitness(Action<T>? onNext, Action<Exception>? onError, Action? onCompleted)
    {
        _onNext = onNext;
        _onError = onError;
        _onCompleted = onCompleted;
    }

    /// <inheritdoc />
    public void OnNext(T value) => _onNext?.Invoke(value);

    /// <inheritdoc />
    public void OnError(Exception error)
    {
        if (_onError is null)
        {
            ExceptionDispatchInfo.Throw(error);
        }

        _onError(error);
    }

    /// <inheritdoc />
    public void OnCompleted() => _onCompleted?.Invoke();
}

/// <summary>
/// Builds observers from callbacks.
/// </summary>
public static class Witness
{
    /// <summary>Creates an observer from callbacks.</summary>
    /// <typeparam name="T">The element type.</typeparam>
    /// <param name="onNext">Called for each value.</param>
    /// <param name="onError">Called on error; when missing the error is rethrown.</param>
    /// <param name="onCompleted">Called on completion.</param>
    /// <returns>The observer.</returns>
    public static IObserver<T> Create<T>(Action<T>? onNext, Action<Exception>? onError = null, Action? onCompleted = null) =>
        new EmptyWitness<T>(onNext, onError, onCompleted);
}
