namespace MacPad.Core;

// A physical DXGI pair is only captured when both parts were reliably
// enumerated; an incomplete result falls back to GDI rather than inventing
// adapter/output indices.
public readonly record struct WindowsDisplaySelection(
    int DisplayIndex,
    string? StableKey,
    int DdaAdapterIndex,
    int DdaOutputIndex)
{
    public static WindowsDisplaySelection None => new(-1, null, -1, -1);
}

public readonly record struct WindowsDisplayDescriptor(
    string StableKey,
    bool IsPrimary,
    bool IsVirtual,
    bool IsMacPadVirtual,
    int? ReliableDdaAdapterIndex,
    int? ReliableDdaOutputIndex);
