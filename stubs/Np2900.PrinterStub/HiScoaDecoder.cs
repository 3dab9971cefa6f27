// Part of the stand-in for the NP2900 printer: the printer's side of HiScoa, which turns the
// compressed stream of a page back into its 1-bit raster. Written from the encoder's format
// (HiScoa.cs): bands each ending in group 7 and a 2-bit end code (0 another band follows, 1 the
// page is whole) padded with ones to 32 bits, every byte XORed with 0x43; in a band, literals
// through a 16-byte stash and copies from five offsets, each band starting afresh.
namespace Np2900.PrinterStub;

internal static class HiScoaDecoder
{
    private const byte Xor = 0x43;

    private static readonly byte[] Seed = [0xDE, 0xAD, 0xBE, 0xEF, 0xDE, 0xAD, 0xBE, 0xFF,
                                           0xDE, 0xAD, 0xBE, 0xEF, 0xDE, 0xAD, 0xBE, 0xFF];

    /// <summary>The raster of <paramref name="lines"/> x <paramref name="lineSize"/> bytes that
    /// <paramref name="stream"/> encodes with the page's offsets (L0, L2, L3, L4, L5). A stream that
    /// does not decode to exactly that raster throws <see cref="InvalidDataException"/>.</summary>
    public static byte[] Decode(byte[] stream, int lineSize, int lines, int[] offsets)
    {
        var raster = new byte[lineSize * lines];
        var bits = new Bits(stream);
        int pos = 0;
        var stash = new byte[16];
        Span<int> o = stackalloc int[5];
        while (true)
        {
            // a band: a fresh stash and fresh offsets; copies reach no further back than its start
            int start = pos;
            Seed.CopyTo(stash);
            o[0] = lineSize + offsets[0];
            o[1] = lineSize + offsets[1];
            o[2] = offsets[2];
            o[3] = offsets[3];
            o[4] = offsets[4];
            int longPart = 0;   // 128 x the quotient a long copy's prefix carried
            while (true)
            {
                int g = bits.Group();
                int k = -1;     // the offset a copy takes
                if (g == 7)
                {
                    if (longPart != 0) throw Bad("a band ends inside a long copy");
                    break;
                }
                switch (g)
                {
                    case 0: k = 0; break;
                    case 1:
                        int hit = 15 - bits.Read(4);
                        Literal(hit, stash[hit]);
                        break;
                    case 2:
                        if (bits.Read(1) == 1) Literal(15, (byte)bits.Read(8));
                        else k = 1;
                        break;
                    case 3: k = 2; break;
                    case 4: k = 3; break;
                    case 5: k = 4; break;
                    default:
                        if (bits.Read(1) == 1)
                        {
                            Literal(15, 0);
                            break;
                        }
                        if (longPart != 0) throw Bad("two long-copy prefixes in a row");
                        int e = bits.Read(2);
                        longPart = 128 * (((1 << (e + 1)) - 1) - bits.Read(e));
                        continue;
                }
                if (k < 0)
                {
                    if (longPart != 0) throw Bad("a long-copy prefix before a literal");
                    continue;
                }
                int len = longPart + bits.Number();
                longPart = 0;
                int d = o[k];
                if (d <= 0 || d > pos - start) throw Bad($"a copy from {d} bytes back, {pos - start} bytes into the band");
                if (len > raster.Length - pos) throw Bad($"the stream runs past the page's {raster.Length} bytes");
                for (int i = 0; i < len; i++, pos++) raster[pos] = raster[pos - d];
                if (k == 1) (o[1], o[0]) = (o[0], o[1]);
                if (k == 4) (o[4], o[2]) = (o[2], o[4]);
            }
            int end = bits.Read(2);
            bits.SkipTo32();
            if (end == 1) break;
            if (end != 0) throw Bad($"end code {end}");
        }
        if (!bits.AtEnd) throw Bad("bytes after the closing band");
        if (pos != raster.Length) throw Bad($"the stream makes {pos} of the page's {raster.Length} bytes");
        return raster;

        // a literal byte, which also goes to slot 0 of the stash, the slots before `from` moving
        // down one (from 15 drops slot 15)
        void Literal(int from, byte b)
        {
            if (pos == raster.Length) throw Bad($"the stream runs past the page's {raster.Length} bytes");
            raster[pos++] = b;
            for (int j = from; j > 0; j--) stash[j] = stash[j - 1];
            stash[0] = b;
        }
    }

    private static InvalidDataException Bad(string what) => new("HiScoa: " + what);

    /// <summary>The stream's bits, most significant first, each byte XORed back.</summary>
    private ref struct Bits(byte[] data)
    {
        private long _at;

        public readonly bool AtEnd => _at == data.Length * 8L;

        public int Read(int count)
        {
            int v = 0;
            for (int i = 0; i < count; i++, _at++)
            {
                if (_at >= data.Length * 8L) throw Bad("the stream ends inside a band");
                v = (v << 1) | (((data[_at / 8] ^ Xor) >> (7 - (int)(_at % 8))) & 1);
            }
            return v;
        }

        /// <summary>A group: as many ones as its number, then a zero.</summary>
        public int Group()
        {
            int g = 0;
            while (Read(1) == 1)
                if (++g > 7) throw Bad("no group has eight ones");
            return g;
        }

        /// <summary>A copy length: 00 is 1, 011 is 2, 010 is 3, six ones 0; otherwise e ones
        /// and a zero, then 2^(e+2) - 1 - n in e + 1 bits.</summary>
        public int Number()
        {
            if (Read(1) == 0) return Read(1) == 0 ? 1 : Read(1) == 1 ? 2 : 3;
            int e = 1;
            while (e < 6 && Read(1) == 1) e++;
            return e == 6 ? 0 : ((1 << (e + 2)) - 1) - Read(e + 1);
        }

        public void SkipTo32()
        {
            while (_at % 32 != 0)
                if (Read(1) != 1) throw Bad("a band's padding is not ones");
        }
    }
}
