/*
 * Stand-in for Result of the library's separate async package, which cannot be had here: how an
 * asynchronous stream ended, a success or a failure with its exception.
 */
using System.Diagnostics.CodeAnalysis;

namespace ReactiveUI.Primitives;

/// <summary>The end of an asynchronous stream (stand-in).</summary>
public readonly struct Result
{
    private Result(Exception? exception) => Exception = exception;

    /// <summary>Gets the successful end.</summary>
    public static Result Success => default;

    /// <summary>Gets a value indicating whether the stream failed.</summary>
    [MemberNotNullWhen(true, nameof(Exception))]
    public bool IsFailure => Exception is not null;

    /// <summary>Gets the exception of a failed stream.</summary>
    public Exception? Exception { get; }

    /// <summary>Returns a failed end.</summary>
    /// <param name="exception">The exception.</param>
    /// <returns>The failure.</returns>
    public static Result Failure(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return new Result(exception);
    }
}
