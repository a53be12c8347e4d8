/*
 * The int range source. Operators recognise it and run their own loops over Start and Count
 * instead of subscribing, so its fields are the whole of what they need.
 */
namespace ReactiveUI.Primitives.Signals;

/// <summary>
/// Emits <see cref="Start"/>, <see cref="Start"/> + 1, … for <see cref="Count"/> values, then completes.
/// </summary>
[DebuggerDisplay("RangeSignal: Start = {Start}, Count = {Count}")]
public sealed class RangeSignal : IObservable<int>
{
    /// <summary>Initializes a new instance of the <see cref="RangeSignal"/> class.</summary>
    /// <param name="start">The first value.</param>
    /// <param name="count">The number of values.</param>
    public RangeSignal(int start, int count)
    {
        Start = start;
        Count = count;
    }

    /// <summary>Gets the first value.</summary>
    public int Start { get; }

    /// <summary>Gets the number of values.</summary>
    public int Count { get; }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<int> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        for (var i = 0; i < Count; i++)
        {
            observer.OnNext(Start + i);
        }

        observer.OnCompleted();
        return EmptyDisposable.Instance;
    }
}
