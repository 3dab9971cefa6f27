/*
 * Drives PrintService end to end through ServiceRig. Tests bind printers in the rig's book, plug
 * them into its ports, submit PDFs and poll with UntilState and UntilNotice, because jobs move on
 * without the test. The printers record the pages, commands and CAPT jobs they receive, so what
 * the service reports can be checked against what reached the device.
 */
using Np2900.Core.Capt;
using Np2900.Core.Job;
using Np2900.Core.Raster;
using Np2900.Core.Service;
using Xunit;

namespace Np2900.Tests;

public class PrintServiceTests
{
    [Fact]
    public void A_two_page_job_prints_and_is_filed_in_done()
    {
        using var rig = new ServiceRig();
        var printer = rig.Printer(1, "SN100");
        rig.Start();

        var job = rig.Service.Submit(rig.Pdf(2, a4: true), "letter", 1);
        var r = rig.UntilState(job.Id, JobState.Printed);
        // Printed alone does not prove the file was moved, so the file's folder is polled
        // separately.
        ServiceRig.Until(() => Path.GetDirectoryName(r.File) == rig.Done, "the file moved to done/");

        Assert.Equal(2, r.Pages);
        Assert.Equal(2, r.PagesPrinted);
        Assert.Equal("job.printed", r.MessageKey);
        Assert.True(File.Exists(r.File));
        Assert.Equal(job.Id, rig.UntilNotice(NoticeKind.Printed).JobId);
        Assert.Equal(2, printer.Pages.Count);
        var a4 = CaptPage.A4;
        for (int i = 0; i < 2; i++)
        {
            var p = printer.Pages[i];
            Assert.Equal((a4.LineSize, a4.Lines, a4.PaperWidthPx, a4.PaperHeightPx), (p.LineSize, p.Lines, p.PaperWidthPx, p.PaperHeightPx));
            // A null difference means the box drawn on page i lies where Box(i) puts it, measured
            // on a page 841.89 pt high.
            Assert.Null(TestPdf.BoxDifference(p.Dot, a4, 841.89, ServiceRig.Box(i)));
        }
        Assert.Equal(2, printer.PagesOut);
        Assert.False(printer.JobOpen);
    }

    [Fact]
    public void Cancel_while_printing_closes_the_job_and_a_job_not_started_yet_ends_at_once()
    {
        using var rig = new ServiceRig();
        var printer = rig.Printer(1, "SN100");
        // Entry 2 has a queue name but no serial, so jobs for printer 2 can only wait as
        // state.unbound.
        rig.Book.Put(2, AppPaths.QueueName(2));   // never bound
        rig.Start();
        // Cancelling in the handler as soon as the job reaches Printing makes the cancel land
        // mid-job. The test then expects one closed CAPT job, no open job, and E0A9 among the
        // commands sent.
        rig.Service.JobChanged += r => { if (r.State == JobState.Printing) rig.Service.Cancel(r.Id); };

        var printing = rig.Service.Submit(rig.Pdf(2), "a", 1);
        Assert.Equal("job.canceled", rig.UntilState(printing.Id, JobState.Canceled).MessageKey);
        Assert.Equal(1, printer.JobsClosed);
        Assert.False(printer.JobOpen);
        Assert.Contains("E0A9", printer.Commands);

        var waiting = rig.Service.Submit(rig.Pdf(1), "b", 2);
        var behind = rig.Service.Submit(rig.Pdf(1), "c", 2);
        rig.UntilState(waiting.Id, JobState.Queued, "state.unbound");
        // The job behind is checked right after Cancel, with no polling. A job that never started
        // must end synchronously, while the job ahead of it stays Queued.
        rig.Service.Cancel(behind.Id);
        Assert.Equal((JobState.Canceled, "job.canceled"), (rig.Job(behind.Id).State, rig.Job(behind.Id).MessageKey));
        Assert.Equal(JobState.Queued, rig.Job(waiting.Id).State);
        rig.Service.Cancel(waiting.Id);
        rig.UntilState(waiting.Id, JobState.Canceled);
    }

