using Prisalin.Core;

namespace Prisalin.App.Platform;

/// <summary>
/// Font size level ("small", "standard", "large", "xlarge"), kept in the settings store. Pages
/// size their text with <see cref="Scaled"/>, which reads the level in force at the call.
/// </summary>
public static class FontSizePreference
{
    public sealed record Option(string Tag, double Factor);

    private const string Key = "prisalin.ui.fontsize";
    private const string Default = "standard";

    public static readonly Option[] Options =
    {
        new("small", 0.9), new("standard", 1.0), new("large", 1.15), new("xlarge", 1.3),
    };

    private static string? _current;

    public static string Current => _current ??= PrisalinServices.Settings.GetString(Key) ?? Default;

    public static string LabelFor(string tag) => Loc.T("fontsize." + tag);

    /// <summary>Loads the stored level; runs before the first page is shown.</summary>
    public static void Apply() => _current = PrisalinServices.Settings.GetString(Key) ?? Default;

    public static void SetLevel(string tag)
    {
        PrisalinServices.Settings.SetString(Key, tag);
        _current = tag;
    }

    public static double Scaled(double baseSize)
    {
        var tag = Current;
        foreach (var o in Options)
            if (o.Tag == tag) return Math.Round(baseSize * o.Factor, 1);
        return baseSize;
    }
}
