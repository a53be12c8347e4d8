// Builds real signals from the core library, and uses the System.Reactive bridges that the
// generators emit into this project, printing what each emits.
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Advanced;
using ReactiveUI.Primitives.Async;
using ReactiveUI.Primitives.Concurrency;
using ReactiveUI.Primitives.Signals;
using ReactiveUI.Primitives.SystemReactiveBridge;

// Print subscribes through System.Reactive's ToList().Wait(), so each call blocks until its source
// completes and then prints every value on one line; a source that never completes would block the
// program here.
Print("return-void", ImmutableReturnRxVoidSignal.Instance);
using (var cancellation = new CancellationTokenSource())
{
    using var subscription = new CancellationSignal(cancellation.Token).Subscribe(Witness.Create<RxVoid>(_ => Console.WriteLine("cancellation: RxVoid")));
    // Cancel runs while the subscription is still live, so the callback prints; the using
    // declaration disposes the subscription at the end of the block, before the token source
    // itself is disposed.
    cancellation.Cancel();
}

// Inner ranges run one after another in source order, as FoundationTests checks. Trace: 1 maps to
// RangeSignal(10, 2), 2 to (20, 2) and 3 to (30, 2), giving 10, 11, 20, 21, 30, 31.
Print("flat-map", FlatMapSignal<int, int>.Create(new RangeSignal(1, 3), n => new RangeSignal(n * 10, 2)));
// Each of 1 and 2 is paired with each of "a" and "b", giving 1a, 1b, 2a, 2b.
Print("flat-map-result", FlatMapResultSignal<int, string, string>.Create(new RangeSignal(1, 2), _ => new FromEnumerableSignal<string>(["a", "b"]), (n, s) => $"{n}{s}"));
// Not routed through Print: values reach the callback directly, and nothing here waits for
// completion.
SubscribeSafeWitness.Subscribe(new FromEnumerableSignal<string>(["safe", "values"]), value => Console.WriteLine($"subscribe-safe: {value}"));

Print("timestamp", TimestampRangeSignal<int>.Create(new RangeSignal(1, 2)));
// The due time is an absolute moment taken once, when this line runs, about 50 ms ahead; Print's
// Wait holds the program until the shifted value and its completion arrive.
Print("shift", new AbsoluteShiftSignal<string>(new FromEnumerableSignal<string>(["late"]), DateTimeOffset.UtcNow.AddMilliseconds(50), Sequencer.CurrentThread));

// The selector squares 1 to 6 (1, 4, 9, 16, 25, 36), and the predicate passes only the even
// squares 4, 16 and 36.
Print("map-keep", FusedKeepSignal<int>.Create(FusedMapSignal<int, int>.Create(new RangeSignal(1, 6), n => n * n), n => n % 2 == 0));
Print("switch", SwitchSignal<int>.Create(new FromEnumerableSignal<IObservable<int>>([new RangeSignal(1, 2), new RangeSignal(7, 2)])));

// LoopSignal emits 5 on the thread pool until its subscription is disposed, so this Print can only
// finish once the take ends the stream and disposes that loop.
Print("take", TakeSignal<int>.Create(new LoopSignal<int>(5), 3));
Print("buffer", new BufferCountSignal<int>(new RangeSignal(1, 5), 2));
// Only 8, 9 and 10 pass the predicate, so the count printed is 3.
Print("count", LongCountSignal<int>.Create(FusedKeepSignal<int>.Create(new RangeSignal(1, 10), n => n > 7)));

Print("rx-as-signal", Observable.Range(1, 3).AsPrimitivesSignal());
// RangeSignal(4, 2) emits 4 and 5, and the System.Reactive Select turns them into 400 and 500.
Print("signal-as-rx", new RangeSignal(4, 2).AsSystemObservable().Select(n => n * 100));

