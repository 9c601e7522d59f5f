/*
 * Turns a Unix-millisecond timestamp into a relative Chinese label or a date. Each range is
 * measured in whole elapsed seconds.
 */
using System;
using System.Globalization;

namespace Prisalin.Core.ViewModels;

// 动态时间呈现：1 分钟内「刚刚」，1 小时内 X分钟前，24 小时内 X小时前，7 天内 X天前，
// 超过 7 天 MM-dd（跨年带年份 yyyy-MM-dd）；无效时间戳返回空串。
public static class PlazaTimeFormat
{
    public static string FormatRelative(long epochMillis, DateTime? now = null)
    {
        if (epochMillis <= 0) return "";
        var n = now ?? DateTime.Now;
        var t = DateTimeOffset.FromUnixTimeMilliseconds(epochMillis).LocalDateTime;
        // For example, 5400 seconds gives (int)(5400/3600) = 1, so the label is "1小时前". A
        // timestamp in the future gives negative seconds and returns "刚刚".
        var totalSeconds = (n - t).TotalSeconds;
        if (totalSeconds < 60) return "刚刚";
        if (totalSeconds < 3600) return $"{(int)(totalSeconds / 60)}分钟前";
        if (totalSeconds < 86_400) return $"{(int)(totalSeconds / 3600)}小时前";
        if (totalSeconds < 604_800) return $"{(int)(totalSeconds / 86_400)}天前";
        return t.ToString(t.Year == n.Year ? "MM-dd" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}
