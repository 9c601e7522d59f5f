/*
 * Builds settings-page UI in code: a page title, group headers, rounded cards of rows with
 * dividers between them, two row layouts and a trimmed value label. Every text colour and fill
 * goes through Themed, which takes a light/dark colour pair from a fixed palette by key and
 * re-applies it whenever the element's theme changes. Font sizes pass through
 * FontSizePreference.Scaled. Row and IconRow change the caller's trailing element by setting its
 * alignment and Grid column before adding it.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Prisalin.App.Platform;

namespace Prisalin.App.Views.Settings;

/// <summary>
/// Helpers for settings pages: a vertically stacked list of "card" groups; each group
/// is a rounded panel containing full-width rows with a hairline divider between them.
/// </summary>
internal static class SettingsUi
{
    /// <summary>
    /// Returns a (light, dark) pair for a key. Any unknown key falls back to the same pair as
    /// TextPrimaryBrush, so a misspelled key gives primary-text colour instead of an error.
    /// </summary>
    private static (Windows.UI.Color Light, Windows.UI.Color Dark) Palette(string key) => key switch
    {
        "TextPrimaryBrush" => (Hex(0x11, 0x1B, 0x21), Hex(0xE9, 0xED, 0xEF)),
        "TextSecondaryBrush" => (Hex(0x66, 0x77, 0x81), Hex(0x86, 0x96, 0xA0)),
        "DividerBrush" => (Hex(0xE9, 0xED, 0xEF), Hex(0x2A, 0x39, 0x42)),
        "CardBackgroundFillColorDefaultBrush" => (Hex(0xFF, 0xFF, 0xFF), Hex(0x20, 0x2C, 0x33)),
        "CardStrokeColorDefaultBrush" => (Hex(0xE9, 0xED, 0xEF), Hex(0x2A, 0x39, 0x42)),
        _ => (Hex(0x11, 0x1B, 0x21), Hex(0xE9, 0xED, 0xEF))
    };

    /// <summary>
    /// Alpha is fixed at 0xFF, so every palette colour is fully opaque.
    /// </summary>
    private static Windows.UI.Color Hex(byte r, byte g, byte b) => Windows.UI.Color.FromArgb(0xFF, r, g, b);

    /// <summary>
    /// Sets <paramref name="prop"/> to the palette colour for <paramref name="key"/> in the
    /// element's current theme, updating whenever the theme changes afterwards.
    /// </summary>
    public static T Themed<T>(this T el, DependencyProperty prop, string key) where T : FrameworkElement
    {
        var (light, dark) = Palette(key);
        // Reads ActualTheme, which resolves a theme inherited from ancestors. Anything other than
        // Dark gets the light colour, and each call sets a new brush.
        void Apply() => el.SetValue(prop, new SolidColorBrush(el.ActualTheme == ElementTheme.Dark ? dark : light));
        Apply();
        // The handler is never removed. Calling Themed twice for the same property adds a second
        // handler, and both run in subscription order on each theme change.
        el.ActualThemeChanged += (_, _) => Apply();
        // Returns the element so the call can be chained onto an object initializer, as in
        // PageTitle.
        return el;
    }

    public static TextBlock PageTitle(string title) => new TextBlock
    {
        Text = title,
        FontSize = FontSizePreference.Scaled(22),
        FontWeight = Microsoft.UI.Text.FontWeights.Bold,
    }.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush");

    /// <summary>
    /// The larger top margin separates the header from the card above it. The 4px left indent
    /// offsets it slightly from the card edge.
    /// </summary>
    public static TextBlock GroupHeader(string title) => new TextBlock
    {
        Text = title,
        FontSize = FontSizePreference.Scaled(12),
        FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        Margin = new Thickness(4, 14, 0, 6),
    }.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");

    /// <summary>Rounded group of full-width rows separated by 1px dividers.</summary>
    public static Border GroupCard(params FrameworkElement[] rows)
    {
        var stack = new StackPanel();
        // Dividers go only between rows. Three rows give five children: row, divider, row,
        // divider, row. One row gives no divider, and zero rows give an empty card.
        for (int i = 0; i < rows.Length; i++)
        {
            stack.Children.Add(rows[i]);
            if (i < rows.Length - 1)
            {
                // The divider is 1px tall and stretches to the card width. Its 16px left inset
                // lines up with Row's 16px left padding.
                stack.Children.Add(new Border { Height = 1, Margin = new Thickness(16, 0, 0, 0) }
                    .Themed(Border.BackgroundProperty, "DividerBrush"));
            }
        }

        var card = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = stack
        };
        // Background and border are themed separately, so the card carries two theme handlers.
        card.Themed(Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        card.Themed(Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        return card;
    }

    /// <summary>Full-width row: a title on the left and a trailing element on the right.</summary>
    public static Grid Row(string title, FrameworkElement trailing)
    {
        // The title column sizes to its content and the trailing element fills the remaining star
        // width, right-aligned within it. A long title therefore narrows the space left for the
        // trailing element.
        var grid = new Grid { Padding = new Thickness(16, 11, 16, 11), ColumnSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = FontSizePreference.Scaled(14),
            VerticalAlignment = VerticalAlignment.Center,
        }.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush"));
        trailing.HorizontalAlignment = HorizontalAlignment.Right;
        trailing.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(trailing, 1);
        grid.Children.Add(trailing);
        return grid;
    }

    /// <summary>Full-width row: leading icon, title and a trailing element.</summary>
    public static Grid IconRow(FrameworkElement icon, string title, FrameworkElement trailing)
    {
        // Unlike Row, the title takes the star column and the trailing element is sized to its
        // content in a third Auto column.
        var grid = new Grid { Padding = new Thickness(14, 11, 16, 11), ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        icon.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(icon, 0);
        grid.Children.Add(icon);

        var text = new TextBlock
        {
            Text = title,
            FontSize = FontSizePreference.Scaled(14),
            VerticalAlignment = VerticalAlignment.Center,
        }.Themed(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        // WithColumn sets the attached Grid column and returns the element so it can be added
        // inline.
        grid.Children.Add(WithColumn(text, 1));

        trailing.HorizontalAlignment = HorizontalAlignment.Right;
        trailing.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(trailing, 2);
        grid.Children.Add(trailing);
        return grid;
    }

    private static T WithColumn<T>(T el, int col) where T : FrameworkElement
    {
        Grid.SetColumn(el, col);
        return el;
    }

    /// <summary>
    /// The text is a single right-aligned line trimmed with an ellipsis. Trimming only happens when
    /// the parent limits its width, as Row's star column does.
    /// </summary>
    public static TextBlock ValueText(string text) => new TextBlock
    {
        Text = text,
        FontSize = FontSizePreference.Scaled(14),
        TextAlignment = TextAlignment.Right,
        MaxLines = 1,
        TextTrimming = TextTrimming.CharacterEllipsis,
    }.Themed(TextBlock.ForegroundProperty, "TextSecondaryBrush");
}
