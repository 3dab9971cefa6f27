using System.Buffers.Binary;

namespace Np2900.Core.Capt;

/// <summary>
/// A0A8 - the 50-byte live job-engine status every print client polls.
/// </summary>
public sealed class CaptStatus
{
    public byte[] Raw { get; }

    public CaptStatus(byte[] raw)
    {
        // Every fixed offset below reads up to byte 49, so shorter replies are refused here rather
        // than failing later on a read.
        if (raw.Length < 50)
            throw new ArgumentException($"A0A8 reply too short ({raw.Length} B)", nameof(raw));
        Raw = raw;
    }

    private ushort U16(int off) => BinaryPrimitives.ReadUInt16LittleEndian(Raw.AsSpan(off));

    /// <summary>0 = idle/ready, 2 warming, 10 moving/big fault.</summary>
    public byte Gate => Raw[4];

    /// <summary>Heartbeat; bit0 = an event this line.</summary>
    public byte Beat => Raw[5];

    /// <summary>0x08 marker on a service-error frame.</summary>
    public bool ServiceMarker => Raw[6] == 0x08;

    public ushort S1 { get => U16(12); }          // PROCESS aggregate
    public ushort S2 { get => U16(14); }          // SUBPROCESS bitfield
    public ushort S3 { get => U16(16); }          // condition bitfield (4000=cover 2000=cartridge)
    public ushort Decoding { get => U16(18); }     // pages decoded
    public ushort PrintingCount { get => U16(20); }// pages painting in the body
    public ushort Pushout { get => U16(22); }
    public ushort Completed { get => U16(24); }    // per-job completed count
    public ushort S4 { get => U16(28); }          // JOB PHASE: 56 idle, 57 job active
    public ushort S5 { get => U16(30); }
    public ushort JobCounter { get => U16(32); }
    public byte PaperMark34 { get => Raw[34]; }    // PaperSensor[2]: 1=paper 2=markSense 0=out
    public byte PaperMark42 { get => Raw[42]; }    // PaperSensor[10]: 1=mark-sense tray
    public byte Held { get => Raw[43]; }
    public byte PagesInJob { get => Raw[44]; }     // pages declared
    public ushort PerPageDone { get => U16(48); }  // cancel/resume watermark

    public bool IsIdle => S4 == 0x56;
    public bool JobActive => S4 == 0x57;

    /// <summary>Mark-sense tray selected with no paper in it: out of manual feed.</summary>
    public bool PaperOutWait => PaperMark34 == 0x02 && PaperMark42 == 0x01 && S1 != 0x20;

    /// <summary>
    /// A fault that held the job between pages and calls for a setup settle.
    /// </summary>
    public bool NeedsSettle => (Gate == 0x02 && S1 == 0x4004) || (Gate == 0x12 && S1 == 0x4000);

    /// <summary>S4 == 5F with the jam bit in S3 - a paper jam.</summary>
    public bool IsJam => S4 == 0x5F && (S3 & 0x100) != 0;

    /// <summary>S2 = 0x180: the sheet is jammed between laser scanner and fuser.</summary>
    public bool JamMid => IsJam && S2 == 0x180;

    /// <summary>Service error: the 0x08 frame marker, or S4 59 with S3 2.</summary>
    public bool IsService => ServiceMarker || (S4 == 0x59 && S3 == 2);

    /// <summary>The printer dropped the job itself: gate 10 with no hold, a job counter and clear conditions - pages resume from the printer's reset count.</summary>
    public bool ResumeFrame => Gate == 0x10 && Held == 0 && S4 == 0x57 && JobCounter != 0 && (S3 == 0 || S1 == 0x20);

    public CaptCondition Condition(byte[]? a0a1 = null)
    {
        // Bit 0x40 of byte 6 in the A0A1 reply being clear reads as the tray out of paper; a reply
        // too short to carry it is ignored.
        bool trayEmpty = a0a1 is { Length: > 6 } && (a0a1[6] & 0x40) == 0;
        // Order matters: the first matching test wins, so service and jam readings take priority
        // over warming, cover or paper.
        if (IsService) return CaptCondition.ServiceError;
        if (IsJam || (Gate == 0x13 && S4 == 0x5D && (S3 & 0x100) != 0)) return CaptCondition.Jam;
        // Only an exact S3 of 0x1080 counts here; a 0x1000 warm-up counts as warming only while a
        // job is active.
        if (S3 == 0x1080) return CaptCondition.Warming;             // S3 warm-up wait, Cold Start
        if ((S3 & 0x4000) != 0 && S5 == 0x80) return CaptCondition.CoverOpen;
        if ((S3 & 0x2000) != 0) return CaptCondition.NoCartridge;
        if (S1 == 0x20 && Gate == 0x10) return CaptCondition.PaperReloaded;
        if (trayEmpty || PaperOutWait || (Gate == 0x02 && S1 == 0x4004)) return CaptCondition.PaperOut;
        if (Held == 1) return CaptCondition.Paused;
        if (S3 == 0x1000 && S4 == 0x57) return CaptCondition.Warming;
        if (Gate == 0x12 && S3 == 0x04 && S4 == 0x57) return CaptCondition.Cleaning;
        if (S4 == 0x57 && S1 is 0x04 or 0x80 or 0x84) return CaptCondition.Printing;
        if (S4 == 0x57 && S1 == 0x00 && Gate == 0x10) return CaptCondition.WaitingInit;
        if (S4 == 0x56 && S1 == 0x04) return CaptCondition.Finishing;
        if (S4 == 0x57) return CaptCondition.Printing;
        return CaptCondition.Ready;
    }

    /// <summary>True for a held fault that needs a person at the printer, not just a wait.</summary>
    public static bool NeedsPerson(CaptCondition c) => c is
        CaptCondition.PaperOut or CaptCondition.Jam or CaptCondition.CoverOpen
        or CaptCondition.NoCartridge or CaptCondition.ServiceError;

    public override string ToString() =>
        $"gate {Gate:X2} beat {Beat:X2} S1 {S1:X4} S2 {S2:X4} S3 {S3:X4} S4 {S4:X4} S5 {S5:X4} dec {Decoding} prn {PrintingCount} out {Pushout} cmp {Completed} jc {JobCounter} held {Held} pij {PagesInJob} ppd {PerPageDone}";
}
