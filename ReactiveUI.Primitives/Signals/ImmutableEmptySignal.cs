/*
 * The shared signal that completes at once. Operator factories return it in place of any operator
 * over an empty source.
 */
namespace ReactiveUI.Primitives.Signals;

/// <summary>
/// Completes at once without values.
/// </summary>
/// <typeparam name="T">The element type.</typeparam>
public sealed class ImmutableEmptySignal<T> : IObservable<T>
{
    /// <summary>The single shared instance.</summary>
    public static readonly ImmutableEmptySignal<T> Instance = new();

    private ImmutableEmptySignal()
    {
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer);
        observer.OnCompleted();
        return EmptyDisposable.Instance;
    }
}
