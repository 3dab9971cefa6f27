using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Np2900.Core.Capt;

namespace Np2900.Core.Raster;

/// <summary>Bits for a whole page: stroke-weight adjustment, tone curve and
/// blue-noise ordered dither, packed eight dots per byte</summary>
public static class PageHalftone
{
  /// <param name="p">Placed page</param>
  /// <param name="tone">Tone curve</param>
  /// <param name="step">Dither cell (<see cref="Coarseness.Ladder"/>)</param>
  /// <returns><c>Lines &#215; Width&#8202;/&#8202;8</c> bytes, MSB first —
  /// ready for <see cref="CaptPageData"/></returns>
  public static byte[] Bits(PlacedPage p, Tone tone, Coarseness step)
  {
    var (w, lines) = (p.Width, p.Lines);
    var ls = w / 8;
    var c = step.Cell;
    if (w % 8 != 0 || w % c != 0)
    {
      throw new ArgumentException("raster width must be a multiple of 8 and of the cell");
    }

    var bits = new byte[ls * lines];
    // groups of cell rows are independent: each writes its own output bytes
    var nGroups = (lines + c - 1) / c;
    _ = Parallel.For(0, nGroups,
      () => new Scratch(w, c), // per-task scratch
      (g, _, s) =>
    {
      var y0 = g * c;
      var n = Math.Min(c, lines - y0);
      for (var r = 0; r < n; r++)
      {
        StrokeWeight.Row(p, tone, y0 + r, s.Rows[r]);
      }

      if (c == 1)
      {
        Dither1(s.Rows[0], tone.Curve, y0, bits.AsSpan(y0 * ls, ls));
      }
      else
      {
        DitherCells(s, n, tone.Curve, step, y0, g, bits, ls);
      }

      return s;
    }, _ => { });
    return bits;
  }

  /// <summary>Per-task scratch: the group's adjusted rows and one sum per
  /// cell column</summary>
  private sealed class Scratch
  {
    public readonly byte[][] Rows;
    public readonly int[] Sum;

    public Scratch(int w, int c)
    {
      Rows = new byte[c][];
      for (var r = 0; r < c; r++)
      {
        Rows[r] = new byte[w];
      }

      Sum = new int[w / c + 1];
    }
  }

  /// <summary>Single-dot dither of one row: each curved pixel against the
  /// 32&#215;32 blue-noise threshold</summary>
  private static void Dither1(byte[] gray, ReadOnlySpan<byte> curve, int y, Span<byte> outLine)
  {
    var noise = BlueNoise.Table.Slice(y % BlueNoise.Size * BlueNoise.Size, BlueNoise.Size);
    var x = 0;
    for (var xo = 0; xo < outLine.Length; xo++)
    {
      uint b = 0;
      for (var k = 0; k < 8; k++)
      {
        var v = curve[gray[x]]; // 0 ink, 255 no dot
        b = (b << 1) | (uint)(v <= noise[x % BlueNoise.Size] ? 1 : 0);
        x++;
      }

      outLine[xo] = (byte)b;
    }
  }

  /// <summary>Cell dither (<c>c &#215; c</c>, c &#8712; {2, 4}): the mean of the
  /// curved values in each cell is compared with one blue-noise threshold per cell.
  /// Unless the cell is <see cref="Coarseness.Whole"/>, pure ink and pure white
  /// pixels keep their own value</summary>
  /// <param name="s">Scratch: the group's adjusted source rows and a sum per
  /// cell column</param>
  /// <param name="n">Rows in the group</param>
  /// <param name="y0">First output line of the group</param>
  /// <param name="cellRow">Output cell row (<c>y0 / c</c>), selects the
  /// <see cref="BlueNoise"/> row</param>
  private static void DitherCells(Scratch s, int n, ReadOnlySpan<byte> curve, Coarseness step, int y0, int cellRow,
    byte[] bits, int ls)
  {
    var c = step.Cell; // 2 or 4
    var wOut = ls * 8;
    var g = wOut / c;
    var sum = s.Sum;
    Array.Clear(sum, 0, g);
    // per-cell sums over the group's source lines
    for (var r = 0; r < n; r++)
    {
      var row = s.Rows[r];
      for (var xs = 0; xs < wOut; xs++)
      {
        sum[xs / c] += curve[row[xs]];
      }
    }

    var dn = c * n; // pixels per cell in this group
    var noise = BlueNoise.Table.Slice(cellRow % BlueNoise.Size * BlueNoise.Size, BlueNoise.Size);
    for (var r = 0; r < n; r++)
    {
      var row = s.Rows[r];
      var outRow = bits.AsSpan((y0 + r) * ls, ls);
      var p = 0;
      for (var xo = 0; xo < ls; xo++)
      {
        uint b = 0;
        for (var k = 0; k < 8; k++)
        {
          var xs = p / c;
          var v = curve[row[p]];
          if (!step.Whole)
          {
            if (v == 0)
            {
              b = (b << 1) | 1u;
              p++;
              continue;
            }

            if (v == 255)
            {
              b <<= 1;
              p++;
              continue;
            }
          }

          var mean = sum[xs] / dn;
          b = (b << 1) | (uint)(mean <= noise[xs % BlueNoise.Size] ? 1 : 0);
          p++;
        }

        outRow[xo] = (byte)b;
      }
    }
  }
}
