/*
 * Classifies key identifiers: a fixed system range and membership in KeyId.
 */
namespace MacPad.Core;

using System;

public static class KeyIdExtensions
{
    /// <summary>
    /// Inclusive range of 0x90 through 0x9F: 16 values.
    /// </summary>
    public static bool IsSystemDefined(this KeyId k) => (ushort)k >= 0x90 && (ushort)k <= 0x9F;
    public static bool IsDefined(ushort raw) => Enum.IsDefined(typeof(KeyId), raw);
}
