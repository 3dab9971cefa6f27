using System.Collections.Concurrent;
using Np2900.Core.Capt;
using Np2900.Core.Job;
using Np2900.Core.Render;
using Np2900.Core.Spooler;
using Np2900.Core.Usb;

namespace Np2900.Core.Service;

/// <summary>
/// The watcher: finds the printers, keeps one queue per printer, pulls a job off its queue and
/// pushes its pages down the line.
///
/// Submit() records the job and returns. A worker per printer takes that printer's jobs one
/// after another, so two printers print at the same time; and when a printer will not print,
/// its own jobs wait there, in order, until it does.
/// </summary>
public sealed class PrintService : IDisposable
{
    private readonly AppConfig _config;
    private readonly IPrinterPorts _ports;
    private readonly string _incoming;
    private readonly string _done;
    private readonly bool _listen;
    private System.Threading.Timer? _usbTimer;
    private bool _disposed;
    private volatile bool _paused;

    public PrinterBook Book { get; }
    public JobStore Jobs { get; }
    public NoticeCenter Notices { get; }

    /// <summary>Fires when a job is added or changes. Arrives on a worker thread.</summary>
    public event Action<JobRecord>? JobChanged;
    /// <summary>Fires when a printer appears, goes away, or changes its status.</summary>
    public event Action? PrintersChanged;
    /// <summary>
    /// The printer list says the user should be asked which printer is which; carries the
    /// plugged-in printers that are not bound yet.
    /// </summary>
    public event Action<IReadOnlyList<string>>? BindingNeeded;

    private readonly ConcurrentDictionary<int, Worker> _workers = new();
    private readonly ConcurrentDictionary<int, SpoolPipe> _pipes = new();
    private readonly ConcurrentDictionary<string, PrinterLook> _looks =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly object _usbGate = new();
    private HashSet<string> _connected = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// How long a worker waits between tries at a printer that will not take a job.
    ///
    /// A job whose printer is unbound, unplugged or busy stays <b>Queued</b>, in line behind
    /// the job in front of it, and the worker tries again every step.
    /// </summary>
    public TimeSpan WaitStep { get; init; } = TimeSpan.FromMilliseconds(1500);

    /// <summary>How a printing session is made; replaceable for tests.</summary>
    public Func<ICaptLink, Action<string>, CaptSession> SessionFactory { get; init; } =
        static (l, lg) => new CaptSession(l, lg);

    /// <summary>Makes the pages of a job; when null, the job's own renderer is used.</summary>
    public Func<PdfiumDocument, int, RenderedPage>? RenderOverride { get; init; }

    public PrintService(AppConfig config, PrinterBook book, JobStore jobs,
        NoticeCenter notices, IPrinterPorts ports,
        string? incomingDir = null, string? doneDir = null, bool listenPipes = true)
    {
        _config = config;
        Book = book;
        Jobs = jobs;
        Notices = notices;
        _ports = ports;
        _incoming = incomingDir ?? AppPaths.IncomingDir;
        _done = doneDir ?? AppPaths.DoneDir;
        _listen = listenPipes;

        // Notices hear a job change before the JobChanged listeners do.
        Jobs.Changed += r => { Notices.OnJob(r); JobChanged?.Invoke(r); };
        Book.Changed += () => PrintersChanged?.Invoke();
    }

