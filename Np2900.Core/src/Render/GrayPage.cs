namespace Np2900.Core.Render;

/// <summary>An 8-bit gray image of a rendered page: 0 is black, 255 white.
/// Row <c>y</c> starts at <c>y * Stride</c>.</summary>
public sealed record GrayPage(byte[] Pixels, int Width, int Height, int Stride);
