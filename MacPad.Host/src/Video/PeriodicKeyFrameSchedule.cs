namespace MacPad.Host.Video;

/// <summary>
/// Periodic keyframe interval in seconds, with a minimum frame count.
/// </summary>
public sealed record PeriodicKeyFrameSchedule(int GopSeconds, int MinimumFrames);
