using System;

namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Eight-stream combine source block used by the octet <c>CombineLatest</c> path.
/// </summary>
/// <typeparam name="T1">Element type of the first source observable.</typeparam>
/// <typeparam name="T2">Element type of the second source observable.</typeparam>
/// <typeparam name="T3">Element type of the third source observable.</typeparam>
/// <typeparam name="T4">Element type of the fourth source observable.</typeparam>
/// <typeparam name="T5">Element type of the fifth source observable.</typeparam>
/// <typeparam name="T6">Element type of the sixth source observable.</typeparam>
/// <typeparam name="T7">Element type of the seventh source observable.</typeparam>
/// <typeparam name="T8">Element type of the eighth source observable.</typeparam>
/// <param name="Source1">The first upstream observable.</param>
/// <param name="Source2">The second upstream observable.</param>
/// <param name="Source3">The third upstream observable.</param>
/// <param name="Source4">The fourth upstream observable.</param>
/// <param name="Source5">The fifth upstream observable.</param>
/// <param name="Source6">The sixth upstream observable.</param>
/// <param name="Source7">The seventh upstream observable.</param>
/// <param name="Source8">The eighth upstream observable.</param>
internal readonly record struct CombineLatestOctet<T1, T2, T3, T4, T5, T6, T7, T8>(
    IObservable<T1> Source1,
    IObservable<T2> Source2,
    IObservable<T3> Source3,
    IObservable<T4> Source4,
    IObservable<T5> Source5,
    IObservable<T6> Source6,
    IObservable<T7> Source7,
    IObservable<T8> Source8);
