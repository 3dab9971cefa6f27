using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Navigation;
using Np2900.App.Controls;
using Np2900.App.Update;
using Np2900.Core.Service;

namespace Np2900.App.Pages;

public partial class AboutPage
{
    public const string SupportUrl = "https://www.printer-support.example";
    public const string CompanyName = "Harbor Lane Office Supplies Ltd.";

    private readonly App _app;
    private bool _logShown;

    public AboutPage(App app)
    {
        _app = app;
        InitializeComponent();

        AppLine.Text = L10n.F("about.app", SelfUpdater.CurrentVersion);
        ProductLine.Text = L10n.T("about.product");
        SupportLabel.Text = L10n.T("about.support");
        SupportText.Text = SupportUrl;
        SupportLink.NavigateUri = new Uri(SupportUrl);
        WarrantyLine.Text = L10n.T("about.warranty");
        CompanyLine.Text = CompanyName;
        CopyrightLine.Text = L10n.T("about.copyright");
        SupportTitle.Text = L10n.T("about.support.title");
        SupportNote.Text = L10n.T("about.support.text");
        SaveLog.Content = L10n.T("about.log.save");
        ShowLog.Content = L10n.T("about.log.show");
        OpenLogFolder.Content = L10n.T("log.openfolder");
        // Fill the update line once at construction; callers call Refresh again when the status
        // changes.
        Refresh();
    }

    private void ShowLog_Click(object sender, RoutedEventArgs e)
    {
        _logShown = !_logShown;
        ShowLog.Content = L10n.T(_logShown ? "about.log.hide" : "about.log.show");
        LogFrame.Visibility = _logShown ? Visibility.Visible : Visibility.Collapsed;
        if (_logShown)
        {
            // Subscribe before the tail is read, so no line written in between is lost; live lines
            // reach the box through the dispatcher, after the tail text below is loaded, and append
            // to it rather than being overwritten by it.
            Log.LineWritten += OnLine;
            var lines = Log.Tail(500);
            LogText.Text = string.Join(Environment.NewLine, lines) + Environment.NewLine;
            LogText.ScrollToEnd();
        }
        else
        {
            // Unsubscribe on hide so the writer stops queuing dispatcher work for a box nobody
            // sees.
            Log.LineWritten -= OnLine;
            LogText.Clear();
        }
    }

    /// <summary>Live tail: lines arrive from the log's writer.</summary>
    private void OnLine(string line) => Dispatcher.BeginInvoke(() =>
    {
        // A line can be queued through BeginInvoke just before the log is hidden. This check drops
        // it so it does not land in the cleared box.
        if (!_logShown) return;
        // Worked example: at 300,001 characters the first 100,000 are dropped, leaving 200,001.
        // The next trim comes only after another 100,000 characters arrive.
        if (LogText.Text.Length > 300_000)
        {
            // keep memory flat on a page the user has left open all day
            LogText.Text = LogText.Text[100_000..];
        }
        LogText.AppendText(line + Environment.NewLine);
        LogText.ScrollToEnd();
    });

    /// <summary>Page left or window closing: stop paying for the log tail.</summary>
    public void Detach()
    {
        // Removing a handler that was never added does nothing, so this may run whether or not the
        // log is shown.
        Log.LineWritten -= OnLine;
        _logShown = false;
    }

