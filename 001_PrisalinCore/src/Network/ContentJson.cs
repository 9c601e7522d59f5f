/*
 * Wraps System.Text.Json so that bad or empty input never throws to callers: a failed parse logs
 * to the console and returns null, and a failed serialize logs and returns an empty string.
 */
using System;
using System.Text.Json;

namespace Prisalin.Core.Network;

/// <summary>消息内容 JSON 的解析与序列化；失败时记录日志并返回空值。</summary>
public static class ContentJson
{
    /// <summary>
    /// A null naming policy keeps JSON names identical to the C# property names, so models must
    /// spell properties exactly as they appear on the wire.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new() { PropertyNamingPolicy = null };

    public static T? Parse<T>(string? json) where T : class
    {
        // Null and "" both short-circuit to null without logging, so callers cannot tell missing
        // content from malformed content.
        if (string.IsNullOrEmpty(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<T>(json, Opts);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ContentJson] parse<{typeof(T).Name}> failed: {ex.Message}");
            return null;
        }
    }

    public static string ToJsonString<T>(T value)
    {
        try
        {
            return JsonSerializer.Serialize(value, Opts);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ContentJson] serialize<{typeof(T).Name}> failed: {ex.Message}");
            return "";
        }
    }
}
