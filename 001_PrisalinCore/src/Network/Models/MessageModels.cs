/*
 * Wire shapes for private and group messages and for group management requests. Send requests and
 * PrivateMessageVo each have a nullable tmpId string. Quoted messages are referenced by id when
 * sending but arrive as a QuoteMessageVo object.
 */
namespace Prisalin.Core.Network.Models;

/// <summary>
/// content is non-nullable with default ""; encrypted and encryptedKey are nullable, so a message
/// can omit them.
/// </summary>
public sealed class PrivateMessageVo
{
    public string content { get; set; } = "";
    public bool? encrypted { get; set; }
    public string? encryptedKey { get; set; }
    public long id { get; set; }
    public QuoteMessageVo? quoteMessage { get; set; }
    public long recvId { get; set; }
    public long sendId { get; set; }
    public long sendTime { get; set; }
    public int status { get; set; }
    public string? tmpId { get; set; }
    public int type { get; set; }
}

/// <summary>
/// PreviewText is PascalCase, unlike the other fields, so under default serializer settings its
/// JSON name is "PreviewText".
/// </summary>
public sealed class QuoteMessageVo
{
    public long id { get; set; }
    public string? PreviewText { get; set; }
}

public sealed class PrivateMessageSendRequest
{
    public string content { get; set; } = "";
    public long? quoteMessageId { get; set; }
    public long recvId { get; set; }
    public string? tmpId { get; set; }
    public int type { get; set; }
}

/// <summary>
/// atUserIds and quoteMessageId are both optional and stay null when unset.
/// </summary>
public sealed class GroupMessageSendRequest
{
    public List<long>? atUserIds { get; set; }
    public string content { get; set; } = "";
    public long groupId { get; set; }
    public long? quoteMessageId { get; set; }
    public string? tmpId { get; set; }
    public int type { get; set; }
}

/// <summary>
/// Almost every field is nullable, so a missing flag such as dissolve or quit deserializes to null
/// rather than false.
/// </summary>
public sealed class GroupVo
{
    public bool? dissolve { get; set; }
    public string? headImage { get; set; }
    public string? headImageThumb { get; set; }
    public long id { get; set; }
    public bool? isAllMuted { get; set; }
    public bool? isDnd { get; set; }
    public string? name { get; set; }
    public string? notice { get; set; }
    public long? ownerId { get; set; }
    public bool? quit { get; set; }
    public GroupMessageVo? topMessage { get; set; }
}

/// <summary>
/// userId is the only required value; the display names and flags may all be null.
/// </summary>
public sealed class GroupMemberVo
{
    public string? companyName { get; set; }
    public string? headImage { get; set; }
    public string? headImageThumb { get; set; }
    public bool? isManager { get; set; }
    public bool? isMuted { get; set; }
    public bool? online { get; set; }
    public bool? quit { get; set; }
    public string? remarkNickName { get; set; }
    public string? showNickName { get; set; }
    public long userId { get; set; }
    public long? version { get; set; }
}

public sealed class GroupCreateRequest
{
    public string name { get; set; } = "";
}

/// <summary>
/// friendIds starts empty, so it serializes as an empty array when no ids are added.
/// </summary>
public sealed class GroupInviteRequest
{
    public List<long> friendIds { get; set; } = new();
    public long groupId { get; set; }
}

/// <summary>
/// Only id is required; name, notice and both image fields are nullable.
/// </summary>
public sealed class GroupModifyRequest
{
    public string? headImage { get; set; }
    public string? headImageThumb { get; set; }
    public long id { get; set; }
    public string? name { get; set; }
    public string? notice { get; set; }
}

public sealed class GroupMemberRemoveRequest
{
    public long groupId { get; set; }
    public List<long> userIds { get; set; } = new();
}

/// <summary>
/// A single isMuted value applies to every id in userIds.
/// </summary>
public sealed class GroupMemberMutedRequest
{
    public long groupId { get; set; }
    public bool isMuted { get; set; }
    public List<long> userIds { get; set; } = new();
}

public sealed class GroupDndRequest
{
    public long groupId { get; set; }
    public bool isDnd { get; set; }
}