    /// <summary>
    /// Begins watching: one pipe and one worker per printer, the USB connections, and the
    /// jobs that never finished.
    /// </summary>
    public void Start(bool watchUsb = true)
    {
        Directory.CreateDirectory(_incoming);
        Directory.CreateDirectory(_done);
        SyncPrinters();
        // Recover comes after SyncPrinters so the workers for the listed printers already exist
        // when old jobs are queued.
        Recover();
        // CleanDone only looks at done/, so it can run after Recover without touching a job that
        // is being recovered.
        CleanDone();
        if (watchUsb)
            _usbTimer = new System.Threading.Timer(_ => TickUsb(), null,
                TimeSpan.Zero, TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Makes the workers and the pipes match the printer list: one of each per printer, and
    /// none of them left over.
    ///
    /// Runs at Start() and again whenever a printer is added or removed, so the pipe and the
    /// worker appear and go away with the printer, not with the app.
    /// </summary>
    public void SyncPrinters()
    {
        var entries = Book.All();

        foreach (var e in entries)
        {
            _workers.GetOrAdd(e.Number, n => new Worker(this, n));
            // Pipes need the Windows spooler and are skipped when listening is off; a printer
            // keeps the pipe it already has.
            if (!_listen || !OperatingSystem.IsWindows() || _pipes.ContainsKey(e.Number))
                continue;

            int n = e.Number;
            string queue = e.QueueName;
            var pipe = new SpoolPipe(AppPaths.PipeName(n), _incoming, $"p{n}-")
            {
                // The name of the user's document, as the spooler has it.
                DocumentNameProvider = () => Winspool.CurrentDocumentName(
                    Book.ByNumber(n)?.QueueName ?? queue),
            };
            pipe.Claimed += (path, name) => Submit(path, name ?? Path.GetFileNameWithoutExtension(path), n);
            // Only the pipe that wins the add is started; one that lost a race is closed unused.
            if (_pipes.TryAdd(n, pipe))
                pipe.Start();
            else
                pipe.Dispose();
        }

        // A printer that was removed from the list: its worker and pipe go, and its waiting
        // jobs are canceled.
        foreach (int n in _workers.Keys.Where(k => entries.All(e => e.Number != k)).ToList())
        {
            if (_workers.TryRemove(n, out var w))
                w.Dispose();
            if (_pipes.TryRemove(n, out var p))
                p.Dispose();
            // Only this printer's unfinished jobs are canceled; finished ones keep their state and
            // stay on the list.
            foreach (var job in Jobs.Unfinished().Where(j => j.Printer == n))
            {
                job.State = JobState.Canceled;
                job.MessageKey = "job.printerremoved";
                job.Message = $"Windows printer {n} was removed";
                job.StateKey = "";
                job.Finished = DateTime.Now;
                Jobs.Update(job);
                Log.Info($"job {job.Id}: canceled - its Windows printer {n} was removed");
            }
        }
        PrintersChanged?.Invoke();
    }

    /// <summary>
    /// What was left unfinished when the app was last closed.
    ///
    /// A job that was queued and never started runs. One that had started is failed, so it
    /// can be read off the list and printed again. A PDF in incoming/ that no job holds is
    /// submitted for the printer its pN- name says, or for the first printer otherwise.
    /// </summary>
    private void Recover()
    {
        foreach (var job in Jobs.Unfinished())
        {
            // Queued and untouched: nothing of it is on a page yet, so run it.
            if (job.State == JobState.Queued && job.PagesPrinted == job.StartAt
                && job.PagesSent == 0)
                Enqueue(job);
            else
            {
                job.State = JobState.Failed;
                job.MessageKey = "job.interrupted";
                job.Message = "the app stopped while this job was printing";
                job.Finished = DateTime.Now;
                Jobs.Update(job);
            }
        }
        // Files are matched by the path the job store holds, compared without regard to case, so a
        // spool file already held by a job is not submitted twice.
        var known = Jobs.All().Select(j => j.File)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var path in Directory.EnumerateFiles(_incoming, "*.pdf"))
        {
            if (known.Contains(path)) continue;
            // A pN- file is a pipe's spool and names its printer in those letters; anything
            // else goes to the first printer.
            string name = Path.GetFileName(path);
            int dash = name.IndexOf('-');
            // "p12-x.pdf" gives printer 12; "p-x.pdf" has its dash at index 1 and does not count.
            // With no printers at all, printer 1 is used.
            int printer = name.StartsWith('p') && dash > 1 && int.TryParse(name[1..dash], out int n)
                ? n : Book.All().FirstOrDefault()?.Number ?? 1;
            // The job goes to a worker for that number even if no printer has it; the worker then
            // cancels it as removed.
            Submit(path, Path.GetFileNameWithoutExtension(path), printer);
        }
    }

    /// <summary>Deletes printed PDFs older than the configured number of days.</summary>
    private void CleanDone()
    {
        var cut = DateTime.Now.AddDays(-_config.KeepDoneDays);
        foreach (var f in Directory.EnumerateFiles(_done, "*.pdf"))
        {
            try
            {
                if (File.GetLastWriteTime(f) < cut)
                    File.Delete(f);
            }
            catch (Exception)
            {
            }
        }
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed) return;
        _disposed = true;
        _usbTimer?.Dispose();
        foreach (var p in _pipes.Values)
            p.Dispose();
        foreach (var w in _workers.Values)
            w.Dispose();
    }

