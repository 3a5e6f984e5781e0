namespace MacPad.Host.Session;

internal readonly record struct VideoCaptureProfile(
    int Width,
    int Height,
    int Fps,
    int MaxKbps,
    bool CursorChannel,
    bool ParityAssisted
);
