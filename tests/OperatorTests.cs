// Jobs of choose, skip, take, take-until, unique-by, buffer, collect and count.
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Advanced;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.Primitives.Signals;

namespace Tests;

public class OperatorTests
{
    /// <summary>
    /// Several tests subscribe to this shared list, and each subscription gets all five values
    /// again.
    /// </summary>
    private static readonly FromEnumerableSignal<int> List = new([1, 2, 3, 4, 5]);

    [Fact]
    public void ChooseProjectsAcceptedValuesAndFaultsOnAThrowingChooser()
    {
        var source = new ManualSource<int>();
        var observed = new Recorder<string>();
        // The chooser returns a pair: the flag decides whether the string is emitted. 1 is
        // rejected, 2 emits "<2>", 3 throws, and 4 is never seen.
        ChooseSignal<int, string>.Create(source, x => x == 3 ? throw new InvalidOperationException() : (x % 2 == 0, $"<{x}>")).Subscribe(observed);

        source.Next(1, 2, 3, 4);

        Assert.Equal(["<2>"], observed.Values);
        Assert.IsType<InvalidOperationException>(observed.Error);
        Assert.Equal(0, source.Active);
    }

    [Fact]
    public void SkipShortensRangesAddsUpAndSkipsListsAndHandMadeSources()
    {
        // Skip over a range gives a shorter range. 10..14 with 2 skipped becomes start 12, count
        // 3.
        var range = Assert.IsType<RangeSignal>(SkipSignal<int>.Create(new RangeSignal(10, 5), 2));
        var source = new ManualSource<int>();
        // The two skips should merge into a skip of 3 that holds one subscription to source. Of 6,
        // 7, 8 and 9, only 9 remains.
        var skipTwice = SkipSignal<int>.Create(SkipSignal<int>.Create(source, 1), 2);
        var observed = Collect(skipTwice);
        source.Next(6, 7, 8, 9);

        Assert.Equal((12, 3), (range.Start, range.Count));
        // Skipping every value of the range gives the shared empty signal.
        Assert.Same(ImmutableEmptySignal<int>.Instance, SkipSignal<int>.Create(new RangeSignal(10, 5), 5));
        Assert.Equal([4, 5], Collect(SkipSignal<int>.Create(List, 3)).Values);
        Assert.Equal([9], observed.Values);
        Assert.Equal(1, source.Subscriptions);
        Assert.Throws<ArgumentOutOfRangeException>(() => SkipSignal<int>.Create(List, -1));
    }

    [Fact]
    public void SkipWhileAndTakeWhileSplitAtTheFirstRejectedValue()
    {
        var skipSource = new ManualSource<int>();
        var takeSource = new ManualSource<int>();
        var skipped = Collect(SkipWhileSignal<int>.Create(skipSource, x => x < 3));
        var taken = Collect(TakeWhileSignal<int>.Create(takeSource, x => x < 3));
        // SkipWhile stops testing after the first rejected value, so the trailing 1 passes: [3,
        // 1]. TakeWhile completes at 3 and never emits the 1.
        skipSource.Next(1, 2, 3, 1);
        takeSource.Next(1, 2, 3, 1);

        Assert.Equal([3, 4, 5], Collect(SkipWhileSignal<int>.Create(new RangeSignal(1, 5), x => x < 3)).Values);
        Assert.Equal([3, 4, 5], Collect(SkipWhileSignal<int>.Create(List, x => x < 3)).Values);
        Assert.Equal([3, 1], skipped.Values);
        Assert.Equal([1, 2], Collect(TakeWhileSignal<int>.Create(new RangeSignal(1, 5), x => x < 3)).Values);
        Assert.Equal([1, 2], Collect(TakeWhileSignal<int>.Create(List, x => x < 3)).Values);
        Assert.Equal([1, 2], taken.Values);
        Assert.Equal(1, taken.Completions);
        // After TakeWhile completes, its subscription to the hand-made source is gone.
        Assert.Equal(0, takeSource.Active);
    }

    [Fact]
    public void TakeFusesAndDisposesAHandMadeSourceAfterTheCount()
    {
        var source = new ManualSource<int>();
        // Take 3 then take 2 should act as take 2. After 1 and 2 it completes, and 3 is not
        // delivered.
        var observed = Collect(TakeSignal<int>.Create(TakeSignal<int>.Create(source, 3), 2));
        source.Next(1, 2, 3);

        // A count of zero gives the shared empty signal.
        Assert.Same(ImmutableEmptySignal<int>.Instance, TakeSignal<int>.Create(source, 0));
        // Taking from an endless LoopSignal of 5 becomes a RepeatSignal that gives two fives and
        // stops.
        Assert.Equal([5, 5], Collect(Assert.IsType<RepeatSignal<int>>(TakeSignal<int>.Create(new LoopSignal<int>(5), 2))).Values);
        Assert.Equal([3, 4], Collect(Assert.IsType<RangeSignal>(TakeSignal<int>.Create(new RangeSignal(3, 10), 2))).Values);
        Assert.Equal([1, 2], observed.Values);
        Assert.Equal(1, observed.Completions);
        Assert.Equal(0, source.Active);
    }

