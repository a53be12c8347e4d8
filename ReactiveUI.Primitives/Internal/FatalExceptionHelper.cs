/*
 * The one rule for which exceptions an operator must never turn into OnError: those after which
 * the process cannot go on safely. Callable as FatalExceptionHelper.IsFatal(e) or e.IsFatal().
 */
namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Tells fatal exceptions from the ones an operator reports downstream.
/// </summary>
internal static class FatalExceptionHelper
{
    /// <summary>Returns whether the exception must be left to propagate.</summary>
    /// <param name="exception">The exception to test.</param>
    /// <returns><see langword="true"/> for out-of-memory, stack-overflow, thread-abort and access-violation exceptions.</returns>
    internal static bool IsFatal(this Exception exception) =>
        exception is OutOfMemoryException
            or StackOverflowException
            or ThreadAbortException
            or AccessViolationException
            or InsufficientExecutionStackException;
}
