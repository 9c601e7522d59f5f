using System.Globalization;
using Prisalin.Core;
using Prisalin.Core.Data;
using Prisalin.Core.Network;

namespace Prisalin.App.Platform;

/// <summary>
/// UI language preference: "system" (follow Windows), "en-US" or "zh-CN", kept in the settings
/// store. A change takes effect after restart, because the override must be set before
/// InitializeComponent.
/// </summary>
public static class LanguagePreference
{
    public sealed record Option(string Tag);

    private const string Key = "prisalin.ui.language";

    public static readonly Option[] Options = { new("system"), new("en-US"), new("zh-CN") };

    public static string Current => PrisalinServices.Settings.GetString(Key) ?? "system";

    public static string LabelFor(string tag) => tag switch
    {
        "en-US" => "English",
        "zh-CN" => "简体中文",
        _ => Loc.T("settings.language_follow_system"),
    };

    public static void SetTag(string tag) => PrisalinServices.Settings.SetString(Key, tag);

    public static void Apply()
    {
        try
        {
            // An empty override means the Windows language list decides.
            var tag = Current;
            Microsoft.Windows.Globalization.ApplicationLanguages.PrimaryLanguageOverride = tag == "system" ? "" : tag;
        }
        catch (Exception ex) { Console.WriteLine($"[LanguagePreference] Apply error: {ex}"); }
    }

    /// <summary>Reports the language in use to the account; does nothing while signed out.</summary>
    public static async Task ReportToBackendAsync()
    {
        try
        {
            if (!TokenStore.Shared.IsLoggedIn()) return;
            await ApiClient.Shared.SetAppLanguageAsync(Resolved());
        }
        catch (Exception ex) { Console.WriteLine($"[LanguagePreference] report error: {ex}"); }
    }

    private static string Resolved()
    {
        var tag = Current;
        if (tag != "system") return tag;
        return CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en-US";
    }
}
