/*
 * Compresses a raster plane into a bit stream by choosing, at each byte, between a copy from one
 * of five earlier offsets and a literal. Encode splits the plane into 256-line bands, runs
 * EncodeBand on them in parallel, and joins the results in order with an end band. Each band
 * starts from a fresh 16-byte move-to-front stash and a fresh offset order, so bands share no
 * state. Codes are built from Group prefixes and WriteNumber lengths, written through BitWriter,
 * padded to 32 bits and XORed.
 */
using System.Buffers.Binary;
using System.Numerics;
using System.Threading.Tasks;

namespace Np2900.Core.Capt;

// Codec parameters: the five structural offsets and the line size in bytes.
public readonly record struct HiScoaParams(int L0, int L2, int L3, int L4, int L5, int LineSize)
{
    public static HiScoaParams Standard(int lineSize) => new(0, -7, 1, 128, 4, lineSize);
}

public static class HiScoa
{
    // One plane is compressed as a sequence of bands. Bands are compressed in parallel and their
    // outputs concatenated in order, followed by an empty band carrying end code 1.
    public const int BandLines = 256;

    // Initial stash contents.
    private static readonly byte[] Seed = [0xDE, 0xAD, 0xBE, 0xEF, 0xDE, 0xAD, 0xBE, 0xFF,
                                           0xDE, 0xAD, 0xBE, 0xEF, 0xDE, 0xAD, 0xBE, 0xFF];

    /// <summary>
    /// Bit cost of each copy slot's group code as WriteCopy writes it: 1 for group 0, 4 for group 2
    /// plus a zero bit, then 4, 5 and 6 for groups 3, 4 and 5.
    /// </summary>
    private static readonly int[] CopyOpBits = [1, 4, 4, 5, 6];

    /// <summary>
    /// Example with Standard(100): d is 128, so the result is 800 - 100 - 128 - 1 = 571. The 2047
    /// clamp keeps len / 128 at 15 or below, which fits WriteCopy's 2-bit exponent.
    /// </summary>
    public static int MaxCopy(HiScoaParams p)
    {
        int w = p.LineSize;
        int d = Math.Max(Math.Max(w + p.L0, w + p.L2), Math.Max(p.L3, Math.Max(p.L4, p.L5)));
        return Math.Clamp(8 * w - w - d - 1, 1, 2047);
    }

    // Encodes a plane of lines x LineSize bytes. Identical input yields identical output.
    public static byte[] Encode(byte[] raster, int lines, HiScoaParams p)
    {
        if (p.LineSize <= 0 || p.LineSize > 1024)
            throw new ArgumentOutOfRangeException(nameof(p), "line size 1..1024");
        // The long cast keeps lines x LineSize from overflowing int before the comparison.
        if (lines < 0 || (long)lines * p.LineSize > raster.Length)
            throw new ArgumentException("raster shorter than lines x line size", nameof(raster));
        // Ceiling division: 600 lines give bands of 256, 256 and 88 lines, and 0 lines give only
        // the end band.
        int bands = (lines + BandLines - 1) / BandLines;
        var parts = new byte[bands][];
        // Each iteration writes only its own parts slot, and the joining loop follows band index,
        // so thread timing cannot change the output.
        Parallel.For(0, bands, b =>
        {
            int l0 = b * BandLines;
            int ln = Math.Min(BandLines, lines - l0);
            parts[b] = EncodeBand(raster.AsSpan(l0 * p.LineSize, ln * p.LineSize), p, endCode: 0);
        });
        // With no data this band holds only group 7 and end code 1, which is 10 bits padded to 4
        // bytes.
        var end = EncodeBand(ReadOnlySpan<byte>.Empty, p, endCode: 1);
        int n = end.Length;
        foreach (var x in parts) n += x.Length;
        var outBytes = new byte[n];
        int off = 0;
        foreach (var x in parts) { x.CopyTo(outBytes, off); off += x.Length; }
        end.CopyTo(outBytes, off);
        return outBytes;
    }

    // Every output byte is XORed with this value.
    private const byte Xor = 0x43;

