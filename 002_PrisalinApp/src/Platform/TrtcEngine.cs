/*
 * Connects the app's call layer to the TRTC SDK. EnterRoom gets the shared cloud instance,
 * registers TrtcCallback, joins as anchor and starts speech-quality audio. For video calls it
 * switches to custom capture: a camera manager pushes Xmagic-processed I420 frames into
 * sendCustomVideoData and sends BGRA previews to the local renderer. Remote video arrives through
 * VideoRenderCallback as BGRA32 buffers, which OnVideoFrame copies and posts to the matching
 * VideoRenderer on the UI dispatcher. SDK events pass through TrtcCallback into the four public
 * events. _cloud is set by EnterRoom and cleared by LeaveRoom, so SDK calls elsewhere are skipped
 * outside a room.
 */
using Prisalin.Core.ViewModels;

namespace Prisalin.App.Platform;

/// <summary>Windows 腾讯云 TRTC 引擎，直接复用 prisalin.trtc.winrt/cpp 的 C++/WinRT API。</summary>
public sealed class TrtcEngine : ITrtcEngine
{
    private const string Tag = "[TrtcEngine]";
    /// <summary>
    /// Shared SDK instance for the current room. It is null before EnterRoom and after LeaveRoom,
    /// and every method that calls the SDK checks it first.
    /// </summary>
    private trtc.ITRTCCloud? _cloud;
    /// <summary>
    /// Created once in the constructor and reused, so the instance passed to addCallback is the
    /// same one that removeCallback detaches.
    /// </summary>
    private readonly TrtcCallback _callback;
    private readonly VideoRenderCallback _videoCallback;
    /// <summary>
    /// Local preview target set by StartLocalVideo. OnPreviewBgra feeds it, and OnVideoFrame also
    /// uses it for frames with an empty user id.
    /// </summary>
    private Controls.VideoRenderer? _localRenderer;
    /// <summary>
    /// Remote user id to renderer. OnVideoFrame looks up the id the SDK reports, so frames for an
    /// unregistered user are dropped.
    /// </summary>
    private readonly Dictionary<string, Controls.VideoRenderer> _remoteRenderers = new();

    public event Action<string>? OnUserEnter;
    public event Action<string, int>? OnUserLeave;
    public event Action<string, bool>? OnRemoteVideoAvailable;
    public event Action<int, string>? OnError;

    public TrtcEngine()
    {
        // Both callbacks hold this engine so SDK notifications can reach the Raise methods and
        // OnVideoFrame.
        _callback = new TrtcCallback(this);
        _videoCallback = new VideoRenderCallback(this);
    }

    public void EnterRoom(int sdkAppId, string userId, string userSig, long roomId, bool video)
    {
        try
        {
            // Gets the process-wide shared instance instead of creating one, and registers the
            // callback before enterRoom so notifications raised during entry reach it.
            _cloud = trtc.ITRTCCloud.getTRTCShareInstance();
            _cloud.addCallback(_callback);
            // Joins by numeric room id only, with strRoomId left empty. sdkAppId and roomId are
            // cast to uint, which wraps out-of-range values under default unchecked arithmetic.
            var p = new trtc.TRTCParams
            {
                sdkAppId = (uint)sdkAppId, userId = userId, userSig = userSig,
                roomId = (uint)roomId, strRoomId = "",
                role = trtc.TRTCRoleType.TRTCRoleAnchor
            };
            var scene = video ? trtc.TRTCAppScene.TRTCAppSceneVideoCall : trtc.TRTCAppScene.TRTCAppSceneAudioCall;
            // The join outcome is reported later through TrtcCallback.onEnterRoom, which only logs
            // it. Audio and capture start without waiting for it.
            _cloud.enterRoom(ref p, scene);
            _cloud.startLocalAudio(trtc.TRTCAudioQuality.TRTCAudioQualitySpeech);
            // Audio-only calls never create the camera, so SwitchCamera and ApplyBeauty do nothing
            // in them.
            if (video) StartCustomCapture();
            Console.WriteLine($"{Tag} EnterRoom sdkAppId={sdkAppId} userId={userId} roomId={roomId} video={video}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{Tag} EnterRoom error: {ex}");
            // Local exceptions are reported with code -1. SDK errors arrive separately through
            // RaiseError with their own codes.
            OnError?.Invoke(-1, ex.Message);
        }
    }

