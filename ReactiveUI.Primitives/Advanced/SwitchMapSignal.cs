/*
 * Select-then-switch in one signal: each source value is projected to an inner signal and the
 * output follows the newest inner. When it stands in for a not-null filter as well
 * (preserveSourceElements), null source values are dropped before the selector sees them. A
 * throwing selector ends the output in OnError.
 */
namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Projects each source value to an inner signal and switches to the newest inner.
/// </summary>
/// <typeparam name="TSource">The source element type.</typeparam>
/// <typeparam name="TInner">The inner element type.</typeparam>
[DebuggerDisplay("SwitchMapSignal: Source = {_source}")]
public sealed class SwitchMapSignal<TSource, TInner> : IObservable<TInner>
{
    private readonly IObservable<TSource> _source;
    private readonly Func<TSource, IObservable<TInner>> _selector;
    private readonly bool _preserveSourceElements;

    /// <summary>Initializes a new instance of the <see cref="SwitchMapSignal{TSource, TInner}"/> class.</summary>
    /// <param name="source">The source.</param>
    /// <param name="selector">Projects a source value to an inner signal.</param>
    /// <param name="preserveSourceElements">Whether null source values are dropped before the selector, as the not-null filter it replaces did.</param>
    public SwitchMapSignal(IObservable<TSource> source, Func<TSource, IObservable<TInner>> selector, bool preserveSourceElements = false)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);
        ArgumentExceptionHelper.ThrowIfNull(selector);
        _source = source;
        _selector = selector;
        _preserveSourceElements = preserveSourceElements;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<TInner> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        var source = _preserveSourceElements
            ? new FusedKeepSignal<TSource>(_source, static value => value is not null)
            : _source;
        return new SwitchWitness<TInner>(observer).Run(new FusedMapSignal<TSource, IObservable<TInner>>(source, _selector));
    }
}