    /// <summary>The printers that are plugged in, for the window.</summary>
    public IReadOnlyList<string> Connected
    {
        get { lock (_usbGate) return _connected.ToList(); }
    }

    /// <summary>Whether a printer is plugged in right now.</summary>
    public bool IsConnected(string serial)
    {
        lock (_usbGate) return _connected.Contains(serial);
    }

    /// <summary>What is known of a printer's status right now, for the window, or null.</summary>
    public PrinterLook? Look(string serial) =>
        _looks.TryGetValue(serial, out var l) ? l : null;

    public void TickUsb()
    {
        IReadOnlyList<string> now;
        try { now = _ports.Connected(); }
        catch (Exception ex) { Log.Warn("usb: cannot list the printers: " + ex.Message); return; }

        bool changed;
        lock (_usbGate)
        {
            var fresh = new HashSet<string>(now, StringComparer.OrdinalIgnoreCase);
            // The change is worked out under the lock, but the events fire outside it so handlers
            // can call Connected without a deadlock.
            changed = !fresh.SetEquals(_connected);
            foreach (var s in fresh.Except(_connected))
                Log.Info("usb: printer " + s + " plugged in");
            foreach (var s in _connected.Except(fresh))
            {
                Log.Info("usb: printer " + s + " unplugged");
                // An unplugged printer is shown as absent at once, without waiting for its worker
                // to ask.
                _looks[s] = new PrinterLook(s, false, null, false, DateTime.Now);
            }
            _connected = fresh;
        }

        // The printer list says which new printers are bound on their own, which are
        // announced, and whether the user has to be asked.
        var advice = Book.Advise(now);
        foreach (var (serial, number) in advice.AutoBind)
        {
            Book.Bind(number, serial);
            Notices.NewPrinterHandled(serial);
            changed = true;
        }
        foreach (var serial in advice.NewPrinters)
            Notices.OnNewPrinter(serial);
        if (advice.AskWhich)
            BindingNeeded?.Invoke(now.Where(s => Book.BySerial(s) == null).ToList());

        if (changed) PrintersChanged?.Invoke();
    }

    /// <summary>
    /// Asks a printer for its status. This runs on the printer's own worker thread, between
    /// jobs.
    /// </summary>
    public void RequestLook(string serial)
    {
        var e = Book.BySerial(serial);
        if (e != null && _workers.TryGetValue(e.Number, out var w))
            w.RequestLook();
    }

    /// <summary>Starts no new jobs until ResumeIntake.</summary>
    public void PauseIntake() => _paused = true;

    /// <summary>Lets the workers pick up what is queued, and gives them a turn at once.</summary>
    public void ResumeIntake()
    {
        _paused = false;
        foreach (var w in _workers.Values)
            w.Kick();
    }

    /// <summary>True when no job is unfinished.</summary>
    public bool IsIdle => Jobs.Unfinished().Count == 0;

    /// <summary>
    /// Queues a file for a printer. Returns at once; the job is printed by that printer's
    /// own worker, in the order it was queued.
    /// </summary>
    public JobRecord Submit(string pdfPath, string name, int printer)
    {
        var job = Jobs.Create(name, pdfPath, printer);
        Log.Info($"job {job.Id}: \"{name}\" for printer {printer} ({Book.ByNumber(printer)?.QueueName ?? "?"})");
        Enqueue(job);
        return job;
    }

    private void Enqueue(JobRecord r) =>
        _workers.GetOrAdd(r.Printer, n => new Worker(this, n)).Add(r.Id);

