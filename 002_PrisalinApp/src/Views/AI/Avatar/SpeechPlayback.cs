/*
 * Speaks queued sentences one at a time: callers add text, and a single background worker takes
 * each sentence and asks the server TTS call for base64 MP3 audio with optional mouth-shape
 * frames. It plays that audio through a MediaPlayer while the avatar engine follows the playback
 * position, and uses the Windows speech synthesizer whenever the server call throws or returns no
 * audio. BeginTurn resets the per-turn flags, and MarkStreamFinished lets the worker raise Drained
 * once the queue is empty. Interrupt and Release set the cancel flag and end the current sentence
 * through the shared _currentPlayer and _currentDone fields. Events and engine calls are posted to
 * the UI dispatcher captured at construction.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.SpeechSynthesis;
using Windows.Storage.Streams;
using Microsoft.UI.Dispatching;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.App.Views.AI.Avatar;

/// <summary>
/// 对齐 Mac SpeechPlayback：句子队列 + 单 worker 串行 TTS 播报。
/// Azure /ai/tts 拿 base64 MP3（可能附带 blendShapes 口型帧）→ MediaPlayer 播报 +
/// AvatarEngine 驱动口型；Azure 不可用 / 返回空时兜底系统 TTS（对齐 Mac AVSpeechSynthesizer）。
/// 线程模型：Enqueue 随时可调用（内部 BlockingCollection）；状态事件在 UI 线程触发。
/// </summary>
public sealed class SpeechPlayback
{
    /// <summary>
    /// The worker waits at most this long for each take, so it wakes about five times a second to
    /// re-check the drained condition even when no sentence arrives.
    /// </summary>
    private const int PollTimeoutMs = 200;

    private readonly AvatarEngine _engine;
    private readonly DispatcherQueue _ui;
    /// <summary>
    /// Unbounded queue; CompleteAdding in Release is the only thing that ends the worker loop.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new();
    /// <summary>
    /// Guards only the check-and-start of _worker so that concurrent Enqueue calls cannot start two
    /// workers.
    /// </summary>
    private readonly object _gate = new();
    private Task? _worker;
    private string _voice = "";
    private string _ttsLanguage = "";
    /// <summary>
    /// Set by Interrupt and Release, cleared by BeginTurn; the worker reads it between awaits, so a
    /// sentence is dropped after its TTS call or synthesis completes.
    /// </summary>
    private volatile bool _cancelled;
    private volatile bool _streamFinished;
    private bool _speakingNotified;
    /// <summary>
    /// Makes Drained fire at most once per turn until BeginTurn resets it.
    /// </summary>
    private bool _drainedFired;
    private MediaPlayer? _currentPlayer;
    /// <summary>
    /// Completion source of the sentence now playing; completing it from StopCurrentPlayback
    /// releases the worker awaiting that sentence.
    /// </summary>
    private TaskCompletionSource<bool>? _currentDone;
    private SpeechSynthesizer? _synth;

    /// <summary>第一句开始播报（UI 线程）</summary>
    public event Action? StartedSpeaking;
    /// <summary>流结束 + 队列排空（UI 线程）</summary>
    public event Action? Drained;

    public SpeechPlayback(AvatarEngine engine)
    {
        _engine = engine;
        // GetForCurrentThread returns null off a dispatcher thread, so construction must happen on
        // the UI thread; this queue then carries every event and engine call.
        _ui = DispatcherQueue.GetForCurrentThread()
            ?? throw new InvalidOperationException("SpeechPlayback 必须在 UI 线程创建");
    }

    public void SetVoice(string voice, string language) { _voice = voice; _ttsLanguage = language; }

    /// <summary>每轮 AI 语音讲解开始：重置队列状态</summary>
    public void BeginTurn()
    {
        _cancelled = false;
        _streamFinished = false;
        _speakingNotified = false;
        _drainedFired = false;
        // Starting the worker here lets Drained fire even for a turn that enqueues no sentence,
        // once MarkStreamFinished is called.
        EnsureWorker();
    }

    public void Enqueue(string sentence)
    {
        // After Interrupt, sentences are dropped until the next BeginTurn; blank text never
        // reaches TTS.
        if (_cancelled || string.IsNullOrWhiteSpace(sentence)) return;
        _queue.Add(sentence);
        EnsureWorker();
    }

    public void MarkStreamFinished() => _streamFinished = true;

    /// <summary>打断播报：清空队列 + drain + 停当前播放</summary>
    public void Interrupt()
    {
        _cancelled = true;
        // TryTake without a timeout returns false on an empty queue, so this empties it without
        // blocking.
        while (_queue.TryTake(out _)) { }
        StopCurrentPlayback();
        _ui.TryEnqueue(() => _engine.EndSpeech());
    }

    private void EnsureWorker()
    {
        lock (_gate)
        {
            // A running worker is reused; a new one starts only when none exists or the previous
            // loop has ended.
            if (_worker != null && !_worker.IsCompleted) return;
            _worker = Task.Run(WorkerLoop);
        }
    }

    private async Task WorkerLoop()
    {
        // After Release calls CompleteAdding this turns true, and any sentences still queued are
        // abandoned.
        while (!_queue.IsAddingCompleted)
        {
            string? sentence = null;
            // A failed take is logged and treated like a timeout with no sentence.
            try { _queue.TryTake(out sentence, PollTimeoutMs); }
            catch (Exception ex) { Console.WriteLine($"[SpeechPlayback] poll error: {ex}"); }

            if (sentence == null)
            {
                // 队列空：流结束 + 未触发排空 → 通知
                if (_streamFinished && _queue.Count == 0 && !_drainedFired)
                {
                    _drainedFired = true;
                    _ui.TryEnqueue(() => Drained?.Invoke());
                }
                continue;
            }
            // Sentences taken after cancellation are discarded without playing.
            if (_cancelled) continue;
            await SpeakSentenceAsync(sentence);
        }
    }

    private async Task SpeakSentenceAsync(string sentence)
    {
        try
        {
            AITtsResponse? tts = null;
            try
            {
                tts = await AIGenerationApi.AiTtsAsync(ApiClient.Shared, new AITtsRequest
                {
                    text = sentence,
                    voice = _voice
                });
            }
            catch (Exception ex) { Console.WriteLine($"[SpeechPlayback] /ai/tts error, fallback to system TTS: {ex}"); }

            // An Interrupt during the network call drops the result here.
            if (_cancelled) return;

            // A thrown call, a null response or empty audio all go to the system synthesizer.
            if (tts != null && !string.IsNullOrEmpty(tts.audioBase64))
                await PlayAzureAsync(tts);
            else
                await PlayFallbackAsync(sentence);
        }
        catch (Exception ex) { Console.WriteLine($"[SpeechPlayback] speak error: {ex}"); }
    }

    private async Task PlayAzureAsync(AITtsResponse tts)
    {
        byte[] audio;
        try { audio = Convert.FromBase64String(tts.audioBase64!); }
        catch (Exception ex)
        {
            Console.WriteLine($"[SpeechPlayback] base64 decode error: {ex}");
            // Bad base64 skips the sentence entirely; the system synthesizer is not tried.
            return;
        }

        float[][]? frames = tts.blendShapes;
        // Frame rate defaults to 60 when the server omits it.
        int fps = tts.fps ?? 60;

        var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(audio.AsBuffer());
        // Writing leaves the position at the end, so the stream is rewound for the player to read
        // from the start.
        stream.Seek(0);

        // The viseme clock reads the player's position in milliseconds, so mouth frames follow
        // actual playback.
        Action<MediaPlayer> startViseme = player =>
            _engine.StartViseme(frames, fps,
                () => (long)player.PlaybackSession.Position.TotalMilliseconds);
        await PlayStreamAsync(MediaSource.CreateFromStream(stream, "audio/mpeg"), startViseme);
    }

    private async Task PlayFallbackAsync(string sentence)
    {
        try
        {
            // Created once and reused for every fallback sentence.
            if (_synth == null) _synth = new SpeechSynthesizer();
            TrySelectFallbackVoice(_synth, _ttsLanguage);
            var speech = await _synth.SynthesizeTextToStreamAsync(sentence);
            // Cancellation during synthesis disposes the audio and plays nothing.
            if (_cancelled) { speech.Dispose(); return; }
            await PlayStreamAsync(
                MediaSource.CreateFromStream(speech, speech.ContentType),
                _ => _engine.StartViseme(null, 0, () => 0L));  // 系统 TTS 用合成口型衰减
        }
        catch (Exception ex) { Console.WriteLine($"[SpeechPlayback] fallback synth error: {ex}"); }
    }

    private static void TrySelectFallbackVoice(SpeechSynthesizer synth, string language)
    {
        if (string.IsNullOrEmpty(language)) return;
        try
        {
            foreach (var v in SpeechSynthesizer.AllVoices)
            {
                // The first installed voice whose language tag starts with the setting wins, e.g.
                // "en" matches "en-US"; with no match the synthesizer keeps its current voice.
                if (v.Language.StartsWith(language, StringComparison.OrdinalIgnoreCase))
                { synth.Voice = v; break; }
            }
        }
        catch (Exception ex) { Console.WriteLine($"[SpeechPlayback] select voice error: {ex}"); }
    }

    /// <summary>播放一段媒体流直到结束或被打断；startViseme 会在 UI 线程调用驱动口型</summary>
    private async Task PlayStreamAsync(IMediaPlaybackSource source, Action<MediaPlayer> startViseme)
    {
        // Completed by MediaEnded (true), MediaFailed (false) or StopCurrentPlayback (false);
        // TrySetResult lets the first of these win.
        var tcs = new TaskCompletionSource<bool>();
        var player = new MediaPlayer { Source = source };
        _currentPlayer = player;
        _currentDone = tcs;

        player.MediaEnded += (_, _) => tcs.TrySetResult(true);
        player.MediaFailed += (_, e) =>
        {
            Console.WriteLine("[SpeechPlayback] media failed: " + e.ErrorMessage);
            tcs.TrySetResult(false);
        };

        // StartedSpeaking is raised only for the first sentence played in a turn.
        if (!_speakingNotified)
        {
            _speakingNotified = true;
            _ui.TryEnqueue(() => StartedSpeaking?.Invoke());
        }
        _ui.TryEnqueue(() => startViseme(player));
        player.Play();

        await tcs.Task;
        // The engine is told speech ended after each sentence, whether it finished, failed or was
        // stopped.
        _ui.TryEnqueue(() => _engine.EndSpeech());
        // Shared fields are cleared only if they still refer to this sentence's objects.
        if (ReferenceEquals(_currentDone, tcs)) _currentDone = null;
        if (ReferenceEquals(_currentPlayer, player)) _currentPlayer = null;
        player.Dispose();
    }

    private void StopCurrentPlayback()
    {
        // Take-and-clear so a repeated call does nothing; completing the source first releases the
        // awaiting PlayStreamAsync.
        var done = _currentDone;
        _currentDone = null;
        done?.TrySetResult(false);

        var p = _currentPlayer;
        _currentPlayer = null;
        if (p == null) return;
        try { p.Pause(); p.Dispose(); }
        catch (Exception ex) { Console.WriteLine($"[SpeechPlayback] stop playback error: {ex}"); }
    }

    public void Release()
    {
        _cancelled = true;
        StopCurrentPlayback();
        // Ends the worker loop at its next poll; any exception from completing is ignored.
        try { _queue.CompleteAdding(); } catch { /* ignore */ }
    }
}
