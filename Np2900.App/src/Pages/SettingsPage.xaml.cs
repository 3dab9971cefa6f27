/*
 * Settings page that shows printer-queue status, runs install or uninstall through the app's setup
 * routine, and edits window and print options stored in the app config. The constructor fills
 * localized labels, loads the config into the controls and calls Render for the queue state.
 * Render runs again around each setup run, and the _busy flag keeps a second run from starting.
 * The "open when" choice is saved as soon as it is clicked. Darkness and full-bleed edits stay in
 * the controls until Save or Reset writes the config.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Np2900.App.Controls;
using Np2900.Core.Service;

namespace Np2900.App.Pages;

/// <summary>
/// Printer queues (install, uninstall) and app settings.
/// </summary>
public partial class SettingsPage : UserControl
{
    private readonly App _app;
    private bool _busy;

    public SettingsPage(App app)
    {
        _app = app;
        InitializeComponent();

        var c = _app.Config;
        QueueTitle.Text = L10n.T("settings.queue");
        UninstallButton.Content = L10n.T("settings.uninstall");
        AppTitle.Text = L10n.T("settings.app");
        OpenWhenLabel.Text = L10n.T("settings.openwhen");
        ShowOnPrintBox.Content = L10n.T("settings.showonprint");
        ShowOnErrorBox.Content = L10n.T("settings.showonerror");
        ShowOnPrintBox.IsChecked = c.ShowWindowOnPrint;
        // The two boxes are set as complements, so exactly one is checked at load.
        ShowOnErrorBox.IsChecked = !c.ShowWindowOnPrint;

        PrintTitle.Text = L10n.T("settings.print");
        DarknessLabel.Text = L10n.T("settings.darkness");
        DarknessHint.Text = L10n.T("settings.darkness.hint");
        FullBleedBox.Content = L10n.T("settings.fullbleed");
        FullBleedMarginLabel.Text = L10n.T("settings.fullbleed.margin");
        FullBleedHint.Text = L10n.T("settings.fullbleed.hint");
        SaveButton.Content = L10n.T("settings.save");
        ResetButton.Content = L10n.T("settings.reset");
        ShowPrintOptions();

        Render();
    }

    private void ShowPrintOptions()
    {
        var c = _app.Config;
        // Keeps the slider within -5..5, so a stored 8 shows as 5.
        Darkness.Value = Math.Clamp(c.Darkness, -5, 5);
        FullBleedBox.IsChecked = c.FullBleedFit;
        // Invariant format with at most two decimals, so 2.0 shows "2" and 3.456 shows "3.46".
        FullBleedMargin.Text = Fmt(c.FullBleedMarginMm);
        FullBleedMargin.IsEnabled = c.FullBleedFit;
        ShowDarkness();
    }

    private static string Fmt(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    public void Render()
    {
        // With 2 known queues and 1 missing, the missing message shows in amber, the button reads
        // "repair" and uninstall stays enabled because 2 > 1.
        var queues = _app.Book.All();
        var missing = _app.MissingInWindows();
        if (queues.Count == 0)
        {
            QueueState.Text = L10n.T("settings.queue.none");
        }
        else if (missing.Count > 0)
        {
            QueueState.Text = L10n.F("settings.queue.missing", string.Join(", ", missing));
        }
        else
        {
            QueueState.Text = queues.Count == 1
                ? L10n.F("settings.queue.ok.one", queues[0].QueueName)
                : L10n.F("settings.queue.ok.n", string.Join(", ", queues.Select(p => p.QueueName)));
        }

        QueueState.Foreground = Palette.Brush(missing.Count > 0 || queues.Count == 0 ? Palette.AmberText : Palette.Muted);
        InstallButton.Content = L10n.T(missing.Count > 0 && queues.Count > 0 ? "settings.repair" : "settings.install");
        InstallButton.IsEnabled = !_busy;
        // Uninstall is offered only when more queues are known than are missing, and never during
        // a setup run.
        UninstallButton.IsEnabled = !_busy && queues.Count > missing.Count;
    }

    private void Install_Click(object sender, RoutedEventArgs e) =>
        _ = RunSetup("--install", "settings.install");

    private void Uninstall_Click(object sender, RoutedEventArgs e)
    {
        // Uninstall is refused while any known queue is printing.
        if (_app.Book.All().Any(p => _app.IsPrinting(p.Number)))
        {
            AskWindow.Tell(Window.GetWindow(this), L10n.T("settings.uninstall"), L10n.T("settings.uninstall.printing"));
            return;
        }

        var ok = AskWindow.Ask(Window.GetWindow(this), L10n.T("settings.uninstall"), L10n.T("settings.uninstall.ask"),
                                L10n.T("settings.uninstall.yes"), L10n.T("dialog.cancel"));
        if (ok is null)
        {
            return;
        }

        _ = RunSetup("--remove-printers", "settings.uninstall");
    }

    private async Task RunSetup(string sw, string titleKey)
    {
        // Ignores clicks while a run is in progress, so only one setup run happens at a time.
        if (_busy)
        {
            return;
        }

        _busy = true;
        // Renders with _busy set, which disables both buttons for the duration.
        Render();
        int code;
        try
        {
            code = await _app.RunSetupAsync(sw);
        }
        finally
        {
            // Cleared and rendered in finally so a throwing setup run does not leave both buttons
            // disabled; the exception still propagates past the messages below.
            _busy = false;
            Render();
        }

        // Exit code 5 gets the "declined" message; any other non-zero code gets the generic
        // failure message, and 0 shows nothing.
        if (code == 5)
        {
            AskWindow.Tell(Window.GetWindow(this), L10n.T(titleKey), L10n.T("setup.declined"));
        }
        else if (code != 0)
        {
            AskWindow.Tell(Window.GetWindow(this), L10n.T(titleKey), L10n.T("setup.failed"));
        }
    }

    private void OpenWhen_Click(object sender, RoutedEventArgs e)
    {
        var onPrint = ShowOnPrintBox.IsChecked == true;
        // Both flags are written as complements, keeping the pair in step with the boxes at load.
        _app.Config.ShowWindowOnPrint = onPrint;
        _app.Config.ShowWindowOnError = !onPrint;
        _app.Config.Save();
        Log.Info("settings: window opens " + (onPrint ? "when this PC prints" : "only when a job needs the person"));
    }

    private void FullBleed_Click(object sender, RoutedEventArgs e)
    {
        FullBleedMargin.IsEnabled = FullBleedBox.IsChecked == true;
        // Clears any earlier save message because the shown options no longer match what was
        // saved.
        SaveStatus.Text = "";
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var c = _app.Config;
        // A comma is turned into a dot, so "2,5" parses as 2.5. Values from 0 to 20 inclusive
        // pass; "25" shows the error and nothing is saved.
        var marginOk = double.TryParse(FullBleedMargin.Text.Replace(',', '.'),
                            System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out var m) && !(m < 0 || m > 20);
        if (!marginOk)
        {
            SaveStatus.Text = L10n.T("settings.margin.bad");
            SaveStatus.Foreground = Palette.Brush(Palette.Bad);
            return;
        }

        // The slider value is rounded to a whole step before it is stored.
        c.Darkness = (int)Math.Round(Darkness.Value);
        c.FullBleedFit = FullBleedBox.IsChecked == true;
        c.FullBleedMarginMm = m;
        c.Save();
        Log.Info($"settings: darkness={c.Darkness} fullbleed={c.FullBleedFit}/{m}mm");
        SaveStatus.Text = L10n.T("settings.saved");
        SaveStatus.Foreground = Palette.Brush(Palette.Muted);
    }

    private void ShowDarkness()
    {
        var d = (int)Math.Round(Darkness.Value);
        // Positive values get a leading plus, so 3 shows "+3", -2 shows "-2" and 0 shows "0".
        DarknessValue.Text = d > 0 ? "+" + d : d.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void Darkness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Skips the update while DarknessValue is still null, which happens if the event fires
        // before InitializeComponent has assigned it.
        if (DarknessValue is null)
        {
            return;
        }

        ShowDarkness();
        SaveStatus.Text = "";
    }

    private void Reset_Click(object sender, RoutedEventArgs e)
    {
        var ok = AskWindow.Ask(Window.GetWindow(this), L10n.T("settings.reset"), L10n.T("settings.reset.confirm"),
                                L10n.T("settings.reset"), L10n.T("dialog.cancel"), destructive: false);
        if (ok is null)
        {
            return;
        }

        var c = _app.Config;
        // The reset is saved immediately, and ShowPrintOptions then reloads the controls from the
        // reset config.
        c.ResetPrintSettings();
        c.Save();
        ShowPrintOptions();
        Log.Info("settings: print settings reset to factory values");
        SaveStatus.Text = L10n.T("settings.reset.done");
        SaveStatus.Foreground = Palette.Brush(Palette.Muted);
    }
}