    /// <summary>Asks for a job to stop: at once, whatever it is doing.</summary>
    public void Cancel(string jobId)
    {
        var r = Jobs.Get(jobId);
        if (r == null || r.IsTerminal) return;
        if (_workers.TryGetValue(r.Printer, out var w))
            w.Cancel(jobId);
    }

    /// <summary>Carries on from where a stopped or failed job's printing stood.</summary>
    public void Continue(string jobId) => Again(jobId, fromStart: false);

    /// <summary>Puts a finished or failed job's file through again from its first page.</summary>
    public void PrintAgain(string jobId) => Again(jobId, fromStart: true);

    private void Again(string jobId, bool fromStart)
    {
        var r = Jobs.Get(jobId);
        // Only a finished job whose file is still there can be printed again.
        if (r == null || !r.IsTerminal || !File.Exists(r.File))
            return;

        // Asked after the printer was removed: put it through the first printer that is left.
        if (Book.ByNumber(r.Printer) == null)
            r.Printer = Book.All().FirstOrDefault()?.Number ?? r.Printer;

        if (fromStart)
        {
            r.PagesPrinted = 0;
            r.StartAt = 0;
        }
        else
        {
            // Continuing starts from the first page not yet out, so no page comes out twice.
            r.StartAt = r.PagesPrinted;   // what is out stays out, and is not sent again
        }
        r.PagesSent = 0;   // what crossed the cable this time, not the last time
        r.State = JobState.Queued;
        r.MessageKey = "";
        r.Message = "";
        r.StateKey = "";
        r.Finished = null;
        // Attempts counts every time the job is put through again, by Continue or PrintAgain.
        r.Attempts++;
        Jobs.Update(r);
        Enqueue(r);
    }

    /// <summary>Clears a finished job from the list; the printing itself is untouched.</summary>
    public void Dismiss(string jobId)
    {
        var r = Jobs.Get(jobId);
        if (r == null || !r.IsTerminal)
            return;
        // Dismissing only marks the record; the record and its file stay.
        r.MessageKey = "job.dismissed";
        Jobs.Update(r);
    }

    /// <summary>
    /// One printer's queue, worked off by its own thread: the jobs go through it one after
    /// another, in queue order.
    ///
    /// A printer that cannot take a job yet keeps the job <b>Queued</b>, and the worker tries
    /// again every <see cref="WaitStep"/>. A job is only given up on when it is canceled, its
    /// printer is removed, or the printing itself fails.
    /// </summary>
    private sealed class Worker : IDisposable
    {
        private readonly PrintService _s;
        private readonly int _number;
        private volatile bool _lookWanted;
        private readonly BlockingCollection<string> _queue = new();
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _loop;
        private readonly ConcurrentDictionary<string, CancellationTokenSource> _cancels = new();
        private readonly SemaphoreSlim _wake = new(0);
        private volatile string? _current;   // the job Run is on

        public Worker(PrintService s, int number)
        {
            _s = s;
            _number = number;
            _loop = Task.Factory.StartNew(Loop, TaskCreationOptions.LongRunning);
        }

        public void Add(string jobId)
        {
            // TryAdd keeps an existing source for a job queued again, so a cancel already asked
            // for is not lost to a new source.
            _cancels.TryAdd(jobId, new CancellationTokenSource());
            _queue.Add(jobId);
            _wake.Release();
        }

        public void Cancel(string jobId)
        {
            if (_cancels.TryGetValue(jobId, out var cts))
                cts.Cancel();
            // A job not started yet ends now; the running one ends through its token.
            if (jobId != _current && _s.Jobs.Get(jobId) is { IsTerminal: false } r)
                Finish(r, JobState.Canceled, "job.canceled", "canceled before it started");
            _wake.Release();
        }

        /// <summary>The status of this printer is wanted; it is asked for between jobs.</summary>
        public void RequestLook()
        {
            _lookWanted = true;
            _wake.Release();
        }

        /// <summary>Wakes the worker without waiting for the next tick.</summary>
        public void Kick() => _wake.Release();

