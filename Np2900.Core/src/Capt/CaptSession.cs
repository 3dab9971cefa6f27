using System.Buffers.Binary;

namespace Np2900.Core.Capt;

/// <summary>
/// One print job through the printer's own engine.
///
/// The printer decodes the driver's compressed stream into its page memory and
/// prints it itself; this host never rasterizes. The document is already
/// <c>Pages</c> pages and the job is declared as that number. The host sends up
/// to two pages ahead of the last fired one, as long as the unfired pages fit the
/// ring budget, and fires a page once <c>Decoding - decoding-base</c> shows it
/// decoded. When the printer drops the job after a fault, the pages are re-sent
/// from the count the printer reached.
/// </summary>
public sealed class CaptSession
{
    private readonly ICaptLink _link;
    private readonly Action<string> _log;

    private long _bytes;
    private CaptStatus _st;                 // last A0A8
    private byte[] _a0a1;

    private int _pages;                     // pages in this job
    private byte _seq;

    private bool _declared;                 // E1A1 was sent - the job is on the printer
    private int _done;                      // pages complete, whole job
    private int _scopeFirst;                // first job page of the open scope; 0 when none
    private int _fired;                     // pages fired in the open scope
    private int _sentInScope;               // pages sent in the open scope
    private int _decBase;                   // decoding count when the scope opened
    private bool _finalized;
    private bool _settled;                  // a setup settle was sent (setup failures)
    private bool _jamAsked;                 // 1A2/25 was asked - the page is queued for retry
    private bool _jamRedeclared;            // a jammed page was redeclared (1A2/30)
    private DateTime _lastStatus = DateTime.MinValue;

    private readonly Dictionary<int, CaptPageData> _cache = new(); // keeps a sent scope page so a fault can re-send it
    private readonly Dictionary<int, long> _inRing = new();        // page → compressed size, unfired ring pages
    private bool _settleArmed = true;      // re-armed when the printer clears a fault
    private byte _serviceUnit = 0xFF;

    /// <summary>Pages one job carries at most: the count goes out in the job header.</summary>
    public const int MaxPages = 255;

    public TimeSpan ReplyTimeout { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan PollInterval { get; init; } = TimeSpan.FromMilliseconds(150);
    public TimeSpan StatusInterval { get; init; } = TimeSpan.FromSeconds(1);
    public long RingBudget { get; init; } = 1_450_000;
    public TimeSpan StallLimit { get; init; } = TimeSpan.FromMinutes(5);
    public TimeSpan HoldLimit { get; init; } = TimeSpan.FromHours(2);

    public CaptSession(ICaptLink link, Action<string>? log = null)
    {
        _link = link;
        _log = log ?? (_ => { });
    }

    // ------------------------------------------------------------ transfer

    /// <summary>Sends one command; unless it is a send-without-reply, reads the reply in full.</summary>
    private byte[] Cmd(byte[] packet, bool reply = true)
    {
        _link.Send(packet);
        _bytes += packet.Length;
        if (!reply) return null!;

        // Up to four replies are read per command; each mismatched one is logged and dropped, and
        // the fifth failure of step ends the link.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            byte[]? first = _link.Receive(512, ReplyTimeout);
            if (first == null)
                throw new CaptLinkException(
                    $"no reply to {CaptPackets.Name(packet)} within {ReplyTimeout.TotalSeconds:0} s");
            if (first.Length < 4)
                throw new CaptLinkException($"short reply ({first.Length} B) to {CaptPackets.Name(packet)}");

            // Bytes 2-3 of the first chunk carry the whole reply length, little-endian; reading
            // stops once that many bytes are in, so a reply split over several transfers is
            // joined.
            int total = BinaryPrimitives.ReadUInt16LittleEndian(first.AsSpan(2));
            // The capacity takes the larger of the declared total and the first chunk, since a
            // first chunk may already run past a short declared length.
            var received = new List<byte>(Math.Max(total, first.Length));
            received.AddRange(first);
            while (received.Count < total)
            {
                byte[]? more = _link.Receive(512, ReplyTimeout);
                if (more == null)
                    throw new CaptLinkException(
                        $"the reply to {CaptPackets.Name(packet)} stopped after {received.Count} of {total} B");
                if (more.Length == 0)
                    throw new CaptLinkException("empty transfer inside the reply to " + CaptPackets.Name(packet));
                received.AddRange(more);
            }

            byte[] whole = received.ToArray();
            // A reply that is not the one asked for was left in the pipe by an earlier
            // exchange; skip it rather than let it sit one-off for every reply after.
            if (whole[0] == packet[0] && whole[1] == packet[1])
                return whole;
            _log($"capt: stale reply {CaptPackets.Name(whole)} while waiting for {CaptPackets.Name(packet)} - skipped");
        }
        throw new CaptLinkException("the reply to " + CaptPackets.Name(packet) + " never came (out of step)");
    }

