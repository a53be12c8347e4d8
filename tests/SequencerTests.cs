// Jobs of the scheduling layer and the time operators.
using System.Diagnostics;
using ReactiveUI.Primitives.Advanced;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.Primitives.Core;
using ReactiveUI.Primitives.Signals;

namespace Tests;

public class SequencerTests
{
    /// <summary>
    /// The longest that each SpinUntil waits for work done on another thread.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public void DelayStartSubscribesAtTheDueTime()
    {
        var source = new ManualSource<int>();
        var observed = new Recorder<int>();
        // No sequencer is passed. The test only expects the subscription to appear later without
        // any further call.
        AbsoluteDelayStartSignal<int>.Create(source, DateTimeOffset.UtcNow.AddMilliseconds(150), null).Subscribe(observed);

        Assert.Equal(0, source.Subscriptions);
        Assert.True(SpinWait.SpinUntil(() => source.Subscriptions == 1, Wait));
        source.Next(7);
        source.Complete();

        Assert.Equal([7], observed.Values);
        Assert.Equal(1, observed.Completions);
    }

    [Fact]
    public void DelayStartInThePastStartsAtOnceAndDisposedBeforeNeverStarts()
    {
        var past = new ManualSource<int>();
        var cancelled = new ManualSource<int>();
        // A due time in the past on the immediate sequencer subscribes at once. The second
        // subscription is disposed before its 50 ms due time, and the sleep covers that time.
        new AbsoluteDelayStartSignal<int>(past, DateTimeOffset.UtcNow.AddSeconds(-1), Sequencer.Immediate).Subscribe(new Recorder<int>());
        new AbsoluteDelayStartSignal<int>(cancelled, DateTimeOffset.UtcNow.AddMilliseconds(50)).Subscribe(new Recorder<int>()).Dispose();
        Thread.Sleep(200);

        Assert.Equal(1, past.Subscriptions);
        Assert.Equal(0, cancelled.Subscriptions);
        // The constructor rejects a null source and a null sequencer argument.
        Assert.Throws<ArgumentNullException>(() => new AbsoluteDelayStartSignal<int>(null!, DateTimeOffset.UtcNow));
        Assert.Throws<ArgumentNullException>(() => new AbsoluteDelayStartSignal<int>(past, DateTimeOffset.UtcNow, null!));
    }

    [Fact]
    public void ShiftDeliversAHandMadeSourceAtTheDueTimeInOrder()
    {
        var source = new ManualSource<int>();
        var observed = new Recorder<int>();
        var due = DateTimeOffset.UtcNow.AddMilliseconds(150);
        AbsoluteShiftSignal<int>.Create(source, due, null).Subscribe(observed);

        source.Next(1, 2, 3);
        source.Complete();
        // The values and the completion are already pushed, but none may arrive before the due
        // time.
        Assert.Empty(observed.Values);

        Assert.True(SpinWait.SpinUntil(() => observed.Completions == 1, Wait));
        // A 20 ms allowance below the due time.
        Assert.True(DateTimeOffset.UtcNow >= due.AddMilliseconds(-20));
        Assert.Equal([1, 2, 3], observed.Values);
    }

    [Fact]
    public void ShiftPassesAnErrorAtOnceAndDropsWhatIsPending()
    {
        var source = new ManualSource<int>();
        var observed = new Recorder<int>();
        new AbsoluteShiftSignal<int>(source, DateTimeOffset.UtcNow.AddMilliseconds(100)).Subscribe(observed);

        source.Next(1);
        source.Fail(new InvalidOperationException());
        Assert.IsType<InvalidOperationException>(observed.Error);
        // The sleep runs past the 100 ms due time. The held value 1 must still never be delivered
        // after the error.
        Thread.Sleep(250);

        Assert.Empty(observed.Values);
    }

    [Fact]
    public void TheTrampolineRunsQueuedItemsInDueOrderAfterTheFirstWork()
    {
        var order = new List<string>();
        var trampoline = Sequencer.CurrentThread;

        // RunTrampoline passes the state to the function and returns its result. Work scheduled
        // inside runs only after the function returns, which is why "first" is recorded before
        // "soon".
        var result = CurrentThreadSequencer.RunTrampoline(order, o =>
        {
            // The due time is Stopwatch.Frequency / 50 ticks ahead, i.e. 20 ms. This item is
            // scheduled first but is expected to run last.
            trampoline.Schedule(ScheduledItem.Create(trampoline, "late", (_, name) => Record(o, name), 0L), trampoline.Timestamp + (Stopwatch.Frequency / 50));
            trampoline.Schedule(ScheduledItem.Create(trampoline, "soon", (_, name) => Record(o, name), 0L));
            o.Add("first");
            return 42;
        });

        Assert.Equal(42, result);
        Assert.Equal(["first", "soon", "late"], order);
        Assert.True(CurrentThreadSequencer.IsScheduleRequired);
    }

    [Fact]
    public void ShiftOnTheCurrentThreadDeliversARangeAtTheDueTime()
    {
        var observed = new Recorder<int>();
        // The range 4..6 is shifted 100 ms on the current thread. Subscribe itself waits for the
        // due time, which the 80 ms check shows.
        var shifted = new AbsoluteShiftSignal<int>(new RangeSignal(4, 3), DateTimeOffset.UtcNow.AddMilliseconds(100), Sequencer.CurrentThread);
        var watch = Stopwatch.StartNew();

        shifted.Subscribe(observed);

        Assert.True(watch.ElapsedMilliseconds >= 80);
        Assert.Equal([4, 5, 6], observed.Values);
        Assert.Equal(1, observed.Completions);
        Assert.True(shifted.IsRequiredSubscribeOnCurrentThread());
        // A shift with the default sequencer does not report this, even when its source does.
        Assert.False(new AbsoluteShiftSignal<int>(shifted, DateTimeOffset.UtcNow).IsRequiredSubscribeOnCurrentThread());
    }

