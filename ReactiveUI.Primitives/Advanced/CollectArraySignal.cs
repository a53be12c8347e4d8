using System.Diagnostics;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Lazy copy-on-subscribe sequence of array snapshots collected from finite source emissions.
/// </summary>
/// <typeparam name="T">Element type.</typeparam>
[DebuggerDisplay("CollectArraySignal: Source = {_source}")]
public sealed class CollectArraySignal<T> : IObservable<T[]>
{
    private readonly IObservable<T> _source;

    /// <summary>
    /// Initializes a new array collecting signal.
    /// </summary>
    /// <param name="source">Source sequence to collect when the result is subscribed.</param>
    public CollectArraySignal(IObservable<T> source)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        _source = source;
    }

    /// <summary>
    /// Creates the narrowest represented collect signal, preserving contiguous int ranges without enumerating them.
    /// </summary>
    /// <param name="source">Source sequence.</param>
    /// <returns>An array collecting observable.</returns>
    public static IObservable<T[]> Create(IObservable<T> source)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        // The type test on T makes the cast inside the range signals sound; a RangeSignal
        // collected under any other T falls back to ordinary subscription.
        return source is RangeSignal range && typeof(T) == typeof(int)
            ? new RangeArraySignal<T>(range)
            : new CollectArraySignal<T>(source);
    }

    /// <summary>
    /// Collects a finite sequence without constructing an intermediate list. Represented ranges bypass source subscription.
    /// </summary>
    /// <param name="source">Source sequence.</param>
    /// <returns>A task that completes with a collected array or faults with the source error.</returns>
    public static Task<T[]> CollectAsync(IObservable<T> source)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        if (source is RangeSignal range && typeof(T) == typeof(int))
        {
            // The array is sized from the range count and filled without subscribing; for example
            // Start 5 and Count 3 gives 5, 6, 7, and Count 0 gives an empty array.
            var values = new int[range.Count];
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = range.Start + i;
            }

            // Boxing through object is needed because the compiler cannot convert int[] to T[]
            // directly, even though T is int here.
            return Task.FromResult((T[])(object)values);
        }

        // Continuations run asynchronously so a source completing on its own thread does not run
        // awaiting code inline inside the completion callback.
        var completion = new TaskCompletionSource<T[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        var collected = new List<T>();
        // The subscription is never disposed, so this suits finite sources only; a source that
        // never terminates leaves the task pending forever.
        source.Subscribe(
            collected.Add,
            error => completion.TrySetException(error),
            () => completion.TrySetResult(collected.ToArray()));
        return completion.Task;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<T[]> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));

        var witness = new CollectArrayWitness<T>(observer);
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }
}
