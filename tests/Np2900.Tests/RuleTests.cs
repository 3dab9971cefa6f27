/*
 * Unit checks on the rules the service relies on, each run on its own object. They cover
 * JobStore's log file and history trimming, PrinterBook's numbering and binding advice,
 * NoticeCenter's filing and trimming, PrinterState's choice of title, CaptStatus's ranking of
 * conditions, and the coarseness ladder in PageRenderer.Compress.
 */
using Np2900.Core.Capt;
using Np2900.Core.Job;
using Np2900.Core.Raster;
using Np2900.Core.Render;
using Np2900.Core.Service;
using Xunit;

namespace Np2900.Tests;

public class RuleTests
{
    private static string TempFile(string name) =>
        Path.Combine(Directory.CreateTempSubdirectory("np2900-rule").FullName, name);

    [Fact]
    public void JobStore_takes_the_last_line_of_an_id_skips_a_torn_line_and_compacts_to_the_newest()
    {
        var path = TempFile("jobs.jsonl");
        var store = new JobStore(path, maxHistory: 2);
        var a = store.Create("a", "a.pdf", 1);
        a.Name = "a2";
        store.Update(a);
        // A half-written last line: reloading must skip it and keep the later of the two lines for
        // a, the one named a2.
        File.AppendAllText(path, "{\"id\":\"torn\",\"na");
        var loaded = new JobStore(path, maxHistory: 2);
        Assert.Equal("a2", Assert.Single(loaded.All()).Name);

        for (int i = 0; i < 8; i++)
        {
            var j = loaded.Create("n" + i, "n.pdf", 1);
            // Each job gets a later Created time, with n7 the latest. Reloading with maxHistory 2
            // keeps n7 then n6, drops a and the rest, and rewrites the file to two lines.
            j.Created = DateTime.Now.AddMinutes(i + 1);
            loaded.Update(j);
        }
        var compacted = new JobStore(path, maxHistory: 2);
        Assert.Equal(["n7", "n6"], compacted.All().Select(j => j.Name));
        Assert.Equal(2, File.ReadAllLines(path).Length);
    }

    [Fact]
    public void PrinterBook_advises_binds_numbers_and_survives_a_broken_file()
    {
        var path = TempFile("printer.conf");
        var book = new PrinterBook(path);
        book.Put(1, "A", "sn1");
        book.Put(2, "B");
        book.Put(4, "D", "SN4");
        // Numbers 1, 2 and 4 are taken, so the expected next number is 3.
        Assert.Equal(3, book.NextNumber());

        // SN1 matches the entry stored as sn1, so case is ignored. The new sn9 is bound to the one
        // free entry, 2, and reported as SN9. Two new serials for that one entry make it ask
        // instead.
        Assert.Equal([("SN9", 2)], book.Advise(["SN1", "sn9"]).AutoBind);
        Assert.True(book.Advise(["SN8", "SN9"]).AskWhich);
        // Binding SN1 to entry 2 takes it off entry 1, leaving that entry with an empty serial.
        book.Bind(2, "SN1");
        Assert.Equal(("", "SN1"), (book.ByNumber(1)!.Serial, book.ByNumber(2)!.Serial));
        book.Bind(1, "SN5");
        // With SN5 on entry 1, no entry is free, so the unknown SN8 and SN9 come back as new
        // printers while the bound SN4 does not.
        Assert.Equal(["SN8", "SN9"], book.Advise(["SN8", "SN9", "SN4"]).NewPrinters);

        Assert.Equal("SN1", new PrinterBook(path).ByNumber(2)!.Serial);
        // A truncated file loads as an empty book instead of throwing.
        File.WriteAllText(path, "[{\"number\": 1, ");
        Assert.Empty(new PrinterBook(path).All());
    }

    [Fact]
    public void NoticeCenter_files_one_notice_a_job_end_reads_watched_ones_and_trims_closed_first()
    {
        var bell = new NoticeCenter(sn => "Q " + sn);
        var job = new JobRecord { Id = "1", Name = "doc", PrinterSerial = "sn1", State = JobState.Printing };
        bell.OnJob(job);
        job.State = JobState.Failed;
        job.MessageKey = "job.stalled";
        // The Printing report files nothing, and two Failed reports for the same job file a single
        // notice.
        bell.OnJob(job);
        bell.OnJob(job);
        var failed = Assert.Single(bell.All());
        Assert.Equal((NoticeKind.Failed, "job.stalled", "Q SN1", NoticeState.Open, false),
            (failed.Kind, failed.Key, failed.PrinterName, failed.State, failed.Read));

        bell.Watching = sn => sn == "SN2";
        // Keep jobs printed on the watched SN2 plus the failure would exceed Keep. Only Keep
        // notices remain and the failure is among them, so Printed notices go first. They arrive
        // already read, leaving Unread at 1.
        for (int i = 0; i < NoticeCenter.Keep; i++)
        {
            var r = new JobRecord { Id = "p" + i, PrinterSerial = "sn2", State = JobState.Sending };
            bell.OnJob(r);
            r.State = JobState.Printed;
            bell.OnJob(r);
        }
        Assert.Equal(NoticeCenter.Keep, bell.All().Count);
        Assert.Contains(bell.All(), n => n.Id == failed.Id);
        Assert.True(bell.All().Where(n => n.Kind == NoticeKind.Printed).All(n => n.Read));
        Assert.Equal(1, bell.Unread);
    }

