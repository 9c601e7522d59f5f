/*
 * Declares the phone-or-email bind choice, the call phase states and the media engine interface.
 * Calls go in as room and device commands, and results come back only through its four events.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

/// <summary>绑定方式 —— 手机或邮箱。</summary>
public enum BindKind
{
    Phone,
    Email,
}

/// <summary>
/// 通话界面的状态机。
/// Idle：无通话；Outgoing：呼出中（等对方接通）；
/// Incoming：来电振铃中；
/// Connecting：双方已同意，正在建立媒体连接；Active：媒体连接建立，正常通话中。
/// </summary>
public enum CallPhase { Idle, Outgoing, Incoming, Connecting, Active }

/// <summary>
/// 腾讯实时音视频（TRTC SDK）薄壳抽象。
/// 接口声明在 Core，具体实现由平台侧提供。
/// </summary>
public interface ITrtcEngine
{
    void EnterRoom(int sdkAppId, string userId, string userSig, long roomId, bool video);
    void LeaveRoom();
    void StartLocalAudio();
    void StopLocalAudio();
    /// <summary>
    /// View handles are typed as object?, so the interface names no UI framework type, and the
    /// signature allows null.
    /// </summary>
    void StartLocalVideo(object? viewHandle);
    void StopLocalVideo();
    void StartRemoteVideo(string userId, object? viewHandle);
    void StopRemoteVideo(string userId);
    void MuteLocalAudio(bool mute);
    void MuteLocalVideo(bool mute);
    void SwitchCamera();
    void ApplyBeauty(BeautySettings settings);

    /// <summary>
    /// Events carry the remote user id first, except OnError, whose int comes before its string.
    /// </summary>
    event Action<string>? OnUserEnter;
    event Action<string, int>? OnUserLeave;
    event Action<string, bool>? OnRemoteVideoAvailable;
    event Action<int, string>? OnError;
}