    [Fact]
    public void TakeOverACurrentThreadShiftSubscribesThroughTheTrampoline()
    {
        // A shift of a three-item list, due 30 ms ahead, run on the current-thread sequencer.
        var shifted = new AbsoluteShiftSignal<int>(new FromEnumerableSignal<int>([1, 2, 3]), DateTimeOffset.UtcNow.AddMilliseconds(30), Sequencer.CurrentThread);

        // No wait follows, so the two values and the completion must already be there when
        // Subscribe returns.
        var observed = Collect(TakeSignal<int>.Create(shifted, 2));

        // After Subscribe returns, the current-thread sequencer is expected to report again that
        // scheduling is required.
        Assert.True(CurrentThreadSequencer.IsScheduleRequired);
        Assert.Equal([1, 2], observed.Values);
        Assert.Equal(1, observed.Completions);
    }

    [Fact]
    public void TakeUntilCompletesOnTheOthersFirstValueAndFailsOnItsError()
    {
        var source = new ManualSource<int>();
        var other = new ManualSource<string>();
        var failing = new ManualSource<string>();
        var observed = Collect(TakeUntilSignal<int, string>.Create(source, other));
        // The second pair uses its own source that never emits, so only the other source's error
        // can end it.
        var failed = Collect(TakeUntilSignal<int, string>.Create(new ManualSource<int>(), failing));

        source.Next(1, 2);
        other.Next("stop");
        // This value comes after "stop" and the source is already dropped, so it is not recorded.
        source.Next(3);
        failing.Fail(new InvalidOperationException());

        Assert.Equal([1, 2], observed.Values);
        Assert.Equal(1, observed.Completions);
        Assert.Equal(0, source.Active);
        Assert.IsType<InvalidOperationException>(failed.Error);
    }

    [Fact]
    public void TakeUntilNeverSubscribesASourceThatTheOtherStoppedAlready()
    {
        var source = new ManualSource<int>();

        // The other signal emits at once, so the result completes without ever subscribing to
        // source.
        var observed = Collect(TakeUntilSignal<int, string>.Create(source, new ImmediateReturnSignal<string>("now")));

        Assert.Equal(0, source.Subscriptions);
        Assert.Equal(1, observed.Completions);
    }

    [Fact]
    public void TakeUntilNeverOverlapsAValueWithTheOthersSignalFromAnotherThread()
    {
        var source = new ManualSource<int>();
        var other = new ManualSource<string>();
        var events = new List<string>();
        // The value callback starts a thread that stops the other source and then joins it. Join
        // returns only after that thread's Next returns, so the expected order needs the
        // completion to come after the callback ends, not during it.
        TakeUntilSignal<int, string>.Create(source, other).Subscribe(Witness.Create<int>(
            value =>
            {
                events.Add($"value {value}");
                var stopper = new Thread(() => other.Next("stop"));
                stopper.Start();
                stopper.Join();
                events.Add("value delivered");
            },
            null,
            () => events.Add("completed")));

        source.Next(1);

        Assert.Equal(["value 1", "value delivered", "completed"], events);
    }

    [Fact]
    public void TakeUntilCancellationCompletesWhenTheTokenIsCancelled()
    {
        var source = new ManualSource<int>();
        using var cancellation = new CancellationTokenSource();
        // RxVoid is the other-signal type here because the token is what triggers the stop.
        var observed = Collect(TakeUntilSignal<int, RxVoid>.CreateWithCancellation(source, cancellation.Token));

        source.Next(1);
        cancellation.Cancel();
        source.Next(2);

        Assert.Equal([1], observed.Values);
        Assert.Equal(1, observed.Completions);
        // A token already cancelled gives the shared empty signal. A token that can never be
        // cancelled gives back the source itself.
        Assert.Same(ImmutableEmptySignal<int>.Instance, TakeUntilSignal<int, RxVoid>.CreateWithCancellation(source, cancellation.Token));
        Assert.Same(source, TakeUntilSignal<int, RxVoid>.CreateWithCancellation(source, CancellationToken.None));
    }

    [Fact]
    public void UniqueByDropsConsecutiveDuplicateKeys()
    {
        var source = new ManualSource<string>();
        // The key is the first letter, ignoring case. "Avocado" repeats "apple"'s key and is
        // dropped. "apricot" follows "banana", so it differs from the previous key and is kept.
        var observed = Collect(UniqueBySignal<string, string>.Create(source, s => s[..1], StringComparer.OrdinalIgnoreCase));
        var failing = new ManualSource<string>();
        var failed = Collect(UniqueBySignal<string, int>.Create(failing, s => s.Length));

        source.Next("apple", "Avocado", "banana", "apricot");
        source.Complete();
        // A one-element array holding null. Its Length in the key selector throws
        // NullReferenceException, which is reported as the error.
        failing.Next([null!]);

        Assert.Equal(["apple", "banana", "apricot"], observed.Values);
        // Keys from x / 2 are 0, 1, 1, 2, so 3 is dropped as a repeat of 2's key.
        Assert.Equal([1, 2, 4], Collect(UniqueBySignal<int, int>.Create(new RangeSignal(1, 4), x => x / 2)).Values);
        Assert.IsType<NullReferenceException>(failed.Error);
    }

