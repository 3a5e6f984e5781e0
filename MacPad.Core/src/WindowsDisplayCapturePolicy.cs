/*
 * Picks which Windows display to capture and how. Select walks a fixed priority over a descriptor
 * list and returns the chosen index, its trimmed stable key, and the adapter and output pair from
 * DdaAdapterIndexFor and DdaOutputIndexFor, where -1 means GDI capture. Stable keys compare after
 * trimming and ignoring case, both in the lookup and in the numeric ID StableDisplayId hashes from
 * them.
 */
namespace MacPad.Core;

public static class WindowsDisplayCapturePolicy
{
    /// <summary>
    /// Sentinel -1 returned as the output index whenever no DXGI pair can be used.
    /// </summary>
    public const int GdiCaptureOutputIndex = -1;

    // Selection priority is a fixed policy: when a MacPad virtual display is
    // preferred, the remembered display if it is one, else the first one;
    // then the remembered display, then the primary, then enumeration order.
    public static WindowsDisplaySelection Select(
        IReadOnlyList<WindowsDisplayDescriptor> displays,
        string? previousStableKey = null,
        bool preferMacPadVirtual = false)
    {
        ArgumentNullException.ThrowIfNull(displays);
        // An empty list yields None with index -1, so callers must check before indexing.
        if (displays.Count == 0)
        {
            return WindowsDisplaySelection.None;
        }

        int selectedIndex = -1;
        if (preferMacPadVirtual)
        {
            int remembered = FindByStableKey(displays, previousStableKey);
            // A remembered key is honored here only if that display is still a MacPad virtual one;
            // otherwise the first such display wins.
            if (remembered >= 0 && displays[remembered].IsMacPadVirtual)
            {
                selectedIndex = remembered;
            }
            else
            {
                selectedIndex = FindFirst(displays,
                    static display => display.IsMacPadVirtual);
            }
        }

        if (selectedIndex < 0)
        {
            selectedIndex = FindByStableKey(displays, previousStableKey);
        }

        if (selectedIndex < 0)
        {
            selectedIndex = FindFirst(displays,
                static display => display.IsPrimary);
        }

        if (selectedIndex < 0)
        {
            // Count is above zero here, so index 0 always exists when nothing else matched.
            selectedIndex = 0;
        }

        WindowsDisplayDescriptor display = displays[selectedIndex];
        return new WindowsDisplaySelection(
            selectedIndex,
            NormalizeStableKey(display.StableKey),
            DdaAdapterIndexFor(display),
            DdaOutputIndexFor(display));
    }

    // Virtual displays and displays without a reliably enumerated adapter and
    // output pair fall back to GDI capture rather than a guessed DXGI index.
    public static int DdaAdapterIndexFor(WindowsDisplayDescriptor display)
    {
        // The pattern is not >= 0 is true for null as well as negative values; e.g. adapter 0 with
        // output null returns -1.
        if (display.IsVirtual ||
            display.IsMacPadVirtual ||
            display.ReliableDdaAdapterIndex is not >= 0 ||
            display.ReliableDdaOutputIndex is not >= 0)
        {
            return -1;
        }

        return display.ReliableDdaAdapterIndex.Value;
    }

    public static int DdaOutputIndexFor(WindowsDisplayDescriptor display)
    {
        if (display.IsVirtual ||
            display.IsMacPadVirtual ||
            display.ReliableDdaAdapterIndex is not >= 0 ||
            display.ReliableDdaOutputIndex is not >= 0)
        {
            return GdiCaptureOutputIndex;
        }

        return display.ReliableDdaOutputIndex.Value;
    }

    // FNV-1a over the normalized key's UTF-16 code units; zero is never
    // returned.
    public static uint StableDisplayId(string? stableKey)
    {
        const uint offset = 2166136261;
        uint hash = offset;
        // Blank or null keys hash as DISPLAY, and upper-casing makes the hash agree with the
        // case-insensitive lookup.
        string normalized = NormalizeStableKey(stableKey)?.ToUpperInvariant() ?? "DISPLAY";
        foreach (char value in normalized)
        {
            // Each UTF-16 unit feeds its low byte first, then its high byte.
            hash ^= (byte)(value & 0xFF);
            hash *= 16777619;
            hash ^= (byte)(value >> 8);
            hash *= 16777619;
        }

        return hash == 0 ? 1u : hash;
    }

    private static int FindByStableKey(
        IReadOnlyList<WindowsDisplayDescriptor> displays,
        string? stableKey)
    {
        string? requested = NormalizeStableKey(stableKey);
        if (requested is null)
        {
            return -1;
        }

        for (int index = 0; index < displays.Count; index++)
        {
            // With duplicate keys the first match in enumeration order is returned.
            if (string.Equals(
                    NormalizeStableKey(displays[index].StableKey),
                    requested,
                    StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }

        return -1;
    }

    private static int FindFirst(
        IReadOnlyList<WindowsDisplayDescriptor> displays,
        Func<WindowsDisplayDescriptor, bool> predicate)
    {
        for (int index = 0; index < displays.Count; index++)
        {
            if (predicate(displays[index]))
            {
                return index;
            }
        }

        return -1;
    }

    private static string? NormalizeStableKey(string? stableKey)
    {
        return string.IsNullOrWhiteSpace(stableKey) ? null : stableKey.Trim();
    }
}
