/*
 * Implements ITrtcEngine with no real media backend. Each method only writes a console line tagged
 * with the class name, so call flows can run without the SDK. The four events are declared but
 * never raised, so subscribers get no enter, leave, video or error callbacks.
 */
using System;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// <see cref="ITrtcEngine"/> 的存根实现：不依赖 TRTC SDK，所有方法为 no-op，只输出日志。
/// </summary>
public sealed class StubTrtcEngine : ITrtcEngine
{
    private const string Tag = "[StubTrtcEngine]";

    public event Action<string>? OnUserEnter;
    public event Action<string, int>? OnUserLeave;
    public event Action<string, bool>? OnRemoteVideoAvailable;
    public event Action<int, string>? OnError;

    /// <summary>
    /// userSig is left out of the log line while the other arguments are printed.
    /// </summary>
    public void EnterRoom(int sdkAppId, string userId, string userSig, long roomId, bool video) =>
        Console.WriteLine($"{Tag} EnterRoom sdkAppId={sdkAppId} userId={userId} roomId={roomId} video={video} (stub)");
    public void LeaveRoom() => Console.WriteLine($"{Tag} LeaveRoom (stub)");
    public void StartLocalAudio() => Console.WriteLine($"{Tag} StartLocalAudio (stub)");
    public void StopLocalAudio() => Console.WriteLine($"{Tag} StopLocalAudio (stub)");
    /// <summary>
    /// The view handle is logged by type name only, or as "null" when none is passed.
    /// </summary>
    public void StartLocalVideo(object viewHandle) =>
        Console.WriteLine($"{Tag} StartLocalVideo viewHandle={viewHandle?.GetType().Name ?? "null"} (stub)");
    public void StopLocalVideo() => Console.WriteLine($"{Tag} StopLocalVideo (stub)");
    public void StartRemoteVideo(string userId, object viewHandle) =>
        Console.WriteLine($"{Tag} StartRemoteVideo userId={userId} viewHandle={viewHandle?.GetType().Name ?? "null"} (stub)");
    public void StopRemoteVideo(string userId) => Console.WriteLine($"{Tag} StopRemoteVideo userId={userId} (stub)");
    public void MuteLocalAudio(bool mute) => Console.WriteLine($"{Tag} MuteLocalAudio={mute} (stub)");
    public void MuteLocalVideo(bool mute) => Console.WriteLine($"{Tag} MuteLocalVideo={mute} (stub)");
    public void SwitchCamera() => Console.WriteLine($"{Tag} SwitchCamera (stub)");
    /// <summary>
    /// settings is printed through its ToString.
    /// </summary>
    public void ApplyBeauty(BeautySettings settings) => Console.WriteLine($"{Tag} ApplyBeauty {settings} (stub)");
}
