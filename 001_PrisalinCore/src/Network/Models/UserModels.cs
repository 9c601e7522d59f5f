/*
 * Shapes for the current user, friends, friend requests and upload results. The two upload results
 * are what ImageContent.From and VideoContent.From read when they turn an upload into message
 * content.
 */
namespace Prisalin.Core.Network.Models;

/// <summary>
/// id is the only non-nullable field; the profile fields and flags may all be null.
/// </summary>
public sealed class UserVo
{
    public int? authStatus { get; set; }
    public string? companyName { get; set; }
    public string? email { get; set; }
    public string? headImage { get; set; }
    public string? headImageThumb { get; set; }
    public long id { get; set; }
    public bool? isAudioTip { get; set; }
    public bool? isManualApprove { get; set; }
    public int? level { get; set; }
    public string? nickName { get; set; }
    public string? phone { get; set; }
    public int? sex { get; set; }
    public string? signature { get; set; }
    public string? userName { get; set; }
}

/// <summary>
/// online, onlineApp and onlineWeb are separate nullable flags, and none is derived from the others
/// here.
/// </summary>
public sealed class FriendVo
{
    public int? autoCleanHours { get; set; }
    public string? companyName { get; set; }
    public string? headImage { get; set; }
    public string? headImageThumb { get; set; }
    public long id { get; set; }
    public bool? isDnd { get; set; }
    public bool? isTop { get; set; }
    public string? nickName { get; set; }
    public bool? online { get; set; }
    public bool? onlineApp { get; set; }
    public bool? onlineWeb { get; set; }
    public string? remarkNickName { get; set; }
    public int? type { get; set; }
}

/// <summary>
/// id and applyTime are nullable, while recvId and status are plain numbers.
/// </summary>
public sealed class FriendRequestVo
{
    public long? applyTime { get; set; }
    public long? id { get; set; }
    public string? recvHeadImage { get; set; }
    public long recvId { get; set; }
    public string? recvNickName { get; set; }
    public string? remark { get; set; }
    public string? sendHeadImage { get; set; }
    public string? sendNickName { get; set; }
    public int status { get; set; }
}

/// <summary>
/// source is 0 unless set, and remark is optional.
/// </summary>
public sealed class FriendRequestApplyRequest
{
    public long friendId { get; set; }
    public string? remark { get; set; }
    public int source { get; set; }
}

public sealed class FriendRemarkRequest
{
    public long friendId { get; set; }
    public string? remarkNickName { get; set; }
}

public sealed class FriendDndRequest
{
    public long friendId { get; set; }
    public bool isDnd { get; set; }
}

public sealed class FriendTopRequest
{
    public long friendId { get; set; }
    public bool isTop { get; set; }
}

/// <summary>
/// These non-nullable sizes become ImageContent's width, height and originSize unchanged.
/// </summary>
public sealed class UploadImageVo
{
    public int height { get; set; }
    public long originSize { get; set; }
    public string? originUrl { get; set; }
    public string? thumbUrl { get; set; }
    public int width { get; set; }
}

/// <summary>
/// Unlike the image result, originSize is nullable here, and it stays nullable in VideoContent.
/// </summary>
public sealed class UploadVideoVo
{
    public string? videoUrl { get; set; }
    public string? coverUrl { get; set; }
    public int width { get; set; }
    public int height { get; set; }
    public long? originSize { get; set; }
}
