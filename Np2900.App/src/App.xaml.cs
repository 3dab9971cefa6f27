using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Np2900.App.Setup;
using Np2900.App.Update;
using Np2900.Core.Service;
using Np2900.Core.Spooler;
using Np2900.Core.Usb;

namespace Np2900.App;

/// <summary>
/// The tray program: starts the print service over the USB printers and joins the window's
/// pages to it. Run with a setup switch it only does that setup, elevated, and exits.
/// </summary>
public partial class App : Application
{
    /// <summary>Seconds the window stays up after the last job ends, when the app showed it.</summary>
    private const int AutoHideSeconds = 8;

    private readonly bool _tray;
    private MainWindow? _window;
    private System.Windows.Forms.NotifyIcon? _icon;
    private readonly DispatcherTimer _lookTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private readonly DispatcherTimer _hideTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _hideLeft;
    private WindowPlace _place = WindowPlace.Tray;
    /// <summary>The app brought the window up by itself and nobody has touched it since.</summary>
    private bool _shownByApp;
    private readonly Dictionary<string, (JobState, string)> _lastSeen = new();
    /// <summary>The new printers the app last asked the user to choose between.</summary>
    private string _askedAbout = "";

    public AppConfig Config { get; private set; } = null!;
    public PrintService Service { get; private set; } = null!;
    public PrinterBook Book { get; private set; } = null!;
    public NoticeCenter Bell { get; private set; } = null!;
    public SelfUpdater? Updater { get; private set; }
    public PrinterEntry? Selected { get; private set; }
    /// <summary>True while the app itself activates the window.</summary>
    public bool SelfActivating { get; private set; }
    /// <summary>A modal dialog is open.</summary>
    public bool InDialog => ComponentDispatcher.IsThreadModal;
    public bool WindowVisible => _window?.IsVisible == true;

    private App(bool tray) => _tray = tray;

    [STAThread]
    public static int Main(string[] args)
    {
        Log.Init(AppPaths.LogDir);
        if (args.Length > 0 && args[0] != "--tray")
            return Setup(args);
        var app = new App(args.Contains("--tray"));
        app.InitializeComponent();
        return app.Run();
    }

    /// <summary>The elevated setup switches: 0 done, 5 not elevated, 1 any other failure.</summary>
    private static int Setup(string[] args)
    {
        if (!PrinterSetup.IsElevated())
        {
            Log.Warn($"setup {args[0]}: not elevated");
            return 5;
        }
        try
        {
            switch (args[0])
            {
                case "--install": PrinterSetup.Install(Log.Info); break;
                case "--remove-printers": PrinterSetup.Uninstall(Log.Info); break;
                case "--add-printer": PrinterSetup.AddPrinter(args[1], Log.Info); break;
                case "--rename-printer": PrinterSetup.RenamePrinter(int.Parse(args[1]), args[2], Log.Info); break;
                case "--remove-printer": PrinterSetup.RemovePrinter(int.Parse(args[1]), Log.Info); break;
                default: throw new ArgumentException("unknown switch " + args[0]);
            }
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("setup " + string.Join(" ", args), ex);
            return 1;
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Config = AppConfig.Load();
        L10n.Init(Config.Language);
        Log.Info($"app: v{SelfUpdater.CurrentVersion} starting{(_tray ? " in the tray" : "")}");

        Book = new PrinterBook();
        Bell = new NoticeCenter(sn => Book.BySerial(sn)?.QueueName ?? sn);
        Service = new PrintService(Config, Book, new JobStore(AppPaths.JobsFile), Bell, new UsbPrinterPorts());
        // the window's watched printers are read from the service's threads
        Bell.Watching = sn => _window?.Watching(sn) ?? false;
        Service.JobChanged += r => Dispatcher.BeginInvoke(() => OnJob(r));
        Service.PrintersChanged += () => Dispatcher.BeginInvoke(Redraw);
        Service.BindingNeeded += serials => Dispatcher.BeginInvoke(() => AskWhich(serials));
        Bell.Changed += () => Dispatcher.BeginInvoke(() => _window?.ShowBell());

        Updater = new SelfUpdater(this);
        Updater.Changed += () => Dispatcher.BeginInvoke(() => _window?.ShowUpdate(Updater));
        Select(Book.All().FirstOrDefault());
        _window = new MainWindow(this) { FontFamily = L10n.UiFont };
        _window.IsVisibleChanged += (_, _) => NotePlace();
        _window.StateChanged += (_, _) => NotePlace();
        MakeTrayIcon();

        Service.Start();
        Updater.Start();
        if (SelfUpdater.IsInstalledCopy) PrinterSetup.SetUserAutostart(true);

        _lookTimer.Tick += (_, _) =>
        {
            if (!WindowVisible) return;
            if (Selected is { Bound: true } p) Service.RequestLook(p.Serial);
            Redraw();
        };
        _lookTimer.Start();
        _hideTimer.Tick += (_, _) => CountDown();

        if (PrinterSetup.NeedsRepair())
        {
            Show(active: true);
            _window.ShowPrinterTab();
        }
        else if (!_tray) Show(active: true);
    }

    private void MakeTrayIcon()
    {
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add(L10n.T("tray.open"), null, (_, _) => ShowByUser());
        menu.Items.Add(L10n.T("tray.quit"), null, (_, _) => Quit());
        _icon = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = L10n.T("app.title"),
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) => { if (e.Button == System.Windows.Forms.MouseButtons.Left) ShowByUser(); };
    }

