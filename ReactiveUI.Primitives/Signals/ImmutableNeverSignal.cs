/*
 * The shared signal that never sends anything. Operator factories return it in place of any
 * operator over a never source.
 */
namespace ReactiveUI.Primitives.Signals;

/// <summary>
/// Never signals.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
public sealed class ImmutableNeverSignal<T> : IObservable<T>
{
    /// <summary>The single shared instance.</summary>
    public static readonly ImmutableNeverSignal<T> Instance = new();

    private ImmutableNeverSignal()
    {
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        return EmptyDisposable.Instance;
    }
}
