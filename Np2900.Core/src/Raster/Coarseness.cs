namespace Np2900.Core.Raster;

/// <summary>One dithering cell: <c>Cell × Cell</c> physical dots. With
/// <see cref="Whole"/> every dot is decided by its cell's mean. Without it, pure ink
/// and pure white pass through unchanged.</summary>
public readonly record struct Coarseness(int Cell, bool Whole)
{
  /// <summary>Cells from finest to coarsest. Coarser cells compress smaller</summary>
  public static IReadOnlyList<Coarseness> Ladder { get; } = [new(1, false), new(2, false), new(4, false), new(4, true)];
}
