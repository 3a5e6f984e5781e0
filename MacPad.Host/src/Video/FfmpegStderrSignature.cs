namespace MacPad.Host.Video;

/// <summary>Failure signatures seen on ffmpeg's stderr.</summary>
[Flags]
internal enum FfmpegStderrSignature
{
    None = 0,
    Assertion = 1,
    FilterGraphInputAssertion = 2,
    EncoderFailure = 4,
}
