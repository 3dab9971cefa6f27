/*
 * Wires the main window's pages, top-bar popups and update overlay to the App object, which owns
 * the bell, the updater and language changes. The constructor hooks user activity and popup
 * events, then Relabel builds the four pages, the badges and the language menu from the current
 * L10n strings, and Redraw later repaints their live values. The job list and bell popups shut
 * each other on opening, and a bell row can send the user on to the job list or the Printer tab
 * through the dispatcher. Whether the jobs popup is open and focused is published in _watching for
 * other threads to read through Watching. Closing the window only hides it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Np2900.App.Controls;
using Np2900.App.Update;
using Np2900.Core.Service;

namespace Np2900.App;

/// <summary>
/// The window behind the tray: the jobs, printer, settings and about pages, with the
/// job list, the bell and the language menu in the top bar.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Every handler in the window reaches the bell, the updater and language changes through this
    /// App instance.
    /// </summary>
    private readonly App _app;
    /// <summary>
    /// Each Relabel replaces these pages, so the fields always point at the current ones for
    /// Detach, Render and Refresh.
    /// </summary>
    private Pages.StatusPage? _status;
    private Pages.PrinterPage? _printer;
    private Pages.SettingsPage? _settings;
    private Pages.AboutPage? _about;
    // Built on first use, dropped on a language change.
    private JobListView? _jobList;

    /// <summary>
    /// Relabel runs only after InitializeComponent because it writes to the named elements that the
    /// XAML creates.
    /// </summary>
    public MainWindow(App app)
    {
        FlowDirection = L10n.Flow;
        _app = app;
        InitializeComponent();
        Relabel();

        // Closing hides to tray rather than quitting.
        Closing += (_, e) => { e.Cancel = true; Hide(); _app.OnWindowHiddenByUser(); };

        // Any use of the window counts as a touch.
        PreviewMouseDown += (_, _) => _app.OnWindowTouched();
        PreviewMouseWheel += (_, _) => _app.OnWindowTouched();
        PreviewKeyDown += (_, _) => _app.OnWindowTouched();
        // Activation counts as a touch only when the App did not activate the window itself.
        Activated += (_, _) => { if (!_app.SelfActivating) _app.OnWindowTouched(); };

        // OnStatusTab tests against this same tab item.
        Tabs.SelectedItem = TabJobs;

        // Watching depends on IsActive, so both focus changes republish the snapshot.
        Activated += (_, _) => NoteWatching();
        Deactivated += (_, _) => NoteWatching();

        // Click-outside-to-close popups: the outside click has already shut the popup
        // by the time the button's handler runs, so the toggle remembers that the same
        // click closed it.
        JobsPopup.Opened += (_, _) => NoteWatching();
        JobsPopup.Closed += (_, _) => NoteWatching();
        _jobsToggle = new PopupToggle(JobsPopup, JobsButton);
        // Closing the bell marks every notice read, while opening it in Bell_Click only marks them
        // seen: the unseen count drives the badge, and the read flag drives each row's dot, tint
        // and weight.
        BellPopup.Closed += (_, _) => _app.Bell.MarkAllRead();
        _bellToggle = new PopupToggle(BellPopup, BellButton);
        _langToggle = new PopupToggle(LangMenu, LangPill);
    }

    /// <summary>
    /// Each toggle pairs a popup with its button, so the button's click handler can ask whether
    /// that same click was the one that shut the popup.
    /// </summary>
    private readonly PopupToggle _jobsToggle;
    private readonly PopupToggle _bellToggle;
    private readonly PopupToggle _langToggle;

    /// Relabel the chrome and rebuild each page from the current strings.
    public void Relabel()
    {
        Title = L10n.T("app.title");
        RoleText.Text = L10n.T("about.copyright");

        TabJobs.Header = L10n.T("nav.jobs");
        TabPrinter.Header = L10n.T("nav.printer");
        TabSettings.Header = L10n.T("nav.settings");
        TabAbout.Header = L10n.T("nav.about");
        UpdateRetry.Content = L10n.T("update.retry");

        // Detach before replacing, or the old pages keep subscribing.
        _status?.Detach(); _printer?.Detach(); _about?.Detach();
        TabJobs.Content = _status = new Pages.StatusPage(_app);
        TabPrinter.Content = _printer = new Pages.PrinterPage(_app);
        TabSettings.Content = _settings = new Pages.SettingsPage(_app);
        TabAbout.Content = _about = new Pages.AboutPage(_app);
        ShowUpdate(_app.Updater);   // restate the overlay's strings, if it is up

        BellButton.ToolTip = L10n.T("bell.title");
        JobsButton.ToolTip = L10n.T("jobs.title");
        ShowBell();
        // Dropping the list makes the next ShowJobs or OpenJobs build a new JobListView with the
        // new strings; if the popup is open, OpenJobs also hosts the new list in it.
        _jobList = null;
        if (JobsPopup.IsOpen) OpenJobs(null);
        else ShowJobs();

        // First throws if L10n.Code is not among L10n.Languages, so the current code must always
        // be one of them.
        LangName.Text = L10n.Languages.First(l => l.Code == L10n.Code).Name;
        LangFlag.Content = Flags.Of(L10n.Code);
        LangMenu.FontFamily = L10n.UiFont;
        // Clearing first keeps repeated relabels from stacking duplicate entries; the automatic
        // entry carries an empty code and no flag.
        LangMenu.Items.Clear();
        AddLang(L10n.T("settings.lang.auto"), "", null);
        foreach (var (tag, name) in L10n.Languages)
            AddLang(name, tag, Flags.Of(tag));
    }

    /// Repaint the live values — counters, status, state rows.
    public void Redraw()
    { _status?.Render(); _printer?.Render(); _settings?.Render(); ShowJobs(); }
    /// <summary>
    /// Downloading and Installing show the overlay; an Error only rewrites it and offers Retry when
    /// it is already visible, so a failure while the overlay is hidden stays silent; every other
    /// phase hides it. At 40 percent the bar reads 40 and the label reads 40%.
    /// </summary>
    public void ShowUpdate(SelfUpdater? u)
    {
        if (u is null) return;
        _about?.Refresh();
        var m = u.Manifest;
        switch (u.Status)
        {
            case SelfUpdater.Phase.Downloading:
                UpdateOverlay.Visibility = Visibility.Visible;
                UpdateText.Text = L10n.F("update.updating", m?.Version ?? "");
                UpdateBar.Value = u.Percent; UpdateBar.IsIndeterminate = false;
                UpdatePct.Text = $"{u.Percent}%";
                UpdateRetry.Visibility = Visibility.Collapsed;
                break;
            case SelfUpdater.Phase.Installing:
                UpdateOverlay.Visibility = Visibility.Visible;
                UpdateText.Text = L10n.T("update.installing");
                UpdateBar.IsIndeterminate = true; UpdatePct.Text = "";
                UpdateRetry.Visibility = Visibility.Collapsed;
                break;
            case SelfUpdater.Phase.Error when UpdateOverlay.Visibility == Visibility.Visible:
                UpdateText.Text = L10n.F("update.error", u.Error ?? "");
                UpdateBar.IsIndeterminate = false; UpdatePct.Text = "";
                UpdateRetry.Visibility = Visibility.Visible;
                break;
            case SelfUpdater.Phase.Error:
                break;
            default:
                UpdateOverlay.Visibility = Visibility.Collapsed;
                break;
        }
    }
    /// <summary>
    /// Retry goes straight to the updater, whose next status change comes back through ShowUpdate.
    /// </summary>
    private void UpdateRetry_Click(object s, RoutedEventArgs e) => _app.Updater.Retry();

    public bool OnStatusTab => Tabs.SelectedItem == TabJobs;

    public void ShowStatusTab() => Tabs.SelectedItem = TabJobs;
    public void ShowPrinterTab() => Tabs.SelectedItem = TabPrinter;

    /// <summary>
    /// Null hides the countdown bar; a value such as 12 shows the formatted text with 12 in it.
    /// </summary>
    public void ShowAutoHide(int? secondsLeft)
    {
        if (secondsLeft is int s)
        {
            AutoHideText.Text = L10n.F("window.autohide", s);
            AutoHideBar.Visibility = Visibility.Visible;
        }
        else AutoHideBar.Visibility = Visibility.Collapsed;
    }

    /// Fill the job list and the job count badge from one snapshot, so the two never
    /// disagree.
    public void ShowJobs()
    {
        _jobList ??= new JobListView(_app);
        // The list is told whether the popup is open and returns the unfinished count and whether
        // any job is busy.
        var (unfinished, busy) = _jobList.Refresh(JobsPopup.IsOpen);

        JobsBadge.Visibility = unfinished > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Counts from 0 to 9 show as digits in the UI culture; 10 or more shows "9+".
        JobsCount.Text = unfinished > 9 ? "9+" : unfinished.ToString(L10n.Culture);
        JobsBadge.Background = Palette.Brush(busy ? Palette.Busy : Palette.Muted);
        NoteWatching();
    }

    /// The printers the open popup is showing, read from other threads. Only while the
    /// popup is open and the window has focus.
    private volatile string[] _watching = [];
    /// <summary>
    /// The array is replaced whole, never changed in place, and the volatile field lets another
    /// thread see either the old snapshot or the new one.
    /// </summary>
    private void NoteWatching() =>
        _watching = JobsPopup.IsOpen && IsActive && _jobList is not null
            ? [.. _jobList.Serials]
            : [];
    /// <summary>
    /// The serial is upper-cased invariantly before the plain equality lookup, so it matches only
    /// upper-case entries in the snapshot.
    /// </summary>
    public bool Watching(string serial) => Array.IndexOf(_watching, serial.ToUpperInvariant()) >= 0;

    /// <summary>
    /// A click while open shuts the popup; a click whose outside press already shut it does
    /// nothing; any other click opens it.
    /// </summary>
    private void Jobs_Click(object s, MouseButtonEventArgs e)
    {
        if (JobsPopup.IsOpen) { JobsPopup.IsOpen = false; return; }
        if (_jobsToggle.ClickClosedIt()) return;
        OpenJobs(null);
    }

    /// Open the job list, optionally bringing one printer's jobs into view —
    /// the way the bell sends you to the right line.
    private void OpenJobs(string? serial)
    {
        // Shutting the bell first keeps at most one of the two popups open.
        BellPopup.IsOpen = false;
        _jobList ??= new JobListView(_app);
        JobsHead.Text = L10n.T("jobs.title").ToUpper(L10n.Culture);
        JobsHost.Content = _jobList.Root;
        JobsPopup.IsOpen = true;
        ShowJobs();   // after the open: the refresh reads whether the popup is open
        // After the layout pass, or the list has no height to scroll within.
        if (serial is not null)
            Dispatcher.BeginInvoke(() => _jobList.Reveal(serial), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    // ---------------- bell ----------------

    /// Rebuild the bell from the feed, and the badge from what is unseen.
    public void ShowBell()
    {
        // While the bell is open, new notices count as seen at once, so the badge does not rise
        // under the user's eyes.
        if (BellPopup.IsOpen) _app.Bell.MarkAllSeen();
        var count = _app.Bell.Unseen;
        BellBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BellCount.Text = count > 9 ? "9+" : count.ToString(L10n.Culture);
        if (BellPopup.IsOpen) BuildBell();
    }

    private void Bell_Click(object s, MouseButtonEventArgs e)
    {
        if (BellPopup.IsOpen) { BellPopup.IsOpen = false; return; }
        if (_bellToggle.ClickClosedIt()) return;
        // Opening the bell shuts the job list, mirroring OpenJobs.
        JobsPopup.IsOpen = false;
        BuildBell();
        BellPopup.IsOpen = true;
        // Marking seen after opening clears the badge at the next ShowBell.
        _app.Bell.MarkAllSeen();
    }

    /// <summary>
    /// Handled stops these clicks from going further up the tree; Clear rebuilds the list at once,
    /// while ReadAll leaves rebuilding to whatever refresh follows.
    /// </summary>
    private void BellReadAll_Click(object s, MouseButtonEventArgs e)
    { e.Handled = true; _app.Bell.MarkAllRead(); }
    private void BellClear_Click(object s, MouseButtonEventArgs e)
    { e.Handled = true; _app.Bell.Clear(); BuildBell(); }

    private void BuildBell()
    {
        BellHead.Text = L10n.T("bell.title").ToUpper(L10n.Culture);
        BellClear.Text = L10n.T("bell.clear");
        BellReadAll.Text = L10n.T("bell.readall");
        var all = _app.Bell.All();
        // Clear appears only when some notice is not Open, and ReadAll only when some notice is
        // unread.
        BellClear.Visibility = all.Any(n => n.State != NoticeState.Open) ? Visibility.Visible : Visibility.Collapsed;
        BellReadAll.Visibility = all.Any(n => !n.Read) ? Visibility.Visible : Visibility.Collapsed;

        BellList.Children.Clear();
        // An empty feed shows one muted line in place of rows.
        if (all.Count == 0)
        {
            BellList.Children.Add(new TextBlock { Text = L10n.T("bell.empty"), Foreground = Palette.Brush(Palette.Muted), Margin = new Thickness(12, 10, 12, 14) });
            return;
        }
        foreach (var n in all) BellList.Children.Add(BellRow(n));
    }

    /// The lead of a message, without what follows the dash.
    private static string Short(string s)
    {
        // "Paper jam – open tray" gives "Paper jam"; a dash at position 0 or no dash at all
        // returns the whole string.
        var i = s.IndexOf(" – ", StringComparison.Ordinal);
        return i > 0 ? s[..i] : s;
    }

    /// How long the notice stayed open, for its chip. Under a minute gives none.
    private static string? After(TimeSpan t)
    {
        // 89.6 minutes rounds to 90, giving dur.hmin with 1 and 30; 59.7 rounds to 60, giving 1
        // and 0; 0.4 rounds to 0 and returns null.
        var m = (int)Math.Round(t.TotalMinutes);
        if (m < 1) return null;
        return m >= 60 ? L10n.F("dur.hmin", m / 60, m % 60) : L10n.F("dur.min", m);
    }

    private UIElement BellRow(Notice n)
    {
        // Failed and any unlisted kind fall to the Bad colour; NeedsHand uses the same path as the
        // default but the Busy colour.
        var (color, path) = n.Kind switch
        {
            NoticeKind.Printed => (Palette.Good, "M 5,12 L 10,17 L 19,7"),
            NoticeKind.NewPrinter => (Palette.Purple, "M 12,5 L 12,19 M 5,12 L 19,12"),
            NoticeKind.NeedsHand => (Palette.Busy, "M 12,6 L 12,13 M 12,17.5 L 12,18"),
            _ => (Palette.Bad, "M 12,6 L 12,13 M 12,17.5 L 12,18"),
        };

        // Failed picks the partial wording when the job got part of the way; NeedsHand and any
        // other kind fall to the printer-name message.
        var msg = n.Kind switch
        {
            NoticeKind.Printed => L10n.F("bell.printed", n.JobName),
            NoticeKind.Failed => L10n.F(n.Partial ? "bell.partial" : "bell.failed", n.JobName),
            NoticeKind.NewPrinter => L10n.T("bell.newprinter"),
            _ => L10n.F("bell.hand", n.PrinterName),
        };
        // The second line: what went wrong, how far a job got, or the new printer's serial.
        var detail = n.Kind switch
        {
            NoticeKind.NeedsHand => $"{Short(L10n.T(n.Key))}  ·  {n.JobName}",
            NoticeKind.Failed => Short(L10n.T(n.Key)),
            NoticeKind.NewPrinter => L10n.F("printer.serial.fmt", n.Serial),
            _ => "",
        };

        var content = new Grid();
        // • + icon well + text + close.
        content.ColumnDefinitions.Add(new() { Width = new GridLength(12) });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        content.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new() { Width = GridLength.Auto });

        // The unread dot.
        var dot = new Ellipse { Width = 7, Height = 7, Fill = Palette.Brush(Palette.Purple), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 11, 0, 0), Visibility = n.Read ? Visibility.Hidden : Visibility.Visible };
        content.Children.Add(dot);
        var coin = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = Palette.Brush(color, 0x22),
            Margin = new Thickness(0, 1, 11, 0), VerticalAlignment = VerticalAlignment.Top,
            Child = new Path { Data = Geometry.Parse(path), Width = 14, Height = 14, Stretch = Stretch.Uniform, Stroke = Palette.Brush(color), StrokeThickness = 2.6, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        Grid.SetColumn(coin, 1);
        content.Children.Add(coin);

        var body = new StackPanel();
        var headline = new TextBlock
        {
            Text = msg, FontSize = 13, FontWeight = n.Read ? FontWeights.Normal : FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, ToolTip = msg,
        };
        body.Children.Add(headline);
        if (detail.Length > 0)
            body.Children.Add(new TextBlock { Text = detail, FontSize = 12, Foreground = Palette.Brush(n.Kind == NoticeKind.Failed ? Palette.Bad : n.Kind == NoticeKind.NewPrinter ? Palette.Muted : Palette.AmberText), TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, Margin = new Thickness(0, 1, 0, 0) });
        var infoLine = new WrapPanel { Margin = new Thickness(0, 3, 0, 0) };
        // New-printer rows leave out the printer name and its separator, showing only the time.
        var place = n.Kind == NoticeKind.NewPrinter
            ? "" : n.PrinterName + "  ·  ";
        infoLine.Children.Add(new TextBlock { Text = $"{place}{n.At:HH:mm}", FontSize = 11.5, Foreground = Palette.Brush(Palette.Muted), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.NoWrap });
        // Open notices get a busy chip and resolved ones a duration chip; any other state gets no
        // chip.
        if (n.State == NoticeState.Open)
            infoLine.Children.Add(Chip(L10n.T("bell.open"), Palette.Busy));
        else if (n.State == NoticeState.Resolved)
        {
            // With no ResolvedAt, or under a minute between the two times, the chip uses the quick
            // wording.
            var after = n.ResolvedAt is { } at ? After(at - n.At) : null;
            infoLine.Children.Add(Chip(after is null ? L10n.T("bell.resolved.quick") : L10n.F("bell.resolved", after), Palette.Good));
        }
        body.Children.Add(infoLine);
        Grid.SetColumn(body, 2);
        content.Children.Add(body);

        // The × shows on hover and removes the notice; the rest of the row marks it
        // read and, while it is open, follows it to the printer.
        var close = new TextBlock
        {
            Text = "✕", FontSize = 11, VerticalAlignment = VerticalAlignment.Top,
            Foreground = Palette.Brush(Palette.Muted),
            Margin = new Thickness(8, 2, 0, 0), Cursor = System.Windows.Input.Cursors.Hand,
            Visibility = Visibility.Hidden, ToolTip = L10n.T("bell.remove"),
        };
        // Handled keeps the row's own mouse-up from also marking the notice read and navigating.
        close.MouseLeftButtonUp += (_, e) => { e.Handled = true; _app.Bell.Remove(n.Id); };
        Grid.SetColumn(close, 3);
        content.Children.Add(close);

        // The background chosen at build time is kept so MouseLeave can restore it.
        var rest = n.Read ? Brushes.Transparent : Palette.Brush(Palette.Tint);
        var row = new Border
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(6, 8, 10, 8),
            Margin = new Thickness(0, 1, 0, 1), Background = rest,
            Cursor = System.Windows.Input.Cursors.Hand, Child = content,
        };
        row.MouseEnter += (_, _) =>
        {
            row.Background = Palette.Brush(Color.FromRgb(0xF3, 0xE6, 0xF3));
            close.Visibility = Visibility.Visible;
        };
        row.MouseLeave += (_, _) => { row.Background = rest; close.Visibility = Visibility.Hidden; };
        // Every click marks the notice read, but only open notices navigate: a new printer goes to
        // the Printer tab, and any other kind except Printed goes to the job list at that
        // printer's serial.
        row.MouseLeftButtonUp += (_, _) =>
        {
            _app.Bell.MarkRead(n.Id);
            if (n.State != NoticeState.Open) return;
            BellPopup.IsOpen = false;
            // Sending you to Printer is just navigation — the notice stays as it was.
            if (n.Kind == NoticeKind.NewPrinter) Dispatcher.BeginInvoke(ShowPrinterTab, System.Windows.Threading.DispatcherPriority.Input);
            else if (n.Kind != NoticeKind.Printed) Dispatcher.BeginInvoke(() => OpenJobs(n.Serial), System.Windows.Threading.DispatcherPriority.Input);
        };
        return row;
    }

    /// <summary>
    /// Starts from the shared pill and only tightens its padding, margin and font size for a row.
    /// </summary>
    private static Border Chip(string text, Color c)
    {
        var chip = UiParts.Pill(text, c);
        chip.Padding = new Thickness(7, 1, 7, 1);
        chip.Margin = new Thickness(8, 0, 0, 0);
        if (chip.Child is TextBlock tb) tb.FontSize = 10.5;
        return chip;
    }

    // ---------------- language ----------------

    private void AddLang(string name, string code, UIElement? flag)
    {
        var item = new MenuItem { Header = name, Icon = flag };
        // The code is captured per item, so the automatic entry passes an empty code to
        // ChangeLanguage.
        item.Click += (_, _) => _app.ChangeLanguage(code);
        LangMenu.Items.Add(item);
    }

    /// <summary>
    /// Follows the same three cases as Jobs_Click, placing the menu under the pill each time it
    /// opens.
    /// </summary>
    private void LangPill_Click(object s, MouseButtonEventArgs e)
    {
        if (LangMenu.IsOpen) { LangMenu.IsOpen = false; return; }
        if (_langToggle.ClickClosedIt()) return;     // same click only shut it
        LangMenu.PlacementTarget = LangPill;
        LangMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
        LangMenu.IsOpen = true;
    }
}
