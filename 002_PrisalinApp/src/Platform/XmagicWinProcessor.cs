/*
 * Applies native xmagic beauty effects to video frames on the GL thread. Licensing is
 * process-wide: PrepareLicense moves a shared state from Unchecked to Pending, and the native
 * callback sets it to Ok or Failed. Each instance lazily creates its own native handle inside
 * ProcessFrame, and only after the license is Ok. The UI thread talks to the GL thread only
 * through the volatile settings and release flags, which are read at the start of every frame. The
 * expected order is PrepareLicense, then SetPendingSettings, then repeated ProcessFrame calls;
 * MarkReleasePending queues destruction for the next frame.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using Prisalin.Core.ViewModels;

namespace Prisalin.App.Platform;

/// <summary>Windows 端 xmagic 美颜处理器（运行在 GL 线程）。</summary>
internal sealed class XmagicWinProcessor
{
    private const string Tag = "[XMagicWin]";

    // ---- native license ----------------------------------------

    private const int LicenseUnchecked = 0, LicensePending = 1, LicenseOk = 2, LicenseFailed = 3;
    /// <summary>
    /// Unchecked or Failed lets a new PrepareLicense attempt start; Pending blocks duplicates until
    /// the callback writes Ok or Failed.
    /// </summary>
    private static int _licenseState = LicenseUnchecked;

    // static so the delegate isn't GC'd while the process still references it.
    private static XmagicNative.TELicenseCallback? _licenseCbRef;
    /// <summary>
    /// Starts at 0; the Interlocked.Exchange in EnsureCreated sets it to 1, so needInitQT runs once
    /// per process across all instances and recreations.
    /// </summary>
    private static int _qtInited;

    public static bool IsLicenseReady => Volatile.Read(ref _licenseState) == LicenseOk;

    /// <summary>调用 setTELicense（幂等；已成功或正在检查时直接返回，失败后可重试）。</summary>
    public static void PrepareLicense(string url, string key)
    {
        int s = Volatile.Read(ref _licenseState);
        if (s == LicenseOk || s == LicensePending) return;
        // The compare-exchange starts from the state just read, so when callers race only one
        // moves to Pending and calls native; the rest return.
        if (Interlocked.CompareExchange(ref _licenseState, LicensePending, s) != s) return;
        Console.WriteLine($"{Tag} license check start");
        try
        {
            _licenseCbRef = (ret, msg) =>
            {
                if (ret == 0)
                {
                    // Volatile writes let the GL thread's read in EnsureCreated see the result.
                    Volatile.Write(ref _licenseState, LicenseOk);
                    Console.WriteLine($"{Tag} license OK");
                }
                else
                {
                    Volatile.Write(ref _licenseState, LicenseFailed);
                    Console.WriteLine($"{Tag} license FAILED code={ret} msg={msg}");
                }
                return 0;
            };
            XmagicNative.setTELicense(url, key, _licenseCbRef);
        }
        catch (Exception ex)
        {
            // A throw marks Failed, which lets a later PrepareLicense retry.
            Volatile.Write(ref _licenseState, LicenseFailed);
            Console.WriteLine($"{Tag} license check threw: {ex}");
        }
    }

    // ---- per-frame lifecycle ---------------------------------------------------

    public static string ResourceDirectory { get; set; } =
        Path.Combine(AppContext.BaseDirectory, "xmagic", "res");

    private IntPtr _xmagic = IntPtr.Zero;
    /// <summary>
    /// Written by the UI thread and read once per frame by the GL thread; null means beauty is off
    /// and frames are not processed.
    /// </summary>
    private volatile BeautySettings? _pending;
    private volatile bool _releasePending;
    /// <summary>
    /// Latches a creation failure so createXmagic is not retried every frame; only
    /// ReleaseOnGlThread clears it.
    /// </summary>
    private bool _createFailed;
    /// <summary>
    /// Holds the settings last pushed to the current handle; null forces a full reapply.
    /// </summary>
    private BeautySettings? _lastApplied;
    private int _lastWidth, _lastHeight;
    private bool _firstFrameLogged;

    /// <summary>UI 线程上暂存设置。</summary>
    public void SetPendingSettings(BeautySettings s) => _pending = s;

    /// <summary>UI 线程上登出 — 排队让 GL 线程在下一帧释放 xmagic。</summary>
    public void MarkReleasePending() => _releasePending = true;

    /// <summary>在持有 GL 上下文的线程上调用。
    /// 有设置 → 若没创建先建（需许可已通过）→ setEffect → processCSharp 写入 dst。</summary>
    public bool ProcessFrame(IntPtr src, IntPtr dst, int width, int height)
    {
        // A pending release takes priority over processing, and the frame that performs it returns
        // false.
        if (_releasePending) { ReleaseOnGlThread(); return false; }
        // Read once into a local so the whole frame uses one settings object even if the UI thread
        // swaps it midway.
        var settings = _pending;
        if (settings is null) return false;                        // 默认：不开

        if (!EnsureCreated(width, height)) return false;
        if (_xmagic == IntPtr.Zero) return false;
        try
        {
            ApplySettings(settings);
            XmagicNative.processCSharp(_xmagic, src, dst,
                1, width, height, 0, 0);
            if (!_firstFrameLogged) { _firstFrameLogged = true; Console.WriteLine($"{Tag} first frame processed {width}x{height}"); }
            // True only after processCSharp returned without throwing; every other path returns
            // false.
            return true;
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} processFrame failed: {ex}"); return false; }
    }

    private bool EnsureCreated(int width, int height)
    {
        if (_xmagic != IntPtr.Zero)
        {
            // The new size is recorded even if the native resize throws, so a failing resize is
            // attempted once per size change rather than on every frame.
            if (width != _lastWidth || height != _lastHeight)
            {
                try { XmagicNative.setRenderSizeCSharp(_xmagic, width, height); } catch (Exception ex) { Console.WriteLine($"{Tag} setRenderSize failed: {ex}"); }
                _lastWidth = width; _lastHeight = height;
            }
            return true;
        }
        if (_createFailed) return false;
        // A missing license defers creation without latching failure, so the first frame after the
        // callback reports Ok creates the handle.
        if (Volatile.Read(ref _licenseState) != LicenseOk) return false;
        try
        {
            if (Interlocked.Exchange(ref _qtInited, 1) == 0) { XmagicNative.needInitQT(); Console.WriteLine($"{Tag} needInitQT()"); }
            if (!Directory.Exists(ResourceDirectory)) Console.WriteLine($"{Tag} 资源目录不存在（美颜将无效）: {ResourceDirectory}");
            _xmagic = XmagicNative.createXmagic(ResourceDirectory, width, height);
            if (_xmagic == IntPtr.Zero) { _createFailed = true; Console.WriteLine($"{Tag} createXmagic returned null"); return false; }
            // Clearing _lastApplied makes the new handle receive every effect on its first
            // ApplySettings.
            _lastWidth = width; _lastHeight = height; _lastApplied = null; _firstFrameLogged = false;
            Console.WriteLine($"{Tag} createXmagic OK res={ResourceDirectory} {width}x{height}");
            return true;
        }
        catch (Exception ex) { _createFailed = true; _xmagic = IntPtr.Zero; Console.WriteLine($"{Tag} createXmagic failed: {ex}"); return false; }
    }

    private void ApplySettings(BeautySettings s)
    {
        // Settings equal to the last applied ones skip all nine native calls.
        if (s.Equals(_lastApplied)) return;
        // When disabled, each effect is written as 0 rather than skipped, so turning beauty off
        // clears the effects already on the handle.
        bool on = s.Enabled;
        try
        {
            SetEffect("smooth.smooth", on ? ScaleLevel(s.BeautyLevel) : 0);
            SetEffect("beauty.lutFoundationAlpha", on ? ScaleLevel(s.WhitenessLevel) : 0);
            SetEffect("smooth.rosy", on ? ScaleLevel(s.RuddyLevel) : 0);
            SetEffect("basicV7.enlargeEye", on ? s.EnlargeEye : 0);
            SetEffect("basicV7.natureFace", on ? s.ThinFace : 0);
            SetEffect("basicV7.vFace", on ? s.VFace : 0);
            SetEffect("basicV7.thinNose", on ? s.ThinNose : 0);
            SetEffect("beauty.eyeLighten", on ? s.EyeLighten : 0);
            SetEffect("beauty.toothWhiten", on ? s.ToothWhiten : 0);
            // Recorded only after all nine calls succeed; after an exception the next frame tries
            // again.
            _lastApplied = s;
            Console.WriteLine($"{Tag} applySettings {s}");
        }
        catch (Exception ex) { Console.WriteLine($"{Tag} applySettings failed: {ex}"); }
    }

    private void SetEffect(string key, int value) =>
        XmagicNative.setEffectCSharp(_xmagic, key, value, null, null);

    /// <summary>0–9 slider → xmagic 刻度 0–100</summary>
    private static int ScaleLevel(int level09) => (int)Math.Round(level09 * 100.0 / 9.0);

    public void ReleaseOnGlThread()
    {
        _releasePending = false;
        // The fields are cleared before destroying, so a throwing destroy still leaves no handle
        // behind; resetting _createFailed lets a later frame with settings create a new one.
        var x = _xmagic; _xmagic = IntPtr.Zero; _lastApplied = null; _firstFrameLogged = false;
        _createFailed = false;
        if (x != IntPtr.Zero)
        {
            try { XmagicNative.destroyXmagicCSharp(x); Console.WriteLine($"{Tag} destroyed"); }
            catch (Exception ex) { Console.WriteLine($"{Tag} destroy failed: {ex}"); }
        }
    }
}
