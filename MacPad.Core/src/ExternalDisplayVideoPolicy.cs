namespace MacPad.Core;

/// <summary>
/// External monitors use a canonical Full HD 1920×1080 canvas in every aspect ratio. The captured
/// source is fitted inside that canvas with its aspect ratio preserved and centered on even pixel
/// boundaries, so a 16:10 monitor is not distorted. One policy owns the fit so capture, the viewport
/// offset and pointer mapping can never diverge.
/// </summary>
public static class ExternalDisplayVideoPolicy
{
    public const int Width = 1920;
    public const int Height = 1080;

    /// <summary>Rectangle inside the Full HD canvas that preserves the captured source framing.</summary>
    public static FocusRect ContentRect(FocusSize source)
    {
        if (!double.IsFinite(source.Width) || !double.IsFinite(source.Height)
            || source.Width <= 1 || source.Height <= 1)
        {
            return new FocusRect(0, 0, Width, Height);
        }
        double scale = Math.Min(Width / source.Width, Height / source.Height);
        double fittedWidth = Math.Max(2, Math.Floor(source.Width * scale / 2) * 2);
        double fittedHeight = Math.Max(2, Math.Floor(source.Height * scale / 2) * 2);
        return new FocusRect(
            Math.Floor((Width - fittedWidth) / 4) * 2,
            Math.Floor((Height - fittedHeight) / 4) * 2,
            fittedWidth, fittedHeight);
    }

    public static VideoViewport ContentViewport(FocusSize source)
    {
        FocusRect rect = ContentRect(source);
        return new VideoViewport((float)(rect.X / Width), (float)(rect.Y / Height),
                                 (float)(rect.Width / Width),
                                 (float)(rect.Height / Height));
    }

    /// <summary>Nested projection into the encoded stream: the captured viewport's normalized
    /// coordinates are scaled into the content rectangle and offset by it.</summary>
    public static VideoViewport EncodedViewport(VideoViewport source, VideoViewport content)
    {
        return new VideoViewport(
            content.X + source.X * content.Width,
            content.Y + source.Y * content.Height,
            source.Width * content.Width, source.Height * content.Height);
    }

    /// <summary>Invert a point selected on the aspect-fitting remote view back into the captured
    /// source.</summary>
    public static FocusRect InputMappingRect(FocusRect source, VideoViewport content)
    {
        if (content.Width <= 0 || content.Height <= 0) return source;
        double sourceWidth = source.Width / content.Width;
        double sourceHeight = source.Height / content.Height;
        return new FocusRect(
            source.X - content.X * sourceWidth,
            source.Y - content.Y * sourceHeight,
            sourceWidth, sourceHeight);
    }
}
