/*
 * The value a signal emits when only the moment of the notification matters, such as a
 * cancellation having been requested.
 */
namespace ReactiveUI.Primitives;

/// <summary>
/// A value type with a single value, standing for "no information".
/// </summary>
public readonly record struct RxVoid
{
    /// <summary>The single value.</summary>
    public static readonly RxVoid Default;
}
