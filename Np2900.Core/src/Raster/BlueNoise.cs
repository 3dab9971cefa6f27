namespace Np2900.Core.Raster;

/// <summary>A 32 &#215; 32 ordered-dither threshold table with blue-noise spacing, made once by
/// void-and-cluster. Thresholds run 0..254, each level about equally often, so white (255)
/// never makes a dot and black (0) always does. Row <c>y</c> is
/// <c>Table.Slice(y * 32, 32)</c>.</summary>
public static class BlueNoise
{
  public const int Size = 32;

  private const int N = Size * Size;

  /// <summary>Width of the Gaussian that measures clusters and voids</summary>
  private const double Sigma = 1.5;

  private static readonly byte[] _table = Generate();

  public static ReadOnlySpan<byte> Table => _table;

  private static byte[] Generate()
  {
    // Gaussian weight by toroidal offset, so the table tiles without seams
    var kernel = new double[N];
    for (var dy = 0; dy < Size; dy++)
    {
      for (var dx = 0; dx < Size; dx++)
      {
        var x = Math.Min(dx, Size - dx);
        var y = Math.Min(dy, Size - dy);
        kernel[dy * Size + dx] = Math.Exp(-(x * x + y * y) / (2 * Sigma * Sigma));
      }
    }

    // initial pattern: a tenth of the cells, from a fixed seed, then relaxed until the tightest
    // cluster and the largest void are the same cell
    var rnd = new Random(2900);
    var initial = new bool[N];
    var ones = N / 10;
    for (var placed = 0; placed < ones;)
    {
      var i = rnd.Next(N);
      if (!initial[i])
      {
        initial[i] = true;
        placed++;
      }
    }

    var energy = Energy(initial, kernel);
    for (;;)
    {
      var cluster = Extreme(initial, energy, true, true);
      Toggle(initial, energy, kernel, cluster);
      var gap = Extreme(initial, energy, false, false);
      Toggle(initial, energy, kernel, gap);
      if (gap == cluster)
      {
        break;
      }
    }

    var rank = new int[N];
    // phase 1: ranks below the initial count, by removing the tightest cluster
    var pattern = (bool[])initial.Clone();
    energy = Energy(pattern, kernel);
    for (var r = ones - 1; r >= 0; r--)
    {
      var i = Extreme(pattern, energy, true, true);
      Toggle(pattern, energy, kernel, i);
      rank[i] = r;
    }

    // phase 2: up to half, by filling the largest void
    pattern = (bool[])initial.Clone();
    energy = Energy(pattern, kernel);
    var next = ones;
    for (; next < N / 2; next++)
    {
      var i = Extreme(pattern, energy, false, false);
      Toggle(pattern, energy, kernel, i);
      rank[i] = next;
    }

    // phase 3: the rest, by filling the tightest cluster of empty cells
    var empty = new bool[N];
    for (var i = 0; i < N; i++)
    {
      empty[i] = !pattern[i];
    }

    energy = Energy(empty, kernel);
    for (; next < N; next++)
    {
      var i = Extreme(empty, energy, true, true);
      Toggle(empty, energy, kernel, i);
      rank[i] = next;
    }

    var table = new byte[N];
    for (var i = 0; i < N; i++)
    {
      table[i] = (byte)(rank[i] * 255 / N);
    }

    return table;
  }

  private static double[] Energy(bool[] pattern, double[] kernel)
  {
    var e = new double[N];
    for (var i = 0; i < N; i++)
    {
      if (pattern[i])
      {
        Add(e, kernel, i, 1);
      }
    }

    return e;
  }

  private static void Add(double[] e, double[] kernel, int at, double sign)
  {
    int ax = at % Size, ay = at / Size;
    for (var i = 0; i < N; i++)
    {
      var dx = (i % Size - ax + Size) % Size;
      var dy = (i / Size - ay + Size) % Size;
      e[i] += sign * kernel[dy * Size + dx];
    }
  }

  private static void Toggle(bool[] pattern, double[] e, double[] kernel, int i)
  {
    pattern[i] = !pattern[i];
    Add(e, kernel, i, pattern[i] ? 1 : -1);
  }

  /// <summary>The set (or unset) cell of highest (or lowest) energy: a cluster or a void</summary>
  private static int Extreme(bool[] pattern, double[] e, bool set, bool highest)
  {
    var best = -1;
    for (var i = 0; i < N; i++)
    {
      if (pattern[i] != set)
      {
        continue;
      }

      if (best < 0 || (highest ? e[i] > e[best] : e[i] < e[best]))
      {
        best = i;
      }
    }

    return best;
  }
}
