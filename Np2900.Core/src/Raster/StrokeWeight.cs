namespace Np2900.Core.Raster;

/// <summary>Tone-dependent stroke-weight adjustment before the halftone.</summary>
/// <remarks>
/// Darkening (<c>darkness &gt; 0</c>): a white pixel next to ink becomes ink.
/// Lightening (<c>darkness &lt; 0</c>): an ink pixel on an edge facing white becomes
/// white. Either change is gated by the blue-noise threshold, so its share grows
/// with the magnitude of the darkness.</remarks>
public static class StrokeWeight
{
  /// <summary>Pixels at or below this value count as ink</summary>
  public const int Ink = 32;

  /// <summary>Adjusts one placed page line into <paramref name="dst"/>
  /// (<c>Width</c> bytes)</summary>
  public static void Row(PlacedPage p, Tone tone, int y, byte[] dst)
  {
    var w = p.Width;
    var src = p.Gray.AsSpan(y * w, w);
    src.CopyTo(dst);
    var d = tone.Darkness;
    if (d == 0)
    {
      return;
    }

    ReadOnlySpan<byte> Row(int yy) => y + yy < 0 || y + yy >= p.Lines ? default : p.Gray.AsSpan((y + yy) * w, w);
    int At(ReadOnlySpan<byte> s, int x) => s.IsEmpty ? 255 : s[x];

    var above = Row(-1);
    var below = Row(+1);
    var further = Row(-2);
    var threshold = 51 * Math.Abs(d);
    var wp = tone.WhitePoint;
    var noise = BlueNoise.Table.Slice(y % BlueNoise.Size * BlueNoise.Size, BlueNoise.Size);
    if (d > 0)
    {
      if (src.IndexOfAnyInRange((byte)0, (byte)Ink) < 0 &&
          (above.IsEmpty || above.IndexOfAnyInRange((byte)0, (byte)Ink) < 0) &&
          (below.IsEmpty || below.IndexOfAnyInRange((byte)0, (byte)Ink) < 0))
      {
        return; // no ink nearby: nothing to thicken
      }

      for (var x = 0; x < w; x++)
      {
        if (src[x] < wp || noise[x % BlueNoise.Size] >= threshold)
        {
          continue;
        }

        var hasInk = (x > 0 && src[x - 1] <= Ink) || (x + 1 < w && src[x + 1] <= Ink) || At(above, x) <= Ink ||
                     At(below, x) <= Ink;
        if (hasInk)
        {
          dst[x] = 0;
        }
      }
    }
    else
    {
      if (src.IndexOfAnyInRange((byte)0, (byte)Ink) < 0)
      {
        return; // no ink on the line: nothing to thin
      }

      for (var x = 0; x < w; x++)
      {
        if (src[x] > Ink)
        {
          continue;
        }

        var l = x > 0 ? src[x - 1] : 255;
        var ll = x > 1 ? src[x - 2] : 255;
        var r = x + 1 < w ? src[x + 1] : 255;
        var up = At(above, x);
        var down = At(below, x);
        // erosion from the white side of an edge, along either axis
        var erode = (l >= wp && r <= Ink) || (r >= wp && l <= Ink && ll <= Ink) ||
                    (up >= wp && down <= Ink) || (down >= wp && up <= Ink && At(further, x) <= Ink);
        if (erode && noise[x % BlueNoise.Size] < threshold)
        {
          dst[x] = 255;
        }
      }
    }
  }
}