    /// <summary>Reads off anything still sitting in the pipe, so the first reply read is the right one.</summary>
    private void Drain()
    {
        // At most 32 leftover transfers are thrown away, so a printer that keeps talking cannot
        // hold the drain forever.
        for (int i = 0; i < 32; i++)
        {
            byte[]? extra = _link.Receive(512, TimeSpan.FromMilliseconds(60));
            if (extra == null || extra.Length == 0) return;
        }
    }

    private CaptStatus Status()
    {
        // Every status read replaces _st and stamps _lastStatus, which the page loop uses to
        // decide when the status has gone stale.
        _st = new CaptStatus(Cmd(CaptPackets.A0A8));
        _lastStatus = _link.Now;
        return _st;
    }

    /// <summary>
    /// The status block asked for on every print - the 0xA0 engine status
    /// and the 0xA1 printer status.
    /// </summary>
    private void Statuses()
    {
        Status();
        _a0a1 = Cmd(CaptPackets.A0A1);
    }

    /// <summary>The printer's heartbeat byte; 0x88 when the reply is too short to carry one.</summary>
    private byte Beat()
    {
        byte[] r = Cmd(CaptPackets.E0A0);
        // A null result or a reply of five bytes or fewer yields 0x88, whose bit 0 is clear, so a
        // short heartbeat never forces a status read by itself.
        if (r == null || r.Length <= 5) return 0x88;
        return r[5];
    }

    /// <summary>Re-initializes the printer's job engine.</summary>
    private void ReInit()
    {
        Cmd(CaptPackets.E0A3);
        Cmd(CaptPackets.E0A2);
        Cmd(CaptPackets.E0A4);
        Cmd(CaptPackets.E0A5);
    }

    // ------------------------------------------------------------ public API

    /// <summary>A point-in-time read of the printer for the status window.</summary>
    public CaptSnapshot ReadStatus()
    {
        Statuses();
        return new CaptSnapshot(_st, _a0a1);
    }

    /// <summary>
    /// Prints a job of <paramref name="pages"/> pages. <paramref name="getPage"/> fetches
    /// one page, raising <see cref="CaptPageTooLargeException"/> or
    /// <see cref="CaptPageUnavailableException"/> when it cannot.
    /// Blocks until every page is out, or until the job fails.
    /// </summary>
    public CaptResult Print(int pages, Func<int, CaptPageData> getPage,
        IProgress<CaptProgress>? progress = null, CancellationToken ct = default)
    {
        // The 1..255 range matches the page count going out in the job header; pages outside it
        // throw before anything is sent.
        if (pages < 1 || pages > MaxPages)
            throw new ArgumentOutOfRangeException(nameof(pages), "a CAPT job carries 1..255 pages");
        _pages = pages;
        try
        {
            return Run(getPage, progress, ct);
        }
        catch (CaptLinkException ex)
        {
            _log("capt: link lost: " + ex.Message);
            return Result(CaptOutcome.LinkLost, CaptFailure.None, ex.Message);
        }
        catch (CaptPageTooLargeException ex)
        {
            _log("capt: " + ex.Message);
            // the declared job still holds the printer at 1A25 - release it, or the
            // next job is refused as busy
            try { if (_declared) CancelOnBoard(); } catch (CaptLinkException) { }
            return Result(CaptOutcome.Failed, CaptFailure.PageTooLarge, ex.Message);
        }
        catch (CaptPageUnavailableException ex)
        {
            _log("capt: " + ex.Message);
            // same release as the too-large case - the job declared before the
            // supplier failed must not keep the printer at 1A25
            try { if (_declared) CancelOnBoard(); } catch (CaptLinkException) { }
            return Result(CaptOutcome.Failed, CaptFailure.PageUnavailable, ex.Message);
        }
    }

