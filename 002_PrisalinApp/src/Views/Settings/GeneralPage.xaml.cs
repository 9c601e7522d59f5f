/*
 * Builds the general settings page in code and fills Root with cards for theme, font size, app
 * language, image cache, and links to the system message and about pages. BuildUi clears Root and
 * rebuilds it from the current preferences. The _building flag makes the selection handlers ignore
 * changes made while it runs. A theme change is applied directly, while a font size change is
 * saved and then the whole page is rebuilt. A language change goes through a picker dialog and
 * then offers a restart. The cache row gets its size after the build finishes, and clearing the
 * cache asks for confirmation, shows progress and then measures the size again.
 */
using System;
using System.Threading.Tasks;
using Prisalin.App.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;

namespace Prisalin.App.Views.Settings;

/// <summary>
/// General settings: theme, font size, language, clear cache and about entry points.
/// </summary>
public sealed partial class GeneralPage : UserControl
{
    /// <summary>
    /// True only while BuildUi runs; OnThemeChanged and OnFontSizeChanged return early while it is
    /// set, so setting SelectedIndex during a build is not treated as a user choice.
    /// </summary>
    private bool _building;
    /// <summary>
    /// These three fields are replaced on every BuildUi call, so async work that resumes later
    /// writes to whichever controls are current at that moment, and the null checks cover the time
    /// before the first build.
    /// </summary>
    private TextBlock? _cacheValue;
    private ProgressRing? _cacheRing;
    private TextBlock? _langValue;

    public GeneralPage()
    {
        // Must run before BuildUi, which adds children to Root from the markup.
        InitializeComponent();
        BuildUi();
    }

