namespace Np2900.Core.Raster;

/// <summary>Tone curve: white-point clip, then a gamma of
/// <c>2<sup>0.16 · darkness</sup></c></summary>
public sealed class Tone
{
  public int WhitePoint { get; }

  public int Darkness { get; }

  private readonly byte[] _curve = new byte[256];

  /// <summary>Builds the curve: values at or above <paramref name="whitePoint"/>
  /// become white, the rest are stretched to the full range; darkness &gt; 0
  /// darkens, darkness &lt; 0 lightens</summary>
  public Tone(int darkness = 0, int whitePoint = DefaultWhitePoint)
  {
    if (darkness is < -5 or > 5)
    {
      throw new ArgumentOutOfRangeException(nameof(darkness));
    }

    if (whitePoint is < 2 or > 255)
    {
      throw new ArgumentOutOfRangeException(nameof(whitePoint));
    }

    Darkness = darkness;
    WhitePoint = whitePoint;
    for (var v = 0; v < 256; v++)
    {
      _curve[v] = v >= whitePoint ? (byte)255 : (byte)Math.Round(v * 255.0 / whitePoint);
    }

    if (darkness != 0)
    {
      var exp = Math.Pow(2, darkness * DarknessStep);
      for (var v = 0; v < 256; v++)
      {
        _curve[v] = (byte)Math.Round(255 * Math.Pow(_curve[v] / 255.0, exp));
      }
    }
  }

  public ReadOnlySpan<byte> Curve => _curve;

  public const int DefaultWhitePoint = 247;

  public const double DarknessStep = 0.16;
}