    private void Report(IProgress<CaptProgress>? p, CaptPhase phase, CaptCondition? cond = null)
    {
        // The sent count is capped at _pages, so the scope offset plus pages sent never reports
        // more than the job holds.
        p?.Report(new CaptProgress(phase, Math.Min(_pages, _scopeFirst + _sentInScope), _done, _pages, cond, _bytes));
    }

    private CaptPhase Moving => _fired > 0 || _done > 0 ? CaptPhase.Printing : CaptPhase.Sending;

    private CaptResult Run(Func<int, CaptPageData> getPage, IProgress<CaptProgress>? progress, CancellationToken ct)
    {
        // A print an earlier client left open is a job still on the printer that
        // refuses 1A25; it is canceled first, after which the printer is idle and
        // the job below is declared and sent the same as any.
        Drain();
        // Anything left in the pipe is drained first, so this first command reads its own reply
        // and not a stale one.
        Cmd(CaptPackets.A1A1);
        Statuses();
        var lastProgress = _link.Now;
        int recover = 0;
        int polls = 0;

        // ---- wait for idle and dry, cancelling whatever the printer still holds
        while (true)
        {
            if (ct.IsCancellationRequested) return Result(CaptOutcome.Canceled, CaptFailure.None, "canceled before it started");
            CaptCondition c = _st.Condition(_a0a1);
            if (c == CaptCondition.ServiceError) return Service(progress);

            // At most three cancels are tried on a leftover job; after that the loop stops
            // cancelling and waits it out under HoldLimit.
            if (_st.JobActive && _st.JobCounter != 0 && recover < 3)
            {
                _log($"capt: a job is still open on the printer ({_st}) - canceling it");
                recover++;
                Cmd(CaptPackets.E1A2Suspend);
                Cmd(CaptPackets.E1A1(_st.PagesInJob, 0x04, 1, _link.Now.ToUniversalTime()));
                Cmd(CaptPackets.E0A9(_st.JobCounter));
            }
            else
            {
                // S4 57 is "job active" but it also freezes on a job that will not move.
                // S3 4096 is the warm-up and dominates the head of S4, so it is read as
                // warming first.
                bool dryer = (_st.Gate & 0x02) != 0 || _st.S4 is 93 or 95;
                // While the dryer bits or any S3 condition stand, the printer is still warming and
                // the job is not declared yet.
                if (dryer || _st.S3 != 0)
                {
                    Report(progress, CaptPhase.Waiting, c == CaptCondition.Ready ? CaptCondition.Warming : c);
                    if (_link.Now - lastProgress > HoldLimit) return Result(CaptOutcome.Failed, CaptFailure.NeverReady, "the printer did not become ready");
                }
                else if (!_st.IsIdle || _st.S1 != 0x04)
                {
                    // A printer neither idle nor fixing leaves the wait at once, unless a job
                    // stays open after three cancels.
                    if (!_st.JobActive || recover < 3)
                        break;
                    // the job stayed open through every cancel - wait it out
                    Report(progress, CaptPhase.Waiting, c);
                    if (_link.Now - lastProgress > HoldLimit) return Result(CaptOutcome.Failed, CaptFailure.NeverReady, "the printer kept a job open");
                }
            }
            // The first 20 waits poll every 300 ms; after that the loop backs off to
            // StatusInterval.
            _link.Wait(polls < 20
                ? TimeSpan.FromMilliseconds(300)
                : StatusInterval);
            Statuses();
            polls++;
        }

        // ---- declare the job
        _seq = (Cmd(CaptPackets.A2A0(0)) is { Length: > 6 } a2) ? a2[6] : (byte)1;
        Cmd(CaptPackets.E1A1(_pages, 0x01, _seq, _link.Now.ToUniversalTime())); // job/page count + seq
        Cmd(CaptPackets.E1A2Zero);                                         // mode 0 - the container default
        Cmd(CaptPackets.E0A6);                                             // job declared
        // From here on, any failure path must close the job on the printer, or the printer stays
        // busy for the next client.
        _declared = true;
        _log($"capt: job declared, {_pages} page(s), seq {_seq}");
        Report(progress, CaptPhase.Sending);

        // ---- the page loop
        if (!StartScope(progress, ct))
        {
            return ct.IsCancellationRequested ? Cancel(progress) : Result(CaptOutcome.Failed, CaptFailure.NotUnlocked, "the printer did not open the job");
        }

        var lastMove = _link.Now;
        var startedAt = _link.Now;
        DateTime? heldSince = null;
        (int, int, int) lastOut = (-1, -1, -1);
        bool jobEndSeen = false;

        while (true)
        {
            if (ct.IsCancellationRequested) return Cancel(progress);

            // send what the ring has room for, unless a fault stands or the job is closed
            if (!InFault && !_finalized) SendPages(getPage, progress);

            // a beat with bit 0 set, or a status gone stale, calls for a fresh read;
            // once the job is closing the status is read more often
            byte beat = Beat();
            bool closing = _finalized && (_st.IsIdle || jobEndSeen);
            if ((beat & 0x01) != 0 || _link.Now - _lastStatus >= (closing ? TimeSpan.FromMilliseconds(300) : StatusInterval))
                Statuses();
            CaptStatus st = _st;
            CaptCondition cond = st.Condition(_a0a1);
            if (cond == CaptCondition.ServiceError) return Service(progress);
            if (st.NeedsSettle)
            {
                // The settle fires once per fault; NeedsSettle must clear, which re-arms it,
                // before another settle can go out.
                if (_settleArmed)                       // fault onset (rising edge, once per fault)
                {
                    _log($"capt: fault onset ({st}) - settling");
                    // A job counter of 0 is sent as 1, so the header never carries a zero job
                    // number.
                    Cmd(CaptPackets.A2A0((byte)Math.Max(1, (int)st.JobCounter)));
                    Cmd(CaptPackets.E1A1(_pages, 0x02, _seq, _link.Now.ToUniversalTime()));
                    Cmd(CaptPackets.E0A6);
                    ReInit();
                    Cmd(CaptPackets.E1A2PaperSettle);
                    Cmd(CaptPackets.E0A6);
                    _settled = true;
                    _settleArmed = false;                // no re-fire while this fault lasts
                    Statuses();
                    continue;
                }
            }
            else
                _settleArmed = true;                    // fault gone - a later fault may settle again

            if (st.IsJam)
            {
                // a jam is asked once, and the printer expels the sheet itself; a sheet
                // jammed between laser scanner and fuser also needs the job redeclared once
                if (!_jamAsked)
                {
                    Cmd(CaptPackets.A2A1);
                    _jamAsked = true;
                    _log("capt: paper jam");
                }
                if (st.JamMid && !_jamRedeclared)
                {
                    Cmd(CaptPackets.A2A0((byte)Math.Max(1, (int)st.JobCounter)));
                    Cmd(CaptPackets.E1A1(_pages, 0x02, _seq, _link.Now.ToUniversalTime()));
                    _jamRedeclared = true;
                }
            }
            // On a resume the printer restarts its own count, so _done is fixed first and the new
            // scope starts at _done.
            if (st.ResumeFrame && _declared)
            {
                // gate 10 with no hold, a job counter and clear conditions: the printer
                // dropped the job and reset its page count - account what it printed,
                // then re-send the job's own pages from there
                AccountScope(st);
                _log($"capt: the printer resumes the job ({_done} of {_pages} out) - re-sending from page {_done + 1}");
                Cmd(CaptPackets.E1A2Zero);
                if (!StartScope(progress, ct))
                    return ct.IsCancellationRequested ? Cancel(progress) : Result(CaptOutcome.Failed, CaptFailure.NotUnlocked, "the printer did not resume the job");
                // the movement watchdog runs from this point, or the time spent
                // opening the scope would trip the stall check and lose the job
                heldSince = null;
                lastMove = _link.Now;
                continue;
            }
            if (CaptStatus.NeedsPerson(cond) || cond == CaptCondition.PaperReloaded ||
                (cond == CaptCondition.Warming && (InFault || st.Gate is 0x02 or 0x12)))
            {
                // heldSince is kept across every poll of one hold and cleared once the hold ends,
                // so HoldLimit times one unbroken hold.
                heldSince ??= _link.Now;
                if (_link.Now - heldSince.Value > HoldLimit)
                    return Result(CaptOutcome.Failed, CaptFailure.HeldTooLong, $"the printer waited too long ({cond})");
                Report(progress, CaptPhase.Held, cond);
                _link.Wait(PollInterval);
                continue;
            }
            // the movement watchdog does not count the time held
            if (heldSince is { } held) lastMove += _link.Now - held;
            heldSince = null;

            int compl = st.Completed;
            if (_scopeFirst + compl > _done)
            {
                // Example: scope starting at page 3 with Completed 2 gives _done 5, capped at
                // _pages.
                _done = Math.Min(_pages, _scopeFirst + compl);
                // printed pages leave the unfired ring
                foreach (int k in _inRing.Keys.Where(k => k < _done).ToList())
                {
                    _inRing.Remove(k);
                    _cache.Remove(k);
                }
            }

            ushort dec = st.Decoding, pc = st.PrintingCount;
            var outp = (dec, pc, compl);
            // Any change in decoded, painting or completed counts counts as movement for the stall
            // watchdog.
            if (outp != lastOut)
            {
                lastOut = outp;
                lastMove = _link.Now;
            }

            // Example: decoding base 10, Decoding 12 and one page fired gives 2 > 1, so page two
            // of the scope fires, but only if it was already sent.
            if (!_finalized && st.Decoding - _decBase > _fired && _fired < _sentInScope && st.Gate != 0x10)
            {
                _fired++;
                Cmd(CaptPackets.Fire(_fired));
                _log($"capt: FIRE page {_scopeFirst + _fired} (scope #{_fired})");
                lastMove = _link.Now;
                // After the last page fires the job is closed, _finalized stops further sends, and
                // the loop only waits for the printer to end the job.
                if (_scopeFirst + _fired >= _pages)
                {
                    // last page delivered - fire frame; job counter = printer own
                    Cmd(CaptPackets.E1A1(_pages, 0x06, _seq, _link.Now.ToUniversalTime()));
                    Cmd(CaptPackets.E0A9(Math.Max(1, (int)st.JobCounter)));
                    _finalized = true;
                }
            }

            // the counts say the whole job is out - but "all pages done" is also
            // the reading on a board that merely warms up and then idles again.
            if (_finalized && _done >= _pages && st.IsIdle && st.PagesInJob == 0)
            {
                if (st.S1 == 0x04)                       // 04: still fixing - wait the job out
                    jobEndSeen = true;
                else if (st.S1 == 0x00)                       // 00 = closed
                {
                    // After the close, status is polled up to 8 times, 200 ms apart, for gate 10;
                    // the job counts as printed either way.
                    for (int i = 0; i < 8 && Status().Gate != 0x10; i++)
                        _link.Wait(TimeSpan.FromMilliseconds(200));
                    Report(progress, CaptPhase.Printing);
                    _log($"capt: job closed, {_done} page(s)");
                    return Result(CaptOutcome.Printed, CaptFailure.None, $"{_done} page(s) printed");
                }
            }

            // Until the first page fires or completes, the time is warm-up and only HoldLimit
            // applies, not StallLimit.
            if (_fired == 0 && _done == 0)
            {
                if (_link.Now - startedAt > HoldLimit)
                    return Result(CaptOutcome.Failed, CaptFailure.NeverReady, "the printer never started the job");
                lastMove = _link.Now;            // still warming up - not a stall
            }
            else if (_link.Now - lastMove > StallLimit)
                return Result(CaptOutcome.Failed, CaptFailure.StoppedMoving, $"the printer stopped moving ({_done} of {_pages} out)");

            Report(progress, Moving, st.Held == 1 ? CaptCondition.Paused : cond);
            _link.Wait(PollInterval);
        }
    }