    // ------------------------------------------------------------ the window

    private void ShowByUser()
    {
        Show(active: true);
        _shownByApp = false;
    }

    /// <summary>Brings the window up: in front, or without taking the focus.</summary>
    private void Show(bool active)
    {
        if (_window is null) return;
        var wasHidden = _place != WindowPlace.Shown;
        SelfActivating = true;
        try
        {
            _window.ShowActivated = active;
            _window.Show();
            if (_window.WindowState == WindowState.Minimized) _window.WindowState = WindowState.Normal;
            if (active) _window.Activate();
        }
        finally { SelfActivating = false; }
        // the pages are redrawn on every change, shown or not, so they are current already
        if (wasHidden) Updater?.OnWindowShown();
    }

    /// <summary>Brings up the Printer tab to ask which new printer is which, once for each new
    /// set of printers; the USB watch raises the question on every tick until it is answered.</summary>
    private void AskWhich(IReadOnlyList<string> serials)
    {
        var set = string.Join(",", serials.Order(StringComparer.OrdinalIgnoreCase));
        if (set == _askedAbout) return;
        _askedAbout = set;
        Show(active: true);
        _window?.ShowPrinterTab();
    }

    private void NotePlace()
    {
        if (_window is null) return;
        _place = !_window.IsVisible ? WindowPlace.Tray
            : _window.WindowState == WindowState.Minimized ? WindowPlace.Taskbar
            : WindowPlace.Shown;
    }

    /// <summary>What a job's change does to the window: a job of this PC starting shows it
    /// quietly, one that needs a hand or failed brings it to the front, and the last job ending
    /// sends a window the app showed by itself back to the tray.</summary>
    private WindowAction ActionFor(JobRecord r)
    {
        var now = (r.State, r.StateKey);
        var changed = !_lastSeen.TryGetValue(r.Id, out var before) || before != now;
        _lastSeen[r.Id] = now;
        if (!changed) return WindowAction.None;
        if (r.State == JobState.Failed || NoticeCenter.NeedsHand(r.StateKey))
            return Config.ShowWindowOnPrint || Config.ShowWindowOnError ? WindowAction.ShowActive : WindowAction.None;
        if (r.State == JobState.Rendering)
            return Config.ShowWindowOnPrint && _place != WindowPlace.Shown ? WindowAction.ShowPassive : WindowAction.None;
        if (r.IsTerminal && Service.IsIdle && _shownByApp && _place != WindowPlace.Tray)
            return WindowAction.ReturnToTray;
        return WindowAction.None;
    }

    private void OnJob(JobRecord r)
    {
        var action = ActionFor(r);
        if (action is WindowAction.ShowPassive or WindowAction.ShowActive)
        {
            StopCountDown();
            if (_place != WindowPlace.Shown) _shownByApp = true;
            Show(action == WindowAction.ShowActive);
            if (action == WindowAction.ShowActive) _window?.ShowStatusTab();
        }
        else if (action == WindowAction.ReturnToTray && !_hideTimer.IsEnabled)
        {
            _hideLeft = AutoHideSeconds;
            _window?.ShowAutoHide(_hideLeft);
            _hideTimer.Start();
        }
        Redraw();
    }

    private void CountDown()
    {
        // a job that started meanwhile keeps the window up
        if (!Service.IsIdle || !_shownByApp)
        {
            StopCountDown();
            return;
        }
        if (--_hideLeft > 0)
        {
            _window?.ShowAutoHide(_hideLeft);
            return;
        }
        StopCountDown();
        _window?.Hide();
        _shownByApp = false;
    }

