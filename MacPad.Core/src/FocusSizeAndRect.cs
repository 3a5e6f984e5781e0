namespace MacPad.Core;

/// <summary>
/// Size reported by a Mac focused text element.
/// </summary>
/// <param name="Width">Width in device independent pixels.</param>
/// <param name="Height">Height in device independent pixels.</param>
public readonly record struct FocusSize(double Width, double Height)
{
    /// <summary>
    /// Whether the size can describe a visible text editor.
    /// </summary>
    public bool IsUsable => double.IsFinite(Width) && double.IsFinite(Height) && Width > 1 && Height > 1;
}

/// <summary>
/// Rectangle reported by a Mac focused text element.
/// </summary>
/// <param name="X">Left edge in device independent pixels.</param>
/// <param name="Y">Upper edge in device independent pixels.</param>
/// <param name="Width">Width in device independent pixels.</param>
/// <param name="Height">Height in device independent pixels.</param>
public readonly record struct FocusRect(double X, double Y, double Width, double Height);