    /// <summary>
    /// One setup settle per fault - set by a fired settle, cleared by the printer
    /// itself: once it stops reporting the fault, the next fault may settle again.
    /// 1A2/40 or /20 repeated inside a standing fault is never sent.
    /// </summary>
    private bool InFault => _settled || _jamAsked;

    // ------------------------------------------------------------ page scopes

    /// <summary>
    /// Opens a page scope and waits for the printer to take the job; a printer
    /// standing at gate 10 with no hold is re-initialized on the way.
    /// </summary>
    private bool StartScope(IProgress<CaptProgress>? progress, CancellationToken ct)
    {
        // A new scope resets every fault and fire flag, and counts its pages from the pages
        // already complete.
        _settled = false;
        _jamAsked = false;
        _jamRedeclared = false;
        _settleArmed = true;
        _fired = 0;
        _sentInScope = 0;
        _finalized = false;
        _scopeFirst = _done;
        _inRing.Clear();
        var startedAt = _link.Now;

        int polls = 0;
        while (true)
        {
            if (ct.IsCancellationRequested) return false;
            Statuses();
            if (_st.IsService) return false;
            // Gate 10 with no hold re-initializes the engine on every pass until the printer
            // reaches gate 0 with a job active.
            if (_st.Gate == 0x10 && _st.Held == 0)
            {
                ReInit();
            }
            else if (_st.Gate == 0x00 && _st.JobActive)
                break;
            else
            {
                CaptCondition c = _st.Condition(_a0a1);
                Report(progress, CaptPhase.Held,
                    (_st.Gate == 0x02 && c == CaptCondition.Ready) ? CaptCondition.Warming : c);
            }

            if (_link.Now - startedAt > HoldLimit) return false;
            // The first 20 waits poll every 50 ms so the scope opens quickly; after that they poll
            // every 300 ms.
            _link.Wait(polls < 20
                ? TimeSpan.FromMilliseconds(50)
                : TimeSpan.FromMilliseconds(300));
            polls++;
        }

        // Fire decisions are measured against this base, because the decoding counter does not
        // restart at zero for a scope.
        _decBase = _st.Decoding;
        _log($"capt: scope open at page {_scopeFirst + 1} (decoding base {_decBase})");
        return true;
    }

