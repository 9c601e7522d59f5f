// Stand-in for the Tencent TRTC SDK (namespace `trtc`), which is not on NuGet: exactly the members
// 002_PrisalinApp/src/Platform/TrtcEngine.cs calls. No media moves: it keeps the room and device state
// and raises onEnterRoom/onExitRoom on the added callbacks. No remote user ever joins.
using System.Diagnostics;

namespace trtc;

public enum TRTCRoleType { TRTCRoleAnchor }
public enum TRTCAppScene { TRTCAppSceneVideoCall, TRTCAppSceneAudioCall }
public enum TRTCAudioQuality { TRTCAudioQualitySpeech }
public enum TRTCVideoPixelFormat { TRTCVideoPixelFormat_I420, TRTCVideoPixelFormat_BGRA32 }
public enum TRTCVideoBufferType { TRTCVideoBufferType_Buffer }
public enum TRTCVideoStreamType { TRTCVideoStreamTypeBig }
public enum TRTCVideoResolution { TRTCVideoResolution_960_540 }
public enum TRTCVideoResolutionMode { TRTCVideoResolutionModePortrait }
public enum TXLiteAVError { }
public enum TXLiteAVWarning { }
public enum TRTCAudioRoute { }
public enum TRTCDeviceType { }
public enum TRTCDeviceState { }

public struct TRTCQualityInfo { }
public struct TRTCVolumeInfo { }
public struct TRTCStatistics { }
public struct TRTCSpeedTestResult { }

public struct TRTCParams
{
    public uint sdkAppId;
    public string userId;
    public string userSig;
    public uint roomId;
    public string strRoomId;
    public TRTCRoleType role;
}

public struct TRTCVideoEncParam
{
    public TRTCVideoResolution videoResolution;
    public TRTCVideoResolutionMode resMode;
    public uint videoFps;
    public uint videoBitrate;
    public uint minVideoBitrate;
}

public struct TRTCVideoFrame
{
    public TRTCVideoPixelFormat videoFormat;
    public TRTCVideoBufferType bufferType;
    public nint data;
    public uint length;
    public uint width;
    public uint height;
    public ulong timestamp;
}

public interface ITRTCCloudCallback
{
    /// <summary>result &gt; 0: entered, milliseconds taken; result &lt; 0: error code.</summary>
    void onEnterRoom(int result);
    void onExitRoom(int reason);
}

public interface ITRTCVideoRenderCallback
{
    void onRenderVideoFrame(string userId, TRTCVideoStreamType streamType, TRTCVideoFrame frame);
}

public sealed class ITRTCCloud
{
    private static readonly ITRTCCloud Instance = new();
    private readonly object _gate = new();
    private readonly List<ITRTCCloudCallback> _callbacks = new();
    private readonly Dictionary<string, ITRTCVideoRenderCallback> _renderCallbacks = new();
    private readonly HashSet<string> _remoteViews = new();
    private TRTCParams? _room;
    private TRTCAppScene _scene;
    private TRTCAudioQuality? _localAudio;
    private bool _audioMuted, _videoMuted, _customCapture;
    private TRTCVideoEncParam _encoderParam;
    private long _customFrames;


    private ITRTCCloud() { }

    public static ITRTCCloud getTRTCShareInstance() => Instance;

    public void addCallback(ITRTCCloudCallback callback)
    {
        lock (_gate) if (!_callbacks.Contains(callback)) _callbacks.Add(callback);
    }

    public void removeCallback(ITRTCCloudCallback callback)
    {
        lock (_gate) _callbacks.Remove(callback);
    }

    /// <summary>
    /// onEnterRoom fires synchronously, before enterRoom returns, and is given the few milliseconds
    /// this call took, at least 1. The TRTC SDK reports entering later, through its callback, once
    /// it has reached the room.
    /// </summary>
    public void enterRoom(ref TRTCParams param, TRTCAppScene scene)
    {
        var sw = Stopwatch.StartNew();
        lock (_gate) { _room = param; _scene = scene; }
        var elapsed = (int)Math.Max(1, sw.ElapsedMilliseconds);
        foreach (var cb in Callbacks()) cb.onEnterRoom(elapsed);
    }

    public void exitRoom()
    {
        lock (_gate)
        {
            _room = null;
            _localAudio = null;
            _audioMuted = _videoMuted = _customCapture = false;
            _remoteViews.Clear();
            _renderCallbacks.Clear();
        }
        foreach (var cb in Callbacks()) cb.onExitRoom(0);
    }

    public void startLocalAudio(TRTCAudioQuality quality)
    {
        lock (_gate) _localAudio = quality;
    }

    public void stopLocalAudio()
    {
        lock (_gate) _localAudio = null;
    }

    public void muteLocalAudio(bool mute)
    {
        lock (_gate) _audioMuted = mute;
    }

    public void muteLocalVideo(TRTCVideoStreamType streamType, bool mute)
    {
        lock (_gate) _videoMuted = mute;
    }

    public void setRemoteVideoRenderCallback(string userId, TRTCVideoPixelFormat pixelFormat,
        TRTCVideoBufferType bufferType, ITRTCVideoRenderCallback callback)
    {
        lock (_gate) _renderCallbacks[userId] = callback;
    }

    public void startRemoteView(string userId, TRTCVideoStreamType streamType, nint rendView)
    {
        lock (_gate) _remoteViews.Add(userId);
    }

    public void stopRemoteView(string userId, TRTCVideoStreamType streamType)
    {
        lock (_gate) _remoteViews.Remove(userId);
    }

    public void setVideoEncoderParam(ref TRTCVideoEncParam param)
    {
        lock (_gate) _encoderParam = param;
    }

    public void enableCustomVideoCapture(TRTCVideoStreamType streamType, bool enable)
    {
        lock (_gate) _customCapture = enable;
    }

    public void sendCustomVideoData(TRTCVideoStreamType streamType, TRTCVideoFrame frame)
    {
        lock (_gate)
            if (_room != null && _customCapture && !_videoMuted && frame.data != 0 && frame.length > 0)
                _customFrames++;
    }

    private ITRTCCloudCallback[] Callbacks()
    {
        lock (_gate) return _callbacks.ToArray();
    }
}
