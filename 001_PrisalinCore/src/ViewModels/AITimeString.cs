/*
 * Parses loose hour:minute text into a TimeSpan and formats it back. Each field falls back on its
 * own and is clamped, so the result always lies between 00:00 and 23:59.
 */
namespace Prisalin.Core.ViewModels;

/// <summary>
/// 纯 HH:mm 文本的解析/格式化（时区无关，只是时:分文本，兑换由调用方做）。
/// </summary>
public static class AITimeString
{
    /// <summary>解析 "HH:mm"（宽松含秒：取前两段）→ TimeSpan；解析失败回 fallback。</summary>
    public static TimeSpan Parse(string? hhmm, TimeSpan fallback)
    {
        if (string.IsNullOrWhiteSpace(hhmm)) return fallback;
        string[] parts = hhmm.Split(':');
        // The hour and the minute fall back separately. "7:xx" gives 07 plus the fallback's
        // minutes, and any ":ss" part is ignored.
        int h = parts.Length > 0 && int.TryParse(parts[0], out int hh) ? hh : fallback.Hours;
        int m = parts.Length > 1 && int.TryParse(parts[1], out int mm) ? mm : fallback.Minutes;
        // Out-of-range values are clamped, not rejected, so "25:70" becomes 23:59 and "-3:05"
        // becomes 00:05.
        int hour = Math.Clamp(h, 0, 23);
        int minute = Math.Clamp(m, 0, 59);
        return new TimeSpan(hour, minute, 0);
    }

    /// <summary>格式化 → "HH:mm"（各自 2 位）。</summary>
    public static string Format(TimeSpan t) => $"{t.Hours:D2}:{t.Minutes:D2}";
}
