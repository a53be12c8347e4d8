/*
 * The collect signals over an int range: the one array or list is built from Start and Count
 * without subscribing to the range. T is int wherever these are built.
 */
namespace ReactiveUI.Primitives.Signals;

/// <summary>
/// Emits one array of a range's values, then completes.
/// </summary>
/// <typeparam name="T">The element type, <see cref="int"/>.</typeparam>
[DebuggerDisplay("RangeArraySignal: Range = {_range}")]
public sealed class RangeArraySignal<T> : IObservable<T[]>
{
    private readonly RangeSignal _range;

    /// <summary>Initializes a new instance of the <see cref="RangeArraySignal{T}"/> class.</summary>
    /// <param name="range">The range.</param>
    public RangeArraySignal(RangeSignal range)
    {
        ArgumentExceptionHelper.ThrowIfNull(range);
        _range = range;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T[]> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        var values = new int[_range.Count];
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = _range.Start + i;
        }

        observer.OnNext((T[])(object)values);
        observer.OnCompleted();
        return EmptyDisposable.Instance;
    }
}

/// <summary>
/// Emits one list of a range's values, then completes.
/// </summary>
/// <typeparam name="T">The element type, <see cref="int"/>.</typeparam>
[DebuggerDisplay("RangeListSignal: Range = {_range}")]
public sealed class RangeListSignal<T> : IObservable<IList<T>>
{
    private readonly RangeSignal _range;

    /// <summary>Initializes a new instance of the <see cref="RangeListSignal{T}"/> class.</summary>
    /// <param name="range">The range.</param>
    public RangeListSignal(RangeSignal range)
    {
        ArgumentExceptionHelper.ThrowIfNull(range);
        _range = range;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<IList<T>> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        var values = new List<int>(_range.Count);
        for (var i = 0; i < _range.Count; i++)
        {
            values.Add(_range.Start + i);
        }

        observer.OnNext((IList<T>)(object)values);
        observer.OnCompleted();
        return EmptyDisposable.Instance;
    }
}
