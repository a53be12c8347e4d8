// Jobs of the foundation: the void and cancellation signals, flat map, and the safe subscription.
using System.Reactive.Linq;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Advanced;
using ReactiveUI.Primitives.Signals;

namespace Tests;

public class FoundationTests
{
    [Fact]
    public void ReturnRxVoidEmitsOneValueThenCompletes()
    {
        var observed = new Recorder<RxVoid>();
        ImmutableReturnRxVoidSignal.Instance.Subscribe(observed);
        var called = new Recorder<RxVoid>();
        // Same signal, subscribed through callbacks instead of an observer, to cover both paths.
        called.SubscribeCallbacks(ImmutableReturnRxVoidSignal.Instance);

        Assert.Equal([RxVoid.Default], observed.Values);
        Assert.Equal(1, observed.Completions);
        Assert.Equal([RxVoid.Default], called.Values);
        Assert.Equal(1, called.Completions);
    }

    [Fact]
    public void CancellationSignalFiresOnCancelAndNotAfterDispose()
    {
        using var cancelled = new CancellationTokenSource();
        using var disposedFirst = new CancellationTokenSource();
        var fired = new Recorder<RxVoid>();
        var silent = new Recorder<RxVoid>();
        new CancellationSignal(cancelled.Token).Subscribe(fired);
        // This subscription is disposed before its token is cancelled, so silent must see nothing.
        new CancellationSignal(disposedFirst.Token).Subscribe(silent).Dispose();

        cancelled.Cancel();
        disposedFirst.Cancel();

        Assert.Single(fired.Values);
        Assert.Empty(silent.Values);
    }

    [Fact]
    public void FlatMapRunsInnersOneAtATimeInSourceOrder()
    {
        var late = new ManualSource<int>();
        var source = new ManualSource<int>();
        var observed = new Recorder<int>();
        FlatMapSignal<int, int>.Create(source, n => n == 0 ? late : new RangeSignal(n * 10, 2)).Subscribe(observed);

        // Inner 0 is late, which stays open, so 1's inner waits behind it: late is subscribed and
        // no value has come out yet.
        source.Next(0, 1);
        Assert.Equal(1, late.Active);
        Assert.Empty(observed.Values);
        late.Next(5);
        late.Complete();
        source.Next(2);
        source.Complete();

        // Trace: late gives 5 and completes, then 1's inner gives 10 and 11, then 2's gives 20 and
        // 21; completion comes only after the source ends and no inner is left.
        Assert.Equal([5, 10, 11, 20, 21], observed.Values);
        Assert.Equal(1, observed.Completions);
        // Bind over the empty signal returns the empty instance itself, with no wrapper.
        Assert.Same(ImmutableEmptySignal<int>.Instance, FlatMapSignal<int, int>.CreateBind(ImmutableEmptySignal<int>.Instance, n => new RangeSignal(n, 1)));
    }