    /// <summary>Counts pages the printer finished since the scope opened.</summary>
    private void AccountScope(CaptStatus st)
    {
        int compl = st.Completed;
        if (_scopeFirst + compl > _done) _done = Math.Min(_pages, _scopeFirst + compl);
        // PerPageDone is taken only between _done and _pages, so a stale or out-of-range mark
        // never moves the count back or past the job.
        if (st.PerPageDone > _done && st.PerPageDone <= _pages) _done = st.PerPageDone;
    }
    // ------------------------------------------------------------ page send

    /// <summary>
    /// Sends the scope's pages up to two ahead of the last fired one, as long as
    /// the unfired pages fit the ring budget. A page larger than the whole budget
    /// fails the job.
    /// </summary>
    private void SendPages(Func<int, CaptPageData> getPage, IProgress<CaptProgress>? progress)
    {
        int scopePages = _pages - _scopeFirst;
        // Example: with 1 page fired, pages go out until 3 have been sent in the scope, two ahead
        // of the last fired page.
        while (_sentInScope < scopePages && _sentInScope < _fired + 2)
        {
            int page = _scopeFirst + _sentInScope;
            // A cached page is re-sent from the cache after a resume instead of being fetched
            // again from the supplier.
            if (!_cache.TryGetValue(page, out var data))
            {
                Report(progress, Moving);
                data = getPage(page);
                _cache[page] = data;
            }

            long size = data.Compressed.Length;
            if (size > RingBudget)
                throw new CaptPageTooLargeException(
                    $"page {page + 1} is too large for the printer's memory ({size:N0} B compressed)");
            long inRing = _inRing.Values.Sum();
            // The first unfired page is always sent if it fits the whole budget alone; only later
            // pages wait for room in the ring.
            if (_sentInScope > _fired && inRing + size > RingBudget) return;

            Cmd(data.Page.PageParams(), false);
            foreach (byte[] frame in CaptPackets.Raster(data.Compressed))
                Cmd(frame, false);
            Cmd(CaptPackets.C0A4, false);
            _inRing[page] = size;
            _sentInScope++;
            _log($"capt: page {page + 1} sent ({size:N0} B, {data.Page.Paper})");
            Report(progress, Moving);
        }
    }