    [Fact]
    public void TimestampRangeSharesOneReadingOnlyOnTheImmediateSequencer()
    {
        var immediate = new Recorder<Moment<int>>();
        var ticking = new Recorder<Moment<int>>();
        // With no sequencer given, every value is expected to carry the same single timestamp.
        TimestampRangeSignal<int>.Create(new RangeSignal(1, 3)).Subscribe(immediate);
        var clock = new TickingSequencer();
        TimestampRangeSignal<int>.Create(new RangeSignal(1, 3), clock).Subscribe(ticking);

        Assert.Equal([1, 2, 3], immediate.Values.Select(m => m.Value));
        Assert.Single(immediate.Values.Select(m => m.Timestamp).Distinct());
        // Each value reads the ticking clock once, so the timestamps are Start plus 1, 2 and 3
        // seconds.
        Assert.Equal([clock.Start.AddSeconds(1), clock.Start.AddSeconds(2), clock.Start.AddSeconds(3)], ticking.Values.Select(m => m.Timestamp));
    }

    [Fact]
    public void TimestampOfAnyOtherSourceReadsTheClockPerValue()
    {
        var source = new ManualSource<string>();
        var clock = new TickingSequencer();
        var observed = new Recorder<Moment<string>>();
        var stamped = TimestampRangeSignal<string>.Create(source, clock);
        stamped.Subscribe(observed);

        source.Next("a", "b");

        // A source that is not a range becomes a MapWithSignal that carries the sequencer as its
        // state.
        Assert.IsType<MapWithSignal<string, ISequencer, Moment<string>>>(stamped);
        Assert.Equal([new Moment<string>("a", clock.Start.AddSeconds(1)), new Moment<string>("b", clock.Start.AddSeconds(2))], observed.Values);
    }

    [Fact]
    public void TimeIntervalRangeGivesZeroFirstThenTheGapsBetweenReadings()
    {
        var ticking = new Recorder<TimeInterval<int>>();
        var immediate = new Recorder<TimeInterval<int>>();
        new TimeIntervalRangeSignal<int>(new RangeSignal(1, 3), new TickingSequencer()).Subscribe(ticking);
        immediate.SubscribeCallbacks(new TimeIntervalRangeSignal<int>(new RangeSignal(1, 3), Sequencer.Immediate));

        // The first interval is zero. Each later one is the gap between readings, one second on
        // this clock.
        Assert.Equal([TimeSpan.Zero, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1)], ticking.Values.Select(t => t.Interval));
        Assert.Equal([1, 2, 3], ticking.Values.Select(t => t.Value));
        Assert.All(immediate.Values, t => Assert.Equal(TimeSpan.Zero, t.Interval));
        Assert.Equal(1, immediate.Completions);
    }

    [Fact]
    public void ScheduledItemRunsOnceWithItsSchedulerAndStateAndSortsByDueTime()
    {
        var calls = new List<(ISequencer, string)>();
        var late = ScheduledItem.Create(Sequencer.Immediate, "late", (s, state) => Record(calls, (s, state)), 20);
        var early = ScheduledItem.Create(Sequencer.CurrentThread, "early", (s, state) => Record(calls, (s, state)), 10, Comparer<int>.Default);
        var cancelled = ScheduledItem.Create(Sequencer.Immediate, "cancelled", (s, state) => Record(calls, (s, state)), 0);
        List<ScheduledItem<int>> items = [late, cancelled, early];

        // Sorting by due time gives 0, 10, 20: cancelled, early, late.
        items.Sort();
        cancelled.Dispose();
        // Every item is executed twice. calls ends with two entries, so each live item acts once
        // and the disposed one never acts.
        foreach (var item in items.Concat(items))
        {
            item.Execute();
        }

        Assert.Equal([cancelled, early, late], items);
        Assert.Equal([(Sequencer.CurrentThread, "early"), (Sequencer.Immediate, "late")], calls);
        Assert.Throws<ArgumentNullException>(() => ScheduledItem.Create<int, string>(null!, "x", (s, state) => Record(calls, (s, state)), 0));
        Assert.Throws<ArgumentNullException>(() => ScheduledItem.Create<int, string>(Sequencer.Immediate, "x", null!, 0));
    }

    private static IDisposable Record<T>(List<T> calls, T call)
    {
        calls.Add(call);
        // Scheduled actions must return an IDisposable, so the shared empty one is returned.
        return ReactiveUI.Primitives.Disposables.EmptyDisposable.Instance;
    }

    /// <summary>A clock that moves one second on every reading.</summary>
    private sealed class TickingSequencer : ISequencer
    {
        private int _reads;

        public DateTimeOffset Start { get; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Each read of Now moves the clock one second, so the first read is Start plus 1 second.
        /// </summary>
        public DateTimeOffset Now => Start.AddSeconds(++_reads);

        public long Timestamp => Stopwatch.GetTimestamp();

        /// <summary>
        /// Both overloads run the item at once, ignoring any due time, so the work is synchronous.
        /// </summary>
        public void Schedule(IWorkItem item) => item.Execute();

        public void Schedule(IWorkItem item, long dueTimestamp) => item.Execute();
    }
}
