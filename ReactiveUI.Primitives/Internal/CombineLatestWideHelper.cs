using System.Runtime.CompilerServices;

namespace ReactiveUI.Primitives.Internal;

/// <summary>
/// Internal helpers used by fixed-arity <c>CombineLatest</c> paths. The per-arity
/// slot struct holds concrete <c>CombineLatestSlot&lt;TResult, T[i]&gt;</c>
/// fields produced by attaching each source to the shared coordinator.
/// </summary>
internal static class CombineLatestWideHelper
{
    /// <summary>Runs fail-fast validation on every member of an octet block.</summary>
    /// <typeparam name="T1">Arm 1 source element type.</typeparam>
    /// <typeparam name="T2">Arm 2 source element type.</typeparam>
    /// <typeparam name="T3">Arm 3 source element type.</typeparam>
    /// <typeparam name="T4">Arm 4 source element type.</typeparam>
    /// <typeparam name="T5">Arm 5 source element type.</typeparam>
    /// <typeparam name="T6">Arm 6 source element type.</typeparam>
    /// <typeparam name="T7">Arm 7 source element type.</typeparam>
    /// <typeparam name="T8">Arm 8 source element type.</typeparam>
    /// <param name="octet">The block to validate.</param>
    /// <param name="firstName">Name used for the first arm in the exception (if invalid).</param>
    /// <param name="startIndex">Starting index for the subsequent arm names.</param>
    /// <returns>The validated block.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static CombineLatestOctet<T1, T2, T3, T4, T5, T6, T7, T8> ValidateOctet<T1, T2, T3, T4, T5, T6, T7, T8>(
        in CombineLatestOctet<T1, T2, T3, T4, T5, T6, T7, T8> octet,
        string? firstName = "source",
        int startIndex = 1)
    {
        // With the defaults the names run source, source2 … source8, so the first arm keeps
        // firstName and later arms continue from startIndex + 1. A caller validating a second
        // block passes firstName "source9" and startIndex 9 so that its arms are named source9 …
        // source16.
        var index = startIndex;
        // The checks run in arm order, and the first null throws before any later arm is checked,
        // so the exception always names the lowest missing arm.
        ArgumentExceptionHelper.ThrowIfNull(octet.Source1, firstName);
        index++;
        ArgumentExceptionHelper.ThrowIfNull(octet.Source2, "source" + index);
        index++;
        ArgumentExceptionHelper.ThrowIfNull(octet.Source3, "source" + index);
        index++;
        ArgumentExceptionHelper.ThrowIfNull(octet.Source4, "source" + index);
        index++;
        ArgumentExceptionHelper.ThrowIfNull(octet.Source5, "source" + index);
        index++;
        ArgumentExceptionHelper.ThrowIfNull(octet.Source6, "source" + index);
        index++;
        ArgumentExceptionHelper.ThrowIfNull(octet.Source7, "source" + index);
        index++;
        ArgumentExceptionHelper.ThrowIfNull(octet.Source8, "source" + index);
        // The same block is returned unchanged so that validation can be done inline inside an
        // expression, for example when building the block in a constructor argument.
        return octet;
    }

    /// <summary>
    /// Attaches every member of an octet source block to the supplied coordinator and
    /// returns a populated <see cref="CombineLatestOctetSlots{TResult, T1, T2, T3, T4, T5, T6, T7, T8}"/>.
    /// </summary>
    /// <typeparam name="TResult">Resulting tuple type.</typeparam>
    /// <typeparam name="T1">Arm 1 source element type.</typeparam>
    /// <typeparam name="T2">Arm 2 source element type.</typeparam>
    /// <typeparam name="T3">Arm 3 source element type.</typeparam>
    /// <typeparam name="T4">Arm 4 source element type.</typeparam>
    /// <typeparam name="T5">Arm 5 source element type.</typeparam>
    /// <typeparam name="T6">Arm 6 source element type.</typeparam>
    /// <typeparam name="T7">Arm 7 source element type.</typeparam>
    /// <typeparam name="T8">Arm 8 source element type.</typeparam>
    /// <param name="coordinator">The shared coordinator.</param>
    /// <param name="octet">The octet source block.</param>
    /// <returns>The populated slot struct.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static CombineLatestOctetSlots<TResult, T1, T2, T3, T4, T5, T6, T7, T8> AttachOctet<
            TResult,
            T1,
            T2,
            T3,
            T4,
            T5,
            T6,
            T7,
            T8>(
            Advanced.CombineLatestCoordinator<TResult> coordinator,
            in CombineLatestOctet<T1, T2, T3, T4, T5, T6, T7, T8> octet)
        => new(
            coordinator.Attach(octet.Source1),
            coordinator.Attach(octet.Source2),
            coordinator.Attach(octet.Source3),
            coordinator.Attach(octet.Source4),
            coordinator.Attach(octet.Source5),
            coordinator.Attach(octet.Source6),
            coordinator.Attach(octet.Source7),
            coordinator.Attach(octet.Source8));
}
