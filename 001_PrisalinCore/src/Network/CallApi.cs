/*
 * Exposes the private and group call endpoints as ApiClient extensions. Private calls are keyed by
 * the other user's uid and group calls by groupId, both sent as query parameters on body-less
 * POSTs; only group setup sends a JSON body. Calls that change state return no value and target
 * EmptyValue, while the trtc-info and info lookups return typed objects.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

public static class CallApi
{
    /// <summary>
    /// mode is passed through unchecked, and uid is written with ToString, so 42 is sent as uid=42.
    /// </summary>
    public static Task SetupPrivateCallAsync(this ApiClient api, long uid, string mode) =>
        api.PostQueryAsync<EmptyValue>("webrtc/private/setup",
            new[] {
                ("uid", uid.ToString()),
                ("mode", mode),
            });

    public static Task AcceptPrivateCallAsync(this ApiClient api, long uid) =>
        api.PostQueryAsync<EmptyValue>("webrtc/private/accept",
            new[] { ("uid", uid.ToString()) });

    public static Task RejectPrivateCallAsync(this ApiClient api, long uid) =>
        api.PostQueryAsync<EmptyValue>("webrtc/private/reject",
            new[] { ("uid", uid.ToString()) });

    public static Task CancelPrivateCallAsync(this ApiClient api, long uid) =>
        api.PostQueryAsync<EmptyValue>("webrtc/private/cancel",
            new[] { ("uid", uid.ToString()) });

    public static Task HangUpPrivateCallAsync(this ApiClient api, long uid) =>
        api.PostQueryAsync<EmptyValue>("webrtc/private/handup",
            new[] { ("uid", uid.ToString()) });

    /// <summary>
    /// Each heartbeat is a separate POST; nothing here schedules it.
    /// </summary>
    public static Task PrivateCallHeartbeatAsync(this ApiClient api, long uid) =>
        api.PostQueryAsync<EmptyValue>("webrtc/private/heartbeat",
            new[] { ("uid", uid.ToString()) });

    public static Task<TrtcInfoVo> GetPrivateTrtcInfoAsync(this ApiClient api, long uid) =>
        api.GetAsync<TrtcInfoVo>("webrtc/private/trtc-info",
            new[] { ("uid", uid.ToString()) });

    public static Task<PrivateCallInfoVo> GetPrivateCallInfoAsync(this ApiClient api, long uid) =>
        api.GetAsync<PrivateCallInfoVo>("webrtc/private/info",
            new[] { ("uid", uid.ToString()) });

    /// <summary>
    /// userInfos is serialized as a JSON array in the body, next to groupId and mode.
    /// </summary>
    public static Task SetupGroupCallAsync(this ApiClient api, long groupId, string mode, List<GroupCallUserInfo> userInfos) =>
        api.PostAsync<GroupCallSetupRequest, EmptyValue>("webrtc/group/setup", new GroupCallSetupRequest
        {
            groupId = groupId,
            mode = mode,
            userInfos = userInfos,
        });

    public static Task AcceptGroupCallAsync(this ApiClient api, long groupId) =>
        api.PostQueryAsync<EmptyValue>("webrtc/group/accept",
            new[] { ("groupId", groupId.ToString()) });

    public static Task RejectGroupCallAsync(this ApiClient api, long groupId) =>
        api.PostQueryAsync<EmptyValue>("webrtc/group/reject",
            new[] { ("groupId", groupId.ToString()) });

    public static Task QuitGroupCallAsync(this ApiClient api, long groupId) =>
        api.PostQueryAsync<EmptyValue>("webrtc/group/quit",
            new[] { ("groupId", groupId.ToString()) });

    /// <summary>
    /// Same lookup as the private variant, keyed by groupId instead of uid.
    /// </summary>
    public static Task<TrtcInfoVo> GetGroupTrtcInfoAsync(this ApiClient api, long groupId) =>
        api.GetAsync<TrtcInfoVo>("webrtc/group/trtc-info",
            new[] { ("groupId", groupId.ToString()) });
}
