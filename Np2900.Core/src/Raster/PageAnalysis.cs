using Np2900.Core.Capt;

namespace Np2900.Core.Raster;

/// <summary>Looks at a rendered page before it is placed.</summary>
public static class PageAnalysis
{
  /// <summary>True when the page has ink (darker than <see cref="Tone.DefaultWhitePoint"/>) within
  /// <paramref name="mm"/> millimetres, at 600 dpi, of any of its edges</summary>
  public static bool IsFullBleed(byte[] pixels, int w, int h, int stride, int mm)
  {
    var band = (int)Math.Ceiling(mm * CaptPage.Dpi / 25.4);
    for (var y = 0; y < h; y++)
    {
      var row = pixels.AsSpan(y * stride, w);
      if (y < band || y >= h - band)
      {
        if (row.IndexOfAnyInRange((byte)0, (byte)(Tone.DefaultWhitePoint - 1)) >= 0)
        {
          return true;
        }

        continue;
      }

      var edge = Math.Min(band, w);
      if (row[..edge].IndexOfAnyInRange((byte)0, (byte)(Tone.DefaultWhitePoint - 1)) >= 0 ||
          row[(w - edge)..].IndexOfAnyInRange((byte)0, (byte)(Tone.DefaultWhitePoint - 1)) >= 0)
      {
        return true;
      }
    }

    return false;
  }
}
