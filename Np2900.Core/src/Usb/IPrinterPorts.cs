using Np2900.Core.Capt;

namespace Np2900.Core.Usb;

// The printer ports of the service host. Printers are identified by their serial.
public interface IPrinterPorts
{
    // Serial numbers of the connected printers.
    IReadOnlyList<string> Connected();
    // Link to one printer.
    ICaptLink Open(string serial);
    // Whether another program holds this printer right now.
    bool BusyWithAnotherProgram(string serial);
}