    private void BuildUi()
    {
        _building = true;
        // Clearing first means a rebuild after a font size change replaces the rows instead of
        // adding a second copy below the old ones.
        Root.Children.Clear();

        // ---- display group ----
        var theme = new ComboBox { MinWidth = 130 };
        theme.Items.Add(new ComboBoxItem { Content = L("theme.system") });
        theme.Items.Add(new ComboBoxItem { Content = L("theme.light") });
        theme.Items.Add(new ComboBoxItem { Content = L("theme.dark") });
        // Maps the stored theme tag to an item index in the order the three items were added; any
        // other tag, including an unknown one, selects System at index 0. OnThemeChanged applies
        // the reverse mapping.
        theme.SelectedIndex = ThemeManager.Current switch
        {
            "light" => 1,
            "dark" => 2,
            _ => 0,
        };
        theme.SelectionChanged += OnThemeChanged;

        var fontSize = new ComboBox { MinWidth = 130 };
        // Stays 0 (the first option) when the current level matches no option's tag.
        int fontIndex = 0;
        for (int i = 0; i < FontSizePreference.Options.Length; i++)
        {
            fontSize.Items.Add(new ComboBoxItem
            {
                Content = FontSizePreference.LabelFor(FontSizePreference.Options[i].Tag),
            });
            // Compares tags, so the selected index follows the position of the option in
            // FontSizePreference.Options, not the label text.
            if (FontSizePreference.Options[i].Tag == FontSizePreference.Current) fontIndex = i;
        }
        fontSize.SelectedIndex = fontIndex;
        fontSize.SelectionChanged += OnFontSizeChanged;

        // Kept in a field so PickLanguageAsync can update the shown language label without
        // rebuilding the page.
        _langValue = SettingsUi.ValueText(LanguagePreference.LabelFor(LanguagePreference.Current));

        Root.Children.Add(SettingsUi.GroupHeader(L("settings.display")));
        Root.Children.Add(SettingsUi.GroupCard(new FrameworkElement[]
        {
            SettingsUi.IconRow(
                TintIcon("M12,3c-4.97,0 -9,4.03 -9,9s4.03,9 9,9c0.46,0 0.91,-0.03 1.35,-0.1 "
                    + "-2.99,-1.14 -5.11,-4.03 -5.11,-7.4 0,-3.37 2.12,-6.26 5.11,-7.4"
                    + "C12.91,3.03 12.46,3 12,3z", "#6366F1"),
                L("settings.dark_mode"), theme),
            SettingsUi.IconRow(TintIcon("M9,4v3h5v12h3V7h5V4H9zM3,12h3v7h3v-7h3V9H3v3z", "#22C55E"),
                L("fontsize.nav"), fontSize),
            // globe.
            NavIconRow(
                "M11.99,2C6.47,2 2,6.48 2,12s4.47,10 9.99,10C17.52,22 22,17.52 22,12S17.52,"
                + "2 11.99,2zM18.92,8h-2.95c-0.32,-1.25 -0.78,-2.45 -1.38,-3.56C16.46,5.07 "
                + "17.96,6.38 18.92,8zM12,4.04c0.83,1.2 1.48,2.53 1.91,3.96h-3.82C10.52,6.57 "
                + "11.17,5.24 12,4.04zM4.26,14C4.1,13.36 4,12.69 4,12s0.1,-1.36 0.26,-2h3.38"
                + "c-0.08,0.66 -0.14,1.32 -0.14,2s0.06,1.34 0.14,2H4.26zM5.08,16h2.95"
                + "c0.32,1.25 0.78,2.45 1.38,3.56C7.54,18.93 6.04,17.62 5.08,16zM8.03,8H5.08"
                + "C6.04,6.38 7.54,5.07 9.41,4.44C8.81,5.55 8.35,6.75 8.03,8zM12,19.96"
                + "c-0.83,-1.2 -1.48,-2.53 -1.91,-3.96h3.82C13.48,17.43 12.83,18.76 12,19.96zM14.34,14"
                + "H9.66c-0.09,-0.66 -0.16,-1.32 -0.16,-2s0.07,-1.35 0.16,-2h4.68"
                + "c0.09,0.65 0.16,1.32 0.16,2S14.43,13.34 14.34,14zM14.59,19.56"
                + "c0.6,-1.11 1.06,-2.31 1.38,-3.56h2.95C17.96,17.62 16.46,18.93 14.59,19.56z"
                + "M16.36,14c0.08,-0.66 0.14,-1.32 0.14,-2s-0.06,-1.34 -0.14,-2h3.38"
                + "C19.9,10.64 20,11.31 20,12s-0.1,1.36 -0.26,2H16.36z",
                "#06B6D4", L("settings.app_language"), Trailing(_langValue), () => _ = PickLanguageAsync()),
        }));
        // The language hint sits under the display card, outside it, with a 6-unit top margin.
        Root.Children.Add(HintText(L("win.general.lang_hint"), top: 6));

        // ---- data / storage ----
        _cacheRing = new ProgressRing { Width = 16, Height = 16, IsActive = true, Visibility = Visibility.Collapsed };
        // Shows a placeholder until RefreshCacheSizeAsync, started at the end of BuildUi, replaces
        // it with the measured size.
        _cacheValue = SettingsUi.ValueText(L("win.cache.computing"));
        var cacheTrailing = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        cacheTrailing.Children.Add(_cacheRing);
        cacheTrailing.Children.Add(_cacheValue);
        cacheTrailing.Children.Add(Chevron());

        Root.Children.Add(SettingsUi.GroupHeader(L("win.group.storage")));
        Root.Children.Add(SettingsUi.GroupCard(new[]
        {
            // trash.
            NavIconRow(
                "M6,19C6,20.1 6.9,21 8,21H16C17.1,21 18,20.1 18,19V7H6V19ZM8.46,11.88"
                + "L9.87,10.47L12,12.59L14.12,10.47L15.53,11.88L13.41,14L15.53,16.12"
                + "L14.12,17.53L12,15.41L9.88,17.53L8.47,16.12L10.59,14L8.46,11.88ZM15.5,4"
                + "L14.5,3H9.5L8.5,4H5V6H19V4H15.5Z",
                "#EF4444", L("settings.clear_cache"), cacheTrailing, () => _ = OnClearCacheAsync()),
        }));

        // ---- information ----
        Root.Children.Add(SettingsUi.GroupHeader(L("win.group.info")));
        Root.Children.Add(SettingsUi.GroupCard(new[]
        {
            // speaker.
            NavIconRow(
                "M18,11l-1.5,0l0,2l1.5,0l0,-2zM16,15.61l1.2,1.6c0.3,-0.22 0.66,-0.5 0.96,-0.72"
                + "c-0.28,-0.4 -0.7,-0.98 -0.96,-1.34c-0.3,0.22 -0.9,0.68 -1.2,0.46zM17.2,7.51"
                + "c-0.3,-0.22 -0.66,-0.5 -0.96,-0.72l-1.2,1.6c0.3,0.22 0.9,0.68 1.2,0.46"
                + "c0.26,-0.36 0.68,-0.94 0.96,-1.34zM3,10c-0.55,0 -1,0.45 -1,1l0,2c0,0.55 0.45,1 1,1"
                + "l1,0l0,4l2,0l0,-4l1,0l5,3l0,-13l-5,3l-4,0zM14.5,12c0,-1.33 -0.58,-2.53 -1.5,-3.35"
                + "l0,6.69c0.92,-0.81 1.5,-2.01 1.5,-3.34z",
                "#F59E0B", L("sysmsg.nav"), Chevron(),
                () => SettingsNav.Go(new SystemMessagePage())),
            NavIconRow(
                "M12,2C6.48,2 2,6.48 2,12s4.48,10 10,10 10,-4.48 10,-10S17.52,2 12,2z"
                + "M13,17h-2v-6h2v6zM13,9h-2L11,7h2v2z", "#8E8E93",
                L("about.nav"), Chevron(), () => SettingsNav.Go(new AboutPage())),
        }));

        // The flag is cleared before the size measurement starts. That task is discarded, so
        // RefreshCacheSizeAsync catches its own errors.
        _building = false;
        _ = RefreshCacheSizeAsync();
    }

