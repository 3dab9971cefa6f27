using System.Windows.Media;

namespace Np2900.App.Controls;

/// <summary>The app's colours, and frozen brushes of them.</summary>
public static class Palette
{
    /// <summary>Secondary text.</summary>
    public static readonly Color Muted = Color.FromRgb(0x8A, 0x80, 0x8C);
    /// <summary>Hairlines and borders.</summary>
    public static readonly Color Line = Color.FromRgb(0xCE, 0xCE, 0xCE);
    /// <summary>The accent's wash behind the rows that are one's own or unread.</summary>
    public static readonly Color Tint = Color.FromRgb(0xF6, 0xEC, 0xF6);
    /// <summary>Waiting on somebody: the amber of the job-list flash.</summary>
    public static readonly Color Busy = Color.FromRgb(0xE8, 0x8A, 0x1A);
    /// <summary>Amber dark enough to read as text.</summary>
    public static readonly Color AmberText = Color.FromRgb(0xA8, 0x5A, 0x00);
    public static readonly Color Good = Color.FromRgb(0x1F, 0x7A, 0x34);
    public static readonly Color Gray = Color.FromRgb(0x55, 0x55, 0x55);
    /// <summary>Deep ink of the accent.</summary>
    public static readonly Color Deep = Color.FromRgb(0x4A, 0x1F, 0x4E);
    /// <summary>The red of the bell's badge.</summary>
    public static readonly Color Bad = Color.FromRgb(0xC4, 0x2B, 0x1C);
    /// <summary>The accent.</summary>
    public static readonly Color Purple = Color.FromRgb(0x7B, 0x3F, 0x7E);
    /// <summary>The blue of the waiting title.</summary>
    public static readonly Color Info = Color.FromRgb(0x1F, 0x55, 0x8E);

    public static Brush Brush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    public static Brush Brush(Color c, byte alpha) => Brush(Color.FromArgb(alpha, c.R, c.G, c.B));
}
