using Np2900.Core.Capt;
using Np2900.Core.Raster;
using Np2900.Core.Render;

namespace Np2900.Core.Job;

public sealed record RenderOptions
{
  /// <summary>Tone darkness, <see cref="Tone"/></summary>
  public int Darkness { get; init; }

  /// <summary>Shrinks full-bleed pages into the paper so that nothing is cut
  /// off</summary>
  public bool FullBleedFit { get; init; } = true;

  /// <summary>Margin kept around a page shrunk to fit</summary>
  public double FullBleedMarginMm { get; init; } = 5.0;

  /// <summary>Compressed bytes allowed per page before a coarser cell is tried</summary>
  public long PageBudget { get; init; } = 1_450_000;
}

public sealed record RenderedPage(CaptPageData Data, int Step, PlaceMode Mode, bool OtherSize);

/// <summary>PDF page → render → place → dither → compress.</summary>
public sealed class PageRenderer
{
  public PageRenderer(RenderOptions options)
  {
    this.Options = options;
  }

  public RenderOptions Options { get; }

  /// <summary>600 dpi render → place → dither (coarser on overflow)
  /// → compress, with the page format matched from the page dimensions</summary>
  public RenderedPage Render(PdfiumDocument doc, int index)
  {
    var (w, h) = doc.GetPageSizePt(index);
    // unknown sizes go on A4: shrunk if they do not fit, otherwise centred
    var page = CaptPage.Match(w, h);
    var sheet = page ?? CaptPage.A4;
    var gray = doc.RenderGray(index, CaptPage.Dpi, false, null);
    var mode = page is null && (gray.Width > sheet.WidthPx || gray.Height > sheet.Lines)
      ? PlaceMode.Fit
      : PlaceMode.Actual;
    // full-bleed content would be cut at the paper edge: shrink it to fit
    if (mode == PlaceMode.Actual && Options.FullBleedFit &&
        PageAnalysis.IsFullBleed(gray.Pixels, gray.Width, gray.Height, gray.Stride, 3))
    {
      mode = PlaceMode.Fit;
    }

    var placed = PlacedPage.Place(gray, sheet, mode, Options.FullBleedMarginMm);
    var (data, step) = Compress(placed, new Tone(Options.Darkness), Options.PageBudget);
    return new RenderedPage(data, step, mode, page is null);
  }

  /// <summary>Dither + compress, stepping up <see cref="Coarseness.Ladder"/> until
  /// the page fits <paramref name="budget"/> or the last rung is reached</summary>
  /// <returns>Page data and the rung's index</returns>
  public static (CaptPageData Data, int Step) Compress(PlacedPage placed, Tone tone, long budget)
  {
    var page = placed.Page;
    var ladder = Coarseness.Ladder;
    var rung = 0;
    for (;;)
    {
      var cell = ladder[rung];
      var bits = PageHalftone.Bits(placed, tone, cell);
      var hiscoa = HiScoa.Encode(bits, page.Lines, page.HiScoa);
      if (hiscoa.Length <= budget || rung == ladder.Count - 1)
      {
        return (new CaptPageData(page, hiscoa), rung);
      }

      rung++;
    }
  }
}
