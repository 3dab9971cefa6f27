namespace Np2900.Core.Capt;

/// <summary>
/// Page geometry for one CAPT page: printable width, number of raster lines,
/// physical paper size in pixels and in PDF points (immutable).
/// 600 dpi, 8 px per raster byte (LineSize = width/8).
/// </summary>
public sealed record CaptPage
{
    public CaptPage(PaperKind Paper, int WidthPx, int Lines, int PaperWidthPx,
        int PaperHeightPx, double PaperWidthPt, double PaperHeightPt)
    {
        this.Paper = Paper;
        this.WidthPx = WidthPx;
        this.Lines = Lines;
        this.PaperWidthPx = PaperWidthPx;
        this.PaperHeightPx = PaperHeightPx;
        this.PaperWidthPt = PaperWidthPt;
        this.PaperHeightPt = PaperHeightPt;
    }

    public const int Dpi = 600;

    /// <summary>Maximum printable width (px).</summary>
    public const int MaxWidthPx = 4736;

    // Known paper sizes at 600 dpi.
    public static CaptPage A4 { get; } = new(PaperKind.A4,
        4736, 6776, 4960, 7014, 595.28, 841.89);
    /// <summary>
    /// The printable width stays a multiple of 8 so that LineSize divides evenly. Example: 3264 / 8
    /// = 408 bytes per line.
    /// </summary>
    public static CaptPage A5 { get; } = new(PaperKind.A5,
        3264, 4722, 3496, 4960, 419.53, 595.28);
    public static CaptPage B5 { get; } = new(PaperKind.B5,
        4064, 5832, 4299, 6070, 515.91, 728.5);
    /// <summary>
    /// Letter is 8.5 x 11 in at 600 dpi, which gives 5100 x 6600 px. Centred, its printable area
    /// starts at (5100 - 4736) / 2 = 182 px.
    /// </summary>
    public static CaptPage Letter { get; } = new(PaperKind.Letter,
        4736, 6362, 5100, 6600, 612, 792);
    public static CaptPage Legal { get; } = new(PaperKind.Legal,
        4736, 8162, 5100, 8400, 612, 1008);

    /// <summary>
    /// Each entry is stored with width below height, which Match relies on.
    /// </summary>
    public static IReadOnlyList<CaptPage> All { get; } = [A4, A5, B5, Letter, Legal];

    public PaperKind Paper { get; init; }

    /// <summary>Printable width (px).</summary>
    public int WidthPx { get; init; }

    /// <summary>Number of raster lines.</summary>
    public int Lines { get; init; }

    /// <summary>Physical paper width (px).</summary>
    public int PaperWidthPx { get; init; }

    public int PaperHeightPx { get; init; }

    /// <summary>Paper size in PDF points.</summary>
    public double PaperWidthPt { get; init; }

    public double PaperHeightPt { get; init; }

    /// <summary>
    /// Any kind without its own case, A4 included, falls back to A4, so this never returns null.
    /// </summary>
    public static CaptPage Of(PaperKind k) => k switch
    {
        PaperKind.A5 => A5,
        PaperKind.B5 => B5,
        PaperKind.Letter => Letter,
        PaperKind.Legal => Legal,
        _ => A4,
    };

    /// <summary>Line length = width/8 bytes.</summary>
    public int LineSize => WidthPx / 8;

    /// <summary>Compression parameters (HiScoaParams.Standard(LineSize)).</summary>
    public HiScoaParams HiScoa => HiScoaParams.Standard(LineSize);

    /// <summary>Raster size = LineSize*Lines bytes.</summary>
    public int RasterBytes => LineSize * Lines;

    /// <summary>Horizontal offset of the centred printable area (px).</summary>
    public int OriginXPx => (PaperWidthPx - WidthPx) / 2;

    /// <summary>Vertical offset of the centred printable area (px).</summary>
    public int OriginYPx => (PaperHeightPx - Lines) / 2;

    /// <summary>Per-page parameter block.</summary>
    public byte[] PageParams() => CaptPackets.PageParams(
        LineSize, Lines, PaperWidthPx, PaperHeightPx, HiScoa);

    /// <summary>
    /// Finds the known paper whose size matches the given PDF page size
    /// (width, height in pt, either orientation). Null if none matches.
    /// Tolerance is 3 pt.
    /// </summary>
    public static CaptPage? Match(double wPt, double hPt)
    {
        // Sorting the two sides makes the match work for either orientation, since every known
        // paper is stored portrait with width below height. Example: a landscape A4 page of 841.89
        // x 595.28 pt gives lo 595.28 and hi 841.89, which matches A4.
        double lo = Math.Min(wPt, hPt), hi = Math.Max(wPt, hPt);
        // The first paper within tolerance wins, so the order of All decides any overlap between
        // sizes.
        foreach (var e in All)
            if (Math.Abs(lo - e.PaperWidthPt) <= 3 && Math.Abs(hi - e.PaperHeightPt) <= 3)
                return e;
        // Null means the page size is not a known paper, and the caller has to choose one.
        return null;
    }
}
