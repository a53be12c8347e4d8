/*
 * Holds an observer's three callbacks as one immutable value that implements IDirectSink<T>, and
 * Next, Error and Completed forward straight to the stored delegates. One field can then carry the
 * whole observer, and generic code constrained to IDirectSink<T> can take it as a type argument.
 * ToString prints the three delegate references in record style.
 */
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Wraps the three observer delegates (<c>OnNext</c> / <c>OnError</c> / <c>OnCompleted</c>)
/// in a <c>readonly record struct</c> so an observer can hold them as a single sink field
/// rather than three separate fields, and so the sink can flow through generic constraints
/// as <see cref="IDirectSink{T}"/>.
/// </summary>
/// <typeparam name="T">Observed value type.</typeparam>
/// <param name="OnNext">Value-received callback.</param>
/// <param name="OnError">Error callback.</param>
/// <param name="OnCompleted">Completion callback.</param>
internal readonly record struct DirectObserverCallbacks<T>(
    Action<T> OnNext,
    Action<Exception> OnError,
    Action OnCompleted) : IDirectSink<T>
{
    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Next(T value) => OnNext(value);

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Error(Exception error) => OnError(error);

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Completed() => OnCompleted();
}
