/*
 * Sorts single FFmpeg stderr lines into FfmpegStderrSignature flags and turns a signature into a
 * short description for logs. Assertion lines are checked first and return at once. Otherwise, a
 * line counts as an encoder failure if it contains a fixed phrase anywhere, or if it carries a
 * hardware-encoder log prefix together with a generic failure word.
 */
using System;
using System.Text.RegularExpressions;

namespace MacPad.Host.Video;

internal static class FfmpegStderrClassifier
{
    // Phrases that mark an encoder failure on any line.
    private static readonly string[] EncoderFailurePhrases =
    {
        "frame to the encoder", "Error encoding a frame", "Error receiving a frame for encoding",
        "Error flushing encoder", "Invalid FrameType", "Error while opening encoder",
        "Error initializing output stream", "Encoding hardware device setup failed",
        "encoding failed",
    };
    /// <summary>
    /// Matches prefixes such as "[h264_nvenc @ " or "[enc:hevc_qsv @ "; only such lines are tested
    /// for the broad words below.
    /// </summary>
    private static readonly Regex HardwareEncoderContext =
        new(@"\[(?:enc:)?(?:h264|hevc|av1)_(?:qsv|nvenc|amf|mf) @ ", RegexOptions.CultureInvariant);
    // Words that mark an encoder failure only on a line a hardware encoder emitted.
    private static readonly string[] EncoderContextFailureWords =
        { "error", "fail", "could not", "invalid" };

    /// <summary>
    /// Classifies one stderr line as an internal assertion, a filter-graph input
    /// assertion, or an encoder failure.
    /// </summary>
    internal static FfmpegStderrSignature Classify(string? line)
    {
        if (string.IsNullOrEmpty(line))
        {
            return FfmpegStderrSignature.None;
        }
        var signature = FfmpegStderrSignature.None;
        // Both substrings must be present, matched case-sensitively; returning here keeps
        // assertion lines from also being classed as encoder failures.
        if (line.Contains("Assertion ", StringComparison.Ordinal)
            && line.Contains(" failed at ", StringComparison.Ordinal))
        {
            signature |= FfmpegStderrSignature.Assertion;
            if (line.Contains("best_input", StringComparison.Ordinal))
            {
                signature |= FfmpegStderrSignature.FilterGraphInputAssertion;
            }
            return signature;
        }
        foreach (var marker in EncoderFailurePhrases)
        {
            // Phrases are compared ignoring case, and the first hit decides.
            if (line.Contains(marker, StringComparison.OrdinalIgnoreCase))
            {
                return FfmpegStderrSignature.EncoderFailure;
            }
        }
        if (HardwareEncoderContext.IsMatch(line))
        {
            foreach (var marker in EncoderContextFailureWords)
            {
                if (line.Contains(marker, StringComparison.OrdinalIgnoreCase))
                {
                    return FfmpegStderrSignature.EncoderFailure;
                }
            }
        }
        // Reaching this point means no rule matched, so the signature is still None.
        return signature;
    }

    internal static string Describe(FfmpegStderrSignature signature)
    {
        // Classify sets this flag only together with Assertion, so it is tested first to give the
        // more specific text; the order sets the priority when several flags are present.
        if ((signature & FfmpegStderrSignature.FilterGraphInputAssertion) != 0)
        {
            return "filter-graph assertion (best_input >= 0)";
        }
        if ((signature & FfmpegStderrSignature.Assertion) != 0)
        {
            return "internal assertion";
        }
        if ((signature & FfmpegStderrSignature.EncoderFailure) != 0)
        {
            return "encoder failure";
        }
        return "no failure signature";
    }
}
