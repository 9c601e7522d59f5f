/*
 * Runs one audio or video call at a time through a CallPhase state machine (Idle, Outgoing,
 * Incoming, Connecting, Active) whose observable properties the UI binds to. Incoming RTC signals
 * arrive as WebSocket business frames, are filtered and routed to handlers, while user actions
 * call the HTTP CallApi on background tasks. Once both sides have accepted, TRTC room info is
 * fetched and the pluggable ITrtcEngine enters the room; engine callbacks keep the remote user
 * list current through the dispatcher. Three token sources, swapped under _gate, drive a
 * one-second duration timer, a 30-second heartbeat and a 2-second ring-status poll. Each path that
 * ends a call writes a row to the call_record table.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Data;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Microsoft.Data.Sqlite;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 音视频通话管理器 —— 全局单例
/// 网络信令 HTTP (通话组 & 邀请) + WS /ws 接收来电 + TRTC SDK (可插拔)
/// </summary>
public sealed partial class CallManager : PrisalinViewModel
{
    /// <summary>
    /// The constructor is private, so this is the only instance; its constructor subscription to
    /// BeautyStore stays in place for the app's lifetime.
    /// </summary>
    public static readonly CallManager Shared = new();

    const string Tag = "[CallManager]";

    // ── 通话状态 (UI 绑定) ──
    [ObservableProperty] CallPhase _phase = CallPhase.Idle;
    [ObservableProperty] string _peerName = "";
    [ObservableProperty] long _peerId;
    [ObservableProperty] string? _peerAvatar;
    /// <summary>
    /// Holds "voice" or "video"; only "video" turns on video in EnterRoom and lets beauty settings
    /// reach the engine.
    /// </summary>
    [ObservableProperty] string _mode = "voice";
    [ObservableProperty] bool _isGroupCall;
    [ObservableProperty] bool _isMuted;
    [ObservableProperty] bool _isSpeakerOn;
    [ObservableProperty] bool _isVideoMuted;
    /// <summary>
    /// Seconds counted by StartTimer for display; recorded durations are computed from
    /// _callStartTime instead.
    /// </summary>
    [ObservableProperty] int _callDuration;
    /// <summary>
    /// Set only by Minimize outside Idle and cleared by Restore and TeardownMedia.
    /// </summary>
    [ObservableProperty] bool _isMinimized;
    /// <summary>
    /// Receives the exception message when setting up, accepting or connecting a call fails.
    /// </summary>
    [ObservableProperty] string? _callError;

    /// <summary>远端视频用户 ID 列表</summary>
    public ObservableCollection<string> RemoteUserIds { get; } = new();
    /// <summary>群通话成员 ID 列表</summary>
    public ObservableCollection<long> GroupCallMembers { get; } = new();

    // ── 依赖 ──
    readonly ApiClient _api = ApiClient.Shared;
    /// <summary>
    /// Supplies the signed-in user id; without one, peer names fall back to the numeric id and no
    /// call record is saved.
    /// </summary>
    readonly TokenStore _tokens = TokenStore.Shared;
    readonly FriendRepository _friends = FriendRepository.Shared;

    /// <summary>TRTC 引擎，构造时为占位 StubTrtcEngine，平台端通过 SetEngine 注入真实引擎。</summary>
    ITrtcEngine _engine = new StubTrtcEngine();

    // ── 生命周期 / 定时器 ──
    CancellationTokenSource? _timerCts;
    CancellationTokenSource? _heartbeatCts;   // 30s 心跳
    CancellationTokenSource? _ringPollCts;    // 2s 响铃状态轮询（对端接听检测）
    /// <summary>
    /// Stays null until the call turns Active, so ringing and connecting calls record zero duration
    /// and a start time of the moment the record is saved.
    /// </summary>
    DateTime? _callStartTime;
    /// <summary>
    /// Either "outgoing" or "incoming"; copied into call records by HangUp and HandleRemoteHangup.
    /// </summary>
    string _direction = "outgoing";
    /// <summary>
    /// Guards _started and the three timer token fields; Phase itself is read and written without
    /// it.
    /// </summary>
    readonly object _gate = new();
    bool _started;

    CancellationTokenSource? _frameCts;
    Task? _frameTask;

    /// <summary>
    /// The stub engine is wired here so its events are handled even if SetEngine is never called.
    /// </summary>
    CallManager()
    {
        WireEngineEvents(_engine);
        // 美颜是纯本地预处理：通话中拖滑条即时生效，无需重进房间。
        BeautyStore.Shared.Changed += OnBeautyChanged;
    }

    /// <summary>
    /// Applies beauty live only during a video call that is Connecting or Active; otherwise
    /// EnterRoom applies the current settings when the room is entered.
    /// </summary>
    void OnBeautyChanged(BeautySettings s)
    {
        if (Mode == "video" && (Phase == CallPhase.Active || Phase == CallPhase.Connecting))
            _engine.ApplyBeauty(s);
    }

    /// <summary>
    /// 注入真实 TRTC 引擎（平台端构造好 TRTCCloud 后调用）。替换占位引擎。
    /// </summary>
    public void SetEngine(ITrtcEngine engine)
    {
        // A null engine is ignored and the current engine stays in place.
        if (engine is null) { Console.WriteLine($"{Tag} SetEngine(null) 忽略"); return; }
        // Detaching the old engine first keeps its callbacks from still reaching this manager;
        // without it a swapped-out engine could still add remote users or trigger a hang-up.
        UnwireEngineEvents(_engine);
        _engine = engine;
        WireEngineEvents(engine);
        Console.WriteLine($"{Tag} 引擎已注入: {engine.GetType().Name}");
    }

    /// <summary>
    /// Wire and Unwire must stay symmetric; method-group handlers let -= remove the same delegates
    /// that += added.
    /// </summary>
    void WireEngineEvents(ITrtcEngine engine)
    {
        engine.OnUserEnter += OnEngineUserEnter;
        engine.OnUserLeave += OnEngineUserLeave;
        engine.OnRemoteVideoAvailable += OnEngineRemoteVideoAvailable;
        engine.OnError += OnEngineError;
    }

    void UnwireEngineEvents(ITrtcEngine engine)
    {
        engine.OnUserEnter -= OnEngineUserEnter;
        engine.OnUserLeave -= OnEngineUserLeave;
        engine.OnRemoteVideoAvailable -= OnEngineRemoteVideoAvailable;
        engine.OnError -= OnEngineError;
    }

    void OnEngineUserEnter(string uid)
    {
        // Collection changes are posted through PrisalinDispatcher so the bound RemoteUserIds
        // changes on the dispatcher's thread; the Contains check avoids a duplicate when both
        // enter and video-available report the same uid.
        PrisalinDispatcher.Post(() =>
        {
            if (!RemoteUserIds.Contains(uid)) RemoteUserIds.Add(uid);
        });
    }

    void OnEngineUserLeave(string uid, int reason)
    {
        PrisalinDispatcher.Post(() =>
        {
            RemoteUserIds.Remove(uid);
            // 1v1：对端离房即视为对端挂断
            if (!IsGroupCall && (Phase == CallPhase.Active || Phase == CallPhase.Connecting))
            {
                Console.WriteLine($"{Tag} onRemoteUserExit uid={uid} → 视为对端挂断");
                // Passes the current peer rather than the leaving uid, so the completed record is
                // filed under the 1v1 peer.
                HandleRemoteHangup(PeerId, PeerName);
            }
        });
    }

    void OnEngineRemoteVideoAvailable(string uid, bool available)
    {
        PrisalinDispatcher.Post(() =>
        {
            // The list therefore tracks users who entered or whose video is on; turning video off
            // removes the uid even though the user is still in the room.
            if (available)
            {
                if (!RemoteUserIds.Contains(uid)) RemoteUserIds.Add(uid);
            }
            else
            {
                RemoteUserIds.Remove(uid);
            }
        });
    }

    /// <summary>
    /// Engine errors are only logged; they never change Phase.
    /// </summary>
    void OnEngineError(int code, string message) =>
        Console.WriteLine($"{Tag} engine error code={code} msg={message}");

    // ============================================================
    // 生命周期
    // ============================================================

    /// <summary>应用启动时调用，订阅 WS 业务帧</summary>
    public void Start()
    {
        // Makes Start idempotent: a second call returns before subscribing, so the frame handler
        // is never attached twice.
        lock (_gate)
        {
            if (_started) return;
            _started = true;
        }
        WsClient.Shared.OnBusinessFrame += OnWsBusinessFrame;
        Console.WriteLine($"{Tag} 信令订阅已启动");
    }

    /// <summary>应用销毁时调用，取消订阅 WS 业务帧</summary>
    public void Stop()
    {
        // Mirrors Start, so Stop without a prior Start does nothing.
        lock (_gate)
        {
            if (!_started) return;
            _started = false;
        }
        WsClient.Shared.OnBusinessFrame -= OnWsBusinessFrame;
    }

    // WS 帧是被动下发的通知，到达即由 CallManager 消费。
    void OnWsBusinessFrame(WsFrame frame) => _ = HandleFrameAsync(frame);

    /// <summary>
    /// The caller discards this task, so the WS client does not wait for the friend lookup in
    /// ResolvePeerAsync.
    /// </summary>
    async Task HandleFrameAsync(WsFrame frame)
    {
        // Only frames with cmd 3 or 99 go on; every other cmd is dropped here.
        switch (frame.cmd)
        {
            case 3:   // 真人私聊
            case 99:  // RTC 信令（无需入房）
                break;
            default:
                return;
        }

        // A frame that fails to decode, or whose type is not an RTC signal, is dropped without
        // effect.
        var priv = frame.DecodeData<PrivateMessageVo>();
        if (priv is null) return;
        if (!RtcSignalType.IsRtcSignal(priv.type)) return;

        // >= 200 为应用层指令，无需 UI 处理
        if (priv.type >= 200) return;

        await HandlePrivateSignalAsync(
            priv.type,
            senderId: priv.sendId);
    }

    async Task HandlePrivateSignalAsync(int type, long senderId)
    {
        Console.WriteLine($"{Tag} 收到RTC信令 type={type} sender={senderId} 当前Phase={Phase} PeerId={PeerId}");
        // The peer is resolved before the switch, so signals that ignore the name, such as 104,
        // still pay for the lookup; unknown types fall through the switch without effect.
        var (name, avatar) = await ResolvePeerAsync(senderId);
        switch (type)
        {
            case 100:  // 语音来电
                HandleIncomingCall(senderId, name, avatar, "voice");
                break;
            case 101:  // 视频来电
                HandleIncomingCall(senderId, name, avatar, "video");
                break;
            case 102:  // 对端接听
                HandleRemoteAccepted(senderId, name);
                break;
            case 103:  // 对端拒接
                HandleRemoteRejected(senderId, name);
                break;
            case 104:  // 对端取消
                HandleRemoteCancelled();
                break;
            case 105:
            case 106:  // 超时 / 挂断
                HandleRemoteHangup(senderId, name);
                break;
        }
    }

    /// <summary>收到群 RTC 信令（WS cmd=4）</summary>
    public void HandleGroupSignal(int type, long groupId,
                                  string? groupName, long senderId, string? senderName, string? mode)
    {
    }

    /// <summary>
    /// Returns the friend's display name and avatar, or falls back to the id text and null avatar
    /// when no user is signed in, no friend row exists or the lookup throws; for peer 42 with no
    /// friend row the result is ("42", null).
    /// </summary>
    async Task<(string name, string? avatar)> ResolvePeerAsync(long peerId)
    {
        try
        {
            if (_tokens.UserId() is { } selfId)
            {
                var friend = await _friends.FindOneAsync(selfId, peerId);
                if (friend is not null) return (friend.displayName, friend.avatarURL);
            }
        }
        catch (Exception e) { Console.WriteLine($"{Tag} ResolvePeer({peerId}) failed: {e}"); }
        return ($"{peerId}", null);
    }

    // ============================================================
    // 主邀请方
    // ============================================================

    /// <summary>发起 1v1 通话</summary>
    public void StartCall(long peerId, string peerName, string? peerAvatar, string mode)
    {
        // Any phase other than Idle means a call is already in progress, so the request is
        // dropped.
        if (Phase != CallPhase.Idle) return;  // 占线
        // SetContext also clears _callStartTime so the new call's record does not reuse the
        // previous call's start time.
        SetContext(peerId, peerName, peerAvatar, mode);
        _direction = "outgoing";
        Phase = CallPhase.Outgoing;

        // The network runs off the caller's thread. Heartbeat and ring polling start only after
        // setup succeeds; a failure goes through the shared exit and is stored as "failed".
        // A cancel while setup is in flight ends this call; the task then stops after its await.
        bool Gone() => Phase == CallPhase.Idle || PeerId != peerId;
        // If CancelCall runs while SetupPrivateCallAsync is pending, Phase is Idle after the
        // await, so Gone() stops the task before heartbeat and polling start, and CancelCall's
        // "cancelled" record is the only one written.
        _ = Task.Run(async () =>
        {
            try
            {
                await CallApi.SetupPrivateCallAsync(_api, peerId, mode);
                if (Gone()) return;
                StartHeartbeat(peerId);
                StartRingStatusPoll(peerId);
            }
            catch (Exception e)
            {
                Console.WriteLine($"{Tag} setupPrivateCall failed: {e}");
                if (Gone()) return;
                // CallError is set before teardown so the UI can show why the call ended.
                CallError = e.Message;
                await EndCallLocalAsync(peerId, peerName, peerAvatar, mode,
                    direction: "outgoing", status: "failed");
            }
        });
    }

    /// <summary>主叫方取消（对端未应答）</summary>
    public void CancelCall()
    {
        // Only a call still ringing out can be cancelled here; once it is Connecting or Active,
        // HangUp handles it.
        if (Phase != CallPhase.Outgoing) return;
        // Values are copied before Phase returns to Idle because the background task may run after
        // a new call has replaced the context.
        var (peerId, peerName, peerAvatar, mode) = Snapshot();
        Phase = CallPhase.Idle;
        CancelHeartbeat();
        CancelRingStatusPoll();

        _ = Task.Run(async () =>
        {
            // A failed cancel request is only logged; the "cancelled" record is still written.
            try { await CallApi.CancelPrivateCallAsync(_api, peerId); }
            catch (Exception e) { Console.WriteLine($"{Tag} cancelPrivateCall failed: {e}"); }
            await SaveCallRecordAsync(peerId, peerName, peerAvatar, mode,
                direction: "outgoing", status: "cancelled", duration: 0);
        });
    }

    // ============================================================
    // 被邀请方
    // ============================================================

    /// <summary>WS 信令解析后调用，将来电置为 Incoming（含占线判定）</summary>
    public void HandleIncomingCall(long callerId, string? callerName,
                                    string? callerAvatar, string mode)
    {
        Console.WriteLine($"{Tag} HandleIncomingCall caller={callerId} mode={mode} 当前Phase={Phase}");
        // 非 Idle (Outgoing/Incoming/Connecting/Active) 均作占线
        if (Phase != CallPhase.Idle)
        {
            Console.WriteLine($"{Tag} 非Idle → {(PeerId != callerId ? "占线自动拒接" : "同一对端忽略")}");
            if (PeerId != callerId)
                _ = Task.Run(async () =>
                {
                    try { await CallApi.RejectPrivateCallAsync(_api, callerId); }
                    catch (Exception e) { Console.WriteLine($"{Tag} busy auto-reject failed: {e}"); }
                });
            return;
        }
        SetContext(callerId, callerName, callerAvatar, mode);
        _direction = "incoming";
        Phase = CallPhase.Incoming;
    }

    /// <summary>被邀请方接受</summary>
    public void AcceptCall()
    {
        // Order matters: accept on the server, fetch TRTC info, enter the room, then go Active;
        // the callee starts only the heartbeat, since ring polling is for the caller.
        if (Phase != CallPhase.Incoming) return;
        var (callerId, callerName, callerAvatar, mode) = Snapshot();
        Phase = CallPhase.Connecting;
        // A hang-up while connecting ends this call; the task then stops after its next await.
        bool Gone() => Phase != CallPhase.Connecting || PeerId != callerId;

        _ = Task.Run(async () =>
        {
            try
            {
                await CallApi.AcceptPrivateCallAsync(_api, callerId);
                if (Gone()) return;
                var info = await CallApi.GetPrivateTrtcInfoAsync(_api, callerId);
                if (Gone()) return;
                EnterRoom(info, mode);
                // Speaker output is turned on by default when the call connects.
                IsSpeakerOn = true;
                // Marks the start of the Active call; HangUp and HandleRemoteHangup compute the
                // recorded duration from it.
                _callStartTime = DateTime.UtcNow;
                Phase = CallPhase.Active;
                StartTimer();
                StartHeartbeat(callerId);
            }
            catch (Exception e)
            {
                Console.WriteLine($"{Tag} acceptCall failed: {e}");
                if (Gone()) return;
                CallError = e.Message;
                await EndCallLocalAsync(callerId, callerName, callerAvatar, mode,
                    direction: "incoming", status: "failed");
            }
        });
    }

    /// <summary>被邀请方拒绝</summary>
    public void RejectCall()
    {
        // Only a ringing incoming call can be rejected; the record is saved as "rejected" with
        // zero duration.
        if (Phase != CallPhase.Incoming) return;
        var (callerId, callerName, callerAvatar, mode) = Snapshot();
        Phase = CallPhase.Idle;

        _ = Task.Run(async () =>
        {
            try { await CallApi.RejectPrivateCallAsync(_api, callerId); }
            catch (Exception e) { Console.WriteLine($"{Tag} rejectPrivateCall failed: {e}"); }
            await SaveCallRecordAsync(callerId, callerName, callerAvatar, mode,
                direction: "incoming", status: "rejected", duration: 0);
        });
    }

    // ============================================================
    // 通用操作（双方均可执行）
    // ============================================================

    /// <summary>挂断（通话中）/ 取消呼叫（等待应答）</summary>
    public void HangUp()
    {
        // Outgoing and Incoming fall through with no effect here; CancelCall and RejectCall handle
        // those phases.
        switch (Phase)
        {
            // No media has started, so the record is "cancelled" with zero duration, using
            // whichever direction this side had.
            case CallPhase.Connecting:  // 接通前取消
            {
                var (peerId, peerName, peerAvatar, mode) = Snapshot();
                var direction = _direction;
                TeardownMedia();
                Phase = CallPhase.Idle;
                _ = Task.Run(async () =>
                {
                    try { await CallApi.HangUpPrivateCallAsync(_api, peerId); }
                    catch (Exception e) { Console.WriteLine($"{Tag} hangUpPrivateCall failed: {e}"); }
                    await SaveCallRecordAsync(peerId, peerName, peerAvatar, mode,
                        direction, status: "cancelled", duration: 0);
                });
                break;
            }
            case CallPhase.Active:
            {
                var (peerId, peerName, peerAvatar, mode) = Snapshot();
                // Duration comes from the wall clock and is truncated to whole seconds, e.g. a
                // call started 65.8 s ago records 65, regardless of CallDuration's ticks.
                int dur = (_callStartTime is { } st)
                    ? (int)(DateTime.UtcNow - st).TotalSeconds
                    : 0;
                var direction = _direction;
                // Teardown runs before Phase becomes Idle, so the timer, heartbeat and room are
                // stopped before the UI sees Idle.
                TeardownMedia();
                Phase = CallPhase.Idle;
                _ = Task.Run(async () =>
                {
                    try { await CallApi.HangUpPrivateCallAsync(_api, peerId); }
                    catch (Exception e) { Console.WriteLine($"{Tag} hangUpPrivateCall failed: {e}"); }
                    await SaveCallRecordAsync(peerId, peerName, peerAvatar, mode,
                        direction, status: "completed", duration: dur);
                });
                break;
            }
        }
    }

    public void ToggleMute()
    {
        // There is no phase check; the flag flips first and the engine follows, and TeardownMedia
        // resets both flags to false when a call ends.
        IsMuted = !IsMuted;
        _engine.MuteLocalAudio(IsMuted);
    }

    public void ToggleVideo()
    {
        IsVideoMuted = !IsVideoMuted;
        _engine.MuteLocalVideo(IsVideoMuted);
    }

    /// <summary>
    /// These calls forward straight to the current engine, so after SetEngine they reach the new
    /// engine.
    /// </summary>
    public void SwitchCamera() => _engine.SwitchCamera();

    /// <summary>平台视频 UI 渲染回调</summary>
    public void StartLocalVideo(object? renderer) => _engine.StartLocalVideo(renderer);
    public void StopLocalVideo() => _engine.StopLocalVideo();
    public void StartRemoteVideo(string userId, object? renderer) =>
        _engine.StartRemoteVideo(userId, renderer);
    public void StopRemoteVideo(string userId) => _engine.StopRemoteVideo(userId);

    public void Minimize()
    {
        // Minimizing is ignored while no call exists.
        if (Phase != CallPhase.Idle) IsMinimized = true;
    }

    public void Restore() => IsMinimized = false;

    // ============================================================
    // WS 信令处理
    // ============================================================

    void HandleRemoteAccepted(long peerId, string peerName)
    {
        Console.WriteLine($"{Tag} HandleRemoteAccepted peer={peerId} 当前Phase={Phase} PeerId={PeerId}");
        // The accepted signal can arrive twice, once as WS type 102 and once from the ring poll;
        // the first moves Phase to Connecting, so this guard turns the second into a no-op.
        if (Phase != CallPhase.Outgoing || PeerId != peerId)
        {
            Console.WriteLine($"{Tag} HandleRemoteAccepted 被守卫拦截（Phase或PeerId不匹配）→ 忽略");
            return;
        }
        // The ring poll is stopped at once so it cannot report the same acceptance again.
        CancelRingStatusPoll();
        Phase = CallPhase.Connecting;
        // Mode is captured so the room is entered with the mode in effect at acceptance.
        var mode = Mode;  // 记录当前通话模式
        // A hang-up while connecting ends this call; the task then stops after its await.
        bool Gone() => Phase != CallPhase.Connecting || PeerId != peerId;

        // The caller's heartbeat started in StartCall keeps running, so only the room and the
        // timer start here.
        _ = Task.Run(async () =>
        {
            try
            {
                // 被叫方 accept 后调 getTrtcInfo 获取 TRTC 连接信息（否则主叫卡在 Connecting）
                var info = await CallApi.GetPrivateTrtcInfoAsync(_api, peerId);
                if (Gone()) return;
                EnterRoom(info, mode);
                IsSpeakerOn = true;
                _callStartTime = DateTime.UtcNow;
                Phase = CallPhase.Active;
                StartTimer();
            }
            catch (Exception e)
            {
                // 进房失败时回到 Idle 释放 UI 并记录日志，避免永远停在「接通中…」。
                Console.WriteLine($"{Tag} handleRemoteAccepted enterRoom failed (peerId={peerId}): {e}");
                if (Gone()) return;
                // PeerAvatar is read when the failure happens; the record still carries direction
                // "outgoing".
                await EndCallLocalAsync(peerId, peerName, PeerAvatar, mode,
                    direction: "outgoing", status: "failed");
            }
        });
    }

    void HandleRemoteRejected(long peerId, string peerName)
    {
        // Acts only in Outgoing, and the sender is not compared with PeerId.
        if (Phase != CallPhase.Outgoing) return;
        var mode = Mode;
        var avatar = PeerAvatar;
        // No LeaveRoom is needed because the room is only entered after acceptance.
        CancelTimer();
        CancelHeartbeat();
        CancelRingStatusPoll();
        Phase = CallPhase.Idle;
        _ = Task.Run(() => SaveCallRecordAsync(peerId, peerName, avatar, mode,
            direction: "outgoing", status: "rejected", duration: 0));
    }

    void HandleRemoteCancelled()
    {
        // A caller cancelling before this side answered is recorded as "missed".
        if (Phase != CallPhase.Incoming) return;
        var (callerId, callerName, callerAvatar, mode) = Snapshot();
        Phase = CallPhase.Idle;
        _ = Task.Run(() => SaveCallRecordAsync(callerId, callerName, callerAvatar, mode,
            direction: "incoming", status: "missed", duration: 0));
    }

    void HandleRemoteHangup(long peerId, string peerName)
    {
        // Active and Connecting both record "completed"; in Connecting, _callStartTime is still
        // null from SetContext, so the duration is 0.
        switch (Phase)
        {
            case CallPhase.Active:
            {
                var mode = Mode;
                int dur = (_callStartTime is { } st)
                    ? (int)(DateTime.UtcNow - st).TotalSeconds
                    : 0;
                var avatar = PeerAvatar;
                var direction = _direction;
                TeardownMedia();
                _ = Task.Run(() => SaveCallRecordAsync(peerId, peerName, avatar, mode,
                    direction, status: "completed", duration: dur));
                break;
            }
            case CallPhase.Connecting:
            {
                var mode = Mode;
                int dur = (_callStartTime is { } st)
                    ? (int)(DateTime.UtcNow - st).TotalSeconds
                    : 0;
                var avatar = PeerAvatar;
                var direction = _direction;
                TeardownMedia();
                _ = Task.Run(() => SaveCallRecordAsync(peerId, peerName, avatar, mode,
                    direction, status: "completed", duration: dur));
                break;
            }
            default:
            {
                // In Idle, Outgoing or Incoming the call just ends with no record, e.g. a 105 or
                // 106 while still ringing out.
                TeardownMedia();
                Phase = CallPhase.Idle;
                return;
            }
        }
        // Reached only from Active or Connecting; resetting CallDuration clears the timer shown in
        // the UI.
        Phase = CallPhase.Idle;
        CallDuration = 0;
    }

    // ============================================================
    // 可插拔挂载
    // ============================================================

    void EnterRoom(TrtcInfoVo info, string mode)
    {
        bool isVideo = mode == "video";
        // The SDK app id is narrowed to int for the engine; local audio is started after entering
        // the room.
        _engine.EnterRoom(
            sdkAppId: (int)info.sdkAppId,
            userId: info.userId,
            userSig: info.userSig,
            roomId: info.roomId,
            video: isVideo);
        _engine.StartLocalAudio();
        // 美颜参数由 BeautyStore 驱动；视频通话进房后应用一次当前设置。
        if (isVideo) _engine.ApplyBeauty(BeautyStore.Shared.Current);
    }

    /// <summary>
    /// Does not change Phase; callers set Idle themselves after this, and it can run in any phase
    /// because each cancel tolerates a missing token source and a failing LeaveRoom is only logged.
    /// </summary>
    void TeardownMedia()
    {
        CancelTimer();
        CancelHeartbeat();
        CancelRingStatusPoll();
        try { _engine.LeaveRoom(); }
        catch (Exception e) { Console.WriteLine($"{Tag} engine.LeaveRoom failed: {e}"); }
        // Clearing is posted to the dispatcher like the other RemoteUserIds changes.
        PrisalinDispatcher.Post(() => RemoteUserIds.Clear());
        IsMinimized = false;
        IsMuted = false;
        IsVideoMuted = false;
    }

    // ----------------------------------------------------------
    // 私有：回到 Idle 并写记录（双方统一出口）
    // ----------------------------------------------------------

    async Task EndCallLocalAsync(long peerId, string? peerName, string? peerAvatar,
                                  string? mode, string direction, string status)
    {
        // The shared failure exit also clears IsGroupCall and always records a zero duration.
        TeardownMedia();
        Phase = CallPhase.Idle;
        IsGroupCall = false;
        CallDuration = 0;
        await SaveCallRecordAsync(peerId, peerName, peerAvatar, mode, direction, status,
            duration: 0);
    }

    async Task SaveCallRecordAsync(long peerId, string? peerName, string? peerAvatar,
                                    string? mode, string direction, string status, int duration)
    {
        // With no signed-in user nothing is written.
        if (_tokens.UserId() is not { } selfId) return;

        // Unix milliseconds in UTC; _callStartTime comes from DateTime.UtcNow, and when it is null
        // the save time is used instead.
        var startTime = new DateTimeOffset(_callStartTime ?? DateTime.UtcNow).ToUnixTimeMilliseconds();

        var record = new CallRecord
        {
            selfId  = selfId,
            peerId  = peerId,
            peerName = peerName,
            peerAvatar = peerAvatar,
            mode    = mode,
            direction = direction,
            status  = status,
            startTime = startTime,
            duration = duration
        };

        try
        {
            // The database work runs on the thread pool, and any failure is logged here rather
            // than rethrown, so callers never see it.
            await Task.Run(() =>
            {
                using var conn = AppDatabase.Shared.OpenConnection();
                using var cmd = conn.CreateCommand();
                cmd.CommandText = """
                    INSERT INTO call_record (selfId, peerId, peerName, peerAvatar,
                        mode, direction, status, startTime, duration)
                    VALUES ($self, $peer, $name, $avatar,
                        $mode, $dir, $status, $start, $dur)
                    """;
                cmd.Parameters.AddWithValue("$self", record.selfId);
                cmd.Parameters.AddWithValue("$peer", record.peerId);
                // Null name or avatar is sent as DBNull.Value so SQL NULL is stored.
                cmd.Parameters.AddWithValue("$name", (object?)record.peerName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$avatar", (object?)record.peerAvatar ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$mode", record.mode);
                cmd.Parameters.AddWithValue("$dir", record.direction);
                cmd.Parameters.AddWithValue("$status", record.status);
                cmd.Parameters.AddWithValue("$start", record.startTime);
                cmd.Parameters.AddWithValue("$dur", record.duration);
                cmd.ExecuteNonQuery();
            });
        }
        catch (Exception e)
        {
            Console.WriteLine($"{Tag} saveCallRecord failed: {e}");
        }
    }

    // ── 30s 心跳 ──
    void StartHeartbeat(long peerId)
    {
        // Cancelling first keeps one heartbeat loop per call; the loop holds its own token source,
        // so it still stops when the field is later replaced.
        CancelHeartbeat();
        var cts = new CancellationTokenSource();
        lock (_gate) _heartbeatCts = cts;
        _ = Task.Run(async () =>
        {
            var ct = cts.Token;
            while (!ct.IsCancellationRequested)
            {
                // The first heartbeat goes out only after 30 seconds, not immediately.
                try { await Task.Delay(TimeSpan.FromSeconds(30), ct); }
                catch (OperationCanceledException) { break; }
                if (ct.IsCancellationRequested) break;
                // A failed heartbeat is logged and the loop keeps going.
                try { await CallApi.PrivateCallHeartbeatAsync(_api, peerId); }
                catch (Exception e) { Console.WriteLine($"{Tag} heartbeat failed: {e}"); }
            }
        });
    }

    void CancelHeartbeat()
    {
        lock (_gate)
        {
            _heartbeatCts?.Cancel();
            _heartbeatCts = null;
        }
    }

    // ── 2s 响铃状态轮询（对端接听检测） ──
    void StartRingStatusPoll(long peerId)
    {
        // Same pattern as the heartbeat, with one poll loop at a time.
        CancelRingStatusPoll();
        var cts = new CancellationTokenSource();
        lock (_gate) _ringPollCts = cts;
        _ = Task.Run(async () =>
        {
            var ct = cts.Token;
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(2), ct); }
                catch (OperationCanceledException) { break; }
                // Polling also stops once Phase leaves Outgoing, for example after a WS
                // acceptance, a reject or a cancel.
                if (ct.IsCancellationRequested || Phase != CallPhase.Outgoing) break;

                var capturedName = PeerName;  // 捕获当前 peer 名称
                try
                {
                    var info = await CallApi.GetPrivateCallInfoAsync(_api, peerId);
                    Console.WriteLine($"{Tag} 响铃轮询 peer={peerId} isChating={info.isChating} accepted={info.accepted}");
                    if (info.accepted == true)
                    {
                        // The acceptance is posted to the dispatcher, and HandleRemoteAccepted's
                        // guard drops it if WS type 102 already moved the call on.
                        PrisalinDispatcher.Post(() => HandleRemoteAccepted(peerId, capturedName));
                        break;
                    }
                }
                catch (Exception e) { Console.WriteLine($"{Tag} ringStatusPoll error: {e}"); }
            }
        });
    }

    void CancelRingStatusPoll()
    {
        lock (_gate)
        {
            _ringPollCts?.Cancel();
            _ringPollCts = null;
        }
    }

    // ── 通话计时器 ──
    void StartTimer()
    {
        // The displayed duration restarts at 0 before the new loop begins ticking once per second.
        CallDuration = 0;
        CancelTimer();
        var cts = new CancellationTokenSource();
        lock (_gate) _timerCts = cts;
        _ = Task.Run(async () =>
        {
            var ct = cts.Token;
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(1), ct); }
                catch (OperationCanceledException) { break; }
                if (ct.IsCancellationRequested) break;
                CallDuration++;
            }
        });
    }

    void CancelTimer()
    {
        lock (_gate)
        {
            _timerCts?.Cancel();
            _timerCts = null;
        }
    }

    /// <summary>
    /// Writes the peer fields and mode for a new call and clears the start time so stale timing
    /// cannot leak into its record.
    /// </summary>
    void SetContext(long peerId, string? peerName, string? peerAvatar, string mode)
    {
        PeerId = peerId;
        PeerName = peerName!;
        PeerAvatar = peerAvatar;
        Mode = mode;
        _callStartTime = null;
    }

    (long peerId, string peerName, string? peerAvatar, string mode) Snapshot() =>
        (PeerId, PeerName, PeerAvatar, Mode);
}