    public void LeaveRoom()
    {
        try
        {
            // Capture stops first, so the camera handlers are detached before the room is left.
            StopCustomCapture();
            if (_cloud != null)
            {
                _cloud.exitRoom();
                _cloud.removeCallback(_callback);
            }
            _cloud = null;
            Console.WriteLine("[TrtcEngine] LeaveRoom");
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} LeaveRoom error: {ex}"); }
    }

    public void StartLocalAudio()
    {
        try { _cloud?.startLocalAudio(trtc.TRTCAudioQuality.TRTCAudioQualitySpeech); }
        catch (Exception ex) { Console.WriteLine($"{Tag} StartLocalAudio error: {ex}"); }
    }

    public void StopLocalAudio()
    {
        try { _cloud?.stopLocalAudio(); }
        catch (Exception ex) { Console.WriteLine($"{Tag} StopLocalAudio error: {ex}"); }
    }

    public void MuteLocalAudio(bool mute)
    {
        try { _cloud?.muteLocalAudio(mute); }
        catch (Exception ex) { Console.WriteLine($"{Tag} MuteLocalAudio error: {ex}"); }
    }

    public void StartLocalVideo(object viewHandle)
    {
        // Only records the renderer; no SDK call is made, because local frames come from the
        // custom-capture camera via OnPreviewBgra. A handle that is not a VideoRenderer leaves
        // _localRenderer null, which turns preview off.
        _localRenderer = viewHandle as Controls.VideoRenderer;
        Console.WriteLine($"{Tag} StartLocalVideo renderer={_localRenderer != null}");
    }

    public void StopLocalVideo()
    {
        try
        {
            _localRenderer?.Clear();
            _localRenderer = null;
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} StopLocalVideo error: {ex}"); }
    }

    public void StartRemoteVideo(string userId, object viewHandle)
    {
        try
        {
            // A handle that is not a VideoRenderer still starts the remote view, but OnVideoFrame
            // drops that user's frames.
            if (viewHandle is Controls.VideoRenderer r) _remoteRenderers[userId] = r;
            // Asks for BGRA32 memory buffers through the shared render callback, so frames reach
            // OnVideoFrame instead of a native window. That is why startRemoteView gets a zero
            // handle.
            _cloud?.setRemoteVideoRenderCallback(userId,
                trtc.TRTCVideoPixelFormat.TRTCVideoPixelFormat_BGRA32,
                trtc.TRTCVideoBufferType.TRTCVideoBufferType_Buffer,
                _videoCallback);
            _cloud?.startRemoteView(userId, trtc.TRTCVideoStreamType.TRTCVideoStreamTypeBig, nint.Zero);
            Console.WriteLine($"[TrtcEngine] StartRemoteVideo userId={userId}");
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} StartRemoteVideo error: {ex}"); }
    }

    public void StopRemoteVideo(string userId)
    {
        try
        {
            _cloud?.stopRemoteView(userId, trtc.TRTCVideoStreamType.TRTCVideoStreamTypeBig);
            // An unknown user id leaves the dictionary unchanged. A known one has its renderer
            // cleared before the entry is removed.
            if (_remoteRenderers.TryGetValue(userId, out var r)) { r.Clear(); _remoteRenderers.Remove(userId); }
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} StopRemoteVideo error: {ex}"); }
    }

    public void MuteLocalVideo(bool mute)
    {
        try
        {
            // The flag is set before the SDK call. SendCustomI420 checks it, so a muted session
            // stops pushing frames even though the camera keeps running.
            _localVideoMuted = mute;
            _cloud?.muteLocalVideo(trtc.TRTCVideoStreamType.TRTCVideoStreamTypeBig, mute);
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} MuteLocalVideo error: {ex}"); }
    }

