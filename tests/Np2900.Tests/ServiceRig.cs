using Np2900.Core.Capt;
using Np2900.Core.Job;
using Np2900.Core.Render;
using Np2900.Core.Service;
using Np2900.PrinterStub;

namespace Np2900.Tests;

/// <summary>A PrintService joined as the App joins it, in a temp folder, over stand-in printers.</summary>
internal sealed class ServiceRig : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("np2900-svc").FullName;
    public readonly StubPorts Ports = new();
    public readonly PrinterBook Book;
    public readonly JobStore Jobs;
    public readonly NoticeCenter Notices;
    public PrintService Service { get; private set; } = null!;

    public ServiceRig()
    {
        Book = new PrinterBook(Path.Combine(Dir, "printer.conf"));
        Jobs = new JobStore(Path.Combine(Dir, "jobs.jsonl"));
        Notices = new NoticeCenter(sn => Book.BySerial(sn)?.QueueName ?? sn);
    }

    public string Incoming => Path.Combine(Dir, "incoming");
    public string Done => Path.Combine(Dir, "done");

    public ServiceRig Start(Func<PdfiumDocument, int, RenderedPage>? render = null)
    {
        Service = new PrintService(new AppConfig(), Book, Jobs, Notices, Ports, Incoming, Done, listenPipes: false)
        {
            WaitStep = TimeSpan.FromMilliseconds(20),
            SessionFactory = (link, log) => new CaptSession(link, log)
            {
                PollInterval = TimeSpan.FromMilliseconds(1),
                StatusInterval = TimeSpan.FromMilliseconds(1),
                ReplyTimeout = TimeSpan.FromMilliseconds(100),
            },
            RenderOverride = render,
        };
        Service.Start(watchUsb: false);
        Service.TickUsb();
        return this;
    }

    /// <summary>A bound, plugged-in printer N.</summary>
    public StubPrinter Printer(int n, string serial)
    {
        Book.Put(n, AppPaths.QueueName(n), serial);
        return Ports.Plug(serial);
    }

    /// <summary>A PDF of <paramref name="pages"/> A5 pages (A4 when asked) in incoming/.</summary>
    public string Pdf(int pages, bool a4 = false, string name = "doc")
    {
        Directory.CreateDirectory(Incoming);
        var (w, h) = a4 ? (595.28, 841.89) : (419.53, 595.28);
        var path = Path.Combine(Incoming, $"{name}-{Guid.NewGuid():N}.pdf");
        File.WriteAllBytes(path, TestPdf.Make(Enumerable.Range(0, pages)
            .Select(i => (w, h, ((double, double, double, double)?)Box(i))).ToArray()));
        return path;
    }

    /// <summary>The box on page <paramref name="i"/> of <see cref="Pdf"/>, in points.</summary>
    public static (double X, double Y, double W, double H) Box(int i) => (50, 50 + 10 * i, 100, 100);

    /// <summary>Waits until a notice of this kind and key is there, and returns it.</summary>
    public Notice UntilNotice(NoticeKind kind, string key = "")
    {
        Notice? found = null;
        Until(() => (found = Notices.All().FirstOrDefault(n => n.Kind == kind && (key.Length == 0 || n.Key == key))) != null,
            $"a {kind} notice {key}");
        return found!;
    }

    public JobRecord Job(string id) => Jobs.Get(id)!;

    /// <summary>Waits until the condition holds, failing after 60 s.</summary>
    public static void Until(Func<bool> condition, string what)
    {
        var end = DateTime.UtcNow.AddSeconds(60);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("never: " + what);
            Thread.Sleep(10);
        }
    }

    /// <summary>Waits until the job is in this state (with this state or message key), failing at
    /// once when it ends in another.</summary>
    public JobRecord UntilState(string id, JobState state, string key = "")
    {
        Until(() =>
        {
            var j = Job(id);
            if (j.IsTerminal && j.State != state)
                throw new InvalidOperationException($"the job ended {j.State} {j.MessageKey} ({j.Message}), not {state} {key}");
            return j.State == state && (key.Length == 0 || j.StateKey == key || j.MessageKey == key);
        }, $"{state} {key}");
        return Job(id);
    }

    public void Dispose()
    {
        Service?.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
