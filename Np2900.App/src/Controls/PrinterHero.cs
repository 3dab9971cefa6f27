using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Np2900.App.Controls;

/// <summary>The status header's picture: the printer drawn in the mode's accent, with its USB
/// cable, plugged in or not, which runs while a job moves.</summary>
public sealed class PrinterHero : UserControl
{
    private readonly Path _body = Line("M 40,50 L 140,50 Q 150,50 150,60 L 150,100 L 30,100 L 30,60 Q 30,50 40,50 Z M 60,80 L 120,80", 3);
    private readonly Path _tray = Line("M 55,100 L 55,118 L 125,118 L 125,100", 3);
    private readonly Path _sheet = Line("M 62,22 L 118,22 L 118,50 M 62,50 L 62,22 M 72,32 L 108,32 M 72,40 L 100,40", 2);
    private readonly Path _alert = Line("M 90,58 L 90,70 M 90,75 L 90,76", 4);
    private readonly Path _cable = Line("M 150,88 C 162,88 164,112 176,112", 3);
    private readonly Path _plug = Line("M 150,82 L 156,82 L 156,94 L 150,94", 3);
    private Color _accent = Palette.Gray;

    public PrinterHero()
    {
        var canvas = new Canvas { Width = 180, Height = 140 };
        foreach (var p in new[] { _sheet, _body, _tray, _alert, _cable, _plug }) canvas.Children.Add(p);
        Content = new Viewbox { Child = canvas };
        Set(HeroMode.Offline, Palette.Gray);
    }

    private static Path Line(string data, double thickness) => new()
    {
        Data = Geometry.Parse(data),
        StrokeThickness = thickness,
        StrokeLineJoin = PenLineJoin.Round,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
    };

    /// <summary>Draws the printer for <paramref name="mode"/> in <paramref name="accent"/>: a sheet
    /// while a job comes in or prints, a mark when it needs somebody or failed.</summary>
    public void Set(HeroMode mode, Color accent)
    {
        _accent = accent;
        var ink = Palette.Brush(accent);
        _body.Stroke = _tray.Stroke = _sheet.Stroke = _alert.Stroke = _plug.Stroke = ink;
        _body.Fill = Palette.Brush(accent, 24);
        _sheet.Fill = Brushes.White;
        _sheet.Visibility = mode is HeroMode.Printing or HeroMode.Receiving ? Visibility.Visible : Visibility.Hidden;
        _alert.Visibility = mode is HeroMode.Attention or HeroMode.Error ? Visibility.Visible : Visibility.Hidden;
        _body.Opacity = _tray.Opacity = mode == HeroMode.Offline ? 0.6 : 1;
    }

    /// <summary>The cable: solid and plugged when connected, loose and dashed when not; its dashes
    /// run while a job moves.</summary>
    public void SetLink(bool connected, bool moving)
    {
        _cable.Stroke = connected ? Palette.Brush(_accent) : Palette.Brush(Palette.Muted);
        _plug.Visibility = connected ? Visibility.Visible : Visibility.Hidden;
        _cable.StrokeDashArray = connected && !moving ? null : new DoubleCollection { 2, 2 };
        _cable.BeginAnimation(Shape.StrokeDashOffsetProperty, connected && moving
            ? new DoubleAnimation(0, -4, TimeSpan.FromSeconds(0.6)) { RepeatBehavior = RepeatBehavior.Forever }
            : null);
    }

    public void SetLinkTip(string tip) => _cable.ToolTip = _plug.ToolTip = tip;
}