    private void StopCountDown()
    {
        _hideTimer.Stop();
        _window?.ShowAutoHide(null);
    }

    /// <summary>The user closed the window: the tray holds it.</summary>
    public void OnWindowHiddenByUser()
    {
        StopCountDown();
        _shownByApp = false;
        _place = WindowPlace.Tray;
    }

    /// <summary>Somebody used the window: it is theirs now, and stays.</summary>
    public void OnWindowTouched()
    {
        if (_hideTimer.IsEnabled) StopCountDown();
        _shownByApp = false;
    }

    private void Redraw()
    {
        // the selection follows the book: its current record, or the first printer
        Selected = (Selected is null ? null : Book.ByNumber(Selected.Number)) ?? Book.All().FirstOrDefault();
        _window?.Redraw();
        _window?.ShowBell();
    }

    // ------------------------------------------------------------ the pages' questions

    public void Select(PrinterEntry? printer)
    {
        Selected = printer ?? Book.All().FirstOrDefault();
        _window?.Redraw();
    }

    /// <summary>What the hero says of a printer: its connection, its last look and its live job
    /// (the one its worker is on, else the first queued).</summary>
    public PrinterState StateOf(PrinterEntry? printer)
    {
        if (printer is null) return PrinterState.Of(null, false, null, null);
        var jobs = Service.Jobs.Unfinished().Where(j => j.Printer == printer.Number).ToList();
        var live = jobs.FirstOrDefault(j => j.State != JobState.Queued) ?? jobs.FirstOrDefault();
        return PrinterState.Of(printer, printer.Bound && Service.IsConnected(printer.Serial),
            printer.Bound ? Service.Look(printer.Serial) : null, live);
    }

    /// <summary>Plugged-in printers that no entry carries.</summary>
    public IReadOnlyList<string> Unknown() => Service.Connected.Where(s => Book.BySerial(s) is null).ToList();

    /// <summary>Queue names of the entries whose Windows queue is gone.</summary>
    public IReadOnlyList<string> MissingInWindows() =>
        Book.All().Where(e => !Winspool.PrinterExists(e.QueueName)).Select(e => e.QueueName).ToList();

    public void BindTo(int number, string serial)
    {
        Book.Bind(number, serial);
        Bell.NewPrinterHandled(serial);
        Redraw();
    }

    public void Replace(int number, string serial) => BindTo(number, serial);

    public bool IsPrinting(int number) => Service.Jobs.Unfinished().Any(j => j.Printer == number
        && j.State is JobState.Rendering or JobState.Sending or JobState.Printing or JobState.Held);

    public async Task<int> AddPrinterAsync(string serial)
    {
        int code = await RunSetupAsync("--add-printer " + serial);
        // the new queue carries the serial: its new-printer notice is answered
        if (Book.BySerial(serial) is not null) Bell.NewPrinterHandled(serial);
        return code;
    }

    public Task<int> RemoveAsync(int number) => RunSetupAsync("--remove-printer " + number);

    /// <summary>Runs this program elevated with <paramref name="switches"/> and returns its exit
    /// code (5 when the elevation is refused), then takes in what it changed.</summary>
    public async Task<int> RunSetupAsync(string switches)
    {
        int code;
        try
        {
            using var p = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, switches)
            {
                UseShellExecute = true,
                Verb = "runas",
            })!;
            await p.WaitForExitAsync();
            code = p.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)   // ERROR_CANCELLED: the prompt was refused
        {
            code = 5;
        }
        catch (Exception ex)   // any other failure to start it is logged and reported as failed
        {
            Log.Error("setup " + switches, ex);
            code = 1;
        }
        Log.Info($"setup {switches}: exit {code}");
        Book.Reload();
        Service.SyncPrinters();
        Redraw();
        return code;
    }

    public void ChangeLanguage(string code)
    {
        Config.Language = code;
        Config.Save();
        L10n.Init(code);
        if (_window is not null)
        {
            _window.FlowDirection = L10n.Flow;
            _window.FontFamily = L10n.UiFont;
            _window.Relabel();
        }
        if (_icon?.ContextMenuStrip is { } menu)
        {
            menu.Items[0].Text = L10n.T("tray.open");
            menu.Items[1].Text = L10n.T("tray.quit");
            _icon.Text = L10n.T("app.title");
        }
    }

    public void Quit()
    {
        Log.Info("app: quit");
        _lookTimer.Stop();
        _hideTimer.Stop();
        if (_icon is not null)
        {
            _icon.Visible = false;
            _icon.Dispose();
        }
        Service.Dispose();
        Shutdown();
    }
}