    [Fact]
    public void FlatMapKeepsQueuedInnersAheadOfAValueThatArrivesAsAnInnerEnds()
    {
        var source = new ManualSource<int>();
        IObserver<int>? first = null;
        // Releasing the first inner brings the next outer value from another thread, after that inner has ended.
        var firstInner = Observable.Create<int>(o =>
        {
            first = o;
            return () =>
            {
                // Join keeps the dispose waiting until the other thread has delivered 3.
                var other = new Thread(() => source.Next(3));
                other.Start();
                other.Join();
            };
        });
        var observed = new Recorder<int>();
        FlatMapSignal<int, int>.Create(source, n => n == 0 ? firstInner : new RangeSignal(n * 10, 2)).Subscribe(observed);

        source.Next(0, 1);
        first!.OnCompleted();

        // The queued 1 still runs before the 3 that arrived while the first inner was ending.
        Assert.Equal([10, 11, 30, 31], observed.Values);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FlatMapEndsInErrorForThrowingSelectorOrNullInner(bool throws)
    {
        var source = new ManualSource<int>();
        var observed = new Recorder<int>();
        FlatMapSignal<int, int>.CreateBind(source, n => throws ? throw new InvalidOperationException("bad") : null!).Subscribe(observed);

        source.Next(1);

        Assert.IsType<InvalidOperationException>(observed.Error);
        // Both failures end the stream in OnError, and the source subscription is disposed exactly
        // once.
        Assert.Equal(1, source.Disposals);
    }

    [Fact]
    public void FlatMapResultCombinesEachSourceValueWithItsCollection()
    {
        var observed = new Recorder<string>();
        FlatMapResultSignal<int, string, string>.Create(new RangeSignal(1, 2), _ => new FromEnumerableSignal<string>(["a", "b"]), (n, s) => $"{n}{s}").Subscribe(observed);

        Assert.Equal(["1a", "1b", "2a", "2b"], observed.Values);
        Assert.Equal(1, observed.Completions);
    }

    [Fact]
    public void SubscribeSafeDeliversUntilDisposedForClassAndValueTypes()
    {
        var strings = new ManualSource<string>();
        var observed = new Recorder<string>();
        var classWitness = SubscribeSafeWitness.Subscribe(strings, observed);
        var numbers = new ManualSource<int>();
        var values = new List<int>();
        var completed = false;
        // The error callback is null here; values and completion still arrive.
        SubscribeSafeWitness.Subscribe(numbers, values.Add, null, () => completed = true);

        strings.Next("a");
        // After disposal, b is not delivered and the source has no active subscriber left.
        classWitness.Dispose();
        strings.Next("b");
        numbers.Next(1, 2);
        numbers.Complete();

        Assert.Equal(["a"], observed.Values);
        Assert.Equal(0, strings.Active);
        Assert.Equal([1, 2], values);
        Assert.True(completed);
    }

    [Fact]
    public void SubscribeSafeHandsAThrowingSubscribeToOnError()
    {
        var broken = new ThrowingSource<int>();
        Exception? classError = null;
        Exception? valueError = null;
        var completed = false;

        SubscribeSafeWitness.SubscribeErrors(new ThrowingSource<string>(), e => classError = e);
        SubscribeSafeWitness.SubscribeErrors(broken, e => valueError = e, () => completed = true);
        // The range completes normally, which sets completed; the throwing source's
        // NotSupportedException reaches valueError.
        SubscribeSafeWitness.SubscribeErrors(new RangeSignal(1, 2), e => valueError = e, () => completed = true);

        Assert.IsType<NotSupportedException>(classError);
        Assert.IsType<NotSupportedException>(valueError);
        Assert.True(completed);
    }

    [Fact]
    public void ASubscriptionHandedOverAfterTheEndIsDisposedAtOnce()
    {
        var ended = new EndingSource();

        FusedMapSignal<int, int>.Create(ended, x => x).Subscribe(new Recorder<int>());
        SkipSignal<int>.Create(ended, 1).Subscribe(new Recorder<int>());
        ChooseSignal<int, int>.Create(ended, x => (true, x)).Subscribe(new Recorder<int>());

        // Each of the three operators gets its subscription only after the source has already
        // completed inside Subscribe, and each disposes it at once.
        Assert.Equal(3, ended.Disposals);
    }

    [Fact]
    public void AThrowingObserverStopsTheSubscriptionAndTheExceptionGoesOn()
    {
        var source = new ManualSource<int>();
        ChooseSignal<int, int>.Create(source, x => (true, x)).Subscribe(Witness.Create<int>(_ => throw new InvalidOperationException()));

        // The observer's exception comes back out of the source's Next, and the source
        // subscription has been ended.
        Assert.Throws<InvalidOperationException>(() => source.Next(1));
        Assert.Equal(0, source.Active);
    }

    [Fact]
    public void AnEnumerationErrorEndsAListSignalInOnError()
    {
        static IEnumerable<int> Failing()
        {
            yield return 1;
            // Yields 1, then throws on the second move, so the error comes after one value.
            throw new InvalidOperationException();
        }

        var observed = new Recorder<int>();
        new FromEnumerableSignal<int>(Failing()).Subscribe(observed);

        Assert.Equal([1], observed.Values);
        Assert.IsType<InvalidOperationException>(observed.Error);
    }

    private sealed class EndingSource : IObservable<int>
    {
        public int Disposals { get; private set; }

        public IDisposable Subscribe(IObserver<int> observer)
        {
            // Completes before Subscribe returns, so the caller holds the subscription only after
            // the stream has ended.
            observer.OnCompleted();
            return new Counted(this);
        }

        private sealed class Counted(EndingSource owner) : IDisposable
        {
            public void Dispose() => owner.Disposals++;
        }
    }

    private sealed class ThrowingSource<T> : IObservable<T>
    {
        /// <summary>
        /// Throws from Subscribe itself, before any observer call.
        /// </summary>
        public IDisposable Subscribe(IObserver<T> observer) => throw new NotSupportedException();
    }
}
