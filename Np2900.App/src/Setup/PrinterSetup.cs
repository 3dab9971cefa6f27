using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;
using Np2900.Core.Service;
using Np2900.Core.Spooler;

namespace Np2900.App.Setup;

internal static class PrinterSetup
{
    public static bool IsElevated()
    {
        using var id = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "LANTEBEX NP2900 Driver";

    const string InnerPrinter = "Microsoft Print To PDF";

    /// <summary>the comment every queue we create carries</summary>
    static string Comment => "LANTEBEX NP2900 - USB";

    /// <summary>create the Everyone-writable tree, book printer 1 when the book is empty, and
    /// make sure every booked printer has its queue on top of Microsoft Print To PDF
    /// (reinstall, repair - never removes anything an admin added)</summary>
    public static void Install(Action<string> log)
    {
        if (!IsElevated()) throw new InvalidOperationException("install requires administrator rights");
        AppPaths.EnsureDirectories();
        AppPaths.GrantEveryoneModify();
        log($"folder {AppPaths.Root} ready (Everyone: modify)");

        var book = new PrinterBook();
        // On an empty book, printer 1 is added first so a fresh install always ends with at least
        // one queue.
        if (book.All().Count == 0) book.Put(1, AppPaths.QueueName(1));
        foreach (var e in book.All())
            Ensure(e.Number, e.QueueName, log);
    }

    static void Ensure(int n, string queue, Action<string> log)
    {
        var port = AppPaths.PipePort(n);
        // The port is added before the queue check so a queue that lost its port, and a new queue,
        // both find it present.
        Winspool.AddLocalPort(port);
        if (Winspool.PrinterExists(queue))
        {
            // A queue with this name on another port is moved onto our pipe port rather than
            // recreated, which keeps its settings.
            if (!string.Equals(Winspool.PortOf(queue), port, StringComparison.OrdinalIgnoreCase))
            {
                Winspool.SetPort(queue, port);
                log($"printer \"{queue}\": moved onto {port}");
            }
            else log($"printer \"{queue}\" present");
            // A queue that already exists keeps its paper size; only a newly created queue gets
            // A4.
            return;
        }
        Winspool.AddPrinter(queue, port, InnerPrinter, Comment);
        log($"printer \"{queue}\" on \"{InnerPrinter}\", port {port}");
        DefaultA4(queue, log);
    }

    /// <summary>a fresh queue prints A4</summary>
    static void DefaultA4(string queue, Action<string> log)
    {
        try
        {
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -WindowStyle Hidden -Command " +
                "\"Set-PrintConfiguration -PrinterName $env:NP2900_QUEUE -PaperSize A4\"")
            {
                UseShellExecute = false, CreateNoWindow = true
            };
            // The queue name goes in through an environment variable, not the command text, so
            // quotes or $ in a name cannot change the PowerShell command.
            psi.Environment["NP2900_QUEUE"] = queue;
            using var p = Process.Start(psi);
            // After the 15 s timeout without an exit, reading ExitCode throws and the catch below
            // logs it as not set.
            p?.WaitForExit(15000);
            log(p is { ExitCode: 0 } ? $"{queue}: default paper A4" : $"{queue}: default paper A4 not set (exit {p?.ExitCode})");
        }
        catch (Exception e) { log($"{queue}: default paper A4 not set: {e.Message}"); }
    }

    /// <summary>book <paramref name="serial"/> on a new printer <c>LANTEBEX NP2900 N</c> and create its queue</summary>
    public static void AddPrinter(string serial, Action<string> log)
    {
        if (!IsElevated()) throw new InvalidOperationException("adding a printer requires administrator rights");
        var book = new PrinterBook();
        var existing = book.BySerial(serial);
        if (existing is not null) { log($"{serial} already prints through \"{existing.QueueName}\""); return; }

        var n = book.NextNumber();
        var q = AppPaths.QueueName(n);
        // never steal a queue that is not ours: close a gap with (2), (3) like Windows does
        var k = 1;
        // A queue with our name but on another port belongs to something else; the loop tries
        // "(2)", "(3)", … after N until a name is free or already on our port.
        while (Winspool.PrinterExists(q) &&
               !string.Equals(Winspool.PortOf(q), AppPaths.PipePort(n), StringComparison.OrdinalIgnoreCase))
        {
            q = $"{AppPaths.QueueName(n)} ({k + 1})";
            k++;
        }
        Ensure(n, q, log);
        // The book is written only after Ensure succeeds, so a failed queue creation leaves no
        // booking pointing at a missing queue.
        book.Put(n, q, serial);
        log($"\"{q}\" prints to {serial}");
    }