    [Fact]
    public void Link_lost_fails_the_job_then_continue_sends_the_rest_and_print_again_all()
    {
        using var rig = new ServiceRig();
        var printer = rig.Printer(1, "SN100");
        rig.Start();
        // The link drops at page 3, so two pages count as printed, the failure notice is partial
        // and the serial leaves the connected list.
        printer.UnplugAt(3);

        var job = rig.Service.Submit(rig.Pdf(3), "three", 1);
        var r = rig.UntilState(job.Id, JobState.Failed, "job.linklost");
        Assert.Equal(2, r.PagesPrinted);
        Assert.True(r.CanContinue);
        var failure = rig.UntilNotice(NoticeKind.Failed);
        Assert.True(failure.Partial);
        Assert.DoesNotContain("SN100", rig.Ports.Connected());

        rig.Ports.Plug("SN100");
        rig.Service.TickUsb();
        int sent = printer.Pages.Count;
        // Continue sends only the missing page, one more on the printer, and resolves the earlier
        // failure notice. PrintAgain below resends all three pages.
        rig.Service.Continue(job.Id);
        r = rig.UntilState(job.Id, JobState.Printed);
        Assert.Equal(3, r.PagesPrinted);
        Assert.Equal(sent + 1, printer.Pages.Count);
        Assert.Equal(NoticeState.Resolved, rig.Notices.All().Single(n => n.Id == failure.Id).State);

        sent = printer.Pages.Count;
        rig.Service.PrintAgain(job.Id);
        rig.UntilState(job.Id, JobState.Printed);
        Assert.Equal(sent + 3, printer.Pages.Count);
    }

    [Fact]
    public void Dismissing_a_failed_job_resolves_its_notice()
    {
        using var rig = new ServiceRig();
        var printer = rig.Printer(1, "SN100");
        rig.Start();
        // The error is raised before the job is submitted, so the job fails with job.service.laser
        // instead of being held.
        printer.Raise(CaptCondition.ServiceError, unit: 1);

        var job = rig.Service.Submit(rig.Pdf(1), "one", 1);
        rig.UntilState(job.Id, JobState.Failed, "job.service.laser");
        Assert.Equal(NoticeState.Open, rig.UntilNotice(NoticeKind.Failed).State);

        // Dismiss acts at once: the message key and the resolved notice are checked without
        // waiting.
        rig.Service.Dismiss(job.Id);
        Assert.Equal("job.dismissed", rig.Job(job.Id).MessageKey);
        Assert.Equal(NoticeState.Resolved, rig.Notices.All().Single(n => n.Kind == NoticeKind.Failed).State);
    }

    [Theory]
    [InlineData(CaptCondition.PaperOut, "state.paper")]
    [InlineData(CaptCondition.Jam, "state.jam")]
    [InlineData(CaptCondition.CoverOpen, "state.door")]
    [InlineData(CaptCondition.NoCartridge, "state.toner")]
    public void A_condition_holds_the_job_with_a_notice_until_it_is_cleared(CaptCondition condition, string key)
    {
        using var rig = new ServiceRig();
        var printer = rig.Printer(1, "SN100");
        rig.Start();
        printer.Raise(condition, atPage: 7);   // every page fired by then

        var job = rig.Service.Submit(rig.Pdf(8), "held", 1);
        // With the condition set at page 7, the job is expected to stop Held after 6 printed
        // pages, with an open NeedsHand notice for SN100.
        Assert.Equal(6, rig.UntilState(job.Id, JobState.Held, key).PagesPrinted);
        var hand = rig.UntilNotice(NoticeKind.NeedsHand, key);
        Assert.Equal((NoticeState.Open, "SN100"), (hand.State, hand.Serial));

        printer.Pass(TimeSpan.FromMinutes(6));   // held longer than the session's stall limit
        printer.Clear();
        // After Clear, the job must finish all 8 pages rather than fail for the time it spent
        // held. The notice resolves afterwards, hence the separate poll.
        Assert.Equal(8, rig.UntilState(job.Id, JobState.Printed).PagesPrinted);
        Assert.Equal(8, printer.PagesOut);
        ServiceRig.Until(() => rig.Notices.All().Single(n => n.Id == hand.Id).State == NoticeState.Resolved, "the notice resolved");
    }

