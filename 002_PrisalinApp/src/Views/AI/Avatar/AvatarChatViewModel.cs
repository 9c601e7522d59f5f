/*
 * Drives a talking-avatar chat. The user's text arrives by hold-to-talk speech recognition or from
 * a typed draft, and is appended to Messages together with an empty assistant bubble marked as
 * streaming. The text and recent history then go to a streaming chat client. Each streamed token
 * passes through an emotion-tag filter, which steers the engine's emotion, and through a sentence
 * splitter, whose finished sentences are queued for speech while the bubble text grows. A
 * generation counter shared by SendAsync, ConsumeToken and Interrupt lets a new send, a new listen
 * or page disappearance silence a stream still in flight.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Ai;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Microsoft.UI.Dispatching;

namespace Prisalin.App.Views.AI.Avatar;

/// <summary>
/// 单条消息。Streaming=true 的助手消息在 AI 流式输出时逐 token 变化，
/// 因此 Content 是可通知的：气泡绑定它后 token 才会真正渲染出来。
/// </summary>
public sealed partial class AvatarMessage : ObservableObject
{
    [ObservableProperty]
    private string _content;

    public bool FromUser { get; }
    /// <summary>
    /// True only while the assistant reply is being written; SendAsync's history query skips
    /// messages with this flag, so the half-written placeholder is never sent back as context.
    /// </summary>
    public bool Streaming { get; set; }

    public AvatarMessage(string content, bool fromUser)
    {
        _content = content;
        FromUser = fromUser;
    }
}

/// <summary>
/// 数字人视频聊天的状态机 + 服务编排。VM-first：页面零业务逻辑。
/// Mode.Prisalin = 通用 Prisalin 聊天数字人；Mode.Tutor = 英语对话课。
/// </summary>
public sealed partial class AvatarChatViewModel : ObservableObject
{
    /// <summary>
    /// Prisalin is the general chat avatar; Tutor is the English conversation lesson with a fixed
    /// English voice and recognition locale.
    /// </summary>
    public enum Mode { Prisalin, Tutor }
    /// <summary>
    /// Phase is moved by the view model and by playback callbacks: the first StartedSpeaking turns
    /// Thinking into Speaking, and Drained returns to Idle from any phase.
    /// </summary>
    public enum Phase { Idle, Listening, Thinking, Speaking }

    /// <summary>
    /// Upper bound on finished, non-empty messages sent as context; with 30 such messages in the
    /// list, only the last 20 are sent.
    /// </summary>
    private const int HistoryLimit = 20;

    private readonly DispatcherQueue _ui;
    private readonly SpeechPlayback _playback;
    private readonly SpeechRecognizerSession _asr;
    private readonly string _scene;
    private readonly string _tutorLevel;
    private readonly string _asrLocale;

    public AvatarEngine Engine { get; }
    public Mode CurrentMode { get; }
    public string DisplayName { get; }
    public string Character { get; }
    public ObservableCollection<AvatarMessage> Messages { get; } = new();

    [ObservableProperty]
    private Phase _currentPhase = Phase.Idle;

    [ObservableProperty]
    private bool _speakEnabled = true;

    [ObservableProperty]
    private bool _voiceMode = true;

    [ObservableProperty]
    private string _draft = "";

    [ObservableProperty]
    private string _partialAsr = "";

    [ObservableProperty]
    private bool _asrUnavailable;

    /// <summary>
    /// Null until a current-generation stream returns an id; after that it is passed on every
    /// request so later turns continue the same conversation.
    /// </summary>
    private long? _conversationId;

    // 每发一次消息 +1；令牌化一律丢弃流式回调与收尾，避免打断后幽灵 token 写回助手气泡。
    private int _streamGen;
    /// <summary>
    /// Token source of the stream in flight. Interrupt cancels it, and SendAsync's finally clears
    /// and disposes it only if it still holds that same instance, so a newer send's source is left
    /// alone.
    /// </summary>
    private CancellationTokenSource _streamCts;
    /// <summary>
    /// The filter and splitter are recreated per turn and on every interrupt, so partial tags or
    /// half sentences from a cancelled reply never carry into the next one.
    /// </summary>
    private EmotionTagFilter _emotion = new EmotionTagFilter();
    private SentenceSplitter _splitter = new SentenceSplitter();

    public AvatarChatViewModel(Mode mode, string tutorLevel)
    {
        // Captured here because stream and recognizer callbacks can run on other threads, and OnUi
        // needs this queue to marshal bound writes back.
        _ui = DispatcherQueue.GetForCurrentThread()
              ?? throw new InvalidOperationException("AvatarChatViewModel 必须在 UI 线程创建");
        CurrentMode = mode;
        if (mode == Mode.Tutor)
        {
            _scene = "tutor";
            _tutorLevel = tutorLevel;
            _asrLocale = "en-US";
            DisplayName = "Emma";   // 统一视觉身份：同一个灵光女孩
            Character = "emma";
        }
        else
        {
            _scene = "avatar";
            _tutorLevel = null;
            _asrLocale = null;
            DisplayName = "Prisalin";
            Character = "prisalin";
        }

        Engine = new AvatarEngine();

        // Built after Engine because playback is handed the engine it animates.
        _playback = new SpeechPlayback(Engine);
        // Prisalin 场景不指定音色与语言；tutor 固定英音。
        _playback.SetVoice(mode == Mode.Tutor ? "en-US-JennyNeural" : null,
            mode == Mode.Tutor ? "en-US" : null);
        _asr = new SpeechRecognizerSession();

        // Only promotes Thinking to Speaking; if the user has already moved on to Listening, the
        // phase is left unchanged.
        _playback.StartedSpeaking += () =>
        {
            if (CurrentPhase == Phase.Thinking) CurrentPhase = Phase.Speaking;
        };
        _playback.Drained += () =>
        {
            CurrentPhase = Phase.Idle;
            Engine.SetEmotion(AvatarEmotion.Neutral);
        };

        // Recognizer events go through OnUi so bound properties are written on the UI thread
        // whichever thread raises them.
        _asr.Partial += text => OnUi(() => PartialAsr = text);
        // Once raised, voice mode stays off and StartListeningAsync returns immediately on every
        // later call.
        _asr.Unavailable += () => OnUi(() => { AsrUnavailable = true; VoiceMode = false; });
    }

    public void OnAppear() => Engine.StartIdleLoop();

    public void OnDisappear()
    {
        // Interrupt runs first so the generation is bumped and late token callbacks are dropped
        // before playback and the engine are released.
        Interrupt();
        _asr.CancelAsync();
        _playback.Release();
        Engine.Dispose();
    }

    // ── 长按录音 ──
    public async Task StartListeningAsync()
    {
        if (AsrUnavailable) return;
        // Interrupting before listening cuts off any reply still streaming or being spoken.
        Interrupt();
        CurrentPhase = Phase.Listening;
        Engine.SetEmotion(AvatarEmotion.Listening);
        PartialAsr = "";
        await _asr.StartAsync(_asrLocale);
    }

    public async void StopListeningAndSend()
    {
        var finalText = await _asr.StopAndGetFinalAsync();
        PartialAsr = "";
        // An empty or whitespace-only result sends nothing and returns the avatar to Idle and
        // Neutral.
        if (!string.IsNullOrWhiteSpace(finalText)) await SendAsync(finalText);
        else { CurrentPhase = Phase.Idle; Engine.SetEmotion(AvatarEmotion.Neutral); }
    }

    public async void CancelListening()
    {
        await _asr.CancelAsync();
        PartialAsr = "";
        CurrentPhase = Phase.Idle;
        Engine.SetEmotion(AvatarEmotion.Neutral);
    }

    // ── 打字输入直发 ──
    public async void SendDraft()
    {
        var text = (Draft ?? "").Trim();
        if (text.Length == 0) return;
        // The draft is cleared before the await, so the text box empties while the send is still
        // running.
        Draft = "";
        await SendAsync(text);
    }

    // ── 核心链路：发送 → 令牌化流式 → 半句切片 → TTS 入队 ──
    private async Task SendAsync(string text)
    {
        // Cancels the previous turn before the new bubbles are added, so its late tokens cannot
        // land in this turn's assistant message.
        Interrupt();

        var userMsg = new AvatarMessage(text, true);
        Messages.Add(userMsg);

        var assistant = new AvatarMessage("", false) { Streaming = true };
        Messages.Add(assistant);

        CurrentPhase = Phase.Thinking;
        Engine.SetEmotion(AvatarEmotion.Thinking);

        // 带给 AI 的历史：排除正在流式的助手占位与空消息，只取尾部 HistoryLimit 条
        var history = Messages
            .Where(m => !m.Streaming && !string.IsNullOrEmpty(m.Content))
            .TakeLast(HistoryLimit)
            .Select(m => new DeepSeekChatMessage { role = m.FromUser ? "user" : "assistant", content = m.Content })
            .ToList();

        // Fresh per-turn state, and BeginTurn is called before any token of this reply can be
        // enqueued.
        _emotion = new EmotionTagFilter();
        _splitter = new SentenceSplitter();
        _playback.BeginTurn();

        // For example, a send takes gen 5; a later Interrupt raises _streamGen to 6, so every
        // callback, the id update and the finally block for gen 5 skip their work.
        var gen = ++_streamGen;
        var cts = new CancellationTokenSource();
        _streamCts = cts;

        try
        {
            var newId = await AiChatStreamClient.Shared.StreamChatAsync(
                history,
                token =>
                {
                    if (gen != _streamGen) return;
                    ConsumeToken(token, assistant);
                },
                _conversationId,
                _scene,
                _tutorLevel,
                cts.Token);
            // The id is kept only if this turn is still current, so an interrupted turn cannot
            // overwrite the conversation id.
            if (gen == _streamGen && newId.HasValue) _conversationId = newId.Value;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // 被打断：静默
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[AvatarChatViewModel] stream error: {ex}");
            OnUi(() =>
            {
                // The error text fills the bubble only if nothing had streamed yet, so a partial
                // reply is kept as it is.
                if (string.IsNullOrEmpty(assistant.Content))
                    assistant.Content = "抱歉，出错了：" + ex.Message;
                CurrentPhase = Phase.Idle;
                Engine.SetEmotion(AvatarEmotion.Neutral);
            });
        }
        finally
        {
            // Only the current generation flushes leftover text to speech and marks the stream
            // finished; a stale turn skips this because Interrupt already replaced the splitter
            // and interrupted playback.
            if (gen == _streamGen)
            {
                var tail = _splitter.Flush();
                if (SpeakEnabled && !string.IsNullOrWhiteSpace(tail)) _playback.Enqueue(tail);
                _playback.MarkStreamFinished();
                // Clearing Streaming lets this reply enter the history of the next send.
                OnUi(() => assistant.Streaming = false);
            }

            if (ReferenceEquals(_streamCts, cts))
            {
                _streamCts = null;
                cts.Dispose();
            }
        }
    }

    /// <summary>
    /// Emotion tags are stripped first, and each recognised tag is applied on the UI thread. The
    /// remaining text is appended to the bubble and fed to the splitter, whose complete sentences
    /// are queued for speech only while SpeakEnabled is true.
    /// </summary>
    private void ConsumeToken(string token, AvatarMessage assistant)
    {
        var res = _emotion.Feed(token);
        foreach (var emo in res.Emotions)
        {
            var mapped = MapEmotion(emo);
            if (mapped != null) { var m = mapped.Value; OnUi(() => Engine.SetEmotion(m)); }
        }

        // A token made only of tag text leaves no visible text and stops here.
        if (res.Text.Length == 0) return;

        OnUi(() => assistant.Content += res.Text);

        var sentences = _splitter.Feed(res.Text);
        if (SpeakEnabled) foreach (var s in sentences) _playback.Enqueue(s);
    }

    private void Interrupt()
    {
        // The generation is bumped before cancelling, so callbacks for the old stream are ignored
        // even if they run before cancellation takes effect.
        _streamGen++;
        _streamCts?.Cancel();
        _playback.Interrupt();
        _emotion = new EmotionTagFilter();
        _splitter = new SentenceSplitter();
    }

    partial void OnSpeakEnabledChanged(bool value)
    {
        // 只在关闭时打断；打开后无回溯播放（只读新入队的）
        if (!value) _playback.Interrupt();
    }

    /// <summary>
    /// Matching ignores case: "Happy" and "HAPPY" both map to Happy. Any other name returns null
    /// and is dropped, so Listening and Thinking are set only by the view model.
    /// </summary>
    private static AvatarEmotion? MapEmotion(string name)
    {
        switch (name.ToLowerInvariant())
        {
            case "happy": return AvatarEmotion.Happy;
            case "sad": return AvatarEmotion.Sad;
            case "surprised": return AvatarEmotion.Surprised;
            case "neutral": return AvatarEmotion.Neutral;
            default: return null;
        }
    }

    // 保证写绑定属性落在 UI 线程
    private void OnUi(Action a)
    {
        // Runs inline when already on the UI thread, keeping order with the caller; otherwise it
        // is queued, and the TryEnqueue result is ignored.
        if (_ui.HasThreadAccess) a();
        else _ui.TryEnqueue(() => a());
    }
}
