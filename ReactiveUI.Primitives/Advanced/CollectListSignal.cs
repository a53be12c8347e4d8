using System.Diagnostics;
using ReactiveUI.Primitives.Internal;

namespace ReactiveUI.Primitives.Advanced;

/// <summary>
/// Lazy copy-on-subscribe sequence of list snapshots collected from finite source emissions.
/// </summary>
/// <typeparam name="T">Element type.</typeparam>
[DebuggerDisplay("CollectListSignal: Source = {_source}")]
public sealed class CollectListSignal<T> : IObservable<IList<T>>
{
    private readonly IObservable<T> _source;

    /// <summary>
    /// Initializes a new list collecting signal.
    /// </summary>
    /// <param name="source">Source sequence to collect when the result is subscribed.</param>
    public CollectListSignal(IObservable<T> source)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        _source = source;
    }

    /// <summary>
    /// Creates the narrowest represented collect signal, preserving contiguous int ranges without enumerating them.
    /// </summary>
    /// <param name="source">Source sequence.</param>
    /// <returns>A list collecting observable.</returns>
    public static IObservable<IList<T>> Create(IObservable<T> source)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        // Only int ranges take the range path, because the cast inside RangeListSignal holds only
        // when T is int; other element types subscribe normally.
        return source is RangeSignal range && typeof(T) == typeof(int)
            ? new RangeListSignal<T>(range)
            : new CollectListSignal<T>(source);
    }

    /// <summary>
    /// Collects a finite sequence without retaining the intermediate list inside a subscription witness. Represented
    /// ranges bypass source subscription.
    /// </summary>
    /// <param name="source">Source sequence.</param>
    /// <returns>A task that completes with a collected list or faults with the source error.</returns>
    public static Task<IList<T>> CollectAsync(IObservable<T> source)
    {
        ArgumentExceptionHelper.ThrowIfNull(source, nameof(source));
        if (source is RangeSignal range && typeof(T) == typeof(int))
        {
            // Capacity is preset to the count so filling never grows the list; for example Start
            // 10 and Count 2 gives 10 and 11.
            var values = new List<int>(range.Count);
            for (var i = 0; i < range.Count; i++)
            {
                values.Add(range.Start + i);
            }

            // The list is cast through object because List<int> cannot convert to IList<T> at
            // compile time even though T is int here.
            return Task.FromResult((IList<T>)(object)values);
        }

        // Asynchronous continuations keep awaiting code off the thread that raises OnCompleted or
        // OnError.
        var completion = new TaskCompletionSource<IList<T>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var collected = new List<T>();
        // The subscription is not kept or disposed, so the task completes only if the source
        // terminates; an endless source leaves it pending.
        source.Subscribe(
            collected.Add,
            error => completion.TrySetException(error),
            () => completion.TrySetResult(collected));
        return completion.Task;
    }

    /// <inheritdoc />
    public IDisposable Subscribe(IObserver<IList<T>> observer)
    {
        ArgumentExceptionHelper.ThrowIfNull(observer, nameof(observer));

        var witness = new CollectListWitness<T>(observer);
        witness.SetSubscription(_source.Subscribe(witness));
        return witness;
    }
}
