/*
 * Turns speech animation data into a few face parameters for the avatar renderer. StartViseme
 * either samples a supplied frame table, indexed by milliseconds from the caller's clock at the
 * given fps, or, with no frames, runs a randomised sine flutter; EndSpeech stops either and closes
 * the mouth. A separate chain of one-shot timers blinks the eyes at random intervals once
 * StartIdleLoop is called. Every change raises ParamsChanged, and all timers come from the UI
 * dispatcher queue captured at construction, so their handlers run on that thread.
 */
using System;
using Microsoft.UI.Dispatching;

namespace Prisalin.App.Views.AI.Avatar;

/// <summary>
/// 数字人渲染状态机。按时间读取 blendshape 帧权重，解释成发光太极球的参数：
/// JawOpen(17) 张合 / (23+24) MouthSmile / (20) MouthPucker / (43) BrowInnerUp；
/// 眨眼由空闲循环定时驱动。帧按 60fps 用 DispatcherQueueTimer 拉取。
/// </summary>
public sealed class AvatarEngine
{
    // 帧内 blendshape 关键索引（每帧至少 FrameDim 个权重）
    private const int IdxJawOpen = 17;
    private const int IdxMouthPucker = 20;
    private const int IdxMouthSmileL = 23;
    private const int IdxMouthSmileR = 24;
    private const int IdxBrowInnerUp = 43;
    /// <summary>
    /// Apply ignores frames shorter than this, which also keeps every index above in range.
    /// </summary>
    private const int FrameDim = 55;

    private readonly DispatcherQueue _ui;
    private DispatcherQueueTimer _visemeTimer;
    private DispatcherQueueTimer _blinkTimer;
    private readonly System.Random _rng = new System.Random();
    /// <summary>
    /// Frames, fps and clock are set together by StartViseme and read on each tick; the fallback
    /// path nulls frames and clock so VisemeTick does nothing.
    /// </summary>
    private float[][] _frames;
    private int _fps;
    private Func<long> _clock;
    private double _flutterPhase;

    /// <summary>每帧变化时触发，UI 订阅后重绘。</summary>
    public event Action ParamsChanged;

    public float MouthOpen { get; private set; }
    public float MouthSmile { get; private set; }
    public float MouthPucker { get; private set; }
    public float EyeBlink { get; private set; }
    public float BrowRaise { get; private set; }
    public AvatarEmotion Emotion { get; private set; }
    public bool Speaking { get; private set; }

    public AvatarEngine()
    {
        _ui = DispatcherQueue.GetForCurrentThread()
              ?? throw new InvalidOperationException("AvatarEngine 必须在 UI 线程创建");
    }

    public void SetEmotion(AvatarEmotion e)
    {
        // Skips notifying when the emotion is unchanged, so repeated emotion tags do not force
        // redraws.
        if (Emotion == e) return;
        Emotion = e;
        Notify();
    }

    public void StartIdleLoop() => ScheduleNextBlink();

    // 空闲眨眼：2.4–5.2 秒随机间隔，闭眼 110ms 后张开，再排下一次。
    private void ScheduleNextBlink()
    {
        _blinkTimer?.Stop();
        _blinkTimer = _ui.CreateTimer();
        // Stopping the old timer keeps a single blink chain; 2400 + Next(0, 2800) gives an
        // interval of 2400 to 5199 ms.
        _blinkTimer.Interval = TimeSpan.FromMilliseconds(2400 + _rng.Next(0, 2800));
        _blinkTimer.IsRepeating = false;
        _blinkTimer.Tick += (_, _) => DoBlink();
        _blinkTimer.Start();
    }

    private void DoBlink()
    {
        EyeBlink = 1f;
        Notify();
        var t = _ui.CreateTimer();
        t.Interval = TimeSpan.FromMilliseconds(110);
        t.IsRepeating = false;
        // This tick both reopens the eyes and schedules the next blink, which is what keeps the
        // idle loop running.
        t.Tick += (_, _) =>
        {
            EyeBlink = 0f;
            Notify();
            ScheduleNextBlink();
        };
        t.Start();
    }

    /// <summary>播放一段口型帧序，clock 返回毫秒；无帧时退化为闪烁。</summary>
    public void StartViseme(float[][] frames, int fps, Func<long> clock)
    {
        // Stopping first ensures a new utterance never runs two viseme timers at once.
        StopVisemeTimer();
        Speaking = true;
        if (frames == null || frames.Length == 0)
        {
            StartFallbackFlutter();
            return;
        }
        _frames = frames;
        _fps = fps <= 0 ? 60 : fps;
        _clock = clock;
        _visemeTimer = _ui.CreateTimer();
        // The timer polls at about 60 Hz whatever fps is, because the frame shown is chosen from
        // the clock, not from a tick count.
        _visemeTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / 60);
        _visemeTimer.IsRepeating = true;
        _visemeTimer.Tick += (_, _) => VisemeTick();
        _visemeTimer.Start();
    }

    private void VisemeTick()
    {
        if (_frames == null || _clock == null) return;
        // For example, a clock of 1500 ms at fps 30 gives index 45; a negative clock or one past
        // the table leaves the last applied frame on screen.
        var index = (int)(_clock() / 1000.0 * _fps);
        if (index >= 0 && index < _frames.Length)
            Apply(_frames[index]);
    }

    private void Apply(float[] frame)
    {
        if (frame.Length < FrameDim) return;
        MouthOpen = Clamp01(frame[IdxJawOpen]);
        // Averages the left and right corners: 0.6 and 0.2 give 0.4.
        MouthSmile = Clamp01((frame[IdxMouthSmileL] + frame[IdxMouthSmileR]) / 2f);
        MouthPucker = Clamp01(frame[IdxMouthPucker]);
        BrowRaise = Clamp01(frame[IdxBrowInnerUp]);
        Notify();
    }

    // 无帧时的退化闪烁：30fps 正弦 + 随机抖动驱动口型，眉/笑固定 0。
    private void StartFallbackFlutter()
    {
        _frames = null;
        _clock = null;
        _visemeTimer = _ui.CreateTimer();
        _visemeTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / 30);
        _visemeTimer.IsRepeating = true;
        _visemeTimer.Tick += (_, _) =>
        {
            // The phase advances 0.45 rad per 33 ms tick, about 14 ticks or 0.47 s per cycle;
            // wave·0.55 spans 0 to 0.55 and jitter ±0.12 before clamping.
            _flutterPhase += 0.45;
            var wave = (Math.Sin(_flutterPhase) + 1) / 2;
            var jitter = (_rng.NextDouble() - 0.5) * 0.24;
            MouthOpen = Clamp01((float)(wave * 0.55 + jitter));
            MouthSmile = 0f;
            MouthPucker = 0f;
            BrowRaise = 0f;
            Notify();
        };
        _visemeTimer.Start();
    }

    public void EndSpeech()
    {
        StopVisemeTimer();
        Speaking = false;
        // Smile and brow keep their last values; only open and pucker are reset.
        MouthOpen = 0f;
        MouthPucker = 0f;
        Notify();
    }

    private void StopVisemeTimer()
    {
        _visemeTimer?.Stop();
        _visemeTimer = null;
    }

    public void Dispose()
    {
        StopVisemeTimer();
        _blinkTimer?.Stop();
        _blinkTimer = null;
    }

    private void Notify() => ParamsChanged?.Invoke();

    private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
}
