/*
 * Wraps a Windows continuous speech recognition session for voice input. StartAsync tears down any
 * earlier recognizer, builds one for the given locale or the system default, compiles its
 * constraints and starts listening. Each hypothesis replaces the latest partial text and raises
 * Partial, while each final result is appended to the accumulated final text. StopAndGetFinalAsync
 * stops the session and returns the final text, or the last partial when no final text arrived;
 * CancelAsync discards everything. Setup failures raise Unavailable instead of throwing.
 */
using System;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;

namespace Prisalin.App.Views.AI.Avatar;

/// <summary>
/// 闲聊语音输入 ASR（对齐 Mac AvatarChatView+Voice 的 SFSpeechRecognizer）：
/// WinRT SpeechRecognizer 连续识别 → 发送时取最终/最新部分结果。
/// 事件回调在识别线程，调用方需自行切 UI 线程。
/// </summary>
public sealed class SpeechRecognizerSession
{
    private SpeechRecognizer? _recognizer;
    /// <summary>
    /// True only while a session is live; the Completed event, stop and cleanup clear it, and it
    /// gates StopAsync and CancelAsync.
    /// </summary>
    private bool _running;
    private string _partial = "";
    private string _final = "";

    /// <summary>部分识别结果（回调线程）</summary>
    public event Action<string>? Partial;
    /// <summary>ASR 不可用（初始化/语言包失败），由调用方兜底提示</summary>
    public event Action? Unavailable;
    /// <summary>当前累计的部分识别文本（属性，便于 UI 读取）</summary>
    public string PartialText { get; private set; } = "";

    public async Task StartAsync(string localeId)
    {
        // An earlier recognizer is unsubscribed and disposed first, so only one session exists at
        // a time.
        await CleanupAsync();
        _partial = "";
        _final = "";
        PartialText = "";

        try
        {
            // An empty locale uses the default constructor; an invalid tag throws and is reported
            // through Unavailable below.
            _recognizer = string.IsNullOrEmpty(localeId)
                ? new SpeechRecognizer()
                : new SpeechRecognizer(new Language(localeId));

            var compile = await _recognizer.CompileConstraintsAsync();
            // Without a successful compile the session cannot start, so Unavailable is raised and
            // _running stays false.
            if (compile.Status != SpeechRecognitionResultStatus.Success)
            {
                Console.WriteLine($"[ASR] compile constraints failed: {compile.Status}");
                Unavailable?.Invoke();
                return;
            }

            // The session stops itself after 10 s of silence, raising Completed, which clears
            // _running.
            _recognizer.ContinuousRecognitionSession.AutoStopSilenceTimeout = TimeSpan.FromSeconds(10);
            _recognizer.HypothesisGenerated += OnHypothesis;
            _recognizer.ContinuousRecognitionSession.ResultGenerated += OnResult;
            _recognizer.ContinuousRecognitionSession.Completed += OnCompleted;

            await _recognizer.ContinuousRecognitionSession.StartAsync();
            // Set only after StartAsync succeeds, so a failure leaves it false.
            _running = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ASR] start error: {ex}");
            Unavailable?.Invoke();
        }
    }

    private void OnHypothesis(SpeechRecognizer sender, SpeechRecognitionHypothesisGeneratedEventArgs args)
    {
        _partial = args.Hypothesis.Text ?? "";
        PartialText = _partial;
        Partial?.Invoke(_partial);
    }

    private void OnResult(SpeechContinuousRecognitionSession sender, SpeechContinuousRecognitionResultGeneratedEventArgs args)
    {
        var text = args.Result?.Text;
        // Results are concatenated with no separator, e.g. "hello" then "world" gives
        // "helloworld".
        if (!string.IsNullOrEmpty(text)) _final += text;
    }

    private void OnCompleted(SpeechContinuousRecognitionSession sender, SpeechContinuousRecognitionCompletedEventArgs args)
        => _running = false;

    /// <summary>停止识别，返回最终识别文本（无 final 则用最后的 partial）</summary>
    public async Task<string> StopAndGetFinalAsync()
    {
        try
        {
            // Stops only a live session; after a silence timeout it has already ended.
            if (_recognizer != null && _running)
                await _recognizer.ContinuousRecognitionSession.StopAsync();
        }
        catch (Exception ex) { Console.WriteLine($"[ASR] stop error: {ex}"); }
        _running = false;

        // A whitespace-only final text falls back to the latest partial, and the result is
        // trimmed.
        var text = string.IsNullOrWhiteSpace(_final) ? _partial : _final;
        return (text ?? "").Trim();
    }

    public async Task CancelAsync()
    {
        await CleanupAsync();
        _partial = "";
        _final = "";
        PartialText = "";
    }

    private async Task CleanupAsync()
    {
        var r = _recognizer;
        _recognizer = null;
        if (r == null) return;

        try
        {
            // Handlers are detached before cancelling, so late callbacks from the old session
            // cannot overwrite the texts of a new one.
            r.HypothesisGenerated -= OnHypothesis;
            r.ContinuousRecognitionSession.ResultGenerated -= OnResult;
            r.ContinuousRecognitionSession.Completed -= OnCompleted;
            if (_running)
            {
                try { await r.ContinuousRecognitionSession.CancelAsync(); }
                catch (Exception ex) { Console.WriteLine($"[ASR] cancel session error: {ex}"); }
            }
            r.Dispose();
        }
        catch (Exception ex) { Console.WriteLine($"[ASR] cleanup error: {ex}"); }
        _running = false;
    }
}
