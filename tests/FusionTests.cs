// Jobs of the fused map / keep / switch operators, each run over a range, a list and a hand-made
// source that emits later, with an observer and with the three callbacks.
using ReactiveUI.Primitives;
using ReactiveUI.Primitives.Advanced;
using ReactiveUI.Primitives.Signals;

namespace Tests;

/// <summary>
/// Fusion rules for map, keep, keep-not-null, keep-type, cast and switch, each checked on the
/// operator type that Create returns and on the values it emits.
/// </summary>
public class FusionTests
{
    /// <summary>
    /// Every source in Sources emits these six values. Each expected list below is worked from
    /// them, e.g. Doubled gives 2, 4, 6, 8, 10, 12.
    /// </summary>
    private static readonly int[] Input = [1, 2, 3, 4, 5, 6];

    [Fact]
    public void MapFusesWithTheNextOperatorAndEmitsWhatTheChainWould()
    {
        // Doubled is the upstream map in several later chains, so each of those lines checks how a
        // map fuses with the operator placed after it.
        IObservable<int> Doubled(IObservable<int> s) => FusedMapSignal<int, int>.Create(s, x => x * 2);
        // Even values stay boxed ints and odd values become strings, so FuseKeepType<string> keeps
        // only 1, 3 and 5.
        IObservable<object> Boxed(IObservable<int> s) => FusedMapSignal<int, object>.Create(s, x => x % 2 == 0 ? x : $"{x}");

        AssertEmits(Doubled, [2, 4, 6, 8, 10, 12], typeof(FusedMapSignal<int, int>));
        // Two maps in a row should collapse into one MapMapSignal whose type arguments are source,
        // middle and result. Six doubles to 12 and is formatted as "v12".
        AssertEmits(s => FusedMapSignal<int, string>.Create(Doubled(s), x => $"v{x}"), ["v2", "v4", "v6", "v8", "v10", "v12"], typeof(MapMapSignal<int, int, string>));
        // From 2..12 the predicate x % 4 == 0 keeps 4, 8 and 12, and the pair fuses into
        // MapKeepSignal.
        AssertEmits(s => FusedKeepSignal<int>.Create(Doubled(s), x => x % 4 == 0), [4, 8, 12], typeof(MapKeepSignal<int, int>));
        // The selector yields null for 5 and 6, so only "1" to "4" survive the not-null keep.
        AssertEmits(s => FusedKeepNotNullSignal<string>.Create(FusedMapSignal<int, string>.Create(s, x => x > 4 ? null! : $"{x}")), ["1", "2", "3", "4"], typeof(MapKeepNotNullSignal<int, string>));
        // The cast is needed because Boxed is typed as IObservable<object>; FuseKeepType is
        // reached only through IMapFusable.
        AssertEmits(s => ((IMapFusable<object>)Boxed(s)).FuseKeepType<string>(), ["1", "3", "5"], typeof(MapKeepTypeSignal<int, string>));
        // An identity map to object followed by FuseCast<int> should give Input back unchanged.
        AssertEmits(s => ((IMapFusable<object>)FusedMapSignal<int, object>.Create(s, x => x)).FuseCast<int>(), Input, typeof(MapCastSignal<int, int>));
        // Each x becomes a two-value range starting at x * 10, e.g. 3 gives 30, 31. The expected
        // list has both values of every inner range, so each range runs out before the next outer
        // value replaces it.
        AssertEmits(s => SwitchSignal<int>.Create(FusedMapSignal<int, IObservable<int>>.Create(s, x => new RangeSignal(x * 10, 2))), [10, 11, 20, 21, 30, 31, 40, 41, 50, 51, 60, 61], typeof(SwitchMapSignal<int, int>));
    }

    [Fact]
    public void KeepFusesWithKeepAndMapInTheOrderApplied()
    {
        // Both counters add up over every run that AssertEmits makes, not over a single run.
        var secondCalls = 0;
        var selectorCalls = 0;
        IObservable<int> Small(IObservable<int> s) => FusedKeepSignal<int>.Create(s, x => x < 5);

        AssertEmits(Small, [1, 2, 3, 4], typeof(FusedKeepSignal<int>));
        // ++secondCalls > 0 is always true because the count starts at 1, so the counter only
        // records calls and x % 2 == 0 alone decides. From 1..4 this keeps 2 and 4.
        AssertEmits(s => FusedKeepSignal<int>.Create(Small(s), x => ++secondCalls > 0 && x % 2 == 0), [2, 4], typeof(KeepKeepSignal<int>));
        // The expected list is null, so only the type and the completion are checked. The strings
        // carry a running call count that changes from run to run, e.g. "1:1" first and then
        // "5:1".
        AssertEmits(s => FusedMapSignal<int, string>.Create(Small(s), x => $"{++selectorCalls}:{x}"), null, typeof(KeepMapSignal<int, string>));

        // Six runs each: the second predicate and the selector saw only the four values kept.
        Assert.Equal(6 * 4, secondCalls);
        Assert.Equal(6 * 4, selectorCalls);
    }

