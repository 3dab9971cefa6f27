using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Np2900.App.Controls;
using Np2900.Core.Service;

namespace Np2900.App;

/// <summary>The jobs, one card per registered printer. Labels are the queue
/// name; every row is a card. Status is tinted (good, needs doing, off),
/// and a stopped job gets its own actions.</summary>
internal sealed class JobListView
{
    private readonly App _app;
    private readonly Dictionary<int, FrameworkElement> _groups = new();
    private string _sig = "";
    public StackPanel Root { get; } = new();
    public IReadOnlyList<string> Serials { get; private set; } = Array.Empty<string>();

    public JobListView(App app)
    {
        _app = app;
    }

    /// <summary>A terminal job is still worth knowing about while it failed recently and
    /// nobody dismissed it.</summary>
    private bool Open(JobRecord j)
    {
        // Of the terminal jobs, only failed ones stay. Dismissal is recorded as the message key
        // "job.dismissed", so a dismissed job drops out here without being deleted.
        if (j.State != JobState.Failed || j.MessageKey == "job.dismissed") return false;
        // Jobs without a finish time age from their creation. For example, with KeepDoneDays = 3,
        // a job that failed four days ago is no longer listed.
        return (j.Finished ?? j.Created) > DateTime.Now.AddDays(-_app.Config.KeepDoneDays);
    }

    private List<Group> Build()
    {
        var all = _app.Service.Jobs.All();
        var groups = new List<Group>();
        foreach (var p in _app.Book.All())
        {
            // Running and queued jobs are always listed, oldest first, so the order matches the
            // queue.
            var jobs = all.Where(j => j.Printer == p.Number && (!j.IsTerminal || Open(j))).OrderBy(j => j.Created).ToList();
            // Printers with nothing to show get no card at all. When every printer is empty, the
            // "jobs.empty" line is shown instead.
            if (jobs.Count > 0) groups.Add(new Group(p, _app.StateOf(p), jobs));
        }
        return groups;
    }

    /// <summary>A printer that can be acted on right now: it is waiting for somebody, or it stopped.</summary>
    private static bool NeedsHand(Group g) => g.State.Kind is HeroKind.Attention or HeroKind.Error
        || g.Jobs.Any(j => j.State == JobState.Failed);