        private void Loop()
        {
            while (!_stop.IsCancellationRequested)
            {
                // The wait ends on any Release or after 5 seconds, so a request missed between
                // wakes is still seen within that time.
                try { _wake.Wait(TimeSpan.FromSeconds(5), _stop.Token); }
                catch (OperationCanceledException) { break; }

                // While paused, jobs stay in the queue in their order; ResumeIntake wakes the
                // worker to take them.
                while (!_s._paused && _queue.TryTake(out var id))
                {
                    // A stop during the queue walk leaves the remaining jobs unfinished in the
                    // store, where Recover finds them on the next start.
                    if (_stop.IsCancellationRequested) return;
                    var r = _s.Jobs.Get(id);
                    // A job that is gone or already ended, for example canceled before its turn,
                    // is dropped with its cancel source.
                    if (r == null || r.IsTerminal)
                    { _cancels.TryRemove(id, out _); continue; }   // the record has gone; so has the job
                    // GetOrAdd covers a job queued without an entry, such as one whose source was
                    // removed after a run; cancel then still has a source to reach.
                    var ct = _cancels.GetOrAdd(id, _ => new CancellationTokenSource()).Token;
                    _current = id;
                    try { Run(r, ct); }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        Log.Error($"job {id}: unexpected", ex);
                        Finish(r, JobState.Failed, "job.failed", ex.Message);
                    }
                    _current = null;
                    _cancels.TryRemove(id, out _);
                }

                // The status of this printer is wanted; ask for it here, between printings
                // and on the printer's own thread.
                if (_lookWanted)
                {
                    _lookWanted = false;
                    DoLook();
                }
            }
        }

        /// <summary>
        /// What the printer is doing with a job: the job's record shows it, and one already
        /// showing that is left alone, so the list does not rewrite itself on every poll.
        /// </summary>
        private void Set(JobRecord r, JobState st, string stateKey)
        {
            // Writing only on a change keeps the wait loop, which runs every WaitStep, from saving
            // and announcing the job each time round.
            if (r.State == st && r.StateKey == stateKey) return;
            r.State = st;
            r.StateKey = stateKey;
            _s.Jobs.Update(r);
        }

        private void Finish(JobRecord r, JobState st, string key, string message)
        {
            r.State = st;
            r.StateKey = "";
            r.MessageKey = key;
            r.Message = message;
            r.Finished = DateTime.Now;
            _s.Jobs.Update(r);
        }