    // 视频帧回调（在 TRTC 工作线程调，需 marshal 到 UI 线程）
    internal void OnVideoFrame(string? userId, nint data, uint length, uint width, uint height)
    {
        try
        {
            // Empty frames are dropped. An empty user id selects the local renderer
            // (VideoRenderCallback turns null into empty); any other id uses the remote map.
            if (data == IntPtr.Zero || length == 0) return;

            Controls.VideoRenderer? renderer = string.IsNullOrEmpty(userId) ? _localRenderer
                : (_remoteRenderers.TryGetValue(userId, out var r) ? r : null);
            if (renderer == null) return;

            // Marshal VideoRenderer.RenderFrame to UI thread via PrisalinDispatcher (already initialized)
            var bytes = new byte[length];
            // The native buffer is copied into a new managed array so the posted lambda never
            // reads native memory after this callback returns. For example, a 960x540 BGRA32 frame
            // is 960*540*4 = 2,073,600 bytes.
            System.Runtime.InteropServices.Marshal.Copy(data, bytes, 0, (int)length);
            int w = (int)width, h = (int)height;
            // RenderFrame runs later on the UI thread. The captured renderer is the one found at
            // callback time.
            Core.PrisalinDispatcher.Post(() => renderer.RenderFrame(bytes, w, h));
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} OnVideoFrame error: {ex}"); }
    }

    // ── Xmagic 美颜 + 自定义采集 ──
    private const string XmagicLicenseUrl = "YOUR_XMAGIC_LICENSE_URL";
    private const string XmagicLicenseKey = "YOUR_XMAGIC_LICENSE_KEY";
    /// <summary>
    /// One Xmagic processor is shared by every camera manager that StartCustomCapture creates.
    /// </summary>
    private readonly XmagicWinProcessor _xmagic = new();
    private WinCameraCaptureManager? _camera;
    /// <summary>
    /// When true, SendCustomI420 drops frames. Each capture start resets it to false.
    /// </summary>
    private bool _localVideoMuted;

    public void SwitchCamera()
    {
        // The returned task is discarded, so this catch only sees exceptions thrown synchronously.
        try { _ = _camera?.SwitchCameraAsync(); }
        catch (Exception ex) { Console.WriteLine($"{Tag} SwitchCamera error: {ex}"); }
    }

    /// <summary>开启 Xmagic 自定义采集：setVideoEncoderParam -> enableCustomVideoCapture -> Camera 启动。</summary>
    private void StartCustomCapture()
    {
        // Does nothing outside a room.
        if (_cloud == null) return;
        try
        {
            // 960x540 / 15fps / 900kbps
            var encParam = new trtc.TRTCVideoEncParam
            {
                videoResolution = trtc.TRTCVideoResolution.TRTCVideoResolution_960_540,
                resMode = trtc.TRTCVideoResolutionMode.TRTCVideoResolutionModePortrait,
                videoFps = 15,
                videoBitrate = 900,
                minVideoBitrate = 0
            };
            // The encoder is configured and custom capture enabled before the camera starts, so
            // the first frames are sent with these settings.
            _cloud.setVideoEncoderParam(ref encParam);
            _cloud.enableCustomVideoCapture(trtc.TRTCVideoStreamType.TRTCVideoStreamTypeBig, true);

            _localVideoMuted = false;
            // I420 output goes to the SDK and BGRA output goes to local preview, both after Xmagic
            // processing.
            _camera = new WinCameraCaptureManager(_xmagic, XmagicLicenseUrl, XmagicLicenseKey)
            {
                OnI420Frame = SendCustomI420,
                // 处理后的画面同时用于本地预览
                OnPreviewBgra = OnPreviewBgra
            };
            // Starts the front camera without awaiting.
            _ = _camera.StartAsync(front: true);
            Console.WriteLine("[TrtcEngine] 自定义采集已开启");
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} StartCustomCapture error: {ex}"); }
    }

