namespace Np2900.App.Pages;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Np2900.App.Controls;
using Np2900.Core.Service;

/// <summary>Illustration-led status: the printer picture with its message, a progress bar, an
/// action row for a stopped job, then the queue and the facts.</summary>
public partial class StatusPage : UserControl
{
    private readonly App _app;
    private string? _cancelId, _continueId;

    /// <summary>The bar's current look, so its animation is restarted only when something changes.</summary>
    private Color? _barAccent;
    private bool _barSheen;

    public StatusPage(App app)
    {
        _app = app;
        InitializeComponent();

        QueueLabel.Text = L10n.T("status.queue");
        // texts that don't change between renders
        EmptyText.Text = L10n.T("status.queue.empty");
        CancelBtn.Content = L10n.T("job.cancel");
        CancelBtn.Click += (_, _) =>
        {
            if (_cancelId is { } id)
            {
                _app.Service.Cancel(id);
                // Disabled right away so repeated clicks don't send the same cancel again.
                CancelBtn.IsEnabled = false;
            }
        };
        ContinueBtn.Click += (_, _) => { if (_continueId is { } id) _app.Service.Continue(id); };
        DismissBtn.Content = L10n.T("job.dismiss");
        DismissBtn.Click += (_, _) => { if (_continueId is { } id) _app.Service.Dismiss(id); };

        // Clip the 12-px-rounded list frame's SQUARE children (and their scrollbar) to the curve.
        ListFrame.SizeChanged += (_, e) => ListFrame.Clip = new RectangleGeometry(
            new Rect(0, 0, e.NewSize.Width, e.NewSize.Height), 12, 12);

        Render();
    }

    public void Detach() { }

    // ---------------------------------------------------------------- what to be

    private static HeroMode ModeOf(HeroKind k) => k switch
    {
        HeroKind.Ready    => HeroMode.Ready,
        HeroKind.Receiving => HeroMode.Receiving,
        HeroKind.Printing  => HeroMode.Printing,
        HeroKind.Waiting   => HeroMode.Waiting,
        HeroKind.Attention => HeroMode.Attention,
        HeroKind.Error     => HeroMode.Error,
        _                  => HeroMode.Offline,
    };

    /// <summary>The mode's own accent — the stroke of the illustration and its wash.</summary>
    private static Color AccentOf(HeroMode m) => m switch
    {
        HeroMode.Ready     => Palette.Good,
        HeroMode.Receiving => Palette.Info,
        HeroMode.Printing  => Palette.Purple,
        HeroMode.Waiting   => Palette.Info,
        HeroMode.Attention => Palette.Busy,
        HeroMode.Error     => Palette.Bad,
        _                  => Palette.Gray,
    };

    /// <summary>The title's colour per mode — deep ink while printing, the alarm colours for the
    /// states that are MEANT to alarm.</summary>
    private static Color TitleOf(HeroMode m) => m switch
    {
        HeroMode.Ready                        => Palette.Good,
        HeroMode.Receiving or HeroMode.Waiting => Palette.Info,
        HeroMode.Printing                     => Palette.Deep,
        HeroMode.Attention                    => Palette.AmberText,
        HeroMode.Error                        => Palette.Bad,
        _                                     => Palette.Gray,
    };

