/*
 * Builds the single-printer screen from the app's printer book, the selected entry and the print
 * service, and rebuilds it whenever Render runs. Render sets the card visibility, the picker
 * subtitle and the new-printer card, then fills the spec rows. The add, bind, replace, rename,
 * remove and install handlers call into App and then either select an entry or render again. The
 * `_busy` flag is shared by these handlers: it stops a second async operation from starting, and
 * it disables any buttons Btn creates while an operation is pending. The picker menu is rebuilt
 * each time it opens, and again by Render while it stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Np2900.App.Controls;
using Np2900.Core.Service;

namespace Np2900.App.Pages;

/// <summary>
/// The single-printer screen. Without a usable printer: one "none set up" card with the
/// install (or repair) button. Otherwise: the spec cards, a picker for switching between
/// printers, and a card for detected printers not yet set up, which can be bound to an
/// unbound queue, added, or put in place of an existing one.
/// </summary>
public partial class PrinterPage : UserControl
{
    /// <summary>
    /// Ink colours the names in popup rows. Grey is the fallback for an unbound serial, an
    /// unplugged cable and unmapped states. Green marks a ready state and a connected cable.
    /// </summary>
    private static readonly Color Ink = Color.FromRgb(42, 42, 42);
    private static readonly Color Grey = Color.FromRgb(138, 128, 140);
    private static readonly Color Green = Color.FromRgb(31, 122, 52);

    // Path geometries for the printer badge and the USB chip.
    private const string PrinterGlyph = "M6 3h12v5H6zM4 9h16a2 2 0 0 1 2 2v6h-4v4H6v-4H2v-6a2 2 0 0 1 2-2zm4 8v3h8v-3zm10-5a1 1 0 1 0 0 2 1 1 0 0 0 0-2z";
    private const string UsbIcon = "M12 1l3 4h-2v9.3l3-2.1V10h-1V7h4v3h-1v3.3l-5 3.5V19a2 2 0 1 1-2 0v-2.2l-5-3.5V11a2 2 0 1 1 2 0v1.2l3 2.1V5H9z";

    /// <summary>
    /// App supplies the printer book, the selected entry, printer state, the print service and the
    /// setup operations this page runs.
    /// </summary>
    private readonly App _app;
    /// <summary>
    /// Picker_Click asks this toggle whether the current click has just closed the popup. If so, it
    /// does not reopen the popup.
    /// </summary>
    private readonly PopupToggle _pickerToggle;
    /// <summary>
    /// Set while AddAsync, Remove_Click or InstallAsync awaits. Each of these returns early while
    /// it is set, and Btn reads it when creating a button.
    /// </summary>
    private bool _busy;

    public PrinterPage(App app)
    {
        _app = app;
        InitializeComponent();
        // Strips any trailing ASCII or full-width colon from the localized text before it is used
        // as a label.
        CurrentLabel.Text = L10n.T("printer.current").TrimEnd(':', '：');
        PrinterHead.Text = L10n.T("spec.printer");
        UsbHead.Text = L10n.T("spec.usb");
        RenameButton.ToolTip = L10n.T("printer.rename");
        RemoveButton.ToolTip = L10n.T("printer.remove");
        // Created after InitializeComponent because it needs the named popup and picker elements.
        // Render comes last, once every control exists.
        _pickerToggle = new PopupToggle(PickerPopup, Picker);
        Render();
    }

    /// <summary>Closes the popups when the page leaves.</summary>
    public void Detach()
    {
        // Both popups float outside the page's visual tree, so they are closed explicitly here.
        PickerPopup.IsOpen = false;
        ReplacePopup.IsOpen = false;
    }

    // ---- screen ----------------------------------------------------------------------

    public void Render()
    {
        // All content is derived here; nothing from an earlier render is kept except through
        // `_busy` and the popups' open state.
        var all = _app.Book.All();
        var printer = _app.Selected;
        var any = printer is not null;
        // A selected printer counts as missing when its queue name is in the list MissingInWindows
        // returns. The page then shows the repair card instead of the specs.
        var missing = any && _app.MissingInWindows().Contains(printer.QueueName);

        // Three outcomes: no printer shows the "none" card with Install; a missing queue shows the
        // same card with Repair plus a Remove button; otherwise the spec cards show with Rename
        // and Remove.
        Specs.Visibility = any && !missing ? Visibility.Visible : Visibility.Collapsed;
        NoneCard.Visibility = any && !missing ? Visibility.Collapsed : Visibility.Visible;
        // `missing` can only be true when `any` is, so `printer` is non-null wherever it is
        // dereferenced here.
        NoneTitle.Text = missing ? L10n.F("printer.missing.title", printer!.QueueName) : L10n.T("printer.none.title");
        NoneSub.Text = L10n.T(missing ? "printer.missing.sub" : "printer.none.sub");
        NoneButton.Content = L10n.T(missing ? "settings.repair" : "settings.install");
        RenameButton.Visibility = any && !missing ? Visibility.Visible : Visibility.Collapsed;
        RemoveButton.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        CardTitle.Text = any ? printer!.QueueName : L10n.T("printer.none.title");
        CardTitle.ToolTip = CardTitle.Text;

        // These run before the early return, so the picker subtitle, the new-printer card and an
        // open menu stay current in all three states.
        ShowPickerSub(all);
        RenderNew(all);
        if (PickerPopup.IsOpen) BuildMenu();

        if (!any || missing) return;

        var state = _app.StateOf(printer!);
        // An unbound entry has no serial to query, so it counts as not connected and gets no
        // device look.
        var connected = printer!.Bound && _app.Service.IsConnected(printer.Serial);
        var look = printer.Bound ? _app.Service.Look(printer.Serial) : null;
        // Today gives the finished job count and page count for this printer's number. The waiting
        // count is unfinished jobs whose Printer equals that number.
        var (done, pages) = _app.Service.Jobs.Today(printer.Number);
        var waiting = _app.Service.Jobs.Unfinished().Count(j => j.Printer == printer.Number);

        // AddRow appends to the panel, so the rows are cleared first to stop them piling up on
        // every render.
        PrinterRows.Children.Clear();
        UiParts.AddRow(PrinterRows, L10n.T("spec.model"), "NP2900");
        UiParts.AddRow(PrinterRows, L10n.T("spec.serial"),
            printer.Bound ? printer.Serial : L10n.T("printer.unbound"), false, printer.Bound ? null : Grey);
        UiParts.AddRow(PrinterRows, L10n.T("spec.state"), UiParts.Short(L10n.T(state.TitleKey)), false, StateColor(state.Kind));
        // `last: true` is passed only on the final row of each card.
        UiParts.AddRow(PrinterRows, L10n.T("spec.today"), L10n.F("printer.today.fmt", done, pages), last: true);

        UsbRows.Children.Clear();
        UiParts.AddRow(UsbRows, L10n.T("spec.winname"), printer.QueueName);
        UiParts.AddRow(UsbRows, L10n.T("spec.usb.cable"), L10n.T(connected ? "usb.connected" : "usb.notconnected"),
            false, connected ? Green : Grey);

        // A null colour leaves the port value in the default text colour, which is the "free"
        // case.
        Color? portColour = null;
        string port;
        // Order matters: no cable means "–" whatever the job state; a live rendering, sending
        // or printing job wins over busy; busy is taken from either the device look or the live
        // state key. Otherwise the port shows as free with the default colour.
        if (!connected)
        {
            port = "–"; portColour = Grey;
        }
        else if (state.Live?.State is JobState.Rendering or JobState.Sending or JobState.Printing)
        {
            port = L10n.T("spec.port.printing"); portColour = Palette.Purple;
        }
        else if (look?.Busy == true || state.Live?.StateKey == "state.busy")
        {
            port = L10n.T("spec.port.busy"); portColour = Palette.AmberText;
        }
        else port = L10n.T("spec.port.free");
        UiParts.AddRow(UsbRows, L10n.T("spec.port"), port, false, portColour);
        UiParts.AddRow(UsbRows, L10n.T("spec.waiting"), waiting.ToString(L10n.Culture), last: true);
    }

    /// <summary>
    /// Colour of the state value in the spec card. Any HeroKind not listed, including new ones,
    /// falls back to Grey.
    /// </summary>
    private static Color? StateColor(HeroKind k) => k switch
    {
        HeroKind.Ready => Green,
        HeroKind.Printing or HeroKind.Receiving => Palette.Deep,
        HeroKind.Waiting => Palette.Info,
        HeroKind.Attention => Palette.AmberText,
        HeroKind.Error => Palette.Bad,
        _ => Grey,
    };

    // ---- picker button: how many, and a hint while more than one is at hand ----------

    private void ShowPickerSub(IReadOnlyList<PrinterEntry> all)
    {
        // Example: two printers and one unknown serial give the count text, the new-count text and
        // the hint, and show the arrow. One printer and no unknown serials give just the count
        // text, with no hint and no arrow.
        var n = all.Count;
        var unknown = _app.Unknown().Count;
        var sub = n == 1 ? L10n.T("printer.count.one") : L10n.F("printer.count.n", n);
        if (unknown > 0) sub += "  ·  " + L10n.F("printer.new.count", unknown);
        PickerSub.Text = n > 1 || unknown > 0 ? sub + "  ·  " + L10n.T("printer.picker.hint") : sub;
        PickerSub.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
        PickerArrow.Visibility = n > 1 || unknown > 0 ? Visibility.Visible : Visibility.Collapsed;
        // The hand cursor and subtitle appear only when at least one printer exists. With none,
        // the picker shows no subtitle.
        Picker.Cursor = n > 0 ? System.Windows.Input.Cursors.Hand : null;
    }

    // ---- the card offering the printers that are detected but not yet set up ---------

    private void RenderNew(IReadOnlyList<PrinterEntry> all)
    {
        NewHost.Children.Clear();
        var unknown = _app.Unknown();
        // Shown only when there are unknown serials and at least one entry in the book. Otherwise
        // the host is left empty and the method returns.
        NewCard.Visibility = unknown.Count > 0 && all.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (NewCard.Visibility != Visibility.Visible) return;

        // For each unknown serial, the row gets one "use for" button per unbound entry, then Add.
        // Replace is offered only when no entry is unbound.
        var unbound = all.Where(p => !p.Bound).ToList();
        var first = true;
        foreach (var serial in unknown)
        {
            // The first row sits flush; every later row gets a 12-pixel top gap.
            var row = new DockPanel { Margin = new Thickness(0, first ? 0 : 12, 0, 0) };
            first = false;

            var badge = new Border
            {
                Width = 36, Height = 36, CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top,
                Background = Palette.Brush(Palette.Busy, 38),
            };
            badge.Child = new Path
            {
                Data = Geometry.Parse(PrinterGlyph), Stretch = Stretch.Uniform,
                Width = 20, Height = 20, Fill = Palette.Brush(Palette.AmberText),
            };
            DockPanel.SetDock(badge, Dock.Left);
            row.Children.Add(badge);

            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = L10n.T("printer.new.title"), FontSize = 14, FontWeight = FontWeights.SemiBold,
                Foreground = Palette.Brush(Palette.AmberText),
            });
            text.Children.Add(new TextBlock
            {
                Text = L10n.F("printer.serial.fmt", serial) + "  ·  " + L10n.T(unbound.Count > 0 ? "printer.new.sub.bind" : "printer.new.sub"),
                FontSize = 12, Foreground = Palette.Brush(Palette.Muted),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0),
            });

            var actions = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
            // Copies of the serial and, below, the entry number for the click closures to capture.
            var captured = serial;
            foreach (var p in unbound)
            {
                var number = p.Number;
                actions.Children.Add(Btn(L10n.F("printer.new.use", p.QueueName), primary: true, () =>
                {
                    // After binding, the entry is read again by number so the entry passed to
                    // Select is the book's current one. A null result is passed through unchanged.
                    _app.BindTo(number, captured);
                    _app.Select(_app.Book.ByNumber(number));
                }));
            }
            // Add is the primary button only when there is nothing to bind to; otherwise the "use
            // for" buttons take the primary style.
            actions.Children.Add(Btn(L10n.T("printer.new.add"), primary: unbound.Count == 0, () => AddAsync(captured)));
            if (unbound.Count == 0)
            {
                // Declared before assignment so the click closure can pass the button itself as
                // the anchor for the replace popup.
                Button? replace = null;
                replace = Btn(L10n.T("printer.new.replace"), false, () => OpenReplace(replace!, captured));
                actions.Children.Add(replace);
            }
            text.Children.Add(actions);
            row.Children.Add(text);
            NewHost.Children.Add(row);
        }
    }

    private Button Btn(string label, bool primary, Action click)
    {
        // The enabled state is fixed when the button is made, so code that changes `_busy` calls
        // Render to rebuild the buttons.
        var b = new Button { Content = label, Margin = new Thickness(0, 0, 10, 4), IsEnabled = !_busy };
        if (primary) b.Style = (Style)FindResource("Primary");
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// Sets `_busy` and renders so the generated buttons come back disabled. After the await it
    /// clears `_busy`, then selects the entry now bound to the serial or, if there is none, renders
    /// again.
    /// </summary>
    private async Task AddAsync(string serial)
    {
        if (_busy) return;
        _busy = true;
        Render();
        var rc = await _app.AddPrinterAsync(serial);
        // Cleared before Select or Render so that buttons rebuilt from here come back enabled.
        _busy = false;
        var bound = _app.Book.BySerial(serial);
        if (bound is not null) _app.Select(bound); else Render();
        // Exit code 5 shows the declined message, any other non-zero code shows the failure
        // message, and 0 shows nothing.
        if (rc == 5) Say(L10n.T("printer.new.add"), L10n.T("setup.declined"));
        else if (rc != 0) Say(L10n.T("printer.new.add"), L10n.T("setup.failed"));
    }

    // ---- replace: put a detected printer in place of an existing queue ----------------

    private void OpenReplace(Button anchor, string serial)
    {
        ReplaceHead.Text = L10n.T("printer.replace.head").ToUpper(L10n.Culture);
        ReplaceList.Children.Clear();
        // Lists every entry in the book, bound or not, as a possible target to be replaced.
        foreach (var p in _app.Book.All())
        {
            var entry = p;
            var row = MenuRow(p.QueueName, p.Bound ? L10n.F("printer.serial.fmt", p.Serial) : L10n.T("printer.unbound"),
                false, false, null, null);
            row.MouseLeftButtonUp += (_, _) =>
            {
                ReplacePopup.IsOpen = false;
                // Ask returns null on cancel. The prompt shows "–" for an entry that has an empty
                // serial.
                var ok = Controls.AskWindow.Ask(Window.GetWindow(this),
                    L10n.T("printer.new.replace"),
                    L10n.F("printer.replace.ask", entry.QueueName, serial, entry.Serial.Length > 0 ? entry.Serial : "–"),
                    L10n.T("printer.replace.yes"), L10n.T("dialog.cancel"));
                if (ok is null) return;
                // The entry is read again by number after replacing, and selected only if the book
                // still holds it.
                _app.Replace(entry.Number, serial);
                var now = _app.Book.ByNumber(entry.Number);
                if (now is not null) _app.Select(now);
            };
            ReplaceList.Children.Add(row);
        }
        // The popup opens under the Replace button that was clicked.
        ReplacePopup.PlacementTarget = anchor;
        ReplacePopup.IsOpen = true;
    }

    // ---- picker menu -----------------------------------------------------------------

    private void Picker_Click(object sender, MouseButtonEventArgs e)
    {
        // A click while the popup is open just closes it. A click the toggle reports as having
        // closed it already does nothing more.
        if (PickerPopup.IsOpen) { PickerPopup.IsOpen = false; return; }
        if (_pickerToggle.ClickClosedIt()) return;
        BuildMenu();
        PickerPopup.IsOpen = true;
    }

    private void BuildMenu()
    {
        PopupList.Children.Clear();
        var all = _app.Book.All();
        var unknown = _app.Unknown();
        // The header repeats the count text in upper case, using the culture's casing rules.
        PopupHead.Text = (all.Count == 1 ? L10n.T("printer.count.one")
            : L10n.F("printer.count.n", all.Count)).ToUpper(L10n.Culture);

        var selected = _app.Selected;
        foreach (var p in all)
        {
            var entry = p;
            // The current row is found by Number, so a matching entry with a different instance
            // still counts as current.
            bool current = selected?.Number == p.Number;
            var usb = p.Bound && _app.Service.IsConnected(p.Serial);
            var state = _app.StateOf(p);
            var serial = p.Bound ? p.Serial : L10n.T("printer.unbound");
            var row = MenuRow(p.QueueName, serial, current, usb,
                (StateDot(state.Kind), UiParts.Short(L10n.T(state.TitleKey))),
                current ? UiParts.Pill(L10n.T("printer.shown"), Palette.Good) : null);
            row.MouseLeftButtonUp += (_, _) =>
            {
                PickerPopup.IsOpen = false;
                // Clicking the current row only closes the menu; any other row selects that entry.
                if (!current) _app.Select(entry);
            };
            PopupList.Children.Add(row);
        }
        foreach (var serial in unknown)
        {
            // Unknown serials are listed with the USB chip on, no state chip and a "new" pill.
            // Clicking one only closes the menu.
            var row = MenuRow(L10n.T("printer.new.title"), serial, false, true, null,
                UiParts.Pill(L10n.T("printer.new.pill"), Palette.Busy));
            row.MouseLeftButtonUp += (_, _) => PickerPopup.IsOpen = false;
            PopupList.Children.Add(row);
        }
    }

    /// <summary>
    /// Dot colour for the menu's state chip. It differs from StateColor for Printing/Receiving
    /// (Purple, not Deep) and for Attention (Busy, not AmberText).
    /// </summary>
    private static Color StateDot(HeroKind k) => k switch
    {
        HeroKind.Ready => Palette.Good,
        HeroKind.Printing or HeroKind.Receiving => Palette.Purple,
        HeroKind.Waiting => Palette.Info,
        HeroKind.Attention => Palette.Busy,
        HeroKind.Error => Palette.Bad,
        _ => Palette.Gray,
    };

    /// <summary>One row of a popup list: printer badge, name and serial, optional USB and
    /// state chips, and an optional pill on the right.</summary>
    private Border MenuRow(string name, string sub, bool current, bool usb, (Color c, string text)? state, Border? pill)
    {
        // The current row rests on a tint, other rows on transparent. MouseLeave restores
        // whichever rest colour the row was built with.
        var rest = current ? Color.FromRgb(246, 236, 246) : Colors.Transparent;
        var hover = Color.FromRgb(243, 230, 243);

        var row = new Border
        {
            CornerRadius = new CornerRadius(9), Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 1, 0, 1),
            Background = new SolidColorBrush(rest), Cursor = System.Windows.Input.Cursors.Hand,
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var badge = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(10),
            Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center,
            Background = current ? (Brush)FindResource("BadgeBrush")
                : new SolidColorBrush(Color.FromRgb(239, 230, 240)),
        };
        badge.Child = new Path
        {
            Data = Geometry.Parse(PrinterGlyph), Stretch = Stretch.Uniform,
            Width = 18, Height = 18, Fill = current ? Brushes.White : Palette.Brush(Palette.Deep),
        };
        Grid.SetColumn(badge, 0);
        grid.Children.Add(badge);

        var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Name and serial share one line, trimmed with an ellipsis at 300 pixels.
        var head = new TextBlock { TextWrapping = TextWrapping.NoWrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 300, HorizontalAlignment = HorizontalAlignment.Left };
        head.Inlines.Add(new Run(name) { FontWeight = FontWeights.SemiBold, FontSize = 13.5, Foreground = Palette.Brush(Ink) });
        head.Inlines.Add(new Run("   " + sub) { FontSize = 11.5, Foreground = Palette.Brush(Palette.Muted) });
        labels.Children.Add(head);

        var chips = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        if (usb) chips.Children.Add(Chip("USB", Palette.Purple, UsbIcon));
        // Deconstructs the optional tuple, so the dot and label are added only when a state was
        // passed.
        if (state is var (col, text))
        {
            var st = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
            st.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = Palette.Brush(col), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            st.Children.Add(new TextBlock { Text = text, FontSize = 11.5, Foreground = Palette.Brush(Palette.Muted), VerticalAlignment = VerticalAlignment.Center });
            chips.Children.Add(st);
        }
        // The chips panel is added only if it holds something, so a row with no chips gets no
        // 4-pixel gap.
        if (chips.Children.Count > 0) labels.Children.Add(chips);
        Grid.SetColumn(labels, 1);
        grid.Children.Add(labels);

        if (pill is not null)
        {
            // The caller's pill gets its margin and column set here before it joins the grid.
            pill.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(pill, 2);
            grid.Children.Add(pill);
        }

        row.Child = grid;
        row.MouseEnter += (_, _) => row.Background = new SolidColorBrush(hover);
        row.MouseLeave += (_, _) => row.Background = new SolidColorBrush(rest);
        return row;
    }

    private static Border Chip(string text, Color c, string icon)
    {
        var brush = new SolidColorBrush(c);
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(new Path
        {
            Data = Geometry.Parse(icon), Stretch = Stretch.Uniform, Width = 12, Height = 11,
            Fill = brush, Margin = new Thickness(0, 0, 5, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(new TextBlock
        {
            Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = brush,
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The chip background is the same colour at alpha 30, with the icon and text at full
        // strength.
        return new Border
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(7, 2, 8, 2),
            Margin = new Thickness(0, 0, 6, 0),
            Background = new SolidColorBrush(Color.FromArgb(30, c.R, c.G, c.B)),
            Child = content,
        };
    }

    private void Rename_Click(object sender, MouseButtonEventArgs e)
    {
        // Marks the mouse event as handled so it stops routing to parent elements.
        e.Handled = true;
        var printer = _app.Selected;
        if (printer is null) return;
        new RenameWindow(_app, printer) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private async void Remove_Click(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        // Ignored while another operation is pending or when nothing is selected; otherwise the
        // selected entry is bound to `printer`.
        if (_busy || _app.Selected is not { } printer) return;
        // A printer that is still printing cannot be removed; the user is told why and nothing
        // changes.
        if (_app.IsPrinting(printer.Number))
        {
            Say(L10n.T("printer.remove"), L10n.F("printer.remove.printing", printer.QueueName));
            return;
        }
        // When this is the only entry, the prompt uses the "last" wording and the "unbind" button
        // without destructive styling. Otherwise the unfinished job count is appended if it is
        // above zero.
        var last = _app.Book.All().Count <= 1;
        var jobs = _app.Service.Jobs.Unfinished().Count(j => j.Printer == printer.Number);
        var message = last ? L10n.F("printer.remove.last.ask", printer.QueueName)
            : L10n.F("printer.remove.ask", printer.QueueName) + (jobs > 0 ? "\n\n" + L10n.F("printer.remove.jobs", jobs) : "");
        var yes = Controls.AskWindow.Ask(Window.GetWindow(this), L10n.T("printer.remove"), message,
            L10n.T(last ? "printer.remove.unbind" : "printer.remove.yes"), L10n.T("dialog.cancel"), destructive: !last);
        if (yes is null) return;
        _busy = true;
        // The card's buttons are rebuilt disabled, so none acts on the entry being removed.
        Render();
        var rc = await _app.RemoveAsync(printer.Number);
        _busy = false;
        // `_busy` is cleared first so this render rebuilds the buttons enabled. Result codes are
        // reported as in AddAsync.
        Render();
        if (rc == 5) Say(L10n.T("printer.remove"), L10n.T("setup.declined"));
        else if (rc != 0) Say(L10n.T("printer.remove"), L10n.T("setup.failed"));
    }

    /// <summary>
    /// Starts the install without awaiting it; the handler returns at InstallAsync's first await.
    /// </summary>
    private void Install_Click(object sender, RoutedEventArgs e) => InstallAsync();

    private async Task InstallAsync()
    {
        if (_busy) return;
        _busy = true;
        // NoneButton comes from the XAML rather than Btn, so it is disabled and re-enabled by hand
        // around the setup run.
        NoneButton.IsEnabled = false;
        // Setup runs with the install argument. The same exit-code handling applies: 5 means
        // declined, any other non-zero code means failed.
        var rc = await _app.RunSetupAsync("--install");
        _busy = false;
        NoneButton.IsEnabled = true;
        Render();
        if (rc == 5) Say(L10n.T("settings.install"), L10n.T("setup.declined"));
        else if (rc != 0) Say(L10n.T("settings.install"), L10n.T("setup.failed"));
    }

    /// <summary>
    /// Shows an informational window owned by the window that contains this page.
    /// </summary>
    private void Say(string title, string text) => AskWindow.Tell(Window.GetWindow(this), title, text);

    private void Rename_Hover(object sender, MouseEventArgs e)
        => RenameButton.Background = RenameButton.IsMouseOver ? (Brush)FindResource("B.Wash") : Brushes.Transparent;

    private void Remove_Hover(object sender, MouseEventArgs e)
    {
        var hover = RemoveButton.IsMouseOver;
        var bad = Palette.Bad;
        // On hover the border, glyph stroke and an alpha-22 background take the Bad colour. When
        // the pointer leaves, the border and glyph go back to the B.Purple resource and the
        // background to transparent.
        RemoveButton.BorderBrush = hover ? Palette.Brush(bad) : (Brush)FindResource("B.Purple");
        RemoveButton.Background = hover ? new SolidColorBrush(Color.FromArgb(22, bad.R, bad.G, bad.B)) : Brushes.Transparent;
        RemoveGlyph.Stroke = hover ? Palette.Brush(bad) : (Brush)FindResource("B.Purple");
    }
}