    [Fact]
    public void KeepNotNullStacksToItselfAndDropsNullsBeforeASwitch()
    {
        // The null in the middle of the list is what the not-null keep must drop.
        var source = new FromEnumerableSignal<string>(["ab", null!, "c"]);
        var keep = FusedKeepNotNullSignal<string>.Create(source);
        var observed = new Recorder<string>();
        var lengths = new Recorder<int>();
        // Each kept string maps to a one-value range of its length, so "ab" gives 2 and "c" gives
        // 1. lengths.Error staying null shows the selector never received the null.
        var switched = SwitchSignal<int>.Create(FusedMapSignal<string, IObservable<int>>.Create(keep, s => new RangeSignal(s.Length, 1)));

        // The list source emits while Subscribe runs, so keep and switched each get their own full
        // pass over the three items.
        observed.SubscribeCallbacks((IInlineSignal<string>)keep);
        switched.Subscribe(lengths);

        // Wrapping a keep-not-null signal in another one returns the same instance rather than a
        // second layer.
        Assert.Same(keep, FusedKeepNotNullSignal<string>.Create(keep));
        Assert.Equal(["ab", "c"], observed.Values);
        Assert.IsType<SwitchMapSignal<string, int>>(switched);
        Assert.Equal([2, 1], lengths.Values);
        Assert.Null(lengths.Error);
    }

    [Fact]
    public void CastFaultsOnAValueOfAnotherType()
    {
        // The same cast failure is expected from the range, the list and the hand-made source.
        foreach (var source in Sources())
        {
            var observed = new Recorder<string>();
            ((IMapFusable<object>)FusedMapSignal<int, object>.Create(source.Signal, x => x)).FuseCast<string>().Subscribe(observed);
            source.Emit();

            // The error arrives with no values recorded, so the first failed cast ends the run.
            Assert.IsType<InvalidCastException>(observed.Error);
            Assert.Empty(observed.Values);
        }
    }

    [Fact]
    public void SwitchForwardsOnlyTheNewestInner()
    {
        // Hand-made sources let the test interleave outer and inner values in an exact order.
        var outer = new ManualSource<IObservable<int>>();
        var first = new ManualSource<int>();
        var second = new ManualSource<int>();
        var observed = new Recorder<int>();
        SwitchSignal<int>.Create(outer).Subscribe(observed);

        outer.Next(first);
        first.Next(1);
        // Moving to second should drop the subscription to first. That is why first.Next(2) is not
        // recorded and first.Active ends at 0.
        outer.Next(second);
        first.Next(2);
        second.Next(3);
        // The outer source completing while an inner one is still live must not complete the
        // result; completion waits for second.
        outer.Complete();
        Assert.Equal(0, observed.Completions);
        second.Complete();

        Assert.Equal([1, 3], observed.Values);
        Assert.Equal(0, first.Active);
        Assert.Equal(1, observed.Completions);
        // Create returns the shared empty and never instances directly when the outer source is
        // one of them.
        Assert.Same(ImmutableEmptySignal<int>.Instance, SwitchSignal<int>.Create(ImmutableEmptySignal<IObservable<int>>.Instance));
        Assert.Same(ImmutableNeverSignal<int>.Instance, SwitchSignal<int>.Create(ImmutableNeverSignal<IObservable<int>>.Instance));
    }

    [Fact]
    public void SwitchEndsWithAnInnerError()
    {
        var outer = new ManualSource<IObservable<int>>();
        var inner = new ManualSource<int>();
        var observed = new Recorder<int>();
        // The constructor is used instead of Create, so this goes through the plain switch rather
        // than a fused form.
        new SwitchSignal<int>(outer).Subscribe(observed);

        outer.Next(inner);
        inner.Fail(new InvalidOperationException());

        Assert.IsType<InvalidOperationException>(observed.Error);
        // An inner error also ends the subscription to the outer source.
        Assert.Equal(0, outer.Active);
    }

