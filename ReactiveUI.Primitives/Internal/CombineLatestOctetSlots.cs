namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Eight-arm fixed slot struct used internally by the octet
/// <c>CombineLatest</c> path.
/// </summary>
/// <typeparam name="TResult">Resulting tuple item type.</typeparam>
/// <typeparam name="T1">Arm 1 source element type.</typeparam>
/// <typeparam name="T2">Arm 2 source element type.</typeparam>
/// <typeparam name="T3">Arm 3 source element type.</typeparam>
/// <typeparam name="T4">Arm 4 source element type.</typeparam>
/// <typeparam name="T5">Arm 5 source element type.</typeparam>
/// <typeparam name="T6">Arm 6 source element type.</typeparam>
/// <typeparam name="T7">Arm 7 source element type.</typeparam>
/// <typeparam name="T8">Arm 8 source element type.</typeparam>
/// <param name="Slot1">Typed slot for arm 1.</param>
/// <param name="Slot2">Typed slot for arm 2.</param>
/// <param name="Slot3">Typed slot for arm 3.</param>
/// <param name="Slot4">Typed slot for arm 4.</param>
/// <param name="Slot5">Typed slot for arm 5.</param>
/// <param name="Slot6">Typed slot for arm 6.</param>
/// <param name="Slot7">Typed slot for arm 7.</param>
/// <param name="Slot8">Typed slot for arm 8.</param>
internal readonly record struct CombineLatestOctetSlots<TResult, T1, T2, T3, T4, T5, T6, T7, T8>(
    Advanced.CombineLatestSlot<TResult, T1> Slot1,
    Advanced.CombineLatestSlot<TResult, T2> Slot2,
    Advanced.CombineLatestSlot<TResult, T3> Slot3,
    Advanced.CombineLatestSlot<TResult, T4> Slot4,
    Advanced.CombineLatestSlot<TResult, T5> Slot5,
    Advanced.CombineLatestSlot<TResult, T6> Slot6,
    Advanced.CombineLatestSlot<TResult, T7> Slot7,
    Advanced.CombineLatestSlot<TResult, T8> Slot8);
