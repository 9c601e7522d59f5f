/*
 * Loads the string tables once, on the first lookup, and resolves keys against them. TF then
 * substitutes arguments into the looked-up format. Because the tables are cached in a Lazy, the
 * language chosen at first use stays for the life of the process.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Prisalin.App.Platform;

/// <summary>
/// UI strings from Assets/Strings/strings.json ({ "en-US": {...}, "zh-CN": {...} }).
/// Lookup: current language → English → the key itself. Placeholders are "%@", filled in order by TF.
/// </summary>
public static class Loc
{
    private static readonly Lazy<(Dictionary<string, string> Cur, Dictionary<string, string> En)> Tables = new(Load);

    public static string T(string key)
    {
        var (cur, en) = Tables.Value;
        // A key missing from both tables comes back unchanged, so an untranslated key shows as its
        // own name.
        return cur.TryGetValue(key, out var s) || en.TryGetValue(key, out s) ? s : key;
    }

    public static string TF(string key, params object?[] args)
    {
        var fmt = T(key);
        var sb = new StringBuilder(fmt.Length + 16);
        int pos = 0, i = 0;
        while (true)
        {
            int at = fmt.IndexOf("%@", pos, StringComparison.Ordinal);
            if (at < 0) break;
            sb.Append(fmt, pos, at - pos);
            // Placeholders beyond the supplied arguments become empty, and extra arguments are
            // ignored. For example, "%@ of %@" with the single argument 3 gives "3 of ".
            if (i < args.Length) sb.Append(Convert.ToString(args[i], CultureInfo.InvariantCulture));
            i++;
            pos = at + 2;
        }
        return sb.Append(fmt, pos, fmt.Length - pos).ToString();
    }

    private static (Dictionary<string, string>, Dictionary<string, string>) Load()
    {
        var empty = new Dictionary<string, string>();
        Dictionary<string, Dictionary<string, string>>? all = null;
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Strings", "strings.json");
            all = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"[Loc] load failed: {ex.Message}");
        }
        // A missing or unreadable file gives two empty tables, so every lookup returns its key.
        if (all is null) return (empty, empty);
        var en = all.GetValueOrDefault("en-US") ?? empty;
        // When the chosen language has no table, the English table is used as the current one as
        // well.
        return (all.GetValueOrDefault(Language()) ?? en, en);
    }

    private static string Language()
    {
        var tag = LanguagePreference.Current;
        if (string.IsNullOrEmpty(tag) || tag == "system")
            return CultureInfo.CurrentUICulture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase) ? "zh-CN" : "en-US";
        return tag;
    }
}
