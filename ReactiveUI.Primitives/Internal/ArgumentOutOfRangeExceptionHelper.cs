/*
 * Range guards for counts: they throw ArgumentOutOfRangeException named after the caller's
 * argument expression, like ArgumentExceptionHelper does for nulls.
 */
using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Helpers for argument range guards.
/// </summary>
internal static class ArgumentOutOfRangeExceptionHelper
{
    /// <summary>Throws when <paramref name="value"/> is negative.</summary>
    /// <param name="value">The value to check.</param>
    /// <param name="paramName">The caller-expression-supplied parameter name.</param>
    internal static void ThrowIfNegative(int value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(paramName, value, "The value must not be negative.");
        }
    }

    /// <summary>Throws when <paramref name="value"/> is negative or zero.</summary>
    /// <param name="value">The value to check.</param>
    /// <param name="paramName">The caller-expression-supplied parameter name.</param>
    internal static void ThrowIfNegativeOrZero(int value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(paramName, value, "The value must be greater than zero.");
        }
    }
}
