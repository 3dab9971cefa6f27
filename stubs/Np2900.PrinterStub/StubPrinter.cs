// A stand-in for one NP2900 printer on its USB cable. It reads the CAPT packets by the
// protocol's own numbers (the command word and the length, little-endian, ahead of the payload)
// and answers them the way a printer does, so that a CaptSession runs a job to its end: it
// decodes each page sent to it into its raster (HiScoaDecoder), prints the fired ones one after
// another (each takes a few status reads), and closes the job after the last page and E0A9. A
// cleared jam drops the job until the host re-initializes it and sends the pages again. It keeps
// what it printed for the tests to read. Its clock is its own: Wait moves it on without sleeping.
using System.Buffers.Binary;
using Np2900.Core.Capt;

namespace Np2900.PrinterStub;

/// <summary>One page as the printer decoded it: its 1-bit raster of Lines x LineSize bytes.</summary>
public sealed record StubPage(int LineSize, int Lines, int PaperWidthPx, int PaperHeightPx, byte[] Raster)
{
    /// <summary>Whether the dot at (x, y) of the printable area is black.</summary>
    public bool Dot(int x, int y) => (Raster[y * LineSize + x / 8] & (0x80 >> (x % 8))) != 0;
}

public sealed class StubPrinter
{
    /// <summary>Status reads a fired page takes to come out.</summary>
    public const int ReadsPerPage = 3;

    private readonly object _gate = new();
    private readonly Queue<byte[]> _replies = new();
    private readonly List<StubPage> _pages = [];
    private readonly List<string> _commands = [];
    private readonly Queue<int> _printing = new();   // fired pages, the head one in the body
    private DateTime _now = new(2026, 1, 1, 8, 0, 0);

    // engine state
    private bool _jobOpen;
    private bool _closing;
    private bool _closedRead;          // the job closed; the next read shows gate 10
    private byte _gateByte;
    private byte _seq;
    private ushort _jobCounter;
    private ushort _decoding;
    private ushort _completed;         // pages out since the job was (re-)initialized
    private int _base;                 // pages of the job out before that
    private int _pagesInJob;
    private int _headReads;
    private int _decodedInJob;         // pages decoded in the open job, fired or not
    private int _firedInJob;
    private bool _news;

    // the page being received
    private (int LineSize, int Lines, int W, int H, int[] Offsets)? _params;
    private MemoryStream? _raster;

    // what a test raised
    private CaptCondition? _fault;
    private byte _unit;
    private (int Page, CaptCondition Condition, byte Unit)? _faultAt;
    private int? _unplugAt;

    public StubPrinter(string serial) => Serial = serial.ToUpperInvariant();

    public string Serial { get; }

    public bool Plugged { get; set; }

    /// <summary>Another program holds the printer.</summary>
    public bool Busy { get; set; }

    public DateTime Now { get { lock (_gate) return _now; } }

    /// <summary>Moves the printer's clock on, as time passing at the printer.</summary>
    public void Pass(TimeSpan time)
    {
        lock (_gate) _now += time;
    }

    /// <summary>Pages received and decoded, whole (parameters, raster and C0A4), in order.</summary>
    public IReadOnlyList<StubPage> Pages { get { lock (_gate) return _pages.ToList(); } }

    /// <summary>The command words of every packet received, in order.</summary>
    public IReadOnlyList<string> Commands { get { lock (_gate) return _commands.ToList(); } }

    /// <summary>Pages that came out of the printer.</summary>
    public int PagesOut { get; private set; }

    /// <summary>A job is declared and not closed yet.</summary>
    public bool JobOpen { get { lock (_gate) return _jobOpen; } }

    /// <summary>Jobs the printer closed.</summary>
    public int JobsClosed { get; private set; }

    /// <summary>Raises a condition now (<paramref name="atPage"/> 0), or when page
    /// <paramref name="atPage"/> of a job (1-based) reaches the body. PaperOut, Jam, CoverOpen,
    /// NoCartridge or ServiceError, with the failing unit for the last.</summary>
    public void Raise(CaptCondition condition, int atPage = 0, byte unit = 0)
    {
        lock (_gate)
        {
            if (atPage == 0) { _fault = condition; _unit = unit; _news = true; }
            else _faultAt = (atPage, condition, unit);
        }
    }