    [Fact]
    public void AThrowingSelectorOrPredicateFaultsAndDisposesTheSource()
    {
        // Boom<T> matches any Func<int, T> and always throws, so it can stand in for any selector
        // or predicate below.
        static T Boom<T>(int value) => throw new InvalidOperationException();
        // Mapped puts a fused map upstream, so the next lines reach the map-map and map-keep fused
        // forms.
        static IObservable<int> Mapped(IObservable<int> s) => FusedMapSignal<int, int>.Create(s, x => x);

        // AssertFaults expects each chain to report the InvalidOperationException and to leave no
        // subscription on its source.
        AssertFaults(s => FusedMapSignal<int, int>.Create(s, Boom<int>));
        AssertFaults(s => FusedKeepSignal<int>.Create(s, Boom<bool>));
        AssertFaults(s => FusedMapSignal<int, int>.Create(Mapped(s), Boom<int>));
        AssertFaults(s => FusedKeepSignal<int>.Create(Mapped(s), Boom<bool>));
        // The first predicate keeps everything, so the throwing call comes from the second
        // predicate of the fused keep-keep.
        AssertFaults(s => FusedKeepSignal<int>.Create(FusedKeepSignal<int>.Create(s, x => true), Boom<bool>));
        AssertFaults(s => FusedMapSignal<int, int>.Create(FusedKeepSignal<int>.Create(s, x => true), Boom<int>));
        AssertFaults(s => FusedKeepNotNullSignal<string>.Create(FusedMapSignal<int, string>.Create(s, Boom<string>)));
        AssertFaults(s => ((IMapFusable<object>)FusedMapSignal<int, object>.Create(s, Boom<object>)).FuseKeepType<int>());
        AssertFaults(s => SwitchSignal<int>.Create(FusedMapSignal<int, IObservable<int>>.Create(s, Boom<IObservable<int>>)));
    }

    [Fact]
    public void DisposingTheSubscriptionStopsDelivery()
    {
        AssertDisposeStops(s => FusedMapSignal<int, int>.Create(FusedKeepSignal<int>.Create(s, x => x > 0), x => x));
        AssertDisposeStops(s => FusedKeepSignal<int>.Create(FusedMapSignal<int, int>.Create(s, x => x), x => x > 0));
        // Each outer value turns into an inner signal of one value. After Dispose, pushing 2 must
        // not start a second inner signal or deliver anything.
        AssertDisposeStops(s => SwitchSignal<int>.Create(FusedMapSignal<int, IObservable<int>>.Create(s, x => new ImmediateReturnSignal<int>(x))));
    }

    private static void AssertFaults<T>(Func<IObservable<int>, IObservable<T>> build)
    {
        var source = new ManualSource<int>();
        var observed = new Recorder<T>();
        build(source).Subscribe(observed);

        // ManualSource.Next copies its observer list for each value. The second value therefore
        // reaches only observers still subscribed after the first value threw.
        source.Next(1, 2);

        Assert.IsType<InvalidOperationException>(observed.Error);
        // Active counts live subscriptions, so 0 means the faulted chain disposed its upstream.
        Assert.Equal(0, source.Active);
    }

    private static void AssertDisposeStops<T>(Func<IObservable<int>, IObservable<T>> build)
    {
        var source = new ManualSource<int>();
        var observed = new Recorder<T>();
        var subscription = build(source).Subscribe(observed);

        source.Next(1);
        subscription.Dispose();
        source.Next(2);

        // A single recorded value shows that 2 was dropped after Dispose. Active at 0 shows the
        // Dispose reached the hand-made source.
        Assert.Single(observed.Values);
        Assert.Equal(0, source.Active);
    }

    /// <summary>Runs the built signal over each kind of source, with an observer and with callbacks.</summary>
    private static void AssertEmits<T>(Func<IObservable<int>, IObservable<T>> build, IEnumerable<T>? expected, Type type)
    {
        // false always subscribes with the observer. true uses the three-callback Subscribe when
        // the signal implements IInlineSignal and falls back to the observer otherwise.
        foreach (var callbacks in new[] { false, true })
        {
            foreach (var source in Sources())
            {
                // Sources yields fresh sources on every enumeration, so the chain is rebuilt for
                // each run and runs share no state.
                var signal = build(source.Signal);
                var observed = new Recorder<T>();
                if (callbacks && signal is IInlineSignal<T> inline)
                {
                    observed.SubscribeCallbacks(inline);
                }
                else
                {
                    signal.Subscribe(observed);
                }

                // Emit does nothing for the range and the list, since those emit inside Subscribe.
                // The hand-made source only emits here.
                source.Emit();
                Assert.IsType(type, signal);
                Assert.Equal(1, observed.Completions);
                if (expected is not null)
                {
                    Assert.Equal(expected, observed.Values);
                }
            }
        }
    }

    private static IEnumerable<(IObservable<int> Signal, Action Emit)> Sources()
    {
        // RangeSignal(1, 6) produces the same values as Input.
        yield return (new RangeSignal(1, Input.Length), () => { });
        yield return (new FromEnumerableSignal<int>(Input), () => { });
        var manual = new ManualSource<int>();
        // The lambda captures this manual instance: it pushes all of Input and then completes.
        yield return (manual, () =>
        {
            manual.Next(Input);
            manual.Complete();
        });
    }
}