    /// <summary>停止采集 + 清理 native buffer。</summary>
    private void StopCustomCapture()
    {
        // _camera is cleared first so SwitchCamera and ApplyBeauty see null. Handlers are detached
        // before StopAsync so frames produced while stopping go nowhere.
        var cam = _camera;
        _camera = null;
        if (cam != null) { cam.OnI420Frame = null; cam.OnPreviewBgra = null; cam.StopAsync(); }
        try
        {
            // Disabling custom capture happens even when no camera was running. Failures are
            // logged with the message only.
            _cloud?.enableCustomVideoCapture(trtc.TRTCVideoStreamType.TRTCVideoStreamTypeBig, false);
        }
        catch (Exception ex) { Console.WriteLine($"[TrtcEngine] disable custom capture: {ex.Message}"); }
    }

    private void SendCustomI420(nint ptr, int length, int width, int height)
    {
        // Drops the frame when there is no room, video is muted, or the pointer is null.
        if (_cloud == null || _localVideoMuted || ptr == IntPtr.Zero) return;
        try
        {
            // Describes the camera's buffer in place, without copying, with a zero timestamp.
            var frame = new trtc.TRTCVideoFrame
            {
                videoFormat = trtc.TRTCVideoPixelFormat.TRTCVideoPixelFormat_I420,
                bufferType = trtc.TRTCVideoBufferType.TRTCVideoBufferType_Buffer,
                data = ptr,
                length = (uint)length,
                width = (uint)width,
                height = (uint)height,
                timestamp = 0
            };
            _cloud.sendCustomVideoData(trtc.TRTCVideoStreamType.TRTCVideoStreamTypeBig, frame);
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} SendCustomI420 error: {ex}"); }
    }

    // Xmagic 处理后的 BGRA 帧（UI 线程）→ 本地预览渲染
    private void OnPreviewBgra(byte[] bgra, int width, int height)
    {
        // Reads the field once, so a later StopLocalVideo does not change the renderer this frame
        // posts to.
        var r = _localRenderer;
        if (r == null) return;
        Core.PrisalinDispatcher.Post(() => r.RenderFrame(bgra, width, height));
    }

    public void ApplyBeauty(Core.ViewModels.BeautySettings settings)
    {
        // Does nothing when no camera exists, such as in audio calls or outside a room.
        try { _camera?.UpdateBeauty(settings); }
        catch (Exception ex) { Console.WriteLine($"{Tag} ApplyBeauty error: {ex}"); }
    }

    /// <summary>
    /// C# events can only be invoked by the declaring class, so these helpers let the callback
    /// classes fire them.
    /// </summary>
    internal void RaiseUserEnter(string u) => OnUserEnter?.Invoke(u);
    internal void RaiseUserLeave(string u, int r) => OnUserLeave?.Invoke(u, r);
    internal void RaiseRemoteVideo(string u, bool a) => OnRemoteVideoAvailable?.Invoke(u, a);
    internal void RaiseError(int c, string m) => OnError?.Invoke(c, m);
}

/// <summary>
/// Forwards four SDK notifications to the engine, logs enter and exit results, and leaves every
/// other callback empty.
/// </summary>
internal sealed class TrtcCallback : trtc.ITRTCCloudCallback
{
    private readonly TrtcEngine _e;
    public TrtcCallback(TrtcEngine e) { _e = e; }

    /// <summary>
    /// A null message becomes an empty string before reaching OnError.
    /// </summary>
    public void onError(trtc.TXLiteAVError errCode, string errMsg, nint arg) => _e.RaiseError((int)errCode, errMsg ?? "");
    public void onRemoteUserEnterRoom(string userId) => _e.RaiseUserEnter(userId);
    public void onRemoteUserLeaveRoom(string userId, int reason) => _e.RaiseUserLeave(userId, reason);
    public void onUserVideoAvailable(string userId, bool available) => _e.RaiseRemoteVideo(userId, available);

