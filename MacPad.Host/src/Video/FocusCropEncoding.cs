using MacPad.Core;

namespace MacPad.Host.Video;

/// <summary>
/// Focus-crop geometry: maps a frame rectangle into monitor space and plans
/// either a GPU prescale or an unscaled CPU crop of the captured frame.
/// </summary>
internal static class FocusCropEncoding
{
    /// <summary>Smallest crop width or height worth sending.</summary>
    internal const int MinimumCropPixels = 160;

    /// <summary>
    /// Per-edge movement, in pixels, up to which two crops count as the same.
    /// </summary>
    internal const int CropChangeTolerancePixels = 8;

    private const uint LocalFocusCropCapability = 32u;

    internal static FocusCropEncodingMode ParseMode(string? value)
    {
        return value switch
        {
            "off" => FocusCropEncodingMode.Off,
            "always" => FocusCropEncodingMode.Always,
            _ => FocusCropEncodingMode.RelayOnly,
        };
    }

    internal static string ModeKey(FocusCropEncodingMode mode) => mode switch
    {
        FocusCropEncodingMode.Off => "off",
        FocusCropEncodingMode.Always => "always",
        _ => "relay",
    };

    /// <summary>
    /// True when the client supports focus crops and the mode allows them on this link.
    /// </summary>
    internal static bool Applies(FocusCropEncodingMode mode, bool relayLink, uint clientCapabilities)
    {
        if ((clientCapabilities & LocalFocusCropCapability) == 0)
            return false;
        return mode switch
        {
            FocusCropEncodingMode.RelayOnly => relayLink,
            FocusCropEncodingMode.Always => true,
            _ => false,
        };
    }

    /// <summary>
    /// Maps a frame rectangle into monitor-local pixels, clamped to the
    /// monitor and even-pixel aligned; null when the result is too small.
    /// </summary>
    internal static CropRect? Crop(
        double frameX, double frameY, double frameWidth, double frameHeight,
        int monitorLeft, int monitorTop, int monitorWidth, int monitorHeight)
    {
        if (monitorWidth <= 0 || monitorHeight <= 0) return null;
        var left = Math.Max(0.0, frameX - monitorLeft);
        var top = Math.Max(0.0, frameY - monitorTop);
        var right = Math.Min(monitorWidth, frameX - monitorLeft + frameWidth);
        var bottom = Math.Min(monitorHeight, frameY - monitorTop + frameHeight);
        var x = Even((int)Math.Floor(left));
        var y = Even((int)Math.Floor(top));
        var width = Even((int)Math.Floor(right) - x);
        var height = Even((int)Math.Floor(bottom) - y);
        if (width < MinimumCropPixels || height < MinimumCropPixels) return null;
        return new CropRect(x, y, width, height);
    }

    /// <summary>
    /// A crop is valid only for the source it was cut from, when it is
    /// non-empty and lies within the current source bounds.
    /// </summary>
    internal static bool StillApplies(CropRect crop, CropSource cutFrom, CropSource current)
    {
        return cutFrom == current &&
               !crop.IsEmpty &&
               crop.X >= 0 && crop.Y >= 0 &&
               crop.X + crop.Width <= current.Width &&
               crop.Y + crop.Height <= current.Height;
    }

    internal static bool SameCrop(CropRect a, CropRect b)
    {
        const int tolerance = CropChangeTolerancePixels;
        return Math.Abs(a.X - b.X) <= tolerance && Math.Abs(a.Y - b.Y) <= tolerance
            && Math.Abs(a.Width - b.Width) <= tolerance && Math.Abs(a.Height - b.Height) <= tolerance;
    }

    /// <summary>
    /// Fits the encode profile to the crop size.
    /// </summary>
    internal static WindowsEncodeProfile EncodeProfile(
        WindowsEncodeProfile bounds, CropRect crop)
        => VideoQualityPolicy.FitWindowsProfileToSource(bounds, crop.Width, crop.Height);

    /// <summary>
    /// GPU prescale: scales the full source so the crop rect becomes the
    /// encode size, then places the crop inside the prescaled frame.
    /// </summary>
    internal static CropPlan GpuPrescale(int sourceWidth, int sourceHeight, CropRect crop,
        int encodeWidth, int encodeHeight)
    {
        var ex = (double)encodeWidth / crop.Width;
        var ey = (double)encodeHeight / crop.Height;
        var preW = Math.Max(encodeWidth, Even((int)Math.Round(sourceWidth * ex)));
        var preH = Math.Max(encodeHeight, Even((int)Math.Round(sourceHeight * ey)));
        var cropX = Even((int)Math.Round(crop.X * ex));
        var cropY = Even((int)Math.Round(crop.Y * ey));
        cropX = Math.Clamp(cropX, 0, Math.Max(0, preW - encodeWidth));
        cropY = Math.Clamp(cropY, 0, Math.Max(0, preH - encodeHeight));
        return new CropPlan(preW, preH, cropX, cropY, encodeWidth, encodeHeight);
    }

    /// <summary>
    /// CPU path: the crop is taken from the captured frame unscaled, limited
    /// to the even-aligned source size and kept inside the source.
    /// </summary>
    internal static CropPlan CpuCrop(int sourceWidth, int sourceHeight, CropRect crop)
    {
        var w = Math.Min(crop.Width, Even(sourceWidth));
        var h = Math.Min(crop.Height, Even(sourceHeight));
        var x = Math.Clamp(crop.X, 0, Math.Max(0, sourceWidth - w));
        var y = Math.Clamp(crop.Y, 0, Math.Max(0, sourceHeight - h));
        return new CropPlan(sourceWidth, sourceHeight, x, y, w, h);
    }

    private static int Even(int value) => Math.Max(0, value & ~1);

    internal readonly record struct CropRect(int X, int Y, int Width, int Height)
    {
        public bool IsEmpty => Width <= 0 || Height <= 0;
    }

    internal readonly record struct CropSource(string MonitorKey, int Left, int Top, int Width, int Height);

    /// <summary>GPU prescale plan: intermediate dims + crop position, cropped encode size.</summary>
    internal readonly record struct CropPlan(
        int PrescaledWidth, int PrescaledHeight,
        int CropX, int CropY, int CropWidth, int CropHeight);
}
