/*
 * Holds the frame size, frame rate, bitrate cap and channel flags used for capture.
 */
namespace MacPad.Host.Session;

internal record struct VideoCaptureProfile(
    int Width,
    int Height,
    int Fps,
    int MaxKbps,
    bool CursorChannel,
    bool ParityAssisted
);
