using System;
using System.Collections.Generic;

namespace MacPad.Host.Video;

/// <summary>
/// Conversion between what we put on the wire (AVCC) and what FFmpeg emits
/// (Annex-B: start-code-delimited NAL units).
/// </summary>
internal static class AnnexB
{
    /// <summary>Split an Annex-B byte stream into its NAL units (payload only, no start codes).</summary>
    public static List<byte[]> SplitNals(byte[] data)
    {
        var nals = new List<byte[]>(4);
        var len = data.Length;
        var start = -1;
        var i = 0;
        while (i + 2 < len)
        {
            if (data[i] == 0 && data[i + 1] == 0 && data[i + 2] == 1)
            {
                if (start >= 0)
                {
                    AddNal(data, start, i, nals);
                }
                i += 3;
                start = i; // 3- or 4-byte start code; trailing zero stripped by AddNal
                continue;
            }
            i++;
        }
        if (start >= 0)
        {
            AddNal(data, start, len, nals);
        }
        return nals;
    }

    private static void AddNal(byte[] data, int start, int end, List<byte[]> nals)
    {
        while (end > start && data[end - 1] == 0)
        {
            end--;
        }
        if (end <= start)
        {
            return;
        }
        var nal = new byte[end - start];
        Buffer.BlockCopy(data, start, nal, 0, nal.Length);
        nals.Add(nal);
    }

    /// <summary>Build an AVCC payload (4-byte big-endian length per VCL NAL) from VCL NALs.</summary>
    public static byte[] ToAvcc(List<byte[]> vclNals)
    {
        var length = 0;
        foreach (var n in vclNals)
        {
            length += 4 + n.Length;
        }
        var data = new byte[length];
        var j = 0;
        foreach (var n in vclNals)
        {
            data[j++] = (byte)(n.Length >> 24);
            data[j++] = (byte)(n.Length >> 16);
            data[j++] = (byte)(n.Length >> 8);
            data[j++] = (byte)n.Length;
            Buffer.BlockCopy(n, 0, data, j, n.Length);
            j += n.Length;
        }
        return data;
    }
}
