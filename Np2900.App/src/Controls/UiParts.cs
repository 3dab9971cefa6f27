using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Np2900.Core.Service;

namespace Np2900.App.Controls;

/// <summary>
/// Shared building blocks for the panels. Pure presentation — no behavior, so every
/// panel reads as one coherent app instead of four different screens.
/// </summary>
public static class UiParts
{
    /// <summary>Drop everything from the first " – " on, keeping only the message's first half.</summary>
    public static string Short(string s)
    {
        // Ordinal match so the en dash separator is found exactly as written, with no culture
        // rules applied.
        var i = s.IndexOf(" – ", StringComparison.Ordinal);
        // A separator at index 0 would leave an empty string, so in that case, or when there is no
        // separator, the whole text is kept.
        return i > 0 ? s[..i] : s;
    }

    /// <summary>The little coloured word-chip with a faint tinted border.</summary>
    public static Border Pill(string text, Color c) => new()
    {
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(10, 3, 10, 3),
        VerticalAlignment = VerticalAlignment.Center,
        Background = Palette.Brush(c, 31),
        BorderBrush = Palette.Brush(c, 102),
        BorderThickness = new Thickness(1),
        Child = new TextBlock
        {
            Text = text,
            FontSize = 11.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush(c),
            TextWrapping = TextWrapping.Wrap
        }
    };

    /// <summary>A fact: a small caps key above its value. Right-aligned when
    /// <paramref name="right"/> is set.</summary>
    public static StackPanel Fact(string label, string value, Color? valueColor = null, bool right = false)
    {
        // MaxWidth keeps a long value from widening the column it sits in; the wrapped text grows
        // downwards instead.
        var s = new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 9),
            MaxWidth = 210
        };
        if (right)
        {
            s.HorizontalAlignment = HorizontalAlignment.Right;
        }

        // Uppercasing uses the app's UI culture, so letters with locale-specific case rules come
        // out right for the chosen language.
        s.Children.Add(new TextBlock
        {
            Text = label.ToUpper(L10n.Culture),
            FontSize = 10,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush(Palette.Muted),
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left
        });
        // The tooltip repeats the full value, so it can still be read if layout clips it.
        s.Children.Add(new TextBlock
        {
            Text = value,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 1, 0, 0),
            Foreground = Palette.Brush(valueColor ?? Color.FromRgb(0x2A, 0x2A, 0x2A)),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.Wrap,
            ToolTip = value,
            TextAlignment = right ? TextAlignment.Right : TextAlignment.Left
        });
        return s;
    }

    /// <summary>Add a label / value row separated by a hairline.</summary>
    public static void AddRow(Panel host, string label, string value, bool last = false, Color? valueColor = null)
    {
        var row = new DockPanel { LastChildFill = true };
        var val = new TextBlock
        {
            Text = value,
            FontSize = 12.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = Palette.Brush(valueColor ?? Color.FromRgb(0x2A, 0x2A, 0x2A)),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = value,
            MaxWidth = 260
        };
        // The value has to be docked and added before the label, because with LastChildFill the
        // label takes whatever width the value leaves over.
        DockPanel.SetDock(val, Dock.Right);
        row.Children.Add(val);
        row.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12.5,
            Foreground = Palette.Brush(Palette.Muted),
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 10, 0)
        });
        // The last row leaves out its bottom hairline so the list does not end on a stray rule.
        host.Children.Add(new Border
        {
            Child = row,
            Padding = new Thickness(0, 4, 0, 4),
            BorderBrush = Palette.Brush(Palette.Line),
            BorderThickness = new Thickness(0, 0, 0, last ? 0 : 1)
        });
    }

    /// <summary>A hairline-bordered list card.</summary>
    public static Border Card(UIElement content, bool mine = true)
    {
        // Resolved once — the hover handlers just swap between the two brushes.
        var rest = mine ? Palette.Brush(Palette.Tint) : Brushes.White;
        // A single shared brush serves every hover, so entering and leaving a card only swaps
        // references.
        var hover = Palette.Brush(Color.FromRgb(0xF4, 0xEC, 0xF4));
        // Own rows get a tint of the accent; foreign rows stay white. Both change on hover
        // so the row the cursor is over stands out.
        var card = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderBrush = Palette.Brush(mine ? Color.FromRgb(0xE3, 0xCF, 0xE2) : Palette.Line),
            BorderThickness = new Thickness(1),
            Background = rest,
            Padding = new Thickness(12, 9, 12, 9),
            Margin = new Thickness(0, 0, 0, 6),
            MinHeight = 50,
            Child = content
        };
        // Leaving restores the brush captured at build time, so a Background set later from
        // outside is lost on the first hover.
        card.MouseEnter += (_, _) => card.Background = hover;
        card.MouseLeave += (_, _) => card.Background = rest;
        return card;
    }

    /// <summary>
    /// The corner radius is half of the 26 px size, which makes the badge a circle.
    /// </summary>
    public static Border Badge(string text, Color fill, Color ink) => new()
    {
        Width = 26,
        Height = 26,
        CornerRadius = new CornerRadius(13),
        Background = Palette.Brush(fill),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = FontWeights.Bold,
            Foreground = Palette.Brush(ink),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap
        }
    };

    /// <summary>A 3-column row: fixed-width badge / stretching body / auto-width trailing.</summary>
    public static Grid RowGrid()
    {
        var g = new Grid { VerticalAlignment = VerticalAlignment.Center };
        // A 38 px column fits the 26 px badge with 12 px of gap before the body.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The trailing column takes its content's width, and the star body column shrinks to give
        // it room.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        return g;
    }

    /// <summary>Localized page-count text.</summary>
    public static string PageCount(int n) => n == 1 ? L10n.T("status.pages.one") : L10n.F("status.pages.n", n);

    /// <summary>The word a job reads as. Terminal states show their outcome as a whole message;
    /// in-flight states show their own verb, cut at the first " – ".</summary>
    public static string JobWords(JobRecord j) => j.IsTerminal
        ? L10n.T(j.MessageKey.Length > 0 ? j.MessageKey : "job." + j.State.ToString().ToLowerInvariant())
        : j.StateKey.Length > 0
            ? Short(L10n.T(j.StateKey))
            : L10n.T("job." + j.State.ToString().ToLowerInvariant());
}
