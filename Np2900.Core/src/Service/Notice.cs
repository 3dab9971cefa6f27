using Np2900.Core.Capt;

namespace Np2900.Core.Service;

/// <summary>Why a line is in the inbox.</summary>
public enum NoticeKind
{
    Printed,
    NeedsHand,
    Failed,
    NewPrinter
}

/// <summary>One line of the inbox.</summary>
/// <param name="JobName">The job's name, which usually is the file name.</param>
/// <param name="Serial">Printer serial, uppercase.</param>
/// <param name="Key">State key (state.jam…) or a job message key; it decides the wording.</param>
/// <param name="Partial">Failed only: some pages came out before it stopped.</param>
public sealed record Notice(
    long Id,
    DateTime At,
    NoticeKind Kind,
    string JobId,
    string JobName,
    string Serial,
    string PrinterName,
    string Key,
    bool Partial = false)
{
    public bool Seen { get; init; }

    public bool Read { get; init; }

    public NoticeState State { get; init; }

    public DateTime? ResolvedAt { get; init; }
}

/// <summary>
/// The inbox of notices: job outcomes, reminders that need a hand at the
/// printer, and printers newly found by discovery.
/// </summary>
public sealed class NoticeCenter(Func<string, string> printerName)
{
    /// <summary>
    /// Lines kept. The cap is a ceiling, not a target: an open notice is only
    /// cut for room when every line is open.
    /// </summary>
    public const int Keep = 50;

    private readonly Func<string, string> _printerName = printerName;
    private readonly object _gate = new();

    // Newest first.
    private readonly List<Notice> _all = new();
    /// <summary>
    /// These are the job Ids seen non-terminal since this instance started. A job that first shows
    /// up already terminal gets no Printed or Failed notice.
    /// </summary>
    private readonly HashSet<string> _alive = [];
    /// <summary>
    /// Ids come from ++_next, so the first is 1. They are unique only within this instance.
    /// </summary>
    private long _next;

    public event Action? Changed;

    /// <summary>The clock behind At/ResolvedAt; a test swaps in its own.</summary>
    public Func<DateTime> Now { get; set; } = () => DateTime.Now;

    /// <summary>
    /// Whether this printer is watched; a notice for a watched printer arrives read.
    /// </summary>
    public Func<string, bool>? Watching { get; set; }

    public IReadOnlyList<Notice> All()
    {
        lock (_gate)
            return _all.ToList();
    }

    public int Unseen
    {
        get
        {
            lock (_gate)
                return _all.Count(n => !n.Seen);
        }
    }

    public int Unread
    {
        get
        {
            lock (_gate)
                return _all.Count(n => !n.Read);
        }
    }

    /// <summary>Marks everything currently listed as seen.</summary>
    public void MarkAllSeen() =>
        Mutate(() =>
        {
            var any = false;
            for (int i = 0; i < _all.Count; i++)
                if (!_all[i].Seen)
                {
                    _all[i] = _all[i] with { Seen = true };
                    any = true;
                }
            return any;
        });

    public void MarkRead(long id) =>
        Mutate(() =>
        {
            var i = _all.FindIndex(n => n.Id == id);
            if (i < 0 || _all[i].Read)
                return false;
            // Reading implies seeing, so Unseen never counts a read notice.
            _all[i] = _all[i] with { Read = true, Seen = true };
            return true;
        });

    public void MarkAllRead() =>
        Mutate(() =>
        {
            var any = false;
            for (int i = 0; i < _all.Count; i++)
                if (!_all[i].Read)
                {
                    _all[i] = _all[i] with { Read = true, Seen = true };
                    any = true;
                }
            return any;
        });

    /// <summary>Removes one notice.</summary>
    public void Remove(long id) => Mutate(() => _all.RemoveAll(n => n.Id == id) > 0);

    /// <summary>
    /// Clears everything that isn't open.
    /// </summary>
    public void Clear() =>
        Mutate(() => _all.RemoveAll(n => n.State != NoticeState.Open) > 0);

