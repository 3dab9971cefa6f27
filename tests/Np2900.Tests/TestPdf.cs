using System.Text;
using Np2900.Core.Capt;

namespace Np2900.Tests;

/// <summary>Writes small PDFs for the tests: one page per size, each with an optional black box.</summary>
internal static class TestPdf
{
    /// <summary>A page of <c>W x H</c> points; <c>Box</c> is a filled rectangle (x, y, w, h) in points, or null.</summary>
    public static byte[] Make(params (double W, double H, (double X, double Y, double W, double H)? Box)[] pages)
    {
        var objects = new List<string>
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", pages.Select((_, i) => $"{3 + 2 * i} 0 R")) + $"] /Count {pages.Length} >>",
        };
        foreach (var (w, h, box) in pages)
        {
            string content = box is { } b ? F($"0 g {b.X} {b.Y} {b.W} {b.H} re f") : "";
            objects.Add(F($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w} {h}] /Contents {objects.Count + 2} 0 R >>"));
            objects.Add($"<< /Length {content.Length} >>\nstream\n{content}\nendstream");
        }
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>The first dot where <paramref name="dot"/>, the printable area of
    /// <paramref name="page"/>, differs from a PDF page <paramref name="heightPt"/> high with
    /// <paramref name="box"/> on it, put on the sheet at 600 dpi: white inside the box or black
    /// away from it (its edge aside); null when there is none.</summary>
    public static string? BoxDifference(Func<int, int, bool> dot, CaptPage page, double heightPt,
        (double X, double Y, double W, double H) box)
    {
        int Px(double pt) => (int)Math.Round(pt * 600 / 72);
        int left = Px(box.X) - page.OriginXPx, right = Px(box.X + box.W) - page.OriginXPx;
        int top = Px(heightPt - box.Y - box.H) - page.OriginYPx, bottom = Px(heightPt - box.Y) - page.OriginYPx;
        for (int y = 0; y < page.Lines; y++)
            for (int x = 0; x < page.WidthPx; x++)
            {
                bool inBox = x > left + 2 && x < right - 2 && y > top + 2 && y < bottom - 2;
                bool nearBox = x >= left - 2 && x <= right + 2 && y >= top - 2 && y <= bottom + 2;
                if (inBox && !dot(x, y)) return $"no dot at {x},{y} inside the box";
                if (!nearBox && dot(x, y)) return $"a dot at {x},{y} on white";
            }
        return null;
    }

    private static string F(FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