    [Fact]
    public void BufferEmitsBackToBackOverlappingAndGappedBuffers()
    {
        var source = new ManualSource<int>();
        // With count 2, the values 1, 2 fill one buffer. The lone 3 is emitted as a partial buffer
        // at completion.
        var backToBack = Collect(new BufferCountSignal<int>(source, 2));
        source.Next(1, 2, 3);
        source.Complete();

        Assert.Equal([[1, 2], [3, 4], [5]], Collect(new BufferCountSignal<int>(new RangeSignal(1, 5), 2)).Values);
        Assert.Equal([[1, 2], [3]], backToBack.Values);
        // Size 3 with skip 1 starts a buffer at each value, and the last ones shrink: [4, 5], [5].
        Assert.Equal([[1, 2, 3], [2, 3, 4], [3, 4, 5], [4, 5], [5]], Collect(BufferCountSignal<int>.Create(List, 3, 1)).Values);
        // Size 1 with skip 3 starts buffers at 1 and 4 only, so 2, 3 and 5 fall in the gaps.
        Assert.Equal([[1], [4]], Collect(BufferCountSignal<int>.Create(List, 1, 3)).Values);
        Assert.Throws<ArgumentOutOfRangeException>(() => new BufferCountSignal<int>(List, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => BufferCountSignal<int>.Create(List, 2, 0));
    }

    [Fact]
    public async Task CollectGathersEverythingAtCompletion()
    {
        var source = new ManualSource<int>();
        var array = Collect(CollectArraySignal<int>.Create(source));
        var list = Collect(CollectListSignal<int>.Create(source));
        source.Next(1, 2);
        source.Complete();
        var failing = new ManualSource<int>();
        // CollectAsync subscribes before the failure, so the returned task ends with that error.
        var failed = CollectListSignal<int>.CollectAsync(failing);
        failing.Fail(new InvalidOperationException());

        Assert.Equal([[1, 2]], array.Values);
        Assert.Equal([[1, 2]], list.Values);
        Assert.Equal([[3, 4]], Collect(CollectArraySignal<int>.Create(new RangeSignal(3, 2))).Values);
        Assert.Equal([[3, 4]], Collect(CollectListSignal<int>.Create(new RangeSignal(3, 2))).Values);
        var collected = await CollectArraySignal<int>.CollectAsync(List);
        var range = await CollectListSignal<int>.CollectAsync(new RangeSignal(7, 2));
        Assert.Equal([1, 2, 3, 4, 5], collected);
        Assert.Equal([7, 8], range);
        await Assert.ThrowsAsync<InvalidOperationException>(() => failed);
    }

    [Fact]
    public void LongCountCountsRangesCountSourcesFilteredAndHandMadeSources()
    {
        var source = new ManualSource<string>();
        var handMade = Collect(LongCountSignal<string>.Create(source));
        source.Next("a", "b", "c");
        source.Complete();
        // Counting over a fused keep becomes a LongCountPredicateSignal. Of 1..5, the values 4 and
        // 5 pass, so the count is 2.
        var filtered = LongCountSignal<int>.Create(FusedKeepSignal<int>.Create(List, x => x > 3));

        Assert.Equal([5L], Collect(LongCountSignal<int>.Create(new RangeSignal(0, 5))).Values);
        // Taking 4 from an endless loop gives a count of 4.
        Assert.Equal([4L], Collect(LongCountSignal<int>.Create(TakeSignal<int>.Create(new LoopSignal<int>(1), 4))).Values);
        Assert.IsType<LongCountPredicateSignal<int>>(filtered);
        Assert.Equal([2L], Collect(filtered).Values);
        // The odd values in 1..5 are 1, 3 and 5, so the count is 3.
        Assert.Equal([3L], Collect(new LongCountPredicateSignal<int>(new RangeSignal(1, 5), x => x % 2 == 1)).Values);
        Assert.Equal([3L], handMade.Values);
    }

    [Fact]
    public void LongCountPredicateFaultsOnAThrowingPredicate()
    {
        // The predicate passes 1 and 2 and throws on 3. The count is emitted only at completion,
        // so no value is recorded.
        var observed = Collect(new LongCountPredicateSignal<int>(List, x => x < 3 ? true : throw new InvalidOperationException()));

        Assert.IsType<InvalidOperationException>(observed.Error);
        Assert.Empty(observed.Values);
    }

    /// <summary>
    /// The subscription is made at once, so a source that emits while subscribing has filled the
    /// recorder by the time this returns.
    /// </summary>
    private static Recorder<T> Collect<T>(IObservable<T> signal)
    {
        var observed = new Recorder<T>();
        signal.Subscribe(observed);
        return observed;
    }
}
