/*
 * A map whose selector takes a state value as well, so it can be a static lambda.
 */
using ReactiveUI.Primitives.Advanced;

namespace ReactiveUI.Primitives.Signals;

/// <summary>
/// Emits <c>selector(state, value)</c> for each source value.
/// </summary>
/// <typeparam name="T">The source element type.</typeparam>
/// <typeparam name="TState">The state type.</typeparam>
/// <typeparam name="TResult">The result type.</typeparam>
[DebuggerDisplay("MapWithSignal: Source = {_source}")]
public sealed class MapWithSignal<T, TState, TResult> : IObservable<TResult>
{
    private readonly IObservable<T> _source;
    private readonly TState _state;
    private readonly Func<TState, T, TResult> _selector;

    /// <summary>Initializes a new instance of the <see cref="MapWithSignal{T, TState, TResult}"/> class.</summary>
    /// <param name="source">The source.</param>
    /// <param name="state">The state passed to every selector call.</param>
    /// <param name="selector">The projection.</param>
    public MapWithSignal(IObservable<T> source, TState state, Func<TState, T, TResult> selector)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);
        ArgumentExceptionHelper.ThrowIfNull(selector);
        _source = source;
        _state = state;
        _selector = selector;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<TResult> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        var (state, selector) = (_state, _selector);
        var witness = new FusedMapWitness<T, TResult>(observer, value => selector(state, value));
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }
}