    /// <summary>Drive the display. Cheap to re-run; animations restart only for what they animate.</summary>
    public void Render()
    {
        var entry  = _app.Selected;
        var ps     = _app.StateOf(entry);
        var serial = entry?.Serial ?? "";
        // An empty serial counts as not connected without asking the service.
        var plugged = serial.Length > 0 && _app.Service.IsConnected(serial);

        var live = ps.Live is { State: JobState.Printing or JobState.Sending or JobState.Held or JobState.Rendering } l ? l : null;
        // A stopped job is looked up only when nothing is live, so a running job always wins the
        // hero.
        var stopped = live == null && entry != null ? Stopped(entry) : null;

        // The hero: from the state, one picture, one accent, one title. What to DO about it lives in
        // the action row.
        var mode    = ModeOf(ps.Kind);
        var title   = UiParts.Short(L10n.T(ps.TitleKey));
        var sub     = ps.HintKey is { } hk ? L10n.TryT(hk) ?? "" : "";
        if (live is { } && ps.Kind is HeroKind.Printing or HeroKind.Receiving)
        {
            // The page number shown is the one being printed, capped at the total. With 3 of 5
            // printed the title reads page 4 of 5; once all 5 are printed it stays at 5 of 5.
            title = live.Pages > 0 ? L10n.F("status.printing.n", Math.Min(live.Pages, live.PagesPrinted + 1), live.Pages)
                                   : L10n.T(ps.TitleKey);
            sub   = live.Name + (live.OtherSize ? "  ·  " + L10n.T("job.othersize") : "");
        }
        else if (live is { } && sub.Length > 0) sub += "  ·  " + live.Name;
        // The stopped job takes over the hero only when the printer otherwise looks idle. Any
        // other state keeps its own message.
        if (stopped is { } && ps.Kind is HeroKind.Ready or HeroKind.Offline)
        {
            mode  = HeroMode.Error;
            title = UiParts.Short(L10n.T(stopped.MessageKey));
            // where it stopped, with the fix instruction when there is one
            var fix = L10n.TryT("hint." + stopped.MessageKey);
            // The fix hint is optional; when its key has no text, only the where-it-stopped line
            // is shown.
            sub = L10n.F("status.stopped.sub", stopped.PagesPrinted, stopped.Pages) + (fix != null ? "  " + fix : "");
        }
        var accent = AccentOf(mode);

        // The picture leads; its link shows the live connection.
        Art.Set(mode, accent);
        // The link animates only while the live job is printing or sending, not when it is held or
        // rendering.
        Art.SetLink(plugged, live is { State: JobState.Printing or JobState.Sending });
        Art.SetLinkTip(plugged ? L10n.T("usb.connected") : L10n.T("usb.notconnected"));
        Hero.Background = Palette.Brush(accent, 14);
        StateTitle.Text = title;
        StateTitle.Foreground = Palette.Brush(TitleOf(mode));
        // The title may be trimmed, so the FULL line is behind hover.
        StateTitle.ToolTip = title;
        StateSub.Text = sub;
        StateSub.Visibility = sub.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Determinate if the count is known, a faded full bar when it isn't. The track and its wash
        // follow the current accent.
        if (live is { })
        {
            ProgressRow.Visibility = Visibility.Visible;
            var det = live.Pages > 0;
            SetBar(det ? (double)live.PagesPrinted / live.Pages : 0, !det, accent,
                   moving: live.State is JobState.Printing or JobState.Sending);
            PagesText.Text = det ? L10n.F("status.pages", live.PagesPrinted, live.Pages) : "";
            PagesText.Visibility = det ? Visibility.Visible : Visibility.Collapsed;
            // Re-enable Cancel only when the job changes, so the disable from a click survives
            // later refreshes of the same job.
            if (_cancelId != live.Id) CancelBtn.IsEnabled = true;   // fresh job → clickable
            _cancelId = live.Id;
        }
        else
        {
            ProgressRow.Visibility = Visibility.Collapsed;
            _cancelId = null;
        }

        // The action row — scoped to the stopped job: Continue only while the printer is connected,
        // Dismiss always allowed.
        if (stopped is { } && ps.Kind is HeroKind.Ready or HeroKind.Offline)
        {
            _continueId = stopped.Id;
            ContinueBtn.Content = L10n.F("job.continue", stopped.PagesPrinted + 1);
            // Continue needs the printer connected, while Dismiss stays usable even when it is
            // unplugged.
            ContinueBtn.IsEnabled = plugged;
            StoppedRow.Visibility = Visibility.Visible;
        }
        else
        {
            StoppedRow.Visibility = Visibility.Collapsed;
            _continueId = null;
        }

        RenderFacts(entry, plugged);
        RenderQueue(entry, live);
    }

