/*
 * Data shapes for AI assistants, chat, text-to-speech and per-kind business settings, with
 * lowercase names that match their JSON fields under default serializer settings.
 */
namespace Prisalin.Core.Network.Models;

public sealed class AIAssistant
{
    public string? avatar { get; set; }
    public bool? enabled { get; set; }
    public string kind { get; set; } = "";
    public string? name { get; set; }
    public long userId { get; set; }
}

public sealed class DeepSeekChatMessage
{
    public string content { get; set; } = "";
    public string role { get; set; } = "";
}

/// <summary>
/// messages starts empty, so a new request serializes an empty array rather than null.
/// </summary>
public sealed class AIChatRequest
{
    public List<DeepSeekChatMessage> messages { get; set; } = new();
}

/// <summary>
/// This class and the next three have no properties, so each serializes to {}.
/// </summary>
public sealed class AIImageRequest
{
}

public sealed class AIVideoRequest
{
}

public sealed class AITaskResponse
{
}

public sealed class AITaskResult
{
}

public sealed class AITtsRequest
{
    public string text { get; set; } = "";
    public string voice { get; set; } = "";
}

/// <summary>
/// audioBase64 holds base64 text, and blendShapes is a jagged array of float rows; all three fields
/// may be null.
/// </summary>
public sealed class AITtsResponse
{
    public string? audioBase64 { get; set; }
    public float[][]? blendShapes { get; set; }
    public int? fps { get; set; }
}

/// <summary>
/// The VO form allows a null kind, while the payload below requires one and defaults it to ""; both
/// carry config as the generic type.
/// </summary>
public sealed class AIBusinessSettingVO<T>
{
    public string? kind { get; set; }
    public T? config { get; set; }
}

public sealed class AIBusinessSettingPayload<T>
{
    public string kind { get; set; } = "";
    public T? config { get; set; }
}

public sealed class ScheduleEventDto
{
    public long id { get; set; }
    public string? location { get; set; }
    public long? startTime { get; set; }
    public string? title { get; set; }
}

public sealed class BizAssistantConfig
{
    public string? adviceFrequency { get; set; }
    public string? dataSource { get; set; }
    public string? industry { get; set; }
    public List<string>? metrics { get; set; }
}

public sealed class ScheduleSecretaryConfig
{
    public bool? dailyReminder { get; set; }
    public string? dailyReminderTime { get; set; }
    public bool? proactivePrioritize { get; set; }
    public string? pushFrequency { get; set; }
    public string? replyTone { get; set; }
    public string? workEnd { get; set; }
    public string? workStart { get; set; }
}