    internal static byte[] EncodeBand(ReadOnlySpan<byte> data, HiScoaParams p, int endCode)
    {
        var w = new BitWriter(data.Length / 4 + 16);
        Span<byte> stash = stackalloc byte[16]; // slot 0 = most recent
        Seed.CopyTo(stash);

        // The five structural offsets; non-positive offsets are skipped.
        Span<int> o = stackalloc int[5];
        o[0] = p.LineSize + p.L0; // above-left
        o[1] = p.LineSize + p.L2; // above-right
        o[2] = p.L3;
        o[3] = p.L4;
        o[4] = p.L5;
        int maxCopy = MaxCopy(p);

        int t = 0;
        while (t < data.Length)
        {
            int cap = Math.Min(maxCopy, data.Length - t);
            int bestK = -1, bestLen = 0;
            long bestGain = long.MinValue;
            for (int k = 0; k < 5; k++)
            {
                int d = o[k];
                // Offsets that would reach before the band start are skipped.
                if (d <= 0 || d > t) continue;
                int n = data.Slice(t, cap).CommonPrefixLength(data.Slice(t - d, cap));
                if (n == 0) continue;
                // Gain is the bits saved against 8 bits per byte. For example, slot 0 with 10
                // bytes gives 80 - (1 + 6) = 73. The strict > keeps the earlier slot on ties.
                long c = n * 8L - (CopyOpBits[k] + LengthBits(n));
                if (c > bestGain) { bestGain = c; bestK = k; bestLen = n; }
            }
            byte b = data[t];
            // A 1-byte match is copied only when it costs fewer bits than the literal. Slot 0
            // costs 3 bits and beats a 6-bit stash hit, while slot 4 costs 8 bits and loses to a
            // stash hit or a zero byte.
            if (bestK >= 0 && (bestLen >= 2 || (CopyOpBits[bestK] + LengthBits(1)) < LiteralBits(stash, b)))
            {
                WriteCopy(ref w, bestK, bestLen);
                // The swap moves the offset just used into the slot with the cheaper code. Slot 3
                // never moves.
                if (bestK == 1) (o[1], o[0]) = (o[0], o[1]); // swap slots
                if (bestK == 4) (o[4], o[2]) = (o[2], o[4]);
                t += bestLen;
                continue;
            }
            WriteLiteral(ref w, stash, b);
            t++;
        }

        // Band end: group 7 and the 2-bit end code, then pad with ones to a 32-bit boundary.
        Group(ref w, 7);
        w.Put((uint)endCode, 2);
        w.PadOnesTo32();
        return w.ToArray(Xor);
    }

    private static int StashIndex(ReadOnlySpan<byte> stash, byte b)
    {
        for (int i = 0; i < 16; i++) if (stash[i] == b) return i;
        return -1;
    }

    /// <summary>
    /// This must agree with WriteLiteral: a stash hit costs 2+4 bits, a zero byte 7+1, and any
    /// other byte 3+1+8.
    /// </summary>
    private static int LiteralBits(ReadOnlySpan<byte> stash, byte b) =>
        StashIndex(stash, b) >= 0 ? 6 : b == 0 ? 8 : 12;

    private static void WriteLiteral(ref BitWriter w, Span<byte> stash, byte b)
    {
        int i = StashIndex(stash, b);
        if (i >= 0)
        {
            Group(ref w, 1);
            w.Put((uint)(15 - i), 4);
            // Move-to-front: if b was at index 3, entries 0..2 shift to 1..3 and b goes to index
            // 0.
            for (int j = i; j > 0; j--) stash[j] = stash[j - 1];
            stash[0] = b;
            return;
        }
        if (b == 0)
        {
            Group(ref w, 6);
            w.Put(1, 1);
        } else
        {
            Group(ref w, 2);
            w.Put(1, 1);
            w.Put(b, 8);
        }
        for (int j = 15; j > 0; j--) stash[j] = stash[j - 1];
        stash[0] = b;
    }

