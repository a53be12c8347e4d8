/*
 * A signal over an enumerable. When the values are a read-only list, operators may read them
 * directly through TryGetReadOnlyValues instead of subscribing.
 */
using System.Diagnostics.CodeAnalysis;

namespace ReactiveUI.Primitives.Signals;

/// <summary>
/// Emits the values of an enumerable, then completes; an enumeration error goes to OnError.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
[DebuggerDisplay("FromEnumerableSignal: Source = {_source}")]
public sealed class FromEnumerableSignal<T> : IObservable<T>
{
    private readonly IEnumerable<T> _source;

    /// <summary>Initializes a new instance of the <see cref="FromEnumerableSignal{T}"/> class.</summary>
    /// <param name="source">The values.</param>
    public FromEnumerableSignal(IEnumerable<T> source)
    {
        ArgumentExceptionHelper.ThrowIfNull(source);
        _source = source;
    }

    /// <summary>Gets the values when they are a read-only list.</summary>
    /// <param name="values">The list, or <see langword="null"/>.</param>
    /// <returns><see langword="true"/> when the values are a read-only list.</returns>
    public bool TryGetReadOnlyValues([NotNullWhen(true)] out IReadOnlyList<T>? values)
    {
        values = _source as IReadOnlyList<T>;
        return values is not null;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        IEnumerator<T> enumerator;
        try
        {
            enumerator = _source.GetEnumerator();
        }
        catch (Exception error) when (!error.IsFatal())
        {
            observer.OnError(error);
            return EmptyDisposable.Instance;
        }

        using (enumerator)
        {
            while (true)
            {
                T value;
                try
                {
                    if (!enumerator.MoveNext())
                    {
                        break;
                    }

                    value = enumerator.Current;
                }
                catch (Exception error) when (!error.IsFatal())
                {
                    // Only the enumeration's own failures become OnError; an exception from the
                    // observer below propagates to the caller.
                    observer.OnError(error);
                    return EmptyDisposable.Instance;
                }

                observer.OnNext(value);
            }
        }

        observer.OnCompleted();
        return EmptyDisposable.Instance;
    }
}
