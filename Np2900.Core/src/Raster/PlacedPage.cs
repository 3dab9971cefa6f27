using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Np2900.Core.Capt;
using Np2900.Core.Render;

namespace Np2900.Core.Raster;

/// <summary>A rendered PDF page placed on the sheet at the printer's raster size.</summary>
public sealed class PlacedPage
{
  /// <summary>Geometry and wire settings for the resolved page shape</summary>
  public CaptPage Page { get; }

  /// <summary>Page image: <c>Lines</c> rows of <c>Width</c> bytes</summary>
  public byte[] Gray { get; }

  /// <summary>Page image columns</summary>
  public int Width => Page.WidthPx;

  /// <summary>Transmitted lines (rows of <see cref="Gray"/>)</summary>
  public int Lines => Page.Lines;

  private PlacedPage(CaptPage page, byte[] gray)
  {
    Page = page;
    Gray = gray;
  }

  /// <summary>Centres <paramref name="src"/> on the sheet, all white beyond the
  /// source. <paramref name="mode"/> <see cref="PlaceMode.Fit"/> shrinks the source
  /// to fit the paper minus <paramref name="fitMarginMm"/> on each side. Scaled
  /// pages are resampled bilinearly</summary>
  public static PlacedPage Place(GrayPage src, CaptPage page, PlaceMode mode, double fitMarginMm = 5)
  {
    var w = page.WidthPx;
    var b = page.Lines;
    var gray = new byte[w * b];

    var scale = 1.0;
    if (mode == PlaceMode.Fit)
    {
      // shrink into the paper with fitMarginMm margins, never enlarge
      var m = fitMarginMm * CaptPage.Dpi / 25.4;
      var fw = page.PaperWidthPx - 2 * m;
      var fh = page.PaperHeightPx - 2 * m;
      scale = Math.Min(1.0, Math.Min(fw / src.Width, fh / src.Height));
    }
    // center placement: negative offsets crop the source
    var x0 = (page.PaperWidthPx - src.Width * scale) / 2.0 - page.OriginXPx;
    var y0 = (page.PaperHeightPx - src.Height * scale) / 2.0 - page.OriginYPx;
    // rows are independent: disjoint output, read-only source and offsets
    _ = Parallel.For(0, b, y =>
    {
      var row = gray.AsSpan(y * w, w);
      if (scale == 1)
      {
        RowActual(src, (int)Math.Round(x0), (int)Math.Round(y0), y, row);
      }
      else
      {
        RowScaled(src, scale, x0, y0, y, row);
      }
    });
    return new PlacedPage(page, gray);
  }

  /// <summary>Unscaled placement: copies the overlapping part of one source row</summary>
  private static void RowActual(GrayPage src, int x0, int y0, int y, Span<byte> row)
  {
    row.Fill(255);
    var sy = y - y0;
    if (sy < 0 || sy >= src.Height)
    {
      return;
    }

    // column xo in the output, xs in the source
    var xo = 0;
    var xs = -x0;
    var n = row.Length;
    if (xs < 0)
    {
      xo = -xs;
      n -= xo;
      xs = 0;
    }

    if (xs >= src.Width || n <= 0)
    {
      return;
    }

    n = Math.Min(n, src.Width - xs);
    src.Pixels.AsSpan(sy * src.Stride + xs, n).CopyTo(row.Slice(xo, n));
  }

  /// <summary>Scaled placement of one output row: bilinear interpolation between
  /// two source rows and two source columns, edges clamped</summary>
  private static void RowScaled(GrayPage src, double s, double x0, double y0, int y, Span<byte> row)
  {
    row.Fill(255);
    var sy = (y + 0.5 - y0) / s - 0.5;
    if (sy <= -1 || sy >= src.Height)
    {
      return;
    }

    // bilinear row blend in 8 fractional bits (x256): weights sum to 256
    int i0 = (int)Math.Floor(sy), Fy1 = (int)Math.Round((sy - i0) * 256);
    var i1 = i0 + 1;
    int Fy0 = 256 - Fy1;
    if (i0 < 0)
    {
      i0 = 0;
      Fy0 = 256;
      Fy1 = 0;
    }

    if (i1 >= src.Height)
    {
      i1 = src.Height - 1;
    }

    var r0 = src.Pixels.AsSpan(i0 * src.Stride, src.Width);
    var r1 = src.Pixels.AsSpan(i1 * src.Stride, src.Width);

    var k = 1.0 / s;
    for (var u = Math.Max(0, (int)Math.Floor(x0)); u < Math.Min(row.Length, (int)Math.Ceiling(x0 + src.Width * s));
      u++)
    {
      var sx = (u + 0.5 - x0) * k - 0.5;
      if (sx <= -1 || sx >= src.Width)
      {
        continue;
      }

      int j0 = (int)Math.Floor(sx), Fx1 = (int)Math.Round((sx - j0) * 256);
      var j1 = j0 + 1;
      var Fx0 = 256 - Fx1;
      if (j0 < 0)
      {
        j0 = 0;
        Fx0 = 256;
        Fx1 = 0;
      }

      if (j1 >= src.Width)
      {
        j1 = src.Width - 1;
      }

      // bilinear, /65536 by shifting with rounding
      row[u] = (byte)((((r0[j0] * Fx0 + r0[j1] * Fx1) * Fy0) + ((r1[j0] * Fx0 + r1[j1] * Fx1) * Fy1) + 32768)
        >> 16);
    }
  }
}
