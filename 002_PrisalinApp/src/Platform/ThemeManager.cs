using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Prisalin.Core;

namespace Prisalin.App.Platform;

/// <summary>
/// Theme preference ("light", "dark", anything else = follow the system), kept in the settings store.
/// </summary>
public static class ThemeManager
{
    private const string Key = "prisalin.ui.theme";

    /// <summary>
    /// Flat copies of the ThemeDictionaries brushes in Application.Resources. Code-behind reads
    /// Application.Current.Resources[key], which resolves by the application theme; the live theme
    /// is set on the window root, so these copies are re-coloured to follow it.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> Flat = new();

    public static string Current => PrisalinServices.Settings.GetString(Key) ?? "system";

    public static ElementTheme ToTheme(string tag) => tag switch
    {
        "light" => ElementTheme.Light,
        "dark" => ElementTheme.Dark,
        _ => ElementTheme.Default,
    };

    /// <summary>
    /// Persists the tag and applies it to the window root at once. Application.RequestedTheme is
    /// fixed after start, so "system" is resolved from the OS setting instead of Default.
    /// </summary>
    public static void Apply(string tag)
    {
        PrisalinServices.Settings.SetString(Key, tag);
        if (App.MainWindow?.Content is not FrameworkElement root) return;
        root.RequestedTheme = tag is "light" or "dark" ? ToTheme(tag)
            : SystemIsDark() ? ElementTheme.Dark : ElementTheme.Light;
    }

    public static void SyncBrushes(bool isDark)
    {
        try
        {
            var res = Application.Current.Resources;
            if (!res.ThemeDictionaries.TryGetValue(isDark ? "Dark" : "Light", out var d) || d is not ResourceDictionary theme) return;
            foreach (var (key, value) in theme)
            {
                if (key is not string name || value is not SolidColorBrush src) continue;
                if (Flat.TryGetValue(name, out var flat)) flat.Color = src.Color;
                else res[name] = Flat[name] = new SolidColorBrush(src.Color);
            }
        }
        catch (Exception ex) { Console.WriteLine($"[ThemeManager] SyncBrushes error: {ex}"); }
    }

    private static bool SystemIsDark()
    {
        var bg = new Windows.UI.ViewManagement.UISettings().GetColorValue(Windows.UI.ViewManagement.UIColorType.Background);
        return bg.R + bg.G + bg.B < 384;
    }
}