    [Fact]
    public void A_document_of_more_than_255_pages_goes_as_several_CAPT_jobs()
    {
        using var rig = new ServiceRig();
        var printer = rig.Printer(1, "SN100");
        // a small blank page, made without rendering
        var page = CaptPage.A5 with { WidthPx = 64, Lines = 16 };
        var data = new CaptPageData(page, HiScoa.Encode(new byte[page.RasterBytes], page.Lines, page.HiScoa));
        rig.Start(render: (_, _) => new RenderedPage(data, 0, PlaceMode.Actual, false));

        var job = rig.Service.Submit(rig.Pdf(300), "long", 1);
        var r = rig.UntilState(job.Id, JobState.Printed);
        Assert.Equal((300, 300), (r.Pages, r.PagesPrinted));
        Assert.Equal(300, printer.PagesOut);
        // 300 pages exceed the 255 limit, so two CAPT jobs are opened and closed, while the job
        // still counts 300 pages as one document.
        Assert.Equal(2, printer.JobsClosed);
    }

    [Fact]
    public void A_job_waits_queued_while_its_printer_is_unbound_unplugged_or_busy()
    {
        using var rig = new ServiceRig();
        rig.Book.Put(1, AppPaths.QueueName(1));
        rig.Start();

        var job = rig.Service.Submit(rig.Pdf(1), "unbound", 1);
        rig.UntilState(job.Id, JobState.Queued, "state.unbound");
        var printer = rig.Ports.Plug("SN100");
        rig.Service.TickUsb();   // the one new printer takes the free entry
        rig.UntilState(job.Id, JobState.Printed);

        rig.Ports.Printer("SN100").Plugged = false;
        rig.Service.TickUsb();
        job = rig.Service.Submit(rig.Pdf(1), "unplugged", 1);
        rig.UntilState(job.Id, JobState.Queued, "state.unplugged");
        rig.Ports.Plug("SN100");
        rig.Service.TickUsb();
        rig.UntilState(job.Id, JobState.Printed);

        // Busy is picked up without a TickUsb, so clearing it is enough for the job to print. That
        // makes 3 pages out by then, one per job.
        printer.Busy = true;
        job = rig.Service.Submit(rig.Pdf(1), "busy", 1);
        rig.UntilState(job.Id, JobState.Queued, "state.busy");
        printer.Busy = false;
        rig.UntilState(job.Id, JobState.Printed);
        Assert.Equal(3, printer.PagesOut);

        rig.Ports.Printer("SN100").Plugged = false;
        rig.Service.TickUsb();
        job = rig.Service.Submit(rig.Pdf(1), "closed", 1);
        rig.UntilState(job.Id, JobState.Queued, "state.unplugged");
        // Disposing must leave the waiting job Queued in the store. A fresh Start over the same
        // book and store then prints it, bringing the total to 4 pages out.
        rig.Service.Dispose();   // the app closes while the job waits: the next start prints it
        Assert.Equal(JobState.Queued, rig.Job(job.Id).State);
        rig.Ports.Plug("SN100");
        rig.Start();
        rig.UntilState(job.Id, JobState.Printed);
        Assert.Equal(4, printer.PagesOut);
    }