    private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores events raised during a build and any sender that is not a ComboBox.
        if (_building || sender is not ComboBox cb) return;
        // Reverse of the mapping in BuildUi; for example, index 2 gives "dark", and -1 (no
        // selection) falls through to "system".
        string tag = cb.SelectedIndex switch { 1 => "light", 2 => "dark", _ => "system" };
        ThemeManager.Apply(tag);
    }

    private void OnFontSizeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_building || sender is not ComboBox cb) return;
        int i = cb.SelectedIndex;
        // Guards against -1 when the selection is cleared, and against an index beyond the options
        // array.
        if (i < 0 || i >= FontSizePreference.Options.Length) return;
        FontSizePreference.SetLevel(FontSizePreference.Options[i].Tag);
        BuildUi(); // re-scale labels with the new factor
    }

    /// <summary>
    /// Builds a radio list from LanguagePreference.Options with the current language selected,
    /// defaulting to the first entry. It shows the list in a confirm/cancel dialog and saves only a
    /// different, in-range choice, then updates the row label.
    /// </summary>
    private async Task PickLanguageAsync()
    {
        try
        {
            var sel = new RadioButtons();
            int index = 0;
            for (int i = 0; i < LanguagePreference.Options.Length; i++)
            {
                sel.Items.Add(LanguagePreference.LabelFor(LanguagePreference.Options[i].Tag));
                if (LanguagePreference.Options[i].Tag == LanguagePreference.Current) index = i;
            }
            sel.SelectedIndex = index;

            var dialog = new ContentDialog
            {
                Title = L("settings.app_language"),
                Content = sel,
                PrimaryButtonText = L("common.confirm"),
                CloseButtonText = L("common.cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            // XamlRoot is set above so the dialog opens over this page's window.
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
            int picked = sel.SelectedIndex;
            if (picked < 0 || picked >= LanguagePreference.Options.Length) return;
            string tag = LanguagePreference.Options[picked].Tag;
            // Picking the language already in use ends here, so no restart prompt is shown.
            if (tag == LanguagePreference.Current) return;
            LanguagePreference.SetTag(tag);
            if (_langValue != null) _langValue.Text = LanguagePreference.LabelFor(tag);
            // The restart prompt appears only after a new tag has been saved.
            await PromptRestartAsync();
        }
        catch (Exception ex) { Console.WriteLine($"[GeneralPage] pick language error: {ex}"); }
    }

    private async Task PromptRestartAsync()
    {
        try
        {
            var dialog = new ContentDialog
            {
                Title = L("win.restart.title"),
                Content = L("win.restart.msg"),
                PrimaryButtonText = L("win.restart.now"),
                CloseButtonText = L("win.restart.later"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
            // Restarts the app through the Windows App SDK, passing empty command-line arguments;
            // choosing Later leaves the app running.
            Microsoft.Windows.AppLifecycle.AppInstance.Restart("");
        }
        catch (Exception ex) { Console.WriteLine($"[GeneralPage] restart error: {ex}"); }
    }

    /// <summary>
    /// Also called after clearing, so the row always ends showing either a formatted size or a dash
    /// when measuring throws.
    /// </summary>
    private async Task RefreshCacheSizeAsync()
    {
        try
        {
            long bytes = await ImageCacheManager.ComputeSizeAsync();
            if (_cacheValue != null) _cacheValue.Text = ImageCacheManager.FormatSize(bytes);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GeneralPage] compute cache size error: {ex}");
            if (_cacheValue != null) _cacheValue.Text = "—";
        }
    }

    /// <summary>
    /// Asks for confirmation, clears the image cache, then re-computes its size.
    /// </summary>
    private async Task OnClearCacheAsync()
    {
        try
        {
            var confirm = new ContentDialog
            {
                Title = L("settings.clear_cache"),
                Content = L("settings.clear_cache_hint"),
                PrimaryButtonText = L("common.confirm"),
                CloseButtonText = L("common.cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot,
            };
            var result = await confirm.ShowAsync();
            if (result != ContentDialogResult.Primary) return;

            // From here on, a failure in ClearAsync is caught by the inner try, so the ring is
            // still hidden and the size is still measured again.
            if (_cacheRing != null) { _cacheRing.Visibility = Visibility.Visible; _cacheRing.IsActive = true; }
            if (_cacheValue != null) _cacheValue.Text = L("win.cache.clearing");
            try { await ImageCacheManager.ClearAsync(); }
            catch (Exception ex) { Console.WriteLine($"[GeneralPage] clear cache error: {ex}"); }
            if (_cacheRing != null) _cacheRing.Visibility = Visibility.Collapsed;
            // Measuring again shows what is left after clearing, or after a failed clear.
            await RefreshCacheSizeAsync();
        }
        catch (Exception ex) { Console.WriteLine($"[GeneralPage] clear-cache dialog error: {ex}"); }
    }

    // ---------------------------------------------------------------- helpers

    private static string L(string key) => Loc.T(key);

    /// <summary>
    /// 24×24 vector path tinted with the given colour via the shared
    /// AndroidVectorIcons helper.
    /// </summary>
    private static FrameworkElement TintIcon(string pathData, string colorHex)
        => AndroidVectorIcons.Make(pathData, colorHex, 22);

    /// <summary>
    /// Wraps an IconRow in a borderless, transparent button that stretches to full width, so the
    /// whole row can be clicked. Each click calls onClick once.
    /// </summary>
    private static Button NavIconRow(string pathData, string colorHex, string title,
        FrameworkElement trailing, Action onClick)
    {
        var btn = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Content = SettingsUi.IconRow(TintIcon(pathData, colorHex), title, trailing),
        };
        // The sender and arguments are dropped; callers pass lambdas that discard their own tasks,
        // so async handlers are not awaited here.
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>"value ▸" trailing for a nav row: secondary value + chevron.</summary>
    private static StackPanel Trailing(FrameworkElement value)
    {
        // Puts the value to the left of a fresh chevron with 8 units of spacing.
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        sp.Children.Add(value);
        sp.Children.Add(Chevron());
        return sp;
    }

    /// <summary>
    /// Each call creates a new icon because a XAML element can have only one parent. It is passed
    /// to SettingsUi.Themed with its foreground property and the TextSecondaryBrush key.
    /// </summary>
    private static FontIcon Chevron() => SettingsUi.Themed(new FontIcon
    {
        Glyph = "\uE76C",
        FontSize = 11,
    }, IconElement.ForegroundProperty, "TextSecondaryBrush");

    /// <summary>
    /// The font size goes through FontSizePreference.Scaled, so hint text follows the chosen level
    /// after the rebuild that a font size change triggers.
    /// </summary>
    private static TextBlock HintText(string text, double top)
        => SettingsUi.Themed(new TextBlock
        {
            Text = text,
            FontSize = FontSizePreference.Scaled(12),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, top, 4, 0),
        }, TextBlock.ForegroundProperty, "TextSecondaryBrush");
}
