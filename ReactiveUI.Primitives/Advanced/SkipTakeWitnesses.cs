/*
 * The witnesses of skip, skip-while, take, take-while and keep-not-null. Each forwards or drops
 * source values by its own rule; take and take-while complete early, which also disposes the
 * source subscription.
 */
namespace ReactiveUI.Primitives.Advanced;

/// <summary>Drops the first <c>count</c> values.</summary>
/// <typeparam name="T">The element type.</typeparam>
internal sealed class SkipWitness<T>(IObserver<T> observer, int count) : ForwardingWitness<T, T>(observer)
{
    private int _remaining = count;

    /// <inheritdoc />
    public override void OnNext(T value)
    {
        if (_remaining > 0)
        {
            _remaining--;
            return;
        }

        Next(value);
    }
}

/// <summary>Drops values while the predicate holds, then forwards everything.</summary>
/// <typeparam name="T">The element type.</typeparam>
internal sealed class SkipWhileWitness<T>(IObserver<T> observer, Func<T, bool> predicate) : ForwardingWitness<T, T>(observer)
{
    private bool _skipping = true;

    /// <inheritdoc />
    public override void OnNext(T value)
    {
        if (_skipping)
        {
            if (!TryInvoke(predicate, value, out var skip) || skip)
            {
                return;
            }

            _skipping = false;
        }

        Next(value);
    }
}

/// <summary>Forwards the first <c>count</c> values, then completes.</summary>
/// <typeparam name="T">The element type.</typeparam>
internal sealed class TakeWitness<T>(IObserver<T> observer, int count) : ForwardingWitness<T, T>(observer)
{
    private int _remaining = count;

    /// <inheritdoc />
    public override void OnNext(T value)
    {
        if (IsStopped || _remaining <= 0)
        {
            return;
        }

        _remaining--;
        Next(value);
        if (_remaining == 0)
        {
            OnCompleted();
        }
    }
}

/// <summary>Forwards values while the predicate holds; completes at the first rejected value.</summary>
/// <typeparam name="T">The element type.</typeparam>
internal sealed class TakeWhileWitness<T>(IObserver<T> observer, Func<T, bool> predicate) : ForwardingWitness<T, T>(observer)
{
    /// <inheritdoc />
    public override void OnNext(T value)
    {
        if (IsStopped || !TryInvoke(predicate, value, out var keep))
        {
            return;
        }

        if (keep)
        {
            Next(value);
        }
        else
        {
            OnCompleted();
        }
    }
}

/// <summary>Forwards the values that are not null.</summary>
/// <typeparam name="T">The element type.</typeparam>
internal sealed class KeepNotNullWitness<T>(IObserver<T> observer) : ForwardingWitness<T, T>(observer)
{
    /// <inheritdoc />
    public override void OnNext(T value)
    {
        if (value is not null)
        {
            Next(value);
        }
    }
}

/// <summary>Drops a value whose key equals the previous value's key.</summary>
/// <typeparam name="T">The element type.</typeparam>
/// <typeparam name="TKey">The key type.</typeparam>
internal sealed class UniqueByWitness<T, TKey>(IObserver<T> observer, Func<T, TKey> keySelector, IEqualityComparer<TKey> comparer)
    : ForwardingWitness<T, T>(observer)
{
    private bool _hasLast;
    private TKey _last = default!;

    /// <inheritdoc />
    public override void OnNext(T value)
    {
        if (IsStopped || !TryInvoke(Same, value, out var same) || same)
        {
            return;
        }

        Next(value);
    }

    private bool Same(T value)
    {
        var key = keySelector(value);
        if (_hasLast && comparer.Equals(_last, key))
        {
            return true;
        }

        _hasLast = true;
        _last = key;
        return false;
    }
}
