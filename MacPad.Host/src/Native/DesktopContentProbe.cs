using System.Runtime.InteropServices;
using static MacPad.Host.Native.Win32;

namespace MacPad.Host.Native;

/// <summary>
/// Reads a region of the screen through GDI to tell a desktop that really is black from a capture
/// backend that only delivers black.
/// </summary>
internal static class DesktopContentProbe
{
    private const uint SRCCOPY = 0x00CC0020;

    /// <summary>False when the region could not be read; otherwise <paramref name="contentSeen"/> tells whether any pixel is not black.</summary>
    public static bool TryDetectContent(int x, int y, int width, int height, out bool contentSeen)
    {
        contentSeen = false;
        if (width <= 0 || height <= 0) return false;
        nint screen = GetDC(0);
        if (screen == 0) return false;
        nint memory = CreateCompatibleDC(screen);
        nint bitmap = CreateCompatibleBitmap(screen, width, height);
        try
        {
            if (memory == 0 || bitmap == 0) return false;
            nint previous = SelectObject(memory, bitmap);
            bool copied = BitBlt(memory, 0, 0, width, height, screen, x, y, SRCCOPY);
            SelectObject(memory, previous);
            if (!copied) return false;
            if (ReadPixels(bitmap, width, height) is not { } pixels) return false;
            contentSeen = Array.Exists(pixels, pixel => (pixel & 0x00FFFFFF) != 0);
            return true;
        }
        finally
        {
            if (bitmap != 0) DeleteObject(bitmap);
            if (memory != 0) DeleteDC(memory);
            ReleaseDC(0, screen);
        }
    }

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleDC(nint dc);

    [DllImport("gdi32.dll")]
    private static extern nint CreateCompatibleBitmap(nint dc, int width, int height);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint dc, nint obj);

    [DllImport("gdi32.dll")]
    private static extern bool BitBlt(nint destination, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint rop);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint dc);
}
