/*
 * Captures camera frames in process through a MediaFrameReader that delivers BGRA8 CPU bitmaps.
 * OnFrameArrived copies each frame into a pooled array, keeps only the newest one under _gate and
 * wakes a single worker thread. The worker takes that frame, applies Xmagic, the classic filter or
 * no filter, then hands out a mirrorable preview copy and an I420 frame in a pinned buffer.
 * StartAsync must attach the handler and start the worker before it starts the reader. StopAsync
 * tears down the reader and capture, joins the worker and frees the buffers, and SwitchCameraAsync
 * is just a stop followed by a start.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Graphics.Imaging;
using Windows.Media.MediaProperties;
using Prisalin.Core.ViewModels;

namespace Prisalin.App.Platform;

/// <summary>
/// Windows 摄像头采集 + 美颜。用 WinRT <c>Windows.Media.Capture.Frames</c>
/// (MediaFrameReader)在进程内拉帧。
///
/// 请求 BGRA8 直接拿 CPU 像素(SoftwareBitmap)，在工作线程上贴 Xmagic
/// (<see cref="XmagicWinProcessor"/>)或经典磨皮(<see cref="VideoFrameConverter"/>)，
/// 转 I420，回调 <see cref="OnI420Frame"/>；另出一份 BGRA+宽高(前置镜像)
/// 给本地预览。切前/后 = 重启采集指另一个源。
/// </summary>
internal sealed class WinCameraCaptureManager
{
    private const string Tag = "[WinCamera]";
    /// <summary>
    /// Only PickFormat uses the target size, to score source formats; frames are never resized to
    /// it.
    /// </summary>
    private const int TargetWidth = 960;
    private const int TargetHeight = 540;

    /// <summary>I420 帧就绪：(base, byteCount, W, H)。base 为钉住缓冲首地址。</summary>
    public Action<nint, int, int, int>? OnI420Frame;

    /// <summary>本地预览帧：BGRA 缓冲（已镜像+美颜）。</summary>
    public Action<byte[], int, int>? OnPreviewBgra;

    private readonly XmagicWinProcessor _xmagic;
    private readonly string _xmagicLicenseUrl;
    private readonly string _xmagicLicenseKey;

    /// <summary>
    /// StartAsync creates these and StopAsync disposes them and sets them to null.
    /// </summary>
    private MediaCapture? _capture;
    private MediaFrameReader? _reader;
    /// <summary>
    /// The worker reads this on every frame to decide whether to mirror the preview, so it is
    /// volatile.
    /// </summary>
    private volatile bool _front = true;

    // === 最新帧（解耦采集线程与处理) ===
    private readonly object _gate = new();
    /// <summary>
    /// A pooled array holding the newest unprocessed frame, guarded by _gate. The rented array can
    /// be longer than w*h*4, so its width and height are stored alongside it.
    /// </summary>
    private byte[]? _pendingArr;
    private int _pendingW, _pendingH;

    // 工作线程（持 xmagic GL 上下文，全程同一线程）
    private Thread? _worker;
    /// <summary>
    /// An auto-reset event folds several Sets into one wake, which is enough because only the
    /// latest frame is kept.
    /// </summary>
    private readonly AutoResetEvent _wake = new(false);
    private volatile bool _stop;

    /// <summary>
    /// UpdateBeauty swaps the whole reference, and ProcessOne reads it once per frame.
    /// </summary>
    private volatile BeautySettings? _settings;

    // worker 专属缓冲
    private byte[] _dst = Array.Empty<byte>();
    private byte[] _i420 = Array.Empty<byte>();
    /// <summary>
    /// The I420 buffer stays pinned while in use so the address given to OnI420Frame stays fixed
    /// until the size changes or capture stops.
    /// </summary>
    private GCHandle _i420Handle;
    private int _bufW, _bufH;
    /// <summary>
    /// StopAsync resets this so every new start logs its first frame again.
    /// </summary>
    private bool _firstFrameLogged;

    public WinCameraCaptureManager(XmagicWinProcessor xmagic, string licenseUrl, string licenseKey)
    {
        _xmagic = xmagic;
        _xmagicLicenseUrl = licenseUrl;
        _xmagicLicenseKey = licenseKey;
    }

    /// <summary>启动采集（前/后摄像头）。</summary>
    public async Task<bool> StartAsync(bool front)
    {
        try
        {
            _front = front;

            // 1) 选摄像头源
            var (source, info) = await PickCameraAsync(front);
            if (source is null || info is null)
            {
                Console.WriteLine($"{Tag} 未找到彩色摄像头");
                return false;
            }

            // 2) 初始化 MediaCapture(独占模式)+ 取帧源
            _capture = new MediaCapture();
            // The Cpu memory preference is what makes frames arrive with a SoftwareBitmap that
            // OnFrameArrived can copy.
            await _capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                SourceGroup = source,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                StreamingCaptureMode = StreamingCaptureMode.Video,  // 音频交给 TRTC，采集不碰麦克风
            });
            var frameSource = _capture.FrameSources[info.Id];

            // 3) 选最接近 960x540 的格式
            var format = PickFormat(frameSource);
            // The result is null when no format reports a usable video size, and the source
            // default is kept.
            if (format != null)
            {
                try { await frameSource.SetFormatAsync(format); }
                catch (Exception ex) { Console.WriteLine($"{Tag} SetFormat 失败(用默认): {ex.Message}"); }
            }

            // BGRA8 -> 直接 CPU 像素(SoftwareBitmap)
            _reader = await _capture.CreateFrameReaderAsync(frameSource, MediaEncodingSubtypes.Bgra8);
            // In realtime mode the reader drops stale frames instead of queueing them when
            // processing falls behind.
            _reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;
            _reader.FrameArrived += OnFrameArrived;

            // 4) 起工作线程(持有 Xmagic GL 上下文)
            _stop = false;
            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "prisalin.beauty.worker" };
            _worker.Start();

            // 5) 工作线程起来、OnFrameArrived 已挂上后再 Start reader
            var status = await _reader.StartAsync();
            // StopAsync also ends the worker thread that was already started above.
            if (status != MediaFrameReaderStartStatus.Success)
            {
                Console.WriteLine($"{Tag} reader 启动失败: {status}");
                await StopAsync();
                return false;
            }
            Console.WriteLine($"{Tag} 采集启动 front={front} source={info.Id}");
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{Tag} StartAsync error: {ex}");
            // StopAsync can clean up after a partial start because every step checks for null.
            await StopAsync();
            return false;
        }
    }

    public async Task StopAsync()
    {
        try
        {
            if (_reader != null)
            {
                // The handler is detached first so no new frame enters the pending slot during
                // teardown.
                _reader.FrameArrived -= OnFrameArrived;
                try { await _reader.StopAsync(); }
                catch (Exception ex) { Console.WriteLine("[WinCamera] reader.Stop: " + ex.Message); }
                _reader.Dispose();
                _reader = null;
            }
            _capture?.Dispose();
            _capture = null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{Tag} StopAsync(capture) error: {ex}");
        }

        // _stop is set before the wake so the worker leaves its loop on that wake and releases
        // Xmagic on its own thread.
        _stop = true;
        _wake.Set();
        // The join waits, off the caller's thread, until the worker has left ProcessOne, so the
        // buffers below are no longer in use when they are reset.
        var worker = _worker;
        try { if (worker != null) await Task.Run(() => worker.Join()); }
        catch (Exception ex) { Console.WriteLine("[WinCamera] worker join: " + ex.Message); }
        _worker = null;

        // Returns a frame that arrived but was never taken by the worker.
        lock (_gate)
        {
            if (_pendingArr != null) { ArrayPool<byte>.Shared.Return(_pendingArr); _pendingArr = null; }
        }
        // The pin is freed before the array reference is dropped.
        if (_i420Handle.IsAllocated) _i420Handle.Free();
        _dst = Array.Empty<byte>();
        _i420 = Array.Empty<byte>();
        _bufW = _bufH = 0;
        _firstFrameLogged = false;
        Console.WriteLine("[WinCamera] 采集已停止");
    }

    public async Task SwitchCameraAsync()
    {
        var next = !_front;
        await StopAsync();
        await StartAsync(next);
    }

    public void UpdateBeauty(BeautySettings settings)
    {
        _settings = settings;
        // Engine 1 selects the Xmagic path here and in ProcessOne. Other values use the classic
        // filter.
        if (settings.Engine == 1)
        {
            _xmagic.SetPendingSettings(settings);
            XmagicWinProcessor.PrepareLicense(_xmagicLicenseUrl, _xmagicLicenseKey);
        }
    }

    // === FrameArrived → 把最新帧拷进缓冲并唤醒 ===
    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        try
        {
            // The frame reference can be null when no frame is available, and disposing it after
            // the copy releases the frame.
            using var frameRef = sender.TryAcquireLatestFrame();
            var bmp = frameRef?.VideoMediaFrame?.SoftwareBitmap;
            if (bmp is null) return;
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            if (w <= 0 || h <= 0) return;
            // BGRA uses 4 bytes per pixel, so a 960x540 frame needs 2,073,600 bytes.
            int need = w * h * 4;
            var arr = ArrayPool<byte>.Shared.Rent(need);
            bmp.CopyToBuffer(arr.AsBuffer());
            byte[]? old;
            lock (_gate)
            {
                // The swap happens under the lock, but the replaced frame is returned to the pool
                // outside it and is never processed.
                old = _pendingArr;
                _pendingArr = arr;
                _pendingW = w;
                _pendingH = h;
            }
            if (old != null) ArrayPool<byte>.Shared.Return(old);
            _wake.Set();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{Tag} OnFrameArrived error: {ex}");
        }
    }

    // === 工作线程 ===
    private void WorkerLoop()
    {
        while (true)
        {
            _wake.WaitOne();
            // Stop is checked right after waking, so a pending frame is not processed and
            // StopAsync returns it.
            if (_stop) break;

            byte[]? arr;
            int w, h;
            lock (_gate)
            {
                arr = _pendingArr;
                // Clearing the slot gives the worker ownership of arr, so OnFrameArrived can no
                // longer return it.
                _pendingArr = null;
                w = _pendingW;
                h = _pendingH;
            }
            // A wake can arrive for a frame that was already taken in the previous round, leaving
            // the slot empty.
            if (arr is null) continue;

            try { ProcessOne(arr, w, h); }
            catch (Exception ex) { Console.WriteLine($"{Tag} ProcessOne error: {ex}"); }
            finally { ArrayPool<byte>.Shared.Return(arr); }
        }
        try { _xmagic.ReleaseOnGlThread(); }
        catch (Exception ex) { Console.WriteLine($"{Tag} xmagic release: {ex}"); }
    }

    private void ProcessOne(byte[] arr, int w, int h)
    {
        int need = w * h * 4;
        // Skips a buffer shorter than w*h*4 bytes.
        if (arr.Length < need) return;

        EnsureBuffers(w, h);

        // Reading the setting once keeps one snapshot for the whole frame.
        var settings = _settings;

        // 1) 美颜：关→原片直通；Xmagic→贴 dst，失败回原片；Classic→复制到 dst 原地磨皮
        ReadOnlySpan<byte> render;
        if (settings is null || !settings.Enabled)
        {
            render = arr.AsSpan(0, need);
        }
        else if (settings.Engine == 1)
        {
            // If Xmagic reports failure, the unfiltered frame is sent instead.
            render = RunXmagic(arr, _dst, w, h) ? _dst.AsSpan(0, need) : arr.AsSpan(0, need);
        }
        else
        {
            // The classic filter works in place, so it runs on _dst and leaves the pooled source
            // untouched.
            arr.AsSpan(0, need).CopyTo(_dst);
            VideoFrameConverter.ApplyLiteBeautyInPlace(_dst.AsSpan(0, need), w, h,
                settings.WhitenessLevel, settings.RuddyLevel);
            render = _dst.AsSpan(0, need);
        }

        // 2) 本地预览帧（前置镜像）
        if (OnPreviewBgra != null)
        {
            // Each preview gets a fresh array, and only that copy is mirrored, so the I420 stream
            // stays unmirrored.
            var copy = new byte[need];
            render.CopyTo(copy);
            if (_front)
                VideoFrameConverter.MirrorHorizontalInPlace(copy, w, h);
            OnPreviewBgra(copy, w, h);
        }

        // 3) BGRA -> I420 -> TRTC
        if (OnI420Frame != null && _i420Handle.IsAllocated)
        {
            VideoFrameConverter.BgraToI420(render, w, h, _i420.AsSpan());
            // Odd sizes are rounded down to even, for example 961x541 becomes 960x540. The pointer
            // refers to the reused pinned buffer, which the next frame overwrites.
            OnI420Frame(_i420Handle.AddrOfPinnedObject(),
                VideoFrameConverter.I420Size(w & ~1, h & ~1), w & ~1, h & ~1);
        }

        if (!_firstFrameLogged)
        {
            _firstFrameLogged = true;
            Console.WriteLine($"{Tag} 首帧处理 {w}x{h} engine={settings?.Engine} enabled={settings?.Enabled}");
        }
    }

    private bool RunXmagic(byte[] src, byte[] dst, int w, int h)
    {
        // Both arrays are pinned only for the native call and unpinned in finally.
        var s = GCHandle.Alloc(src, GCHandleType.Pinned);
        var d = GCHandle.Alloc(dst, GCHandleType.Pinned);
        try { return _xmagic.ProcessFrame(s.AddrOfPinnedObject(), d.AddrOfPinnedObject(), w, h); }
        finally { s.Free(); d.Free(); }
    }

    private void EnsureBuffers(int w, int h)
    {
        // Buffers are reallocated only when the frame size changes or after a stop.
        if (_bufW == w && _bufH == h && _i420Handle.IsAllocated) return;

        if (_i420Handle.IsAllocated) _i420Handle.Free();
        _dst = new byte[w * h * 4];
        // Uses the same even-rounded size that ProcessOne reports to OnI420Frame.
        _i420 = new byte[VideoFrameConverter.I420Size(w & ~1, h & ~1)];
        _i420Handle = GCHandle.Alloc(_i420, GCHandleType.Pinned);
        _bufW = w; _bufH = h;
    }

    // === 枚举 + 选源 ===
    private static async Task<(MediaFrameSourceGroup? source, MediaFrameSourceInfo? info)>
        PickCameraAsync(bool front)
    {
        var groups = await MediaFrameSourceGroup.FindAllAsync();
        MediaFrameSourceGroup? bestGroup = null;
        MediaFrameSourceInfo? bestInfo = null;
        var wanted = front ? Windows.Devices.Enumeration.Panel.Front : Windows.Devices.Enumeration.Panel.Back;

        foreach (var g in groups)
        {
            foreach (var info in g.SourceInfos)
            {
                if (info.SourceKind != MediaFrameSourceKind.Color) continue;
                // The first color source found becomes the fallback when no source is on the
                // wanted panel.
                if (bestGroup is null) { bestGroup = g; bestInfo = info; }
                // The first color source on the wanted panel is returned at once.
                if (info.DeviceInformation?.EnclosureLocation?.Panel == wanted)
                    return (g, info);
            }
        }
        // Returns (null, null) when no color source exists, and StartAsync then fails.
        return (bestGroup, bestInfo);
    }

    /// <summary>从 source 的支持格式里挑一个最接近 960x540 的。</summary>
    private static MediaFrameFormat? PickFormat(MediaFrameSource source)
    {
        MediaFrameFormat? best = null;
        int bestScore = int.MaxValue;
        foreach (var f in source.SupportedFormats)
        {
            if (f.VideoFormat is null) continue;
            int w = (int)f.VideoFormat.Width, h = (int)f.VideoFormat.Height;
            if (w <= 0 || h <= 0) continue;
            // The score is the sum of the size differences: 1280x720 scores 320+180=500 and
            // 640x480 scores 320+60=380, so 640x480 wins.
            int score = Math.Abs(w - TargetWidth) + Math.Abs(h - TargetHeight);
            // A strict less-than comparison keeps the earlier format on a tie.
            if (score < bestScore) { bestScore = score; best = f; }
        }
        return best;
    }
}