        /// <summary>
        /// One job: wait for the printer to be bound, plugged in and free, then open it, render
        /// the pages and send them, and record how it ended.
        ///
        /// There is no deadline on the wait: the job stays queued until the printer can take
        /// it, it is canceled, or its printer is removed.
        /// </summary>
        private void Run(JobRecord r, CancellationToken ct)
        {
            ICaptLink? link = null;
            string serial = "";
            while (link == null)
            {
                var e = _s.Book.ByNumber(_number);
                if (e == null)
                {
                    Finish(r, JobState.Canceled, "job.printerremoved",
                        $"Windows printer {_number} was removed");
                    return;
                }
                if (ct.IsCancellationRequested)
                {
                    // The app closing leaves the job queued, where Recover finds it on the next start.
                    if (!_stop.IsCancellationRequested)
                        Finish(r, JobState.Canceled, "job.canceled", "canceled before it started");
                    return;
                }
                serial = e.Serial;

                string wait;
                if (serial.Length == 0)
                    wait = "state.unbound";  // never bound: wait for the user's choice
                else if (!_s.IsConnected(serial))
                    wait = "state.unplugged";
                else if (_s._ports.BusyWithAnotherProgram(serial))
                    wait = "state.busy";
                else
                {
                    // The break leaves the wait loop at once, skipping the status update and delay
                    // below; the job moves straight on to printing.
                    try { link = _s._ports.Open(serial); break; }
                    catch (UsbPortBusyException) { wait = "state.busy"; }
                    catch (UsbGoneException) { wait = "state.unplugged"; }
                    catch (IOException ex)
                    {
                        wait = "state.busy";
                        Log.Warn($"job {r.Id}: cannot open {serial}: {ex.Message}");
                    }
                }
                // The serial being waited on is stored on the job as soon as one is known, so the
                // list can show which printer the job waits for.
                if (r.PrinterSerial != serial && serial.Length > 0)
                    r.PrinterSerial = serial;
                Set(r, JobState.Queued, wait);
                // A cancel ends the delay early; the loop's top then sees the cancel and finishes
                // the job as canceled, or leaves it queued when the app closes.
                try { Task.Delay(_s.WaitStep, ct).Wait(ct); }
                catch (OperationCanceledException) { /* re-check cancellation at the loop's top */ }
            }
            r.PrinterSerial = serial;
            // Each printing counts its own sent pages from zero; Progress stores only pages beyond
            // StartAt.
            r.PagesSent = 0;   // what crossed the cable this time, not the last time

            Set(r, JobState.Rendering, "");
            Log.Info($"job {r.Id}: printing on {serial} from page {r.StartAt + 1}");
            try
            {
                byte[] bytes;
                try { bytes = File.ReadAllBytes(r.File); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    Finish(r, JobState.Failed, "job.nofile", ex.Message);
                    return;
                }

                var renderer = new PageRenderer(_s._config.RenderOptions);
                var pj = new PrintJob(link, renderer, m => Log.Info($"job {r.Id}: {m}"))
                {
                    SessionFactory = _s.SessionFactory,
                    Render = _s.RenderOverride,
                };
                int resume = r.StartAt;
                var progress = new Progress(this, r, resume);

                var result = pj.Print(bytes, resume, progress, ct);

                // A result with no page count keeps the count the job already had, so a failure
                // before the document opens does not wipe it.
                r.Pages = result.Pages > 0 ? result.Pages : r.Pages;
                // Max keeps the count the progress reports already stored, in case the result
                // reports fewer pages done than the last progress did.
                r.PagesPrinted = Math.Max(r.PagesPrinted, result.PagesDone);
                r.OtherSize |= result.OtherSize;

                switch (result.Outcome)
                {
                    case CaptOutcome.Printed:
                        Finish(r, JobState.Printed, "job.printed", result.Detail);
                        MoveToDone(r);
                        break;
                    case CaptOutcome.Canceled:
                        Finish(r, JobState.Canceled, "job.canceled", result.Detail);
                        break;
                    case CaptOutcome.ServiceError:
                        Finish(r, JobState.Failed,
                            result.ServiceUnit == 1 ? "job.service.laser"
                                : result.ServiceUnit == 0 ? "job.service.fuser"
                                : "job.service",
                            result.Detail);
                        break;
                    case CaptOutcome.LinkLost:
                        Finish(r, JobState.Failed, "job.linklost", result.Detail);
                        break;
                    default:
                        Finish(r, JobState.Failed,
                            result.RenderFailed ? "job.render"
                                : result.Failure switch
                                {
                                    CaptFailure.NeverReady => "job.notready",
                                    CaptFailure.StoppedMoving => "job.stalled",
                                    CaptFailure.HeldTooLong => "job.heldtoolong",
                                    CaptFailure.PageTooLarge => "job.toolarge",
                                    _ => "job.failed",
                                },
                            result.Detail);
                        break;
                }
                Log.Info($"job {r.Id}: {r.MessageKey} - {r.PagesPrinted}/{r.Pages} out ({result.Detail})");
            }
            finally
            {
                link.Dispose();
            }
        }