    private CaptResult Result(CaptOutcome outcome, CaptFailure failure, string detail) =>
        new CaptResult(outcome, failure, _done, _scopeFirst + _fired, _serviceUnit, _bytes, detail);

    private CaptResult Service(IProgress<CaptProgress>? progress)
    {
        // ask the printer which unit failed
        try
        {
            byte[]? r = Cmd(CaptPackets.A2A2);
            // The failing unit is byte 9 of the reply; _serviceUnit stays 0xFF when the reply is
            // too short or the link fails.
            if (r != null && r.Length > 9) _serviceUnit = r[9];
        }
        catch (CaptLinkException)
        {
        }
        Report(progress, CaptPhase.Held, CaptCondition.ServiceError);
        _log($"capt: service error (unit {_serviceUnit:X2})");
        string unit = _serviceUnit switch { 0x00 => "fuser unit", 0x01 => "laser/scanner unit", _ => "unknown unit" };
        return Result(CaptOutcome.ServiceError, CaptFailure.None, unit);
    }

    // ------------------------------------------------------------ cancel

    private CaptResult Cancel(IProgress<CaptProgress>? progress)
    {
        _log("capt: canceling");
        if (!_declared) return Result(CaptOutcome.Canceled, CaptFailure.None, "canceled");
        CancelOnBoard(progress);
        return Result(CaptOutcome.Canceled, CaptFailure.None,
            _done > 0 ? $"canceled; {_done} page(s) were already out" : "canceled");
    }

