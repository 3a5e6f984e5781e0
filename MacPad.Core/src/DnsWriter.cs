/*
 * Builds DNS response packets as byte arrays for answering local name-service queries. Ptr, Srv,
 * Txt and A each produce one complete resource record through Record. Record writes the encoded
 * owner name, the type, the class, the TTL and the rdata length, then the rdata. Response places
 * these records unchanged after a fixed 12-byte header. Names are always written out as full
 * labels, never compressed, so each record stands on its own and records can be put together in
 * any order.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace MacPad.Core;

/// <summary>DNS wire responses.</summary>
internal sealed class DnsWriter
{
    /// <summary>
    /// The question, authority and additional counts are always zero, so callers pass only answer
    /// records. The answer count is written as two big-endian bytes taken from the list length.
    /// </summary>
    public static byte[] Response(List<byte[]> answers)
    {
        var o = new List<byte>
        {
            0x00, 0x00, 0x84, 0x00, // id 0, QR|AA
            0x00, 0x00,
            (byte)(answers.Count >> 8), (byte)answers.Count,
            0x00, 0x00, 0x00, 0x00,
        };
        foreach (var a in answers)
        {
            o.AddRange(a);
        }
        return o.ToArray();
    }

    public byte[] Ptr(string name, string target, uint ttl)
    {
        // The target name is written in full label form inside the rdata; type code 12 is the
        // standard PTR type.
        var rdata = EncodeName(target);
        return Record(name, 12, ttl, rdata, false);
    }

    public byte[] Srv(string name, ushort port, string target, uint ttl, bool cacheFlush)
    {
        // Priority and weight are both zero, and the port is big-endian: port 8080 (0x1F90)
        // becomes 0x1F, 0x90.
        var rdata = new List<byte>
        {
            0, 0, 0, 0, // priority, weight
            (byte)(port >> 8), (byte)port,
        };
        rdata.AddRange(EncodeName(target));
        return Record(name, 33, ttl, rdata.ToArray(), cacheFlush);
    }

    public byte[] Txt(string name, Dictionary<string, string> txt, uint ttl, bool cacheFlush)
    {
        var rdata = new List<byte>();
        foreach (var (k, v) in txt)
        {
            var entry = Encoding.UTF8.GetBytes(k + "=" + v);
            // A TXT string's length is a single byte, so any "key=value" over 255 UTF-8 bytes is
            // dropped without notice. For example "v=1" is written as 3, 'v', '=', '1'. An empty
            // dictionary gives zero-length rdata.
            if (entry.Length <= 255)
            {
                rdata.Add((byte)entry.Length);
                rdata.AddRange(entry);
            }
        }
        return Record(name, 16, ttl, rdata.ToArray(), cacheFlush);
    }

    public byte[] A(string name, IPAddress address, uint ttl, bool cacheFlush)
    {
        // The rdata is exactly the address bytes and its length comes from them; an IPv4 address
        // gives 4 bytes.
        return Record(name, 1, ttl, address.GetAddressBytes(), cacheFlush);
    }

    private static byte[] Record(string name, ushort type, uint ttl, byte[] rdata, bool cacheFlush)
    {
        var o = new List<byte>();
        o.AddRange(EncodeName(name));
        o.Add((byte)(type >> 8));
        o.Add((byte)type);
        // In mDNS the cache-flush bit is the top bit of the class: the class is 0x8001 when it is
        // set and 0x0001 when it is not.
        ushort cls = (ushort)(1 | (cacheFlush ? 0x8000 : 0));     // IN, cache-flush in mDNS
        o.Add((byte)(cls >> 8));
        o.Add((byte)cls);
        o.Add((byte)(ttl >> 24));
        o.Add((byte)(ttl >> 16));
        o.Add((byte)(ttl >> 8));
        o.Add((byte)ttl);
        o.Add((byte)(rdata.Length >> 8));
        o.Add((byte)rdata.Length);
        o.AddRange(rdata);
        return o.ToArray();
    }

    private static byte[] EncodeName(string name)
    {
        var o = new List<byte>();
        // Empty labels are removed, so "host.local." and "host.local" encode alike: "a.b" gives 01
        // 'a' 01 'b' 00. The 63 limit counts UTF-8 bytes, not characters.
        foreach (var label in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var b = Encoding.UTF8.GetBytes(label);
            if (b.Length > 63)
            {
                throw new ArgumentException("label too long: " + label);
            }
            o.Add((byte)b.Length);
            o.AddRange(b);
        }
        o.Add(0);
        return o.ToArray();
    }
}