    [Fact]
    public void Start_recovers_queued_started_and_unclaimed_jobs()
    {
        using var rig = new ServiceRig();
        var one = rig.Printer(1, "SN100");
        var two = rig.Printer(2, "SN200");
        // Three leftovers are staged before Start: a Queued job, a job stored as Printing with one
        // page sent, and a PDF in incoming/ with no job record.
        var queued = rig.Jobs.Create("queued", rig.Pdf(1), 1);
        var started = rig.Jobs.Create("started", rig.Pdf(2), 1);
        started.State = JobState.Printing;
        started.PagesSent = 1;
        rig.Jobs.Update(started);
        var orphan = Path.Combine(rig.Incoming, "p2-20260101-080000-000.pdf");
        File.Copy(rig.Pdf(1), orphan);
        rig.Start();

        rig.UntilState(queued.Id, JobState.Printed);
        // A job found mid-print is expected to fail as job.interrupted rather than resume.
        Assert.Equal("job.interrupted", rig.UntilState(started.Id, JobState.Failed).MessageKey);
        ServiceRig.Until(() => rig.Jobs.All().Any(j => j.Name == Path.GetFileNameWithoutExtension(orphan) && j.State == JobState.Printed), "the orphan printed");
        // The unclaimed file, whose name starts with p2, is expected to become a job for printer 2
        // and print its one page there.
        Assert.Equal(2, rig.Jobs.All().Single(j => j.Name == Path.GetFileNameWithoutExtension(orphan)).Printer);
        Assert.Equal(1, two.PagesOut);
    }

    [Fact]
    public void Usb_watch_binds_announces_or_asks()
    {
        using var rig = new ServiceRig();
        rig.Book.Put(1, AppPaths.QueueName(1));
        rig.Start();
        var asked = new List<IReadOnlyList<string>>();
        rig.Service.BindingNeeded += s => asked.Add(s);

        // With one new printer and one entry without a serial, the serial is bound without asking.
        rig.Ports.Plug("SN100");
        rig.Service.TickUsb();
        Assert.Equal("SN100", rig.Book.ByNumber(1)!.Serial);

        // With no unbound entry left, a second new printer gets an open NewPrinter notice and
        // BindingNeeded is not raised.
        rig.Ports.Plug("SN200");
        rig.Service.TickUsb();
        Assert.Contains(rig.Notices.All(), n => n.Kind == NoticeKind.NewPrinter && n.Serial == "SN200" && n.State == NoticeState.Open);
        Assert.Empty(asked);

        rig.Book.Put(2, AppPaths.QueueName(2));
        // With two new printers for one free entry, the service asks once, listing both serials,
        // and leaves entry 2 unbound. Order() is used because the list order is not checked.
        rig.Ports.Plug("SN300");
        rig.Service.TickUsb();
        Assert.Equal(["SN200", "SN300"], Assert.Single(asked).Order());
        Assert.Equal("", rig.Book.ByNumber(2)!.Serial);
    }

    [Fact]
    public void A_status_look_shows_the_condition_and_a_working_printer_resolves_the_notice()
    {
        using var rig = new ServiceRig();
        var printer = rig.Printer(1, "SN100");
        rig.Start();
        // The notice is filed directly from a held job record, so only the status look can resolve
        // it.
        rig.Notices.OnJob(new JobRecord { Id = "j", State = JobState.Held, StateKey = "state.paper", PrinterSerial = "SN100" });
        printer.Raise(CaptCondition.PaperOut);

        rig.Service.RequestLook("SN100");
        // RequestLook answers later, so the cached Look is polled. Seeing PaperOut keeps the
        // notice open; seeing Ready resolves it.
        ServiceRig.Until(() => rig.Service.Look("SN100")?.Condition == CaptCondition.PaperOut, "the look saw paper out");
        Assert.Equal(NoticeState.Open, rig.Notices.All().Single().State);

        printer.Clear();
        rig.Service.RequestLook("SN100");
        ServiceRig.Until(() => rig.Service.Look("SN100")?.Condition == CaptCondition.Ready, "the look saw it ready");
        Assert.Equal(NoticeState.Resolved, rig.Notices.All().Single().State);
    }
}