    /// <summary>rename a printer's queue; a name another printer already has is refused</summary>
    public static void RenamePrinter(int n, string newName, Action<string> log)
    {
        if (!IsElevated()) throw new InvalidOperationException("renaming a printer requires administrator rights");
        var book = new PrinterBook();
        var e = book.ByNumber(n) ?? throw new InvalidOperationException($"no printer {n}");
        newName = newName.Trim();
        // Compared after trimming, so a name differing only by surrounding spaces is a no-op.
        if (newName == e.QueueName) return;
        // a case-only change is always allowed
        if (!newName.Equals(e.QueueName, StringComparison.OrdinalIgnoreCase) &&
            Winspool.PrinterExists(newName))
            throw new InvalidOperationException($"a printer named \"{newName}\" already exists");
        // The spooler is renamed first; if it throws, the book still holds the old name that
        // matches the queue.
        Winspool.Rename(e.QueueName, newName);
        book.Rename(n, newName);
        log($"\"{e.QueueName}\" renamed \"{newName}\"");
    }

    /// <summary>remove a printer's queue and port; the last printer is only unbound</summary>
    public static void RemovePrinter(int n, Action<string> log)
    {
        if (!IsElevated()) throw new InvalidOperationException("removing a printer requires administrator rights");
        var book = new PrinterBook();
        var e = book.ByNumber(n) ?? throw new InvalidOperationException($"no printer {n}");
        // The last printer keeps its queue and port and is only unbound, so the book is never left
        // empty.
        if (book.All().Count <= 1)
        {
            book.Unbind(n);
            log($"\"{e.QueueName}\" unbound (the last printer stays)");
            return;
        }

        if (Winspool.PrinterExists(e.QueueName)) Winspool.DeletePrinterByName(e.QueueName);
        // A port that cannot be deleted is logged only; the printer is still removed from the
        // book.
        try { Winspool.DeleteLocalPort(AppPaths.PipePort(n)); }
        catch (Exception x) { log($"port {AppPaths.PipePort(n)}: {x.Message}"); }
        book.Remove(n);
        log($"\"{e.QueueName}\" removed");
    }

    /// <summary>remove our queues and local ports (uninstaller); keeps printer.conf and the spool</summary>
    public static void Uninstall(Action<string> log)
    {
        if (!IsElevated()) throw new InvalidOperationException("uninstall requires administrator rights");
        var book = new PrinterBook();
        foreach (var e in book.All())
        {
            try
            {
                // Each queue and port is removed in its own try, so one failure does not stop the
                // rest of the uninstall.
                if (Winspool.PrinterExists(e.QueueName)) { Winspool.DeletePrinterByName(e.QueueName); log($"printer \"{e.QueueName}\" removed"); }
            }
            catch (Exception x) { log($"{e.QueueName}: {x.Message}"); }
            try { Winspool.DeleteLocalPort(AppPaths.PipePort(e.Number)); }
            catch (Exception x) { log($"port: {x.Message}"); }
        }
        log("kept " + AppPaths.Root + " (history, documents not printed yet)");
    }

    /// <summary>a booked printer whose queue is gone needs a repair</summary>
    public static bool NeedsRepair()
    {
        try
        {
            var book = new PrinterBook();
            // Any error reading the book or the spooler counts as no repair needed.
            return book.All().Any(e => !Winspool.PrinterExists(e.QueueName));
        }
        catch (Exception) { return false; }
    }

    public static void SetUserAutostart(bool on)
    {
        using var k = Registry.CurrentUser.CreateSubKey(RunKey);
        if (on)
        {
            var exe = Environment.ProcessPath;
            // autostart brings up the tray only; the window stays reachable from the tray icon
            k.SetValue(RunValue, $"\"{exe}\" --tray");
        }
        else k.DeleteValue(RunValue, false);
    }
}
