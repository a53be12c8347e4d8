namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Equatable pair that carries a state value plus a delegate along a generic method,
/// so the fused loop composes no per-item closure; both the state and the delegate
/// travel in one allocation-free struct.
/// </summary>
/// <typeparam name="TState">The state value type.</typeparam>
/// <typeparam name="TDelegate">The delegate carried alongside.</typeparam>
/// <param name="State">The state value.</param>
/// <param name="Callback">The delegate carried with <see cref="State"/>.</param>
internal readonly record struct StateCallbackPair<TState, TDelegate>(TState State, TDelegate Callback);

/// <summary>
/// Equatable first/second pair that keeps composed state value-equatable.
/// </summary>
/// <typeparam name="TFirst">Outer state.</typeparam>
/// <typeparam name="TSecond">Inner state.</typeparam>
/// <param name="First">Outer state value.</param>
/// <param name="Second">Inner state value.</param>
internal readonly record struct StagePair<TFirst, TSecond>(TFirst First, TSecond Second);
