using Np2900.Core.Capt;
using Np2900.Core.Job;
using Np2900.Core.Raster;
using Np2900.Core.Render;
using Xunit;

namespace Np2900.Tests;

public class RenderTests
{
    [Fact]
    public void A4_page_prints_its_box_and_an_odd_page_goes_on_A4_as_other_size()
    {
        // box 200 x 150 pt, 100 pt from the left and 300 pt from the bottom of an A4 page
        var pdf = TestPdf.Make((595.28, 841.89, (100, 300, 200, 150)), (300, 300, null));
        using var doc = new PdfiumDocument(pdf);
        var renderer = new PageRenderer(new RenderOptions());

        var a4 = renderer.Render(doc, 0);
        Assert.Same(CaptPage.A4, a4.Data.Page);
        Assert.False(a4.OtherSize);
        Assert.Equal(PlaceMode.Actual, a4.Mode);

        var placed = PlacedPage.Place(doc.RenderGray(0, 600, false, null), CaptPage.A4, a4.Mode);
        var bits = PageHalftone.Bits(placed, new Tone(), Coarseness.Ladder[a4.Step]);
        var page = CaptPage.A4;
        // the box in placed pixels
        int Px(double pt) => (int)Math.Round(pt * 600 / 72);
        int left = Px(100) - page.OriginXPx, right = Px(300) - page.OriginXPx;
        int top = Px(841.89 - 450) - page.OriginYPx, bottom = Px(841.89 - 300) - page.OriginYPx;
        int inside = 0;
        for (int y = 0; y < page.Lines; y++)
            for (int x = 0; x < page.WidthPx; x++)
            {
                bool dot = (bits[y * page.LineSize + x / 8] & (0x80 >> (x % 8))) != 0;
                bool inBox = x > left + 2 && x < right - 2 && y > top + 2 && y < bottom - 2;
                bool nearBox = x >= left - 2 && x <= right + 2 && y >= top - 2 && y <= bottom + 2;
                if (inBox) Assert.True(dot, $"no dot at {x},{y} inside the box");
                else if (!nearBox) Assert.False(dot, $"a dot at {x},{y} on white");
                if (inBox) inside++;
            }
        Assert.True(inside > 1000);

        var odd = renderer.Render(doc, 1);
        Assert.True(odd.OtherSize);
        Assert.Same(CaptPage.A4, odd.Data.Page);
    }

    [Fact]
    public void A_file_that_is_no_PDF_raises_PDFiums_error()
    {
        var ex = Assert.Throws<InvalidDataException>(() => new PdfiumDocument("not a pdf"u8.ToArray()));
        Assert.Contains("not a PDF", ex.Message);
    }
}