    /// <summary>The printer's latest job, if it stopped for a reason it can be continued from.</summary>
    private JobRecord? Stopped(PrinterEntry e)
    {
        // Take(1) limits this to the first job All() yields for this printer. An older interrupted
        // job is never offered, even if the first one doesn't qualify.
        return _app.Service.Jobs.All().Where(j => j.Printer == e.Number)
            .Take(1).FirstOrDefault(j => j.State == JobState.Failed && j.CanContinue
                && j.MessageKey is "job.linklost" or "job.interrupted" or "job.stalled" or "job.heldtoolong");
    }

    /// <summary>The state as facts — printer and serial on the left, connection and today's count on the right.</summary>
    private void RenderFacts(PrinterEntry? e, bool plugged)
    {
        FactsLeft.Children.Clear();
        FactsRight.Children.Clear();
        // Both panels are cleared before the null check, so a deselected printer leaves no stale
        // facts.
        if (e is null) return;

        FactsLeft.Children.Add(UiParts.Fact(L10n.T("fact.printer"), e.QueueName, Palette.Deep));
        if (e.Serial.Length > 0)
            FactsLeft.Children.Add(UiParts.Fact(L10n.T("fact.serial"), e.Serial));

        var look  = e.Serial.Length > 0 ? _app.Service.Look(e.Serial) : null;
        FactsRight.Children.Add(!plugged
            ? UiParts.Fact(L10n.T("fact.usb"), L10n.T("usb.notconnected"), Palette.Muted, right: true)
            : look is { Busy: true }
                ? UiParts.Fact(L10n.T("fact.usb"), L10n.T("usb.inuse"), Palette.Busy, right: true)
                : UiParts.Fact(L10n.T("fact.usb"), L10n.T("usb.connected"), Palette.Good, right: true));

        var today = _app.Service.Jobs.Today(e.Number);
        FactsRight.Children.Add(UiParts.Fact(L10n.T("fact.today"), L10n.F("printer.today.fmt", today.jobs, today.pages),
            right: true));
    }

