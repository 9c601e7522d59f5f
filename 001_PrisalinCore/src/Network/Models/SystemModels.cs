/*
 * Shapes for version checks, real-name verification and system notices.
 */
namespace Prisalin.Core.Network.Models;

public sealed class AppVersionVo
{
    public string? downloadUrl { get; set; }
    public bool? forceUpdate { get; set; }
    public bool? isLatestVersion { get; set; }
    public string? latestVersionName { get; set; }
    public string? updateContent { get; set; }
}

public sealed class RealnameAuthVo
{
    public int? authStatus { get; set; }
    public string? failReason { get; set; }
    public string? realName { get; set; }
}

public sealed class SystemMessageVo
{
    public string? coverUrl { get; set; }
    public long? id { get; set; }
    public string? intro { get; set; }
    public long? sendTime { get; set; }
    /// <summary>
    /// SeqNo is PascalCase, so with default serializer settings its JSON name is "SeqNo", not a
    /// lowercase one.
    /// </summary>
    public long? SeqNo { get; set; }
    public string? title { get; set; }
}

public sealed class SystemMessageContentVo
{
    public string? externLink { get; set; }
    public string? richText { get; set; }
}

/// <summary>
/// This class and the next have no properties, so they serialize to {} and ignore any fields when
/// read with default settings.
/// </summary>
public sealed class WhatsAppStatusVo
{
}

public sealed class WhatsAppConversationVo
{
}
