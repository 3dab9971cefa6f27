// A stand-in for the USB port of the service host: the NP2900 printers plugged into this
// machine are StubPrinters, which the tests plug in, unplug and mark busy.
using System.Collections.Concurrent;
using Np2900.Core.Capt;
using Np2900.Core.Usb;

namespace Np2900.PrinterStub;

public sealed class StubPorts : IPrinterPorts
{
    private readonly ConcurrentDictionary<string, StubPrinter> _printers = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The printer with this serial, made on first use (not plugged in yet).</summary>
    public StubPrinter Printer(string serial) => _printers.GetOrAdd(serial, s => new StubPrinter(s));

    public StubPrinter Plug(string serial)
    {
        var p = Printer(serial);
        p.Plugged = true;
        return p;
    }

    public IReadOnlyList<string> Connected() =>
        _printers.Values.Where(p => p.Plugged).Select(p => p.Serial).OrderBy(s => s).ToList();

    public ICaptLink Open(string serial)
    {
        if (!_printers.TryGetValue(serial, out var p) || !p.Plugged)
            throw new UsbGoneException($"printer {serial} is not plugged in");
        if (p.Busy)
            throw new UsbPortBusyException($"printer {serial} is held by another program");
        return p.Open();
    }

    public bool BusyWithAnotherProgram(string serial) => _printers.TryGetValue(serial, out var p) && p.Busy;
}