    /// <summary>Open the folder the log files live in, to browse them over days.</summary>
    private void OpenLogFolder_Click(object sender, RoutedEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo("explorer.exe", AppPaths.LogDir) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn($"about: open log folder: {ex.Message}"); }
    }

    /// <summary>Bundle the log files and the installation report into a zip on the
    /// Desktop: the thing a support reply asks for, with the installation around it.</summary>
    private void SaveLog_Click(object sender, RoutedEventArgs e)
    {
        string? made = null;   // the zip this save created, deleted again if the save fails
        try
        {
            var name = $"LANTEBEX-NP2900-log-{DateTime.Now:yyyyMMdd-HHmm}.zip";
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name);
            // Create mode will not overwrite. A second save in the same minute gets the same name,
            // fails with an IOException, and is reported in the note.
            using var zip = System.IO.Compression.ZipFile.Open(path, System.IO.Compression.ZipArchiveMode.Create);
            made = path;
            // a week back, not just the file being written: a support problem
            // is always reported on a machine a day after it happened
            var since = DateTime.Now.AddDays(-7);
            // The filter is on last write time, so a file started earlier but written during the
            // week is included.
            foreach (var f in new DirectoryInfo(AppPaths.LogDir).EnumerateFiles()
                         .Where(f => f.LastWriteTime >= since))
            {
                var entry = zip.CreateEntry(f.Name, System.IO.Compression.CompressionLevel.Optimal);
                // The logger may still hold the current file open for writing or rotation. Sharing
                // read/write and delete lets the copy go ahead instead of failing on that file.
                using var src = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var dst = entry.Open();
                src.CopyTo(dst);
            }

            // What a support reply needs that is not in the log: the machine, what
            // was plugged in and what each queue looked like.
            using (var info = new StreamWriter(zip.CreateEntry("info.txt").Open()))
            {
                info.WriteLine($"driver {SelfUpdater.CurrentVersion}");
                info.WriteLine($"windows {Environment.OSVersion.VersionString}, {(Environment.Is64BitOperatingSystem ? "64" : "32")}-bit");
                info.WriteLine($"saved {DateTime.Now:yyyy-MM-dd HH:mm:ss zzz}");
                foreach (var p in _app.Book.All())
                {
                    var serial = p.Bound ? p.Serial : "not bound";
                    // Unbound printers have no serial to ask about, so look stays null and the
                    // "last look" part is left off.
                    var look = p.Bound ? _app.Service.Look(p.Serial) : null;
                    info.WriteLine($"printer {p.Number} \"{p.QueueName}\": {serial}, "
                                   + $"{(p.Bound && _app.Service.IsConnected(p.Serial) ? "plugged in" : "not plugged in")}"
                                   + (look is { Condition: { } c } ? $", last look {c} at {look.At:HH:mm:ss}" : ""));
                }
                foreach (var u in _app.Unknown()) info.WriteLine($"new printer plugged in: {u}");
                foreach (var m in _app.MissingInWindows()) info.WriteLine($"missing in Windows: \"{m}\"");
            }

            SaveNote.Text = L10n.F("about.log.saved", name);
            SaveNote.Foreground = Palette.Brush(Palette.Good);
            SaveNote.Visibility = Visibility.Visible;
            Log.Info($"about: the log saved for support ({path})");
            // The /select switch opens the Desktop with the new zip highlighted. A failure here
            // leaves the success note in place.
            try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true }); }
            catch (Exception) { /* shown in the note, no need to break */ }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No partial zip is left on the Desktop, and a retry in the same minute gets the name.
            if (made is not null)
                try { File.Delete(made); } catch (Exception) { /* the note below tells of the failure */ }
            SaveNote.Text = L10n.F("about.log.failed", ex.Message);
            SaveNote.Foreground = Palette.Brush(Palette.Bad);
            SaveNote.Visibility = Visibility.Visible;
        }
    }

    public void Refresh()
    {
        var u = _app.Updater;
        // With no updater, the update line and dot keep their XAML defaults.
        if (u is null) return;
        // Empty when no check has run yet, so the text shows no time.
        var when = u.LastCheck?.ToString("HH:mm", L10n.Culture) ?? "";
        var (text, colour) = u.Status switch
        {
            SelfUpdater.Phase.DevBuild => (L10n.T("about.upd.dev"), Palette.Gray),
            SelfUpdater.Phase.Idle or SelfUpdater.Phase.Checking => (L10n.T("about.upd.checking"), Palette.Info),
            SelfUpdater.Phase.UpToDate => (L10n.F("about.upd.latest", when), Palette.Good),
            SelfUpdater.Phase.NoRelease => (L10n.F("about.upd.none", when), Palette.Good),
            SelfUpdater.Phase.Pending => (L10n.F("about.upd.pending", u.Manifest?.Version ?? ""), Palette.Info),
            SelfUpdater.Phase.Downloading or SelfUpdater.Phase.Installing => (L10n.F("update.updating", u.Manifest?.Version ?? ""), Palette.Info),
            SelfUpdater.Phase.Failed => (L10n.F("about.upd.failed", u.Error), Palette.Bad),
            _ => (L10n.F("about.upd.error", u.Error), Palette.Busy),
        };
        UpdLine.Text = text;
        UpdDot.Fill = Palette.Brush(colour);
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warn($"about: open link: {ex.Message}"); }
        // Marking the event handled stops WPF from also trying to navigate the hyperlink itself.
        e.Handled = true;
    }
}