    /// <summary>The condition is seen to. A cleared jam takes the jammed sheet out, and the
    /// printer drops the job, the pages not out and its close with it: gate 10 until the host
    /// re-initializes it.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            if (_fault == CaptCondition.Jam && _jobOpen)
            {
                _printing.Clear();
                _headReads = 0;
                _closing = false;
                _gateByte = 0x10;
            }
            _fault = null;
            _faultAt = null;
            _news = true;
        }
    }

    /// <summary>The cable is pulled when page <paramref name="atPage"/> of a job reaches the body.</summary>
    public void UnplugAt(int atPage)
    {
        lock (_gate) _unplugAt = atPage;
    }

    internal ICaptLink Open() => new Link(this);

    private sealed class Link(StubPrinter p) : ICaptLink
    {
        private bool _closed;

        public void Send(ReadOnlySpan<byte> packet)
        {
            Check();
            p.Take(packet.ToArray());
        }

        public byte[] Receive(int max, TimeSpan timeout)
        {
            Check();
            lock (p._gate)
            {
                if (p._replies.Count == 0)
                {
                    p._now += timeout;
                    return null!;
                }
                return p._replies.Dequeue();
            }
        }

        public void Wait(TimeSpan time) => p.Pass(time);

        public DateTime Now => p.Now;

        public void Dispose() => _closed = true;

        private void Check()
        {
            if (_closed) throw new ObjectDisposedException("link");
            if (!p.Plugged) throw new CaptLinkException($"printer {p.Serial} was unplugged");
        }
    }

    private void Take(byte[] packet)
    {
        lock (_gate)
        {
            if (packet.Length < 4 || BinaryPrimitives.ReadUInt16LittleEndian(packet.AsSpan(2)) != packet.Length)
                throw new InvalidDataException($"a packet of {packet.Length} B whose length field does not say so");
            ushort cmd = BinaryPrimitives.ReadUInt16LittleEndian(packet);
            _commands.Add(cmd.ToString("X4"));
            var payload = packet.AsSpan(4);
            switch (cmd)
            {
                case 0xD0A0:        // page parameters: line size, lines, paper size, HiScoa offsets
                    _params = (I16(payload, 0), I16(payload, 1), I16(payload, 2), I16(payload, 3),
                        [I16(payload, 4), I16(payload, 5), I16(payload, 6), I16(payload, 7), I16(payload, 8)]);
                    _raster = new MemoryStream();
                    return;
                case 0xC0A0:        // a frame of the page's compressed raster
                    _raster?.Write(payload);
                    return;
                case 0xC0A4:        // the page is whole: into page memory
                    if (_params is { } pp && _raster is not null)
                    {
                        var raster = HiScoaDecoder.Decode(_raster.ToArray(), pp.LineSize, pp.Lines, pp.Offsets);
                        _pages.Add(new StubPage(pp.LineSize, pp.Lines, pp.W, pp.H, raster));
                        _decoding++;
                        _decodedInJob++;
                        _news = true;
                    }
                    _params = null;
                    _raster = null;
                    return;
                case 0xA0A8:
                    Reply(Status());
                    return;
                case 0xA0A1:
                    Reply(Answer(cmd, 8, r => r[6] = (byte)(_fault == CaptCondition.PaperOut ? 0x00 : 0x40)));
                    return;
                case 0xA2A0:
                    Reply(Answer(cmd, 8, r => r[6] = _seq));
                    return;
                case 0xA2A2:
                    Reply(Answer(cmd, 12, r => r[9] = _unit));
                    return;
                case 0xE0A0:
                    Reply(Answer(cmd, 8, r => r[5] = (byte)(0x88 | (_news ? 1 : 0))));
                    return;
                case 0xE1A1:
                    if (payload[2] == 0x01)
                    {
                        // a new job: its page count, a job counter of its own
                        _jobOpen = true;
                        _closing = false;
                        _closedRead = false;
                        _gateByte = 0;
                        _jobCounter++;
                        _seq++;
                        _pagesInJob = BinaryPrimitives.ReadUInt16LittleEndian(payload);
                        _completed = 0;
                        _base = 0;
                        _decodedInJob = 0;
                        _firedInJob = 0;
                        _printing.Clear();
                    }
                    break;
                case 0xE0A5:
                    // the last step of a re-initialization: a dropped job takes pages again,
                    // counting them from where it stood
                    if (_jobOpen && _gateByte == 0x10)
                    {
                        _gateByte = 0;
                        _base += _completed;
                        _completed = 0;
                        _decodedInJob = 0;
                        _firedInJob = 0;
                    }
                    break;
                case 0xE0A7:        // fire: print the next decoded page
                    if (_jobOpen && _firedInJob < _decodedInJob)
                    {
                        _firedInJob++;
                        _printing.Enqueue(_base + _completed + _printing.Count + 1);
                    }
                    break;
                case 0xE0A9:
                    if (_jobOpen) _closing = true;
                    break;
            }
            Reply(Answer(cmd, 4, _ => { }));
        }
    }

    private static short I16(ReadOnlySpan<byte> p, int i) => BinaryPrimitives.ReadInt16LittleEndian(p[(i * 2)..]);

    private void Reply(byte[] r) => _replies.Enqueue(r);

    /// <summary>A reply of <paramref name="length"/> bytes: the command word and the length, then
    /// the payload <paramref name="fill"/> writes.</summary>
    private static byte[] Answer(ushort cmd, int length, Action<byte[]> fill)
    {
        var r = new byte[length];
        BinaryPrimitives.WriteUInt16LittleEndian(r, cmd);
        BinaryPrimitives.WriteUInt16LittleEndian(r.AsSpan(2), (ushort)length);
        fill(r);
        return r;
    }

    /// <summary>One status read: the engine moves on a step, then reports.</summary>
    private byte[] Status()
    {
        Step();
        _news = false;
        var r = Answer(0xA0A8, 50, _ => { });
        var s = r.AsSpan();
        s[4] = _gateByte;
        s[6] = (byte)(_fault == CaptCondition.ServiceError ? 0x08 : 0x00);
        ushort s3 = (ushort)((_fault == CaptCondition.Jam ? 0x100 : 0) | (_fault == CaptCondition.CoverOpen ? 0x4000 : 0)
            | (_fault == CaptCondition.NoCartridge ? 0x2000 : 0));
        // a jammed sheet stands between the laser scanner and the fuser
        BinaryPrimitives.WriteUInt16LittleEndian(s[14..], (ushort)(_fault == CaptCondition.Jam ? 0x180 : 0));
        BinaryPrimitives.WriteUInt16LittleEndian(s[16..], s3);
        BinaryPrimitives.WriteUInt16LittleEndian(s[18..], _decoding);
        BinaryPrimitives.WriteUInt16LittleEndian(s[20..], (ushort)_printing.Count);
        BinaryPrimitives.WriteUInt16LittleEndian(s[24..], _completed);
        ushort s4 = _fault == CaptCondition.Jam ? (ushort)0x5F : _jobOpen ? (ushort)0x57 : (ushort)0x56;
        BinaryPrimitives.WriteUInt16LittleEndian(s[28..], s4);
        BinaryPrimitives.WriteUInt16LittleEndian(s[30..], (ushort)(_fault == CaptCondition.CoverOpen ? 0x80 : 0));
        BinaryPrimitives.WriteUInt16LittleEndian(s[32..], _jobCounter);
        s[34] = 0x01;
        s[44] = (byte)(_jobOpen ? _pagesInJob : 0);
        BinaryPrimitives.WriteUInt16LittleEndian(s[48..], (ushort)(_base + _completed));
        return r;
    }

    private void Step()
    {
        if (!_jobOpen)
        {
            // the read after the close shows gate 10
            if (_closedRead) _gateByte = 0x10;
            return;
        }
        if (_printing.Count > 0 && _fault is null)
        {
            int page = _printing.Peek();
            if (_headReads == 0)
            {
                // the page reaches the body: a raised fault or a pulled cable strikes now
                if (_faultAt is { } f && f.Page == page)
                {
                    _fault = f.Condition;
                    _unit = f.Unit;
                    _faultAt = null;
                    return;
                }
                if (_unplugAt == page)
                {
                    // the host is gone: the printer drops its job
                    _unplugAt = null;
                    Plugged = false;
                    _jobOpen = false;
                    _closing = false;
                    _printing.Clear();
                    return;
                }
            }
            if (++_headReads >= ReadsPerPage)
            {
                _printing.Dequeue();
                _headReads = 0;
                _completed++;
                PagesOut++;
                _news = true;
            }
        }
        if (_closing && _printing.Count == 0)
        {
            _jobOpen = false;
            _closing = false;
            _closedRead = true;
            JobsClosed++;
        }
    }
}