    [Fact]
    public void PrinterState_puts_the_live_job_before_the_device_read()
    {
        var entry = new PrinterEntry { Number = 1, Serial = "SN1" };
        var paper = new PrinterLook("SN1", true, CaptCondition.PaperOut, false, DateTime.Now);
        var printing = new JobRecord { State = JobState.Printing };
        // A live Printing job outranks the device's PaperOut, which shows only without a job. A
        // held job's key shows even when the device is ready, and an unplugged printer is Offline.
        Assert.Equal((HeroKind.Printing, "state.printing"), Kind(PrinterState.Of(entry, true, paper, printing)));
        Assert.Equal((HeroKind.Attention, "state.paper"), Kind(PrinterState.Of(entry, true, paper, null)));
        var held = new JobRecord { State = JobState.Held, StateKey = "state.jam" };
        var ready = paper with { Condition = CaptCondition.Ready };
        Assert.Equal((HeroKind.Attention, "state.jam"), Kind(PrinterState.Of(entry, true, ready, held)));
        Assert.Equal((HeroKind.Offline, "state.unplugged"), Kind(PrinterState.Of(entry, false, ready, null)));

        static (HeroKind, string) Kind(PrinterState s) => (s.Kind, s.TitleKey);
    }

    [Fact]
    public void CaptStatus_reads_service_and_jam_before_the_rest()
    {
        // Builds a 50-byte status block with a marker byte at offset 6 and three 16-bit words at
        // offsets 16, 28 and 30.
        byte[] Block(byte marker, ushort s3, ushort s4, ushort s5)
        {
            var b = new byte[50];
            b[6] = marker;
            BitConverter.TryWriteBytes(b.AsSpan(16), s3);
            BitConverter.TryWriteBytes(b.AsSpan(28), s4);
            BitConverter.TryWriteBytes(b.AsSpan(30), s5);
            return b;
        }
        byte[] noPaper = [0, 0, 0, 0, 0, 0, 0x00, 0];
        // The same words give ServiceError with the marker and Jam without it, so the marker
        // outranks the jam reading.
        Assert.Equal(CaptCondition.ServiceError, new CaptStatus(Block(0x08, 0x4100, 0x5F, 0x80)).Condition(noPaper));
        Assert.Equal(CaptCondition.Jam, new CaptStatus(Block(0, 0x4100, 0x5F, 0x80)).Condition(noPaper));
        Assert.Equal(CaptCondition.CoverOpen, new CaptStatus(Block(0, 0x4000, 0x57, 0x80)).Condition(noPaper));
        Assert.Equal(CaptCondition.PaperOut, new CaptStatus(Block(0, 0, 0x57, 0)).Condition(noPaper));
        Assert.Equal(CaptCondition.Ready, new CaptStatus(Block(0, 0, 0x56, 0)).Condition());
    }

    [Fact]
    public void Compress_steps_up_the_ladder_while_a_page_is_over_budget()
    {
        var page = CaptPage.A5;
        // A fixed seed keeps the noisy gray page, with values 90 to 169, identical on every run.
        var rnd = new Random(1);
        var pixels = new byte[page.PaperWidthPx * page.PaperHeightPx];
        for (int i = 0; i < pixels.Length; i++) pixels[i] = (byte)rnd.Next(90, 170);
        var placed = PlacedPage.Place(new GrayPage(pixels, page.PaperWidthPx, page.PaperHeightPx, page.PaperWidthPx),
            page, PlaceMode.Actual);

        var (fine, step0) = PageRenderer.Compress(placed, new Tone(), long.MaxValue);
        Assert.Equal(0, step0);
        // A budget one byte under step 0's output forces a coarser step with a smaller result. A
        // budget of 0 runs the ladder to its last step.
        var (coarser, step) = PageRenderer.Compress(placed, new Tone(), fine.Compressed.Length - 1);
        Assert.True(step > 0);
        Assert.True(coarser.Compressed.Length < fine.Compressed.Length);
        Assert.Equal(Coarseness.Ladder.Count - 1, PageRenderer.Compress(placed, new Tone(), 0).Step);
    }
}
