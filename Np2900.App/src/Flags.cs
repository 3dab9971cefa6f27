/*
 * Builds small vector flag images for locale codes in code, without image files. Of creates a
 * fresh 22×14 canvas for each call and picks a drawing by code. It then stacks shapes through the
 * helpers H (positioned rectangles) and Star (five-pointed polygons). Children are painted in the
 * order they are added, so each flag is drawn back to front.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Np2900.App;

/// <summary>Draws accurate-enough flag vectors for each locale (no external assets).
/// Flags are left-to-right images even under a right-to-left language, so we force
/// canvas.FlowDirection = LeftToRight.</summary>
public static class Flags
{
    public static UIElement Of(string code)
    {
        // ClipToBounds trims shapes that reach past the 22×14 area, such as the default drawing's
        // thick diagonal strokes at the corners.
        var c = new Canvas
        {
            Width  = 22,
            Height = 14,
            ClipToBounds = true,
            FlowDirection = FlowDirection.LeftToRight
        };
        // Any code not listed, null included, falls through to the default drawing.
        switch (code)
        {
            case "vi": H(c, 0, 0, 22, 14, SolidColorBrush(218, 37, 29)); Star(c, 11, 7, 5, SolidColorBrush(255, 215, 0)); break;
            case "zh": H(c, 0, 0, 22, 14, SolidColorBrush(238, 28, 37));
                      Star(c, 4.5, 4.5, 3.2, Brushes.Yellow);
                      Star(c, 9.5, 1.7, 1.1, Brushes.Yellow); Star(c, 11, 4, 1.1, Brushes.Yellow); Star(c, 11, 6.8, 1.1, Brushes.Yellow); Star(c, 9.5, 9, 1.1, Brushes.Yellow); break;
            // The three bands span 0–5, 4.66–9.33 and 9.33–14. The first band's extra 0.34 is
            // covered by the second band, which is painted later.
            case "my": H(c, 0, 0, 22, 5, SolidColorBrush(254, 203, 0));
                      H(c, 0, 4.66, 22, 4.67, SolidColorBrush(52, 178, 51));
                      H(c, 0, 9.33, 22, 4.67, SolidColorBrush(234, 40, 57));
                      Star(c, 11, 7, 5, Brushes.White); break;
            case "ar": H(c, 0, 0, 22, 5, SolidColorBrush(206, 17, 38));
                      H(c, 0, 4.66, 22, 4.67, Brushes.White);
                      H(c, 0, 9.33, 22, 4.67, Brushes.Black);
                      H(c, 6.5, 6.2, 9, 1.8, SolidColorBrush(0, 122, 61)); break;
            // Three nested rectangles are painted over one another, each narrower than the last.
            // This leaves five stripes: 0–2.33, 2.33–4.66, 4.66–9.34, 9.34–11.67 and 11.67–14.
            case "th": H(c, 0, 0, 22, 14, SolidColorBrush(165, 25, 49));
                      H(c, 0, 2.33, 22, 9.34, SolidColorBrush(244, 245, 248));
                      H(c, 0, 4.66, 22, 4.68, SolidColorBrush(45, 42, 74)); break;
            case "lo": H(c, 0, 0, 22, 14, SolidColorBrush(206, 17, 38));
                      H(c, 0, 3.5, 22, 7, SolidColorBrush(0, 40, 104));
                      // A 5.6-wide disc at offset (8.2, 4.2) has its centre at (11, 7), the middle
                      // of the canvas.
                      c.Children.Add(new System.Windows.Shapes.Ellipse { Width = 5.6, Height = 5.6, Fill = Brushes.White, Margin = new Thickness(8.2, 4.2, 0, 0) }); break;
            case "km": H(c, 0, 0, 22, 14, SolidColorBrush(3, 46, 161));
                      H(c, 0, 3.5, 22, 7, SolidColorBrush(224, 0, 37));
                      H(c, 6.5, 7.5, 9, 1.8, Brushes.White);
                      H(c, 10, 4.4, 2, 3.2, Brushes.White);
                      H(c, 7.4, 5.6, 1.6, 2, Brushes.White);
                      H(c, 13, 5.6, 1.6, 2, Brushes.White); break;
            case "hi": H(c, 0, 0, 22, 5, SolidColorBrush(255, 153, 51));
                      H(c, 0, 4.66, 22, 4.67, Brushes.White);
                      H(c, 0, 9.33, 22, 4.67, SolidColorBrush(19, 136, 8));
                      // Ashoka wheel — navy ring and spokes.
                      var wheel = SolidColorBrush(0, 0, 128);
                      // A 4-unit ring at offset (9, 5) is centred on (11, 7), the same point where
                      // the two lines below cross.
                      c.Children.Add(new System.Windows.Shapes.Ellipse { Width = 4, Height = 4, Stroke = wheel, StrokeThickness = 1, Margin = new Thickness(9, 5, 0, 0) });
                      c.Children.Add(new System.Windows.Shapes.Line { X1 = 11, Y1 = 5.4, X2 = 11, Y2 = 8.6, Stroke = wheel, StrokeThickness = 1 });
                      c.Children.Add(new System.Windows.Shapes.Line { X1 = 9.4, Y1 = 7, X2 = 12.6, Y2 = 7, Stroke = wheel, StrokeThickness = 1 });
                      break;
            default:   // en — Union Jack (simplified, vector)
                var red = new SolidColorBrush(Color.FromRgb(200, 16, 46));
                c.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Width = 22, Height = 14,
                    Fill = new SolidColorBrush(Color.FromRgb(1, 33, 105))
                });
                // The white diagonals are drawn first, then thinner red ones along the same paths,
                // so a white edge shows on both sides of the red. The white cross and red cross
                // follow in the same way.
                c.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = 0, X2 = 22, Y2 = 14, Stroke = Brushes.White, StrokeThickness = 3 });
                c.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = 14, X2 = 22, Y2 = 0, Stroke = Brushes.White, StrokeThickness = 3 });
                c.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = 0, X2 = 22, Y2 = 14, Stroke = red, StrokeThickness = 1.4 });
                c.Children.Add(new System.Windows.Shapes.Line { X1 = 0, Y1 = 14, X2 = 22, Y2 = 0, Stroke = red, StrokeThickness = 1.4 });
                c.Children.Add(new System.Windows.Shapes.Rectangle { Width = 5, Height = 14, Fill = Brushes.White, Margin = new Thickness(8.5, 0, 0, 0) });
                c.Children.Add(new System.Windows.Shapes.Rectangle { Width = 22, Height = 5, Fill = Brushes.White, Margin = new Thickness(0, 4.5, 0, 0) });
                c.Children.Add(new System.Windows.Shapes.Rectangle { Width = 2.5, Height = 14, Fill = red, Margin = new Thickness(9.75, 0, 0, 0) });
                c.Children.Add(new System.Windows.Shapes.Rectangle { Width = 22, Height = 2.5, Fill = red, Margin = new Thickness(0, 5.75, 0, 0) });
                break;
        }
        return c;
    }

    /// <summary>
    /// Shares the method name with the WPF brush type. It is internal, so other code in the
    /// assembly can build brushes from RGB bytes.
    /// </summary>
    internal static SolidColorBrush SolidColorBrush(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));

    /// <summary>
    /// Places a rectangle by its Margin, measured from the canvas's top-left corner, rather than by
    /// Canvas.Left and Canvas.Top.
    /// </summary>
    private static void H(Canvas c, double x, double y, double w, double h, Brush fill)
    {
        c.Children.Add(new System.Windows.Shapes.Rectangle { Width = w, Height = h, Fill = fill, Margin = new Thickness(x, y, 0, 0) });
    }

    /// <summary>
    /// Traces ten vertices, alternating between the outer radius r and an inner radius of 0.38·r,
    /// so the outline zigzags into five points.
    /// </summary>
    private static void Star(Canvas c, double cx, double cy, double r, Brush fill)
    {
        var pts = new PointCollection();
        for (int i = 0; i < 10; i++)
        {
            // Each step turns π/5 (36°), starting at −π/2. Because WPF's y axis points down, i=0
            // gives (cx, cy−r), so the top point faces straight up.
            double a = -Math.PI / 2 + i * Math.PI / 5, radius = (i % 2 == 0) ? r : r * 0.38;
            pts.Add(new Point(cx + radius * Math.Cos(a), cy + radius * Math.Sin(a)));
        }
        c.Children.Add(new System.Windows.Shapes.Polygon { Points = pts, Fill = fill });
    }
}
