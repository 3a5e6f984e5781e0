using System;
using System.Collections.Generic;

namespace MacPad.Host.Video;

/// <summary>
/// Incremental parser for the RIFF/AVI stream FFmpeg writes to the stdout pipe. The
/// pipe chunks one RIFF element arbitrarily, so the parser accumulates bytes; a video
/// chunk whose declared length exceeds the ceiling is treated as misalignment and
/// resynced past, so a corrupt length can never push the buffer past the ceiling.
///
/// The stream can carry chunks other than the video track. Those are skipped, even
/// when their payload has not arrived yet.
/// </summary>
internal sealed class AviStreamParser
{
    private const int InitialCapacity = 256 * 1024;
    internal const int MaximumChunkBytes = 32 * 1024 * 1024;
    private byte[] _buffer = new byte[InitialCapacity];
    private int _start;
    private int _end;
    private long _skipRemaining;

    /// <summary>Video chunks handed out; zero-length ones are not counted.</summary>
    public long VideoPackets { get; private set; }

    /// <summary>Non-video chunks skipped.</summary>
    public long SkippedChunks { get; private set; }

    /// <summary>Misaligned bytes stepped past looking for the next valid chunk.</summary>
    public long ResyncSkippedBytes { get; private set; }

    public void Push(byte[] data, int offset, int count, List<byte[]> packets)
    {
        if (count <= 0)
        {
            return;
        }

        // Finish the previous skipped chunk's payload before new data.
        if (_skipRemaining > 0)
        {
            var discarded = (int)Math.Min(_skipRemaining, count);
            _skipRemaining -= discarded;
            offset += discarded;
            count -= discarded;
            if (count <= 0)
            {
                return;
            }
        }

        Append(data, offset, count);
        while (_end - _start >= 8)
        {
            if (IsList(_start))
            {
                if (_end - _start < 12)
                {
                    break;
                }
                _start += 12; // LIST header: tag + size + list type
                continue;
            }
            if (!IsPlausibleFourCC(_start))
            {
                ResyncSkippedBytes++;
                _start++;
                continue;
            }
            var size = ReadU32(_start + 4);
            if (size > MaximumChunkBytes)
            {
                ResyncSkippedBytes++;
                _start++;
                continue;
            }
            var padded = size + (size & 1u);
            if (!IsVideoChunk(_start))
            {
                // A non-video chunk: skip it incrementally, without waiting for the
                // whole payload to be buffered.
                SkippedChunks++;
                var bufferedPayload = (int)Math.Min(padded, (long)(_end - _start - 8));
                _skipRemaining = padded - bufferedPayload;
                _start += 8 + bufferedPayload;
                if (_skipRemaining <= 0)
                {
                    continue; // whole chunk was already buffered
                }
                _start = _end = 0; // the rest of the payload is discarded as it arrives
                break;
            }
            if (_end - _start < 8L + padded)
            {
                break;
            }
            if (size > 0)
            {
                var payload = new byte[(int)size];
                Buffer.BlockCopy(_buffer, _start + 8, payload, 0, (int)size);
                packets.Add(payload);
                VideoPackets++;
            }
            _start += 8 + (int)padded;
        }

        Compact();
    }

    private void Append(byte[] data, int offset, int count)
    {
        if (_end + count > _buffer.Length)
        {
            Compact();
            if (_end + count > _buffer.Length)
            {
                var size = _buffer.Length;
                while (size < _end + count)
                {
                    size *= 2;
                }
                Array.Resize(ref _buffer, size);
            }
        }
        Buffer.BlockCopy(data, offset, _buffer, _end, count);
        _end += count;
    }

    private void Compact()
    {
        if (_start == 0)
        {
            return;
        }
        var length = _end - _start;
        if (length > 0)
        {
            Buffer.BlockCopy(_buffer, _start, _buffer, 0, length);
        }
        _start = 0;
        _end = length;
    }

    private bool IsList(int at) =>
        (_buffer[at] == 'R' && _buffer[at + 1] == 'I' && _buffer[at + 2] == 'F' && _buffer[at + 3] == 'F')
        || (_buffer[at] == 'L' && _buffer[at + 1] == 'I' && _buffer[at + 2] == 'S' && _buffer[at + 3] == 'T');

    private bool IsVideoChunk(int at) =>
        IsDigit(_buffer[at]) && IsDigit(_buffer[at + 1]) && _buffer[at + 2] == 'd'
        && (_buffer[at + 3] == 'c' || _buffer[at + 3] == 'b');

    private bool IsPlausibleFourCC(int at)
    {
        for (var index = 0; index < 4; index++)
        {
            var value = _buffer[at + index];
            if (value < 0x20 || value > 0x7e)
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsDigit(byte b) => b >= '0' && b <= '9';

    private uint ReadU32(int at) =>
        _buffer[at] | ((uint)_buffer[at + 1] << 8) | ((uint)_buffer[at + 2] << 16) | ((uint)_buffer[at + 3] << 24);
}
