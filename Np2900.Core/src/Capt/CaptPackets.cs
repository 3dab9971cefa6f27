using System.Buffers.Binary;

namespace Np2900.Core.Capt;

/// <summary>
/// The CAPT packets the host sends. Every packet is its 16-bit command word, little-endian
/// (A0A8 goes out as A8 A0), the packet's whole length as a 16-bit little-endian number, then
/// the payload. The printer's replies begin the same way.
/// </summary>
public static class CaptPackets
{
    // Command words the packet names leave open.
    /// <summary>Per-page parameters: line size, lines, paper size, HiScoa offsets.</summary>
    public const ushort PageParamsCommand = 0xD0A0;
    /// <summary>One frame of a page's compressed raster.</summary>
    public const ushort RasterCommand = 0xC0A0;
    /// <summary>Prints a decoded page.</summary>
    public const ushort FireCommand = 0xE0A7;

    // E1A2 modes.
    public const byte ModeZero = 0x00;
    public const byte ModeSuspend = 0x10;
    public const byte ModePaperSettle = 0x40;

    /// <summary>Header bytes ahead of the payload: command word and length.</summary>
    public const int HeaderSize = 4;

    /// <summary>Compressed bytes carried by one raster frame.</summary>
    public const int RasterChunk = 16384;

    /// <summary>Engine status: the 50-byte block <see cref="CaptStatus"/> reads.</summary>
    public static byte[] A0A8 { get; } = Packet(0xA0A8);
    /// <summary>Printer status: byte 6 bit 0x40 is paper in the tray.</summary>
    public static byte[] A0A1 { get; } = Packet(0xA0A1);
    /// <summary>Opens the conversation.</summary>
    public static byte[] A1A1 { get; } = Packet(0xA1A1);
    /// <summary>Asks the printer to let a jammed sheet out.</summary>
    public static byte[] A2A1 { get; } = Packet(0xA2A1);
    /// <summary>Asks which unit a service error is about (byte 9 of the reply).</summary>
    public static byte[] A2A2 { get; } = Packet(0xA2A2);
    /// <summary>End of a page's raster.</summary>
    public static byte[] C0A4 { get; } = Packet(0xC0A4);
    /// <summary>Heartbeat: byte 5 of the reply, bit 0 set when there is news.</summary>
    public static byte[] E0A0 { get; } = Packet(0xE0A0);
    /// <summary>Engine re-initialization, steps one to four (sent E0A3, E0A2, E0A4, E0A5).</summary>
    public static byte[] E0A2 { get; } = Packet(0xE0A2);
    public static byte[] E0A3 { get; } = Packet(0xE0A3);
    public static byte[] E0A4 { get; } = Packet(0xE0A4);
    public static byte[] E0A5 { get; } = Packet(0xE0A5);
    /// <summary>Commits what was declared.</summary>
    public static byte[] E0A6 { get; } = Packet(0xE0A6);
    /// <summary>Job mode: the default.</summary>
    public static byte[] E1A2Zero { get; } = Packet(0xE1A2, [ModeZero]);
    /// <summary>Job mode: suspend after the sheet in the body.</summary>
    public static byte[] E1A2Suspend { get; } = Packet(0xE1A2, [ModeSuspend]);
    /// <summary>Job mode: settle after a paper fault.</summary>
    public static byte[] E1A2PaperSettle { get; } = Packet(0xE1A2, [ModePaperSettle]);

    /// <summary>Asks for the job sequence (byte 6 of the reply), carrying a job counter.</summary>
    public static byte[] A2A0(byte counter) => Packet(0xA2A0, [counter]);

    /// <summary>Ends the job with the given job counter.</summary>
    public static byte[] E0A9(int counter)
    {
        Span<byte> p = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(p, (ushort)counter);
        return Packet(0xE0A9, p);
    }

    /// <summary>Job header: page count, mode, sequence byte, and the UTC date and time.</summary>
    public static byte[] E1A1(int pages, byte mode, byte seq, DateTime utc)
    {
        Span<byte> p = stackalloc byte[11];
        BinaryPrimitives.WriteUInt16LittleEndian(p, (ushort)pages);
        p[2] = mode;
        p[3] = seq;
        BinaryPrimitives.WriteUInt16LittleEndian(p[4..], (ushort)utc.Year);
        p[6] = (byte)utc.Month;
        p[7] = (byte)utc.Day;
        p[8] = (byte)utc.Hour;
        p[9] = (byte)utc.Minute;
        p[10] = (byte)utc.Second;
        return Packet(0xE1A1, p);
    }

    /// <summary>Prints page <paramref name="n"/> of the open scope (1-based).</summary>
    public static byte[] Fire(int n)
    {
        Span<byte> p = stackalloc byte[2];
        BinaryPrimitives.WriteUInt16LittleEndian(p, (ushort)n);
        return Packet(FireCommand, p);
    }

    /// <summary>Page parameters: line size, lines, paper width and height, then the five HiScoa
    /// offsets, each a signed 16-bit little-endian number.</summary>
    public static byte[] PageParams(int lineSize, int lines, int paperWidthPx, int paperHeightPx, HiScoaParams h)
    {
        int[] values = [lineSize, lines, paperWidthPx, paperHeightPx, h.L0, h.L2, h.L3, h.L4, h.L5];
        Span<byte> p = stackalloc byte[values.Length * 2];
        for (int i = 0; i < values.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(p[(i * 2)..], (short)values[i]);
        return Packet(PageParamsCommand, p);
    }

    /// <summary>Cuts a compressed page into raster frames of at most <see cref="RasterChunk"/> bytes.</summary>
    public static IEnumerable<byte[]> Raster(byte[] compressed)
    {
        for (int off = 0; off < compressed.Length; off += RasterChunk)
            yield return Packet(RasterCommand, compressed.AsSpan(off, Math.Min(RasterChunk, compressed.Length - off)));
    }

    /// <summary>The command word of a packet or reply, as four hex digits.</summary>
    public static string Name(byte[] packet) =>
        packet is { Length: >= 2 } ? Command(packet).ToString("X4") : "?";

    /// <summary>The command word a packet begins with.</summary>
    public static ushort Command(ReadOnlySpan<byte> packet) => BinaryPrimitives.ReadUInt16LittleEndian(packet);

    /// <summary>A packet of <paramref name="command"/> with <paramref name="payload"/>.</summary>
    public static byte[] Packet(ushort command, ReadOnlySpan<byte> payload = default)
    {
        var p = new byte[HeaderSize + payload.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(p, command);
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(2), (ushort)p.Length);
        payload.CopyTo(p.AsSpan(HeaderSize));
        return p;
    }
}
