/*
 * Null-argument guard: when the reference passed in is null, it throws ArgumentNullException named
 * after the caller's argument expression (unless paramName is given), so call sites need no
 * nameof.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Helpers for argument-validation guards. The
/// <c>if (argument is null) throw new ArgumentNullException(nameof(argument))</c> idiom is
/// centralised here.
/// </summary>
[ExcludeFromCodeCoverage]
internal static class ArgumentExceptionHelper
{
    /// <summary>
    /// Throws <see cref="ArgumentNullException"/> if <paramref name="argument"/> is null;
    /// returns normally otherwise. The callee parameter name defaults to the caller's
    /// expression text via <see cref="CallerArgumentExpressionAttribute"/>.
    /// </summary>
    /// <param name="argument">The argument to check.</param>
    /// <param name="paramName">The caller-expression-supplied parameter name.</param>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="argument"/> is null.</exception>
    internal static void ThrowIfNull(
        [NotNull] object? argument,
        [CallerArgumentExpression("argument")] string? paramName = null)
    {
        // The NotNull attribute lets nullable analysis treat the argument as non-null after a
        // normal return, because every null path ends in the throw below.
        if (argument != null)
        {
            return;
        }

        throw new ArgumentNullException(paramName);
    }
}
