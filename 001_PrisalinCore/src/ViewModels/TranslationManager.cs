/*
 * Stores two user settings in PrisalinServices.Settings: a preferred target language and an
 * auto-translate switch. It derives the target language code from the stored preference or the
 * current UI culture. DetectedLanguage guesses a text's script by counting characters in fixed
 * Unicode ranges, and ShouldTranslate compares that guess with the target code.
 * TranslateViaServerAsync runs that check first and only then sends the message id, a chat kind
 * and the target code to MessageApi.
 */
using System;
using System.Threading.Tasks;
using Prisalin.Core.Network;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 全局消息翻译管理器
/// （跨消息视图共享的自动翻译开关、语言探测与目标语言解析）。
/// 翻译请求通过服务端翻译服务转发。
/// </summary>
public static class TranslationManager
{
    // === 设置 keys ===
    private const string PreferredKey = "settings.preferred_language";
    private const string AutoKey = "settings.auto_translate";

    /// <summary>用户偏好的译文语言（null = 自动跟随系统）。</summary>
    public static string UserPreferredLanguage
    {
        get => PrisalinServices.Settings.GetString(PreferredKey);
        set
        {
            // A null or empty value deletes the key rather than storing "", so the getter no
            // longer returns a preference and TargetLanguageCode falls back to the system culture.
            if (string.IsNullOrEmpty(value))
                PrisalinServices.Settings.Remove(PreferredKey);
            else
                PrisalinServices.Settings.SetString(PreferredKey, value!);
        }
    }

    /// <summary>是否自动翻译（收到消息时自动发起翻译）。</summary>
    public static bool AutoTranslateEnabled
    {
        get => PrisalinServices.Settings.GetBool(AutoKey, false);
        set => PrisalinServices.Settings.SetBool(AutoKey, value);
    }

    /// <summary>目标译文语言的代码。优先用户手动选择；否则按系统语言推导。</summary>
    public static string TargetLanguageCode
    {
        get
        {
            var user = UserPreferredLanguage;
            // A stored preference is returned exactly as stored, with no normalization.
            if (!string.IsNullOrEmpty(user)) return user!;
            var sysCulture = System.Globalization.CultureInfo.CurrentUICulture;
            var lang = sysCulture.TwoLetterISOLanguageName;
            // "iv" is the two-letter name of the invariant culture, so both that case and an empty
            // name fall back to Chinese.
            if (string.IsNullOrEmpty(lang) || lang == "iv") lang = "zh";
            var region = "";
            try
            {
                // A region is read only from specific culture names that contain a hyphen. For
                // example, "en-GB" gives "GB", while a neutral "en" leaves the region empty. If
                // RegionInfo rejects the name, the catch keeps the region empty.
                if (!sysCulture.IsNeutralCulture && !string.IsNullOrEmpty(sysCulture.Name)
                    && sysCulture.Name.Contains('-'))
                {
                    var ri = new System.Globalization.RegionInfo(sysCulture.Name);
                    region = ri.TwoLetterISORegionName;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[TranslationManager] region detect failed: {ex}");
            }

            // Examples: zh with region TW gives "zh-TW", and any other Chinese region gives
            // "zh-CN". "en-GB" stays "en-GB" and a bare "en" becomes "en-US". ja and ko ignore the
            // region. Unlisted languages pass through, so "it-IT" gives "it-IT" and a bare "it"
            // gives "it".
            return lang switch
            {
                "zh" => region == "TW" ? "zh-TW" : "zh-CN",
                "en" => region.Length == 0 ? "en-US" : "en-" + region,
                "ja" => "ja-JP",
                "ko" => "ko-KR",
                "fr" => region.Length == 0 ? "fr-FR" : "fr-" + region,
                "de" => region.Length == 0 ? "de-DE" : "de-" + region,
                "es" => region.Length == 0 ? "es-ES" : "es-" + region,
                "pt" => region.Length == 0 ? "pt-BR" : "pt-" + region,
                _ => region.Length == 0 ? lang : lang + "-" + region,
            };
        }
    }

    /// <summary>粗判文本主要语言（用于"自动翻译语言不匹配"判定）。
    /// 返回 zh / ja / ko / la（拉丁拼写系）或 null（无法判定）。判定顺序：
    /// 日文假名 → 韩文谚文 → CJK 汉字 → 拉丁字母。</summary>
    public static string? DetectedLanguage(string text)
    {
        if (text == null) return null;
        // Text shorter than 4 chars gives null, which ShouldTranslate treats as "translate".
        if (text.Length < 4) return null;
        int cjk = 0, kana = 0, katakana = 0, hangul = 0, latin = 0;
        int sig = 0;
        foreach (var c in text)
        {
            // Skipped characters do not count toward sig. Letters outside every range below, such
            // as Cyrillic, still count toward sig but fall in no bucket, so text made only of them
            // returns null.
            if (char.IsWhiteSpace(c) || char.IsDigit(c) || char.IsPunctuation(c) || char.IsSymbol(c))
                continue;
            sig++;
            // The ranges are the basic CJK ideograph block, Hiragana, Katakana, Hangul syllables,
            // and ASCII letters plus U+00C0 to U+024F accented Latin.
            if (c >= 0x4E00 && c <= 0x9FFF) cjk++;
            else if (c >= 0x3040 && c <= 0x309F) kana++;
            else if (c >= 0x30A0 && c <= 0x30FF) katakana++;
            else if (c >= 0xAC00 && c <= 0xD7A3) hangul++;
            else if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= 0xC0 && c <= 0x24F))
                latin++;
        }
        if (sig == 0) return null;

        // The order decides, not the counts: one kana in mostly Han text gives "ja", and "Hello
        // 世界" gives "zh" because Han is checked before Latin.
        if (kana + katakana > 0) return "ja";
        if (hangul > 0) return "ko";
        if (cjk > 0) return "zh";
        if (latin > 0) return "la"; // Latin script
        return null;
    }

    /// <summary>根据目标语言 + 原文语言判定"是否需要触发翻译"。
    /// 语言一致（比如目标简中、正文中文）则不翻译；其余情况均翻译。</summary>
    public static bool ShouldTranslate(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var src = DetectedLanguage(text);
        if (src == null) return true; // 不确定 → 保守起见仍翻译
        var tgt = TargetLanguageCode.ToLowerInvariant();
        // Only zh, ja and ko can suppress translation. "la" never matches, so English text is
        // still translated when the target is "en-US".
        if (tgt.StartsWith("zh") && src == "zh") return false;
        if (tgt.StartsWith("ja") && src == "ja") return false;
        if (tgt.StartsWith("ko") && src == "ko") return false;
        return true;
    }

    /// <summary>通过服务端翻译服务转发翻译请求。
    /// 无需翻译 = 空串；成功 = 译文；失败 = 抛异常（调用方决定提示/降级）。</summary>
    public static async Task<string> TranslateViaServerAsync(
        long messageId, bool isGroup, string text)
    {
        // An empty result means translation was skipped, which keeps it distinct from a failure,
        // which rethrows.
        if (!ShouldTranslate(text)) return "";
        try
        {
            return await MessageApi.TranslateMessageAsync(
                ApiClient.Shared, messageId,
                isGroup ? 2 : 1,
                TargetLanguageCode);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[TranslationManager] translateViaServer error: {ex}");
            // A bare throw rethrows the original exception with its stack, after logging it.
            throw;
        }
    }
}