var sequencer = Scheduler.Default.AsSequencer();
// The countdown starts at 2, so Wait returns only after both work items have signalled.
using (var ran = new CountdownEvent(2))
{
    sequencer.Schedule(new Work(() => Console.WriteLine("rx-scheduler-as-sequencer: now"), ran));
    var started = sequencer.Timestamp;
    // The second item's due time is an absolute Stopwatch timestamp: Frequency / 10 is 100 ms in
    // ticks, so with a Frequency of 10,000,000 it lands 1,000,000 ticks after started.
    sequencer.Schedule(
        new Work(() => Console.WriteLine($"rx-scheduler-as-sequencer: after {System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0} ms (asked 100)"), ran),
        started + System.Diagnostics.Stopwatch.Frequency / 10);
    ran.Wait();
}

var scheduler = ThreadPoolSequencer.Instance.AsSystemScheduler();
var watch = System.Diagnostics.Stopwatch.StartNew();
// Observable.Timer runs on the adapted sequencer, and Wait blocks until it fires, so the printed
// figure is the measured delay.
Console.WriteLine($"sequencer-as-rx-scheduler: {Observable.Timer(TimeSpan.FromMilliseconds(100), scheduler).Select(_ => watch.ElapsedMilliseconds).Wait()} ms (asked 100)");

Console.WriteLine($"rx-to-async-and-back: {string.Join(", ", Observable.Range(1, 3).ToObservableAsync().ToObservable().ToArray().Wait())}");

var systemAsync = new AsyncRange(1, 3);
var primitivesAsync = systemAsync.AsPrimitivesAsyncObservable();
var printer = new AsyncPrinter();
// AsyncRange sends all its values and the completion inside SubscribeAsync, so by the time the
// await returns the printer has printed everything; the block is empty and only disposes the
// returned subscription.
await using (await primitivesAsync.AsSystemReactiveAsyncObservable().SubscribeAsync(printer.AsPrimitivesAsyncObserver().AsSystemReactiveAsyncObserver()))
{
}

static void Print<T>(string name, IObservable<T> source)
{
    var values = source.ToList().Wait();
    Console.WriteLine($"{name}: {string.Join(", ", values.Select(Format))}");
}

// Arrays and List<T> both implement IList, so buffers and collected values print as [a, b];
// strings fall through to the default arm.
static string Format<T>(T value) => value switch
{
    System.Collections.IList list => "[" + string.Join(", ", list.Cast<object>()) + "]",
    _ => $"{value}",
};

/// <summary>A work item that runs an action and signals a countdown.</summary>
internal sealed class Work(Action action, CountdownEvent done) : IWorkItem
{
    public void Execute()
    {
        action();
        // Signalling after the action means the thread waiting on the countdown resumes only once
        // the line has been printed.
        done.Signal();
    }
}

/// <summary>An asynchronous range of the System async observable kind.</summary>
internal sealed class AsyncRange(int start, int count) : IAsyncObservable<int>
{
    public async ValueTask<IAsyncDisposable> SubscribeAsync(IAsyncObserver<int> observer)
    {
        for (var i = 0; i < count; i++)
        {
            // Each value is awaited before the next is sent, so the observer sees them in order;
            // when count is 0 only the completion is sent.
            await observer.OnNextAsync(start + i);
        }

        await observer.OnCompletedAsync();
        return ReactiveUI.Primitives.Async.Disposables.DisposableAsync.Empty;
    }
}

/// <summary>Prints what a System async observable sends it.</summary>
internal sealed class AsyncPrinter : IAsyncObserver<int>
{
    public ValueTask OnNextAsync(int value)
    {
        Console.WriteLine($"async-observable-bridges: {value}");
        // The default ValueTask is already complete, so the awaiting source goes on at once.
        return default;
    }

    public ValueTask OnErrorAsync(Exception error)
    {
        Console.WriteLine($"async-observable-bridges: error {error.Message}");
        return default;
    }

    public ValueTask OnCompletedAsync()
    {
        Console.WriteLine("async-observable-bridges: completed");
        return default;
    }
}
