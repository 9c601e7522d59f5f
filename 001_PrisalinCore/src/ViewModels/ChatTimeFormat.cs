namespace Prisalin.Core.ViewModels;

/// <summary>
/// 聊天时间格式化工具类
/// </summary>
public static class ChatTimeFormat
{
    /// <summary>
    /// 消息时间分隔线之间的间隔时长（5分钟）
    /// </summary>
    public const long SeparatorGapMillis = 300_000L;

    /// <summary>
    /// 格式化分隔线时间戳
    /// </summary>
    /// <param name="millis">毫秒级时间戳</param>
    /// <returns>格式化后的时间字符串：当天"HH:mm" 昨天"昨天 HH:mm" 今年"M月d日 HH:mm" 其他"yyyy年M月d日 HH:mm"</returns>
    public static string Separator(long millis)
    {
        // Zero or negative timestamps are treated as missing and give an empty string.
        if (millis <= 0) return "";
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(millis).LocalDateTime;
        var now = DateTime.Now;
        // Compares local calendar dates, not a 24-hour span: 23:59 yesterday shows as "昨天 23:59"
        // even one minute later.
        if (dt.Date == now.Date) return dt.ToString("HH:mm");
        if (dt.Date == now.Date.AddDays(-1)) return "昨天 " + dt.ToString("HH:mm");
        // Only reached for dates before yesterday, or in the future past today, that fall in the
        // current year; other years get the full date.
        if (dt.Year == now.Year) return dt.ToString("M月d日 HH:mm");
        return dt.ToString("yyyy年M月d日 HH:mm");
    }

    /// <summary>
    /// 格式化消息气泡内时间
    /// </summary>
    /// <param name="millis">毫秒级时间戳</param>
    /// <returns>格式化后的时间字符串("HH:mm")</returns>
    public static string BubbleTime(long millis)
    {
        if (millis <= 0) return "";
        return DateTimeOffset.FromUnixTimeMilliseconds(millis).LocalDateTime.ToString("HH:mm");
    }
}
