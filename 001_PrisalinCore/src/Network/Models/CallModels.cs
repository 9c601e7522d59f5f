/*
 * Payloads for calls: room and signature data, private call flags, and the group call setup body.
 */
namespace Prisalin.Core.Network.Models;

public sealed class TrtcInfoVo
{
    public long roomId { get; set; }
    public long sdkAppId { get; set; }
    public string userId { get; set; } = "";
    public string userSig { get; set; } = "";
}

public sealed class PrivateCallInfoVo
{
    public bool? accepted { get; set; }
    public bool? isChating { get; set; }
}

public sealed class GroupCallUserInfo
{
}

public sealed class GroupCallSetupRequest
{
    public long groupId { get; set; }
    public string mode { get; set; } = "";
    /// <summary>
    /// Starts empty; GroupCallUserInfo has no properties, so each entry serializes to {}.
    /// </summary>
    public List<GroupCallUserInfo> userInfos { get; set; } = new();
}
