/*
 * The values that the time operators emit: a value with the time since the previous one, and a
 * value with the time it was seen.
 */
namespace ReactiveUI.Primitives.Core;

/// <summary>
/// A value with the interval since the previous value.
/// </summary>
/// <typeparam name="T">The value type.</typeparam>
/// <param name="Value">The value.</param>
/// <param name="Interval">The interval since the previous value.</param>
public readonly record struct TimeInterval<T>(T Value, TimeSpan Interval);

/// <summary>
/// A value with the time it was seen.
/// </summary>
/// <typeparam name="T">The value type.</typeparam>
/// <param name="Value">The value.</param>
/// <param name="Timestamp">The time it was seen.</param>
public readonly record struct Moment<T>(T Value, DateTimeOffset Timestamp);