    /// <summary>The progress bar: a wash of the accent as the track, and a fill whose share lives in
    /// the row's own column widths rather than in any pixel math.</summary>
    private void SetBar(double fraction, bool indeterminate, Color accent, bool moving)
    {
        var frac = indeterminate ? 1d : fraction;   // indeterminate: a full, faded fill
        // Both columns keep a tiny positive star share, and the fill is collapsed at zero so that
        // share never draws a sliver. Example: 3 of 10 pages gives 0.3 and 0.7 stars, so the fill
        // spans 30% of the track.
        BarDoneCol.Width = new GridLength(Math.Max(frac, 0.0001), GridUnitType.Star);
        BarRestCol.Width = new GridLength(Math.Max(1 - frac, 0.0001), GridUnitType.Star);
        BarFill.Visibility = frac <= 0 ? Visibility.Collapsed : Visibility.Visible;
        // The indeterminate case draws a full bar at reduced opacity instead of a share.
        BarFill.Opacity = indeterminate ? 0.45 : 1;

        // Skip re-creating (and restarting the motions of) a bar that's unchanged — this runs on
        // every refresh.
        if (_barAccent == accent && _barSheen == moving) return;
        _barAccent = accent;
        _barSheen = moving;

        // The track and its wash as BRUSHES, so a stopped job's bar turns with its accent.
        BarTrack.Background = Palette.Brush(accent, 34);
        var light = Lighten(accent, 0.45);   // the lit band of the moving gradient
        var b = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        if (moving)
        {
            // A light band sweeping across a one-colour bar.
            b.GradientStops.Add(new GradientStop(accent, 0));
            b.GradientStops.Add(new GradientStop(accent, 0.38));
            b.GradientStops.Add(new GradientStop(light, 0.50));
            b.GradientStops.Add(new GradientStop(accent, 0.62));
            b.GradientStops.Add(new GradientStop(accent, 1));
            // The band sits at the gradient's middle. Sliding the brush from -1 to +1 of the
            // fill's width starts it past the left edge and ends it past the right edge, so the
            // sweep enters and leaves cleanly.
            var off = new TranslateTransform(-1, 0);
            b.RelativeTransform = off;
            off.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-1, 1, TimeSpan.FromSeconds(1.8)) { RepeatBehavior = RepeatBehavior.Forever });
        }
        else
        {
            b.GradientStops.Add(new GradientStop(Lighten(accent, 0.20), 0)); // the classic bar's lit end
            b.GradientStops.Add(new GradientStop(accent, 1));
        }
        BarFill.Background = b;
    }

    /// <summary>
    /// Mixes each channel toward white by k, and k in 0..1 keeps the result within a byte. Example:
    /// R=100, k=0.45 gives 100 + 155*0.45 = 169.75, truncated to 169.
    /// </summary>
    private static Color Lighten(Color c, double k) => Color.FromRgb(
        (byte)(c.R + (255 - c.R) * k), (byte)(c.G + (255 - c.G) * k), (byte)(c.B + (255 - c.B) * k));

    private string _queueSig = "";
    private void RenderQueue(PrinterEntry? e, JobRecord? live)
    {
        var jobs = e is null
            ? new List<JobRecord>()
            : _app.Service.Jobs.Unfinished().Where(j => j.Printer == e.Number).OrderBy(j => j.Created).ToList();

        // Rebuilding the list recreates a scrollbar that was auto-hidden the moment the pointer
        // arrived, so the scrollbar would never show while the page refreshes — only rebuild on change.
        var sig = string.Join("|", jobs.Select(j => $"{j.Id}/{j.State}/{j.StateKey}/{j.PagesPrinted}/{j.Pages}")) + "#" + L10n.Culture.Name;
        // The count is set before the early return, so it stays current even when the rows are
        // kept.
        QueueCountText.Text = jobs.Count.ToString(L10n.Culture);
        QueueCount.Visibility = jobs.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (sig == _queueSig) return;
        _queueSig = sig;
        List.Children.Clear();

        var n = 0;
        // Badges are numbered from 1 in creation order, and the live job's badge is highlighted.
        foreach (var j in jobs) List.Children.Add(Row(++n, j, j.Id == live?.Id));
        Empty.Visibility = List.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private UIElement Row(int n, JobRecord j, bool printing)
    {
        var g = UiParts.RowGrid();

        var badge = UiParts.Badge(n.ToString(L10n.Culture),
            printing ? Palette.Purple : Color.FromRgb(0xEF, 0xE9, 0xF0),
            printing ? Colors.White : Palette.Deep);
        Grid.SetColumn(badge, 0);
        g.Children.Add(badge);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(new TextBlock
        {
            Text = j.Name,
            FontSize = 13.5, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, TextWrapping = TextWrapping.NoWrap,
            ToolTip = j.Name,
        });
        var meta = (j.Pages > 0 ? UiParts.PageCount(j.Pages) : "")
                 + (j.StartAt > 0 ? "  ·  " + L10n.F("job.fromsheet", j.StartAt + 1) : "")
                 + $"  ·  {j.Created:HH:mm}";
        // Strips the leading separator left when the earlier parts are empty. Example: no page
        // count and no start sheet turns "  ·  14:05" into "14:05".
        text.Children.Add(new TextBlock { Text = meta.TrimStart(' ', '·'), Style = (Style)FindResource("Muted"), Margin = new Thickness(0, 1, 0, 0) });
        Grid.SetColumn(text, 1);
        g.Children.Add(text);

        var right = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var busy = j.State == JobState.Held || NoticeCenter.NeedsHand(j.StateKey);   // waiting on the user
        var tone = busy ? Palette.Busy : (printing ? Palette.Purple : Palette.Gray);
        right.Children.Add(UiParts.Pill(UiParts.JobWords(j), tone));

        // Cancel is always offered.
        var cancel = new Button { Content = L10n.T("job.cancel"), Style = (Style)FindResource("Small"), Margin = new Thickness(8, 0, 0, 0) };
        // The button disables itself on click; a rebuilt row after a state change starts enabled
        // again.
        cancel.Click += (_, _) => { cancel.IsEnabled = false; _app.Service.Cancel(j.Id); };
        right.Children.Add(cancel);

        Grid.SetColumn(right, 2);
        g.Children.Add(right);

        return UiParts.Card(g, mine: true);
    }
}