    /// <summary>
    /// Stops the declared job on the printer: lets a jammed sheet out, suspends,
    /// waits for the sheet already in the body to complete, then closes the job
    /// and waits for the printer to read closed.
    /// </summary>
    private void CancelOnBoard(IProgress<CaptProgress>? progress = null)
    {
        Statuses();

        CaptCondition c;
        int i;
        DateTime ts;

        // A jam is handled before suspending, because a sheet the printer still holds blocks the
        // job from closing.
        if (_st.IsJam && !_jamRedeclared)
            //the printer holds the sheet out until 1A2/25 - ask it to expel the page
        {
            if (!_jamAsked) 
            {
                Cmd(CaptPackets.A2A1);
                _jamAsked = true;
            }
            //wait the expulsion out, redeclaring once if the sheet sits between
            //scanner and fuser
            for (i = 0; i < 50 && _st.IsJam && !_jamRedeclared; i++)
            {
                if (_st.JamMid) 
                {
                    Cmd(CaptPackets.A2A0((byte)Math.Max(1, (int)_st.JobCounter)));
                    Cmd(CaptPackets.E1A1(_pages, 0x02, _seq, _link.Now.ToUniversalTime()));
                    _jamRedeclared = true;
                    break;
                }
                _link.Wait(TimeSpan.FromMilliseconds(200));
                Statuses();
            }
        }

        c = _st.Condition(_a0a1);
        if (c == CaptCondition.CoverOpen)
            Cmd(CaptPackets.E1A2Suspend);                          // mid-job suspend so the page can complete

        if (!InFault && c is not (CaptCondition.PaperOut or CaptCondition.Paused or >= CaptCondition.PaperReloaded))
        {
            Cmd(CaptPackets.E1A2Suspend);

            //the printer completes the sheet it is in, then parks mid-job
            ts = _link.Now + TimeSpan.FromSeconds(90);
            while (_link.Now < ts)
            {
                Statuses();
                int pcomp = _st.Completed;
                if (_scopeFirst + pcomp > _done)
                    _done = Math.Min(_pages, _scopeFirst + pcomp);
                // The wait ends once every fired page is complete and S1 no longer reads 0x84.
                if (pcomp >= _fired && _st.S1 != 0x84) break;
                Report(progress, CaptPhase.Printing);
                _link.Wait(TimeSpan.FromMilliseconds(300));

            }
        }
        Cmd(CaptPackets.E1A1(_pages, 0x04, _seq, _link.Now.ToUniversalTime()));                       // close header
        Cmd(CaptPackets.E0A9(Math.Max(1, (int)_st.JobCounter)));        // endJob
        // The close is confirmed for at most 12 reads 300 ms apart, about 3.6 s; the cancel
        // returns either way.
        for (i = 0; i < 12; i++)
        {
            if (Status().Gate == 0x10 || (_st.IsIdle && _st.S1 == 0x00)) break;
            _link.Wait(TimeSpan.FromMilliseconds(300));
        }
    }
}
