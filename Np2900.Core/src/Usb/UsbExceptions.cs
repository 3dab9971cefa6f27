namespace Np2900.Core.Usb;

/// <summary>Another program holds the printer's port.</summary>
public sealed class UsbPortBusyException(string message) : IOException(message);

/// <summary>The printer's device is gone: unplugged or switched off.</summary>
public sealed class UsbGoneException(string message) : IOException(message);
