/*
 * The shortcut that operator factories share: an operator over the shared empty or never signal
 * gives the shared empty or never signal of its result type, and only another source is wrapped.
 */
namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Factory shortcut for empty and never sources.
/// </summary>
internal static class EmptyOrNever
{
    /// <summary>Builds the operator over <paramref name="source"/> unless it is empty or never.</summary>
    /// <param name="source">The source.</param>
    /// <param name="state">The operator's arguments.</param>
    /// <param name="factory">Builds the operator.</param>
    /// <returns>The shared empty or never signal, or the built operator.</returns>
    internal static IObservable<TResult> Map<TSource, TState, TResult>(
        IObservable<TSource> source,
        TState state,
        Func<IObservable<TSource>, TState, IObservable<TResult>> factory) => source switch
        {
            ImmutableEmptySignal<TSource> => ImmutableEmptySignal<TResult>.Instance,
            ImmutableNeverSignal<TSource> => ImmutableNeverSignal<TResult>.Instance,
            _ => factory(source, state),
        };
}
