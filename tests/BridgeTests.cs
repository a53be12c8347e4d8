// The bridges that the generators emit into this test project, as a consumer gets them, run on
// real values.
using System.Diagnostics;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Async;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.Primitives.Disposables;
using ReactiveUI.Primitives.Signals;
using ReactiveUI.Primitives.SystemReactiveBridge;

namespace Tests;

public class BridgeTests
{
    /// <summary>
    /// Upper bound on each event wait, so a bridge that never runs an item fails the test instead
    /// of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    [Fact]
    public void SignalBridgePassesValuesBothWays()
    {
        Assert.Equal([1, 2], Observable.Range(1, 2).AsPrimitivesSignal().ToList().Wait());
        Assert.Equal([3, 4], new RangeSignal(3, 2).AsSystemObservable().ToList().Wait());
        // The null check fires on the call itself, with no subscribe.
        Assert.Throws<ArgumentNullException>(() => ((IObservable<int>)null!).AsSystemObservable());
    }

    [Fact]
    public void RxSchedulerAsSequencerRunsItemsNowAndAfterTheirDelay()
    {
        var sequencer = Scheduler.Default.AsSequencer();
        var now = new ManualResetEventSlim();
        var later = new ManualResetEventSlim();
        // Shares the later event but throws instead of setting it, and is disposed before it is
        // scheduled; the test goes through only if the sequencer passes over a disposed item.
        var cancelled = ScheduledItem.Create(sequencer, later, (_, e) => throw new InvalidOperationException("disposed items must not run"), 0L);
        cancelled.Dispose();
        var start = Stopwatch.GetTimestamp();

        sequencer.Schedule(cancelled);
        sequencer.Schedule(ScheduledItem.Create(sequencer, now, (_, e) => Set(e), 0L));
        // Absolute due time: Frequency / 10 ticks is 100 ms, for example 1,000,000 ticks at a
        // Frequency of 10,000,000.
        sequencer.Schedule(ScheduledItem.Create(sequencer, later, (_, e) => Set(e), 0L), start + (Stopwatch.Frequency / 10));

        Assert.True(now.Wait(Wait));
        Assert.True(later.Wait(Wait));
        // The 90 ms floor allows for timer granularity while still showing the delay was kept; the
        // 2000 ms ceiling only catches a runaway.
        Assert.InRange(Stopwatch.GetElapsedTime(start).TotalMilliseconds, 90, 2000);
        // Converting back hands out the very scheduler that was adapted.
        Assert.Same(Scheduler.Default, sequencer.AsSystemScheduler());
    }

    [Fact]
    public void SequencerAsRxSchedulerRunsActionsNowAndAfterTheirDelay()
    {
        var scheduler = ThreadPoolSequencer.Instance.AsSystemScheduler();
        var now = new ManualResetEventSlim();
        var later = new ManualResetEventSlim();
        var cancelledRan = false;
        var watch = Stopwatch.StartNew();

        // Disposed at once; because the 100 ms item has run by the time later is set, the 50 ms
        // action would have run too had disposal not stopped it.
        scheduler.Schedule(TimeSpan.FromMilliseconds(50), () => cancelledRan = true).Dispose();
        scheduler.Schedule(now.Set);
        scheduler.Schedule(TimeSpan.FromMilliseconds(100), later.Set);

        Assert.True(now.Wait(Wait));
        Assert.True(later.Wait(Wait));
        Assert.InRange(watch.ElapsedMilliseconds, 90, 2000);
        Assert.False(cancelledRan);
        Assert.Same(ThreadPoolSequencer.Instance, scheduler.AsSequencer());
    }

    [Fact]
    public async Task ObservableToAsyncAndBackPassesValuesCompletionAndErrors()
    {
        var observer = new PrimitivesRecorder();
        await Observable.Range(1, 3).ToObservableAsync().SubscribeAsync(observer, CancellationToken.None);
        var failed = new PrimitivesRecorder();
        await Observable.Throw<int>(new InvalidOperationException()).ToObservableAsync().SubscribeAsync(failed, CancellationToken.None);

        Assert.Equal([1, 2, 3], observer.Values);
        Assert.False(observer.End!.Value.IsFailure);
        // A failed System stream arrives as a failure Result that carries the same exception.
        Assert.IsType<InvalidOperationException>(failed.End!.Value.Exception);
        Assert.Equal([4, 5], new PrimitivesSource([4, 5], null).ToObservable().ToList().Wait());
        // A failure Result becomes OnError, which Wait rethrows.
        Assert.Throws<TimeoutException>(() => new PrimitivesSource([4], new TimeoutException()).ToObservable().Wait());
        var resumed = new Recorder<int>();
        // The resumable error after 4 reaches the System observer as OnError, which ends the
        // stream, so neither 5 nor the completion gets through.
        new PrimitivesSource([4, 5], null, new TimeoutException()).ToObservable().Subscribe(resumed);
        Assert.Equal([4], resumed.Values);
        Assert.IsType<TimeoutException>(resumed.Error);
        Assert.Equal(0, resumed.Completions);
        Assert.Throws<ArgumentNullException>(() => ((IObservable<int>)null!).ToObservableAsync());
        Assert.Throws<ArgumentNullException>(() => ((IObservableAsync<int>)null!).ToObservable());
    }