    public (int Open, bool Attention) Refresh(bool draw)
    {
        var groups = Build();
        // Only bound printers contribute serials. They are upper-cased invariantly so comparisons
        // don't depend on the current culture.
        Serials = groups.Where(g => g.Printer.Bound).Select(g => g.Printer.Serial.ToUpperInvariant()).ToList();
        var open = groups.Sum(g => g.Jobs.Count);
        var attention = groups.Any(NeedsHand);

        // The counts and Serials are always recomputed, even when nothing is drawn, so callers can
        // poll cheaply for the badge and attention state.
        if (!draw) return (open, attention);

        // 0 stands for "no printer selected". The selection comparison below then never matches a
        // real printer number unless one is numbered 0.
        var shown = _app.Selected?.Number ?? 0;
        var sig = string.Join("#", groups.Select(g =>
                $"{g.Printer.Number}/{g.Printer.QueueName}/{g.Printer.Number == shown}/{g.State.TitleKey}:"
                + string.Join("|", g.Jobs.Select(j => $"{j.Id}/{j.State}/{j.MessageKey}/{j.StateKey}/{j.PagesPrinted}/{j.Pages}"))))
            + "#" + L10n.Culture.Name;
        // The signature covers everything a card shows, including which printer is viewed and the
        // UI culture, so a language switch or a change of selection redraws. When nothing in it
        // changed, the existing tree is kept and scroll position and running flashes survive.
        if (sig == _sig) return (open, attention);
        _sig = sig;
        Root.Children.Clear();
        _groups.Clear();
        if (groups.Count == 0)
        {
            Root.Children.Add(new TextBlock
            {
                Text = L10n.T("jobs.empty"),
                Foreground = Palette.Brush(Palette.Muted),
                Margin = new Thickness(12, 10, 12, 14)
            });
            return (open, attention);
        }
        foreach (var g in groups)
        {
            var box = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            box.Children.Add(Header(g, g.Printer.Number == shown));
            foreach (var j in g.Jobs) box.Children.Add(j.IsTerminal ? StoppedRow(j) : Row(j));
            var border = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(6, 4, 6, 0), Child = box, Background = Brushes.Transparent };
            // Cards are keyed by printer number so Reveal can find one by serial. The map is
            // rebuilt on every redraw and is emptied when there are no groups.
            _groups[g.Printer.Number] = border;
            Root.Children.Add(border);
        }
        return (open, attention);
    }

    /// <summary>Scroll a printer's group into view and flash its background once.
    /// Geometry is fixed, colors only.</summary>
    public void Reveal(string serial)
    {
        var p = _app.Book.BySerial(serial);
        // An unknown serial, or a printer with no card right now, is ignored without any effect.
        if (p == null || !_groups.TryGetValue(p.Number, out var fe) || fe is not Border b) return;
        b.BringIntoView();
        // A fresh brush is used for every flash, so restarting the animation never touches a
        // shared palette brush. It holds at alpha 0x55 for 400 ms, then fades to transparent over
        // 1600 ms, about 2 s in all.
        var flash = new SolidColorBrush(Color.FromArgb(0x55, 0xE8, 0x8A, 0x1A));
        b.Background = flash;
        flash.BeginAnimation(SolidColorBrush.ColorProperty,
            new ColorAnimation(Color.FromArgb(0, 0xE8, 0x8A, 0x1A), TimeSpan.FromMilliseconds(1600)) { BeginTime = TimeSpan.FromMilliseconds(400) });
    }

    /// <summary>The printer's heartbeat: busy when it needs a person, good when it can work on its own, grey otherwise.</summary>
    private static Color HealthColor(Group g) => g.State.Kind is HeroKind.Attention or HeroKind.Error
        ? Palette.Busy
        : g.State.Kind < HeroKind.Attention ? Palette.Good : Palette.Gray;

    private UIElement Header(Group g, bool viewed)
    {
        var panel = new StackPanel { Margin = new Thickness(4, 4, 4, 6) };
        var head = new DockPanel();
        // Counted on its own so the long queue name below may use the whole
        // row instead of sharing it with a number that is never wider than "99".
        var count = new TextBlock
        {
            Text = g.Jobs.Count == 1 ? L10n.T("jobs.count.one") : L10n.F("jobs.count.n", g.Jobs.Count),
            FontSize = 11.5, Foreground = Palette.Brush(Palette.Muted), VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(count, Dock.Right);
        head.Children.Add(count);
        head.Children.Add(new Ellipse { Width = 9, Height = 9, Fill = Palette.Brush(HealthColor(g)), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
        var title = new TextBlock { FontSize = 13.5, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap };
        title.Inlines.Add(new Run(g.Printer.QueueName));
        if (viewed) title.Inlines.Add(new Run("  (" + L10n.T("jobs.viewing") + ")") { FontWeight = FontWeights.Normal, Foreground = Palette.Brush(Palette.Muted) });
        head.Children.Add(title);
        panel.Children.Add(head);
        // Why the printer is where it is, once, above its jobs -- so it is
        // said once and not repeated on every line.
        if (g.State.Kind != HeroKind.Ready)
        {
            var needs = g.State.Kind is HeroKind.Attention or HeroKind.Error;
            panel.Children.Add(new TextBlock
            {
                Text = UiParts.Short(L10n.T(g.State.TitleKey)), FontSize = 12,
                FontWeight = needs ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = Palette.Brush(needs ? Palette.AmberText : Palette.Muted), Margin = new Thickness(17, 1, 0, 0)
            });

            // The hint appears only for a printer that needs someone and is not the one being
            // viewed. A hint key without a translation is skipped rather than shown raw.
            if (needs && !viewed && g.State.HintKey is { } hint && L10n.TryT(hint) is { } hintText)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = hintText, FontSize = 12, Foreground = Palette.Brush(Palette.Muted),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(17, 1, 0, 0)
                });
            }
        }
        return panel;
    }

    private UIElement Row(JobRecord j)
    {
        var grid = UiParts.RowGrid();
        var icon = UiParts.Badge("", Color.FromRgb(0xEF, 0xE9, 0xF0), Palette.Deep);
        icon.Child = new Path { Data = Geometry.Parse("M6 2h8l4 4v14a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2V4a2 2 0 0 1 2-2zm7 1v4h4"), Fill = Palette.Brush(Palette.Deep), Stretch = Stretch.Uniform, Width = 12, Height = 14 };
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        // The name is what you print; the one line under it is what is true
        // about it right now ("Waiting · page 2 of 17", then "On the printer"),
        // not a minute counter a 17-page engineering drawing blows past.
        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        mid.Children.Add(new TextBlock { Text = j.Name, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, ToolTip = j.Name });
        var attention = NoticeCenter.NeedsHand(j.StateKey);
        // Pages is 0 when the total is not known, and then no progress is shown anywhere on the
        // row.
        var pageProgress = j.Pages > 0 ? L10n.F("status.pages", j.PagesPrinted, j.Pages) : "";
        // The state text comes first, with page progress appended except while queued, for example
        // "Waiting · page 2 of 17". Without a state key, printing or paused jobs show progress
        // alone. Any other job falls back to "job.<state>" in lower case.
        var timing = j.StateKey.Length > 0
            ? UiParts.Short(L10n.T(j.StateKey)) + (pageProgress.Length > 0 && j.State != JobState.Queued ? "  ·  " + pageProgress : "")
            : j.State is JobState.Printing or JobState.Held && pageProgress.Length > 0 ? pageProgress
            : L10n.T("job." + j.State.ToString().ToLowerInvariant());
        if (j.OtherSize) timing += "  ·  " + L10n.T("job.othersize");
        mid.Children.Add(new TextBlock
        {
            Text = timing, FontSize = 12, TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Palette.Brush(attention ? Palette.AmberText : Palette.Muted), Margin = new Thickness(0, 1, 0, 0)
        });
        Grid.SetColumn(mid, 1);
        grid.Children.Add(mid);

        // Cancel is the only action on a job that is still running.
        var cancel = new Button { Content = L10n.T("job.cancel"), Style = (Style)Application.Current.FindResource("Small"), VerticalAlignment = VerticalAlignment.Center };
        // The button is disabled at once so a second click can't send a second cancel. The row
        // itself only changes on the next refresh.
        cancel.Click += (_, _) => { cancel.IsEnabled = false; _app.Service.Cancel(j.Id); };
        Grid.SetColumn(cancel, 2);
        grid.Children.Add(cancel);
        return UiParts.Card(grid, mine: true);
    }

    /// <summary>Red, with what to do: what happened (the device's own words in the tooltip),
    /// how far it got, and the levers -- continue from the first page not printed, or send it
    /// again whole. <c>Dismiss</c> is last and plain.</summary>
    private UIElement StoppedRow(JobRecord r)
    {
        var grid = UiParts.RowGrid();
        var icon = UiParts.Badge("!", Color.FromRgb(0xFB, 0xE4, 0xE1), Palette.Bad);
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var mid = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        mid.Children.Add(new TextBlock { Text = r.Name, FontWeight = FontWeights.SemiBold, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap, ToolTip = r.Name });
        // A failure without a message key still gets a generic label, and a hint lookup under
        // "hint.job.failed".
        var key = r.MessageKey.Length > 0 ? r.MessageKey : "job.failed";
        var line = new TextBlock { FontSize = 12, Margin = new Thickness(0, 1, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = Palette.Brush(Palette.Muted) };
        line.Inlines.Add(new Run(UiParts.Short(L10n.T(key))) { Foreground = Palette.Brush(Palette.Bad) });
        if (r.Pages > 0) line.Inlines.Add(new Run("  ·  " + L10n.F("job.outof", r.PagesPrinted, r.Pages)));
        // What the situation calls for, where there is a clear answer.
        if (L10n.TryT("hint." + key) is { } what) { line.Inlines.Add(new LineBreak()); line.Inlines.Add(new Run(what)); }
        // The tooltip is only set when the device gave its own text. An empty message leaves no
        // tooltip.
        line.ToolTip = r.Message.Length > 0 ? r.Message : null;
        mid.Children.Add(line);
        Grid.SetColumn(mid, 1);
        grid.Children.Add(mid);

        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var small = (Style)Application.Current.FindResource("Small");
        // Continue is offered only once at least one page came out. The label names the next page,
        // so PagesPrinted = 5 reads as continuing from page 6.
        if (r.CanContinue && r.PagesPrinted > 0)
        {
            var cont = new Button { Content = L10n.F("job.continue", r.PagesPrinted + 1), Style = small, Margin = new Thickness(0, 0, 8, 0) };
            cont.Click += (_, _) => { cont.IsEnabled = false; _app.Service.Continue(r.Id); };
            panel.Children.Add(cont);
        }
        if (r.CanPrintAgain)
        {
            var again = new Button { Content = L10n.T("job.retry"), Style = small, Margin = new Thickness(0, 0, 8, 0) };
            again.Click += (_, _) => { again.IsEnabled = false; _app.Service.PrintAgain(r.Id); };
            panel.Children.Add(again);
        }
        var dismiss = new Button { Content = L10n.T("job.dismiss"), Style = small };
        // Dismiss is not disabled on click. The row disappears on the next refresh, once the job
        // carries the dismissed key.
        dismiss.Click += (_, _) => _app.Service.Dismiss(r.Id);
        panel.Children.Add(dismiss);
        Grid.SetColumn(panel, 2);
        grid.Children.Add(panel);
        var card = UiParts.Card(grid, false);
        // A stopped card gets no hairline, but a reddish border instead, so it stands apart from
        // running rows.
        card.BorderBrush = Palette.Brush(Color.FromRgb(0xF1, 0xC4, 0xBE));
        return card;
    }

    private sealed record Group(PrinterEntry Printer, PrinterState State, List<JobRecord> Jobs);
}
