namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Carries a filtered projection through a direct fused callback thunk with no array
/// allocation and no closure over per-invocation state.
/// </summary>
/// <typeparam name="T">The result element type.</typeparam>
/// <param name="HasValue">Whether the item passed the predicate.</param>
/// <param name="Value">The projected value when <see cref="HasValue"/>.</param>
internal readonly record struct ProjectedOutcome<T>(bool HasValue, T Value);