    [Fact]
    public async Task AsyncObservableAdaptersPassValuesCompletionAndErrorsBothWays()
    {
        var primitives = new PrimitivesRecorder();
        await new SystemSource([1, 2], null).AsPrimitivesAsyncObservable().SubscribeAsync(primitives, CancellationToken.None);
        var system = new SystemRecorder();
        await new PrimitivesSource([3], new TimeoutException()).AsSystemReactiveAsyncObservable().SubscribeAsync(system);
        var viaObservers = new SystemRecorder();
        // The observer is wrapped into the primitives kind and back, and the error still arrives
        // as OnErrorAsync.
        await new SystemSource([5], new InvalidOperationException()).SubscribeAsync(viaObservers.AsPrimitivesAsyncObserver().AsSystemReactiveAsyncObserver());
        var resumed = new SystemRecorder();
        // As at 617: the resumable error after 6 becomes the terminal OnErrorAsync, so 7 and
        // completion never arrive.
        await new PrimitivesSource([6, 7], null, new TimeoutException()).AsSystemReactiveAsyncObservable().SubscribeAsync(resumed);

        Assert.Equal([1, 2], primitives.Values);
        Assert.False(primitives.End!.Value.IsFailure);
        Assert.Equal([3], system.Values);
        Assert.IsType<TimeoutException>(system.Error);
        Assert.Equal([5], viaObservers.Values);
        Assert.IsType<InvalidOperationException>(viaObservers.Error);
        Assert.Equal([6], resumed.Values);
        Assert.IsType<TimeoutException>(resumed.Error);
        Assert.False(resumed.Completed);
        Assert.Throws<ArgumentNullException>(() => ((IAsyncObservable<int>)null!).AsPrimitivesAsyncObservable());
        // The null checks here also fire when the adapter is made.
        Assert.Throws<ArgumentNullException>(() => ((IObserverAsync<int>)null!).AsSystemReactiveAsyncObserver());
    }

    /// <summary>
    /// Scheduled item actions return a disposable, so the empty one is handed back after the event
    /// is set.
    /// </summary>
    private static IDisposable Set(ManualResetEventSlim done)
    {
        done.Set();
        return EmptyDisposable.Instance;
    }

    /// <summary>
    /// End stays null until completion; resumable errors are dropped, so only values and the end
    /// are recorded.
    /// </summary>
    private sealed class PrimitivesRecorder : IObserverAsync<int>
    {
        public List<int> Values { get; } = [];

        public Result? End { get; private set; }

        public ValueTask OnNextAsync(int value, CancellationToken cancellationToken)
        {
            Values.Add(value);
            return default;
        }

        public ValueTask OnErrorResumeAsync(Exception error, CancellationToken cancellationToken) => default;

        public ValueTask OnCompletedAsync(Result result)
        {
            End = result;
            return default;
        }

        public ValueTask DisposeAsync() => default;
    }

    // Reports the resumable error, when given, after each value.
    private sealed class PrimitivesSource(int[] values, Exception? error, Exception? resumable = null) : SignalAsync<int>
    {
        protected override async ValueTask<IAsyncDisposable> SubscribeAsyncCore(IObserverAsync<int> observer, CancellationToken cancellationToken)
        {
            foreach (var value in values)
            {
                await observer.OnNextAsync(value, cancellationToken);
                if (resumable is not null)
                {
                    await observer.OnErrorResumeAsync(resumable, cancellationToken);
                }
            }

            // A null error ends the stream in Success, otherwise in a failure that carries it.
            await observer.OnCompletedAsync(error is null ? Result.Success : Result.Failure(error));
            return ReactiveUI.Primitives.Async.Disposables.DisposableAsync.Empty;
        }
    }

    private sealed class SystemRecorder : IAsyncObserver<int>
    {
        public List<int> Values { get; } = [];

        public Exception? Error { get; private set; }

        public ValueTask OnNextAsync(int value)
        {
            Values.Add(value);
            return default;
        }

        public ValueTask OnErrorAsync(Exception error)
        {
            Error = error;
            return default;
        }

        public bool Completed { get; private set; }

        public ValueTask OnCompletedAsync()
        {
            Completed = true;
            return default;
        }
    }

    private sealed class SystemSource(int[] values, Exception? error) : IAsyncObservable<int>
    {
        public async ValueTask<IAsyncDisposable> SubscribeAsync(IAsyncObserver<int> observer)
        {
            foreach (var value in values)
            {
                await observer.OnNextAsync(value);
            }

            // The stream ends in either the error or the completion, never both.
            await (error is null ? observer.OnCompletedAsync() : observer.OnErrorAsync(error));
            return ReactiveUI.Primitives.Async.Disposables.DisposableAsync.Empty;
        }
    }
}