    // Copies of 128 bytes or more first carry the quotient len / 128, then the remainder.
    private static void WriteCopy(ref BitWriter w, int k, int len)
    {
        // Example with len 300: q is 2, rem is 44 and e is 1. This writes group 6, a zero bit, e
        // as 01, and 3 - 2 = 1 in one bit, followed by the slot group and WriteNumber(44).
        int rem = len;
        if (len >= 128)
        {
            int q = len / 128;
            rem = len - 128 * q;
            int e = 31 - BitOperations.LeadingZeroCount((uint)q);
            Group(ref w, 6);
            w.Put(0, 1);
            w.Put((uint)e, 2);
            w.Put(((1u << (e + 1)) - 1u) - (uint)q, e);
        }
        switch (k)
        {
            case 0: Group(ref w, 0); break;
            case 1: Group(ref w, 2); w.Put(0, 1); break;
            case 2: Group(ref w, 3); break;
            case 3: Group(ref w, 4); break;
            default: Group(ref w, 5); break;
        }
        WriteNumber(ref w, rem);
    }

    private static void WriteNumber(ref BitWriter w, int n)
    {
        switch (n)
        {
            case 0: w.Put(0b111111, 6); break;
            case 1: w.Put(0b00, 2); break;
            case 2: w.Put(0b011, 3); break;
            case 3: w.Put(0b010, 3); break;
            default:
            {
                // For n >= 4, n lies in [2^(e+1), 2^(e+2)-1], so the inverted value fits in e+1
                // bits. Example with n = 44: e is 4, and the code is 11110 followed by 63 - 44 =
                // 19 as 10011, which is 10 bits and matches NumberBits.
                int e = 31 - BitOperations.LeadingZeroCount((uint)n) - 1;
                w.Put(((1u << e) - 1u) << 1, e + 1);
                w.Put(((1u << (e + 2)) - 1u) - (uint)n, e + 1);
                break;
            }
        }
    }

    private static int NumberBits(int n) => n switch
    {
        0 => 6,
        1 => 2,
        2 or 3 => 3,
        < 8 => 4,
        < 16 => 6,
        < 32 => 8,
        < 64 => 10,
        _ => 12
    };

    private static int PrefixBits(int q) => q switch
    {
        1 => 10,
        < 4 => 11,
        < 8 => 12,
        _ => 13
    };

    private static int LengthBits(int len) => len < 128 ? NumberBits(len) : PrefixBits(len / 128) + NumberBits(len % 128);

    /// <summary>
    /// Group g is g one bits followed by a zero bit, g + 1 bits in all, so group 7 is one byte.
    /// </summary>
    private static void Group(ref BitWriter w, int g)
    {
        if (g >= 8) w.Put(0xFF, 8); // end code: '1' * 8
        else w.Put(((1u << g) - 1u) << 1, g + 1); // g ones then '0'
    }

    // MSB-first bit stream.
    private struct BitWriter
    {
        private byte[] _buf;
        private int _len;
        private ulong _acc;
        private int _bits;

        public BitWriter(int capacity)
        {
            _len = 0;
            _acc = 0;
            _bits = 0;
            _buf = new byte[Math.Max(16, capacity)];
        }

        public void Put(uint value, int count)
        {
            if (count == 0) return;
            // Old high bits in _acc are never cleared, but the byte cast below takes only the 8
            // bits just above the pending ones.
            _acc = (_acc << count) | (value & ((1u << count) - 1u));
            _bits += count;
            while (_bits >= 8)
            {
                _bits -= 8;
                if (_len == _buf.Length)
                    System.Array.Resize(ref _buf, _buf.Length * 2);
                _buf[_len++] = (byte)(_acc >> _bits);
            }
        }

        // Fills with ones up to the next 32-bit boundary.
        public void PadOnesTo32()
        {
            int idx = _len * 8 + _bits;
            // The outer % 32 gives 0 when the stream is already aligned. For example, after 45
            // bits this adds 19 ones, as 16 and then 3.
            int rem = (32 - idx % 32) % 32;
            while (rem > 0)
            {
                int t = Math.Min(rem, 16);
                Put((1u << t) - 1u, t);
                rem -= t;
            }
        }

        // Returns the whole bytes written, each XORed with the given value.
        public byte[] ToArray(byte xor)
        {
            // After PadOnesTo32 no partial byte is pending, so nothing is lost here.
            var outBytes = new byte[_len];
            for (int i = 0; i < _len; i++) outBytes[i] = (byte)(_buf[i] ^ xor);
            return outBytes;
        }
    }
}
