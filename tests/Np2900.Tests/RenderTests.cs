/*
 * Checks PageRenderer on a two-page PDF: an A4 page keeps its size and box placement, and a 300 x
 * 300 pt page goes on A4 flagged OtherSize. It also checks that a file that is not a PDF, or a PDF
 * with no pages, fails its job as job.render before anything reaches the printer.
 */
using Np2900.Core.Capt;
using Np2900.Core.Job;
using Np2900.Core.Raster;
using Np2900.Core.Render;
using Np2900.Core.Service;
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
        // Bits are packed MSB first, with LineSize bytes per row. For pixel x = 10 on row y, this
        // reads byte y*LineSize + 1 with mask 0x80 >> 2 = 0x20.
        Assert.Null(TestPdf.BoxDifference((x, y) => (bits[y * page.LineSize + x / 8] & (0x80 >> (x % 8))) != 0,
            page, 841.89, (100, 300, 200, 150)));

        var odd = renderer.Render(doc, 1);
        Assert.True(odd.OtherSize);
        Assert.Same(CaptPage.A4, odd.Data.Page);
    }

    [Fact]
    public void A_file_that_is_no_PDF_and_a_PDF_with_no_pages_fail_the_job_as_a_render_failure()
    {
        using var rig = new ServiceRig();
        var printer = rig.Printer(1, "SN100");
        rig.Start();
        var text = Path.Combine(rig.Incoming, "notes.pdf");
        File.WriteAllText(text, "not a pdf");
        var empty = Path.Combine(rig.Incoming, "empty.pdf");
        File.WriteAllBytes(empty, TestPdf.Make());

        foreach (var file in new[] { text, empty })
        {
            var job = rig.Service.Submit(file, Path.GetFileName(file), 1);
            // PagesSent 0 here, together with the empty command list below, shows the failure came
            // before any page was sent.
            Assert.Equal(0, rig.UntilState(job.Id, JobState.Failed, "job.render").PagesSent);
        }
        Assert.Empty(printer.Commands);
    }
}