    private void Mutate(Func<bool> change)
    {
        bool changed;
        // The change runs under the lock, but Changed is raised after it is released, and only
        // when something actually changed.
        lock (_gate)
            changed = change();
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// States that need someone at the printer before it can go on.
    /// </summary>
    public static bool NeedsHand(string key) =>
        key is "state.paper" or "state.jam" or "state.door" or "state.toner" or "state.service";

    public static string KeyOf(CaptCondition? c) =>
        c switch
        {
            CaptCondition.PaperOut => "state.paper",
            CaptCondition.Jam => "state.jam",
            CaptCondition.CoverOpen => "state.door",
            CaptCondition.NoCartridge => "state.toner",
            CaptCondition.ServiceError => "state.service",
            CaptCondition.WaitingInit or CaptCondition.Warming or CaptCondition.PaperReloaded =>
                "state.warmup",
            CaptCondition.Paused => "state.paused",
            _ => "",
        };

    public void OnJob(JobRecord r)
    {
        // Serials are compared uppercase everywhere, so callers may pass any casing.
        var sn = r.PrinterSerial.ToUpperInvariant();
        var changed = false;
        Notice? added = null;
        lock (_gate)
        {
            if (!r.IsTerminal)
            {
                _alive.Add(r.Id);
                // Going again retracts a failure announced for this job.
                changed |= ResolveFailure(r.Id);
                if (NeedsHand(r.StateKey) && sn.Length > 0)
                {
                    // An open reminder for the same printer and state isn't filed twice.
                    if (
                        !_all.Any(n =>
                            n is not null
                            && n.Kind == NoticeKind.NeedsHand
                            && n.State == NoticeState.Open
                            && n.Serial == sn
                            && n.Key == r.StateKey
                        )
                    )
                        added = Make(NoticeKind.NeedsHand, r, sn, r.StateKey) with
                        {
                            State = NoticeState.Open
                        };
                }
                else if (
                    r.State == JobState.Printing
                    && r.StateKey.Length == 0
                    && sn.Length > 0
                )
                    changed |= ResolveHand(sn);
            }
            else
            {
                if (r.State == JobState.Printed && sn.Length > 0)
                    changed |= ResolveHand(sn);
                if (r.MessageKey == "job.dismissed")
                    changed |= ResolveFailure(r.Id);
                // Only once per job: Changed also fires for metadata, and a
                // second look at a terminal job must say nothing.
                if (_alive.Remove(r.Id))
                {
                    if (r.State == JobState.Printed)
                        added = Make(NoticeKind.Printed, r, sn, "");
                    else if (r.State == JobState.Failed)
                        added = Make(
                            NoticeKind.Failed,
                            r,
                            sn,
                            r.MessageKey.Length > 0 ? r.MessageKey : "job.failed"
                        ) with { State = NoticeState.Open, Partial = r.PagesPrinted > 0 };
                }
                // Dismissed/Cancelled: say nothing - the user asked for that.
            }

            if (added is not null)
            {
                // A notice about a watched printer arrives read.
                if (Watching?.Invoke(sn) ?? false)
                    added = added with
                    {
                        Read = true,
                        Seen = true,
                    };
                _all.Insert(0, added);
                // Trim runs after the insert, so the new notice, being at index 0 and open or
                // newest, is never the one cut unless all fifty others are open.
                Trim();
                changed = true;
            }
        }
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// A look at a printer that finds it working resolves its open needs-hand notices.
    /// </summary>
    public void OnLook(string serial, CaptCondition condition)
    {
        if (
            condition is not (CaptCondition.Printing or CaptCondition.Finishing or CaptCondition.Ready or CaptCondition.Warming)
        )
            return;

        bool changed;
        lock (_gate)
        {
            changed = ResolveHand(serial.ToUpperInvariant());
        }
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>
    /// Discovery found a printer. Files nothing while an open notice for the
    /// same printer is still there.
    /// </summary>
    public void OnNewPrinter(string serial)
    {
        var sn = serial.ToUpperInvariant();
        Mutate(() =>
        {
            if (
                _all.Any(n =>
                    n is not null
                    && n.Kind == NoticeKind.NewPrinter
                    && n.State == NoticeState.Open
                    && n.Serial == sn
                )
            )
                return false;
            _all.Insert(
                0,
                new Notice(++_next, Now(), NoticeKind.NewPrinter, "", "", sn, sn, "", false)
                {
                    State = NoticeState.Open
                }
            );
            Trim();
            return true;
        });
    }

    /// <summary>The user answered the finding: keep it, or pull it back out.</summary>
    public void NewPrinterHandled(string serial)
    {
        var sn = serial.ToUpperInvariant();
        bool changed;
        lock (_gate)
        {
            // Only an open notice is resolved. A second call with nothing open returns false and
            // raises nothing.
            changed = Resolve(n => n.Kind == NoticeKind.NewPrinter && n.Serial == sn);
        }
        if (changed)
            Changed?.Invoke();
    }

    /// <summary>A notice answers itself once the printer is in hand again.</summary>
    private bool ResolveHand(string sn) =>
        Resolve(n => n.Kind == NoticeKind.NeedsHand && n.Serial == sn);

    /// <summary>
    /// A job went again or was dismissed: a failure announced for it no longer holds.
    /// </summary>
    private bool ResolveFailure(string jobId) =>
        Resolve(n => n.Kind == NoticeKind.Failed && n.JobId == jobId);
    private bool Resolve(Func<Notice, bool> which)
    {
        var any = false;
        for (int i = 0; i < _all.Count; i++)
            if (_all[i].State == NoticeState.Open && which(_all[i]))
            {
                _all[i] = _all[i] with
                {
                    State = NoticeState.Resolved,
                    ResolvedAt = Now(),
                    Read = true,
                    Seen = true,
                };
                any = true;
            }
        return any;
    }

    /// <summary>
    /// Past the cap, drop the oldest notice that isn't open. When every notice
    /// is open, the oldest one goes.
    /// </summary>
    private void Trim()
    {
        while (_all.Count > Keep)
        {
            // The list is newest first, so the last index that is not open is the oldest one. With
            // all entries open, -1 falls back to the tail of the list.
            var last = _all.FindLastIndex(n => n.State != NoticeState.Open);
            _all.RemoveAt(last >= 0 ? last : _all.Count - 1);
        }
    }

    private Notice Make(NoticeKind kind, JobRecord r, string sn, string key) =>
        new(
            ++_next,
            Now(),
            kind,
            r.Id,
            r.Name,
            sn,
            _printerName(sn),
            key,
            false
        );
}