        /// <summary>A job that printed right through is filed away under the same file name.</summary>
        private void MoveToDone(JobRecord r)
        {
            try
            {
                string path = Path.Combine(_s._done, Path.GetFileName(r.File));
                // A file already in done/ is not moved onto itself; the store is only updated when
                // the path really changes.
                if (!string.Equals(Path.GetFullPath(r.File), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                {
                    // overwrite replaces an older done file of the same name.
                    File.Move(r.File, path, overwrite: true);
                    r.File = path;
                    _s.Jobs.Update(r);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warn($"job {r.Id}: not moved to done: {ex.Message}");
            }
        }

        /// <summary>
        /// Asks the printer for its status and stores it; a printer that is busy or cannot be
        /// reached is recorded as such.
        /// </summary>
        private void DoLook()
        {
            var e = _s.Book.ByNumber(_number);
            // A printer that is unbound or unplugged is not asked, and its last status stays as it
            // was.
            if (e == null || e.Serial.Length == 0 || !_s.IsConnected(e.Serial)) return;
            string serial = e.Serial;

            PrinterLook look;
            if (_s._ports.BusyWithAnotherProgram(serial))
            {
                look = new PrinterLook(serial, true, null, true, DateTime.Now);
            }
            else
            {
                try
                {
                    using var link = _s._ports.Open(serial);
                    var status = new CaptSession(link, null).ReadStatus();
                    look = new PrinterLook(serial, true, status.Condition, false, DateTime.Now);
                    _s.Notices.OnLook(serial, status.Condition);
                }
                catch (UsbPortBusyException)
                {
                    look = new PrinterLook(serial, true, null, true, DateTime.Now);
                }
                catch (Exception ex) when (ex is UsbGoneException or CaptLinkException or IOException)
                {
                    Log.Warn($"usb: status of {serial}: {ex.Message}");
                    // Presence is read again here, since the printer may have gone while it was
                    // being asked.
                    look = new PrinterLook(serial, _s.IsConnected(serial), null, false, DateTime.Now);
                }
            }
            var old = _s.Look(serial);
            _s._looks[serial] = look;
            // Only a status that changes what the window says is worth a list refresh.
            if (old?.Condition != look.Condition || old?.Busy != look.Busy
                || old?.Present != look.Present)
                _s.PrintersChanged?.Invoke();
        }

        public void Dispose()
        {
            // The stop comes first so the loop exits, then every job's source is canceled so a
            // running printing ends too.
            _stop.Cancel();
            foreach (var cts in _cancels.Values) cts.Cancel();
            _queue.CompleteAdding();
            _wake.Release();
            // The wait has a limit, so a printer that does not respond cannot hold Dispose
            // forever.
            try { _loop.Wait(TimeSpan.FromSeconds(5)); } catch { }
        }

        /// <summary>Stores a printing's progress when it changes.</summary>
        private sealed class Progress : IProgress<CaptProgress>
        {
            private readonly PrintService _s;
            private readonly JobRecord _r;
            private readonly int _startAt;

            public Progress(Worker w, JobRecord r, int startAt)
            { _s = w._s; _r = r; _startAt = startAt; }

            public void Report(CaptProgress p)
            {
                bool dirty = false;
                if (_r.Pages != p.Pages) { _r.Pages = p.Pages; dirty = true; }
                // PagesPrinted never goes down, so a late or smaller report cannot undo pages
                // already recorded as out, and Continue resumes from the highest count seen.
                int done = Math.Max(_r.PagesPrinted, p.PagesDone);
                if (done != _r.PagesPrinted) { _r.PagesPrinted = done; dirty = true; }
                // PagesSent counts from the first page of this printing, not of the file: resuming
                // at page 4 with the printer reporting 6 sent stores 2. It is kept at zero or
                // more.
                int sent = Math.Max(0, p.PagesSent - _startAt);
                if (sent != _r.PagesSent) { _r.PagesSent = sent; dirty = true; }

                var state = p.Phase switch
                {
                    CaptPhase.Held => JobState.Held,
                    CaptPhase.Printing => JobState.Printing,
                    CaptPhase.Sending => JobState.Sending,
                    _ => JobState.Queued,
                };
                // A condition is shown only while printing or held; in other phases the only key
                // kept is the paused one.
                string key = p.Phase is CaptPhase.Printing or CaptPhase.Held
                    ? NoticeCenter.KeyOf(p.Condition)
                    : p.Condition == CaptCondition.Paused ? "state.paused"
                    : "";
                // The state and its key change together, so a phase with a new condition counts as
                // one change.
                if (state != _r.State || key != _r.StateKey) { _r.State = state; _r.StateKey = key; dirty = true; }

                if (dirty)
                    _s.Jobs.Update(_r);
            }
        }
    }
}