    public void onEnterRoom(int result) => Console.WriteLine($"[TrtcCallback] onEnterRoom result={result}");
    public void onExitRoom(int reason) => Console.WriteLine($"[TrtcCallback] onExitRoom reason={reason}");
    // 其余回调本类无需处理，空实现满足接口
    public void onWarning(trtc.TXLiteAVWarning warningCode, string warningMsg, nint arg) { }
    public void onSwitchRole(trtc.TXLiteAVError errCode, string errMsg) { }
    public void onSwitchRoom(trtc.TXLiteAVError errCode, string errMsg) { }
    public void onConnectOtherRoom(string userId, trtc.TXLiteAVError errCode, string errMsg) { }
    public void onDisconnectOtherRoom(trtc.TXLiteAVError errCode, string errMsg) { }
    public void onUserSubStreamAvailable(string userId, bool available) { }
    public void onUserAudioAvailable(string userId, bool available) { }
    public void onFirstVideoFrame(string userId, trtc.TRTCVideoStreamType streamType, int width, int height) { }
    public void onFirstAudioFrame(string userId) { }
    public void onSendFirstLocalVideoFrame(trtc.TRTCVideoStreamType streamType) { }
    public void onSendFirstLocalAudioFrame() { }
    public void onNetworkQuality(trtc.TRTCQualityInfo localQuality, trtc.TRTCQualityInfo[] remoteQuality, uint remoteQualityCount) { }
    public void onStatistics(trtc.TRTCStatistics statis) { }
    public void onSpeedTestResult(trtc.TRTCSpeedTestResult result) { }
    public void onConnectionLost() { }
    public void onTryToReconnect() { }
    public void onConnectionRecovery() { }
    public void onCameraDidReady() { }
    public void onMicDidReady() { }
    public void onAudioRouteChanged(trtc.TRTCAudioRoute newRoute, trtc.TRTCAudioRoute oldRoute) { }
    public void onUserVoiceVolume(trtc.TRTCVolumeInfo[] userVolumes, uint userVolumesCount, uint totalVolume) { }
    public void onDeviceChange(string deviceId, trtc.TRTCDeviceType type, trtc.TRTCDeviceState state) { }
    public void onAudioDeviceCaptureVolumeChanged(int volume, bool muted) { }
    public void onAudioDevicePlayoutVolumeChanged(int volume, bool muted) { }
    public void onTestMicVolume(int volume) { }
    public void onTestSpeakerVolume(int volume) { }
    public void onRecvCustomCmdMsg(string userId, int cmdID, int seq, byte[] message, int messageSize) { }
    public void onMissCustomCmdMsg(string userId, int cmdID, int errCode, int missed) { }
    public void onRecvSEIMsg(string userId, byte[] message, uint msgSize) { }
    public void onStartPublishing(int errCode, string errMsg) { }
    public void onStopPublishing(int errCode, string errMsg) { }
    public void onSetMixTranscodingConfig(int errCode, string errMsg) { }
    public void onStartPublishMediaStream(string taskID, int code, string message, string extraInfo) { }
    public void onUpdatePublishMediaStream(string taskID, int code, string message, string extraInfo) { }
    public void onStopPublishMediaStream(string taskID, int code, string message, string extraInfo) { }
    public void onCdnStreamStateChanged(string cdnURL, int status, int code, string message, string extraInfo) { }
    public void onScreenCaptureStarted() { }
    public void onScreenCapturePaused(int reason) { }
    public void onScreenCaptureResumed(int reason) { }
    public void onScreenCaptureStoped(int reason) { }
    public void onSnapshotComplete(string userId, trtc.TRTCVideoStreamType type, byte[] data, uint length, uint width, uint height, trtc.TRTCVideoPixelFormat format) { }
}

/// <summary>
/// Passes each remote frame's pointer, length and size to OnVideoFrame, ignoring the stream type. A
/// null user id becomes an empty string, which routes the frame to the local renderer.
/// </summary>
internal sealed class VideoRenderCallback : trtc.ITRTCVideoRenderCallback
{
    private readonly TrtcEngine _e;
    public VideoRenderCallback(TrtcEngine e) { _e = e; }

    public void onRenderVideoFrame(string userId, trtc.TRTCVideoStreamType streamType, trtc.TRTCVideoFrame frame)
        => _e.OnVideoFrame(userId ?? "", frame.data, frame.length, frame.width, frame.height);
}
