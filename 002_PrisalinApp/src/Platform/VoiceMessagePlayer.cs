/*
 * Plays one voice message at a time through a singleton that wraps a Windows MediaPlayer. Toggle
 * stops playback when the same id is toggled again; otherwise it calls Play, which stops any
 * previous player before building a new one from an absolute URI. _player and _playingId are read
 * and swapped under _gate, while player teardown and PlayingChanged notifications happen outside
 * the lock. End-of-media and failure handlers both call Stop, which raises PlayingChanged(id,
 * false) only when a player with a non-zero id was torn down.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Windows.Media.Playback;
using Windows.Storage.Streams;

namespace Prisalin.App.Platform;

/// <summary>
/// 语音消息播放器（对齐 Android default_chat_voice_message_audio_player.xml +
/// Prisalin.Core AudioMessagesManager）：Windows.Media.Playback.MediaPlayer 播放单例。
///
/// 设计：
/// - Windows.Media.Playback.MediaPlayer 在 WinUI 3 是 UI 无关的播放器，但其事件回调
///   可能发生在非 UI 线程，故暴露 PlayingChanged 事件给 UI 层在 DispatcherQueue 上订阅。
/// - 全局单例 + Toggle(messageId, url)：重复点同一条音频停止，点别的条目热切换。
/// - 网络 URL 直接 endpoint 喂给 MediaSource.CreateFromUri（MediaPlayer 内部自动处理 buffering）。
/// </summary>
public sealed class VoiceMessagePlayer
{
    private const string Tag = "[VoiceMessagePlayer]";

    public static readonly VoiceMessagePlayer Shared = new();

    private MediaPlayer? _player;
    /// <summary>
    /// Zero means idle, so Toggle with message id 0 while idle matches and calls Stop instead of
    /// playing.
    /// </summary>
    private long _playingId;
    private readonly object _gate = new();

    private VoiceMessagePlayer() { }

    /// <summary>当前播放的消息 id；0 表示没有播放。</summary>
    public long PlayingId { get { lock (_gate) return _playingId; } }

    /// <summary>
    /// 当播放状态变化时触发；Args 为 (messageId, isPlaying)。
    /// 订阅者必须自行切换到 UI 线程再更新 UI。
    /// </summary>
    public event EventHandler<(long MessageId, bool IsPlaying)>? PlayingChanged;

    /// <summary>
    /// 切换 messageId 的播放状态：
    /// - 当前正在播放该条 → 停止
    /// - 否则 → 停止当前播放并播放该 url（messageId）
    /// </summary>
    public void Toggle(long messageId, string url)
    {
        if (string.IsNullOrEmpty(url))
        {
            Console.WriteLine($"{Tag} toggle 跳过：空 url (msg={messageId})");
            return;
        }
        long current;
        // Takes a snapshot of the id under the lock. Stop and Play take the lock again themselves.
        lock (_gate) current = _playingId;
        if (current == messageId)
        {
            Stop();
            return;
        }
        Play(messageId, url);
    }

    private void Play(long messageId, string url)
    {
        // Runs before URL validation, so an invalid URL still ends the previous playback.
        Stop();
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            Console.WriteLine($"[VoiceMessagePlayer] 无效语音 URL: {url}");
            return;
        }
        try
        {
            var player = new MediaPlayer
            {
                AudioCategory = Windows.Media.Playback.MediaPlayerAudioCategory.Media,
            };
            // Handlers are attached before Source is set, so failures while opening still reach
            // OnMediaFailed.
            player.MediaEnded += OnMediaEnded;
            player.MediaFailed += OnMediaFailed;
            player.Source = Windows.Media.Core.MediaSource.CreateFromUri(uri);
            // The player is published before Play so a quick MediaEnded can find it in Stop.
            lock (_gate)
            {
                _player = player;
                _playingId = messageId;
            }
            player.Play();
            RaisePlayingChanged(messageId, true);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{Tag} play({url}) error: {ex}");
            Stop();
        }
    }

    public void Stop()
    {
        long id;
        MediaPlayer? player;
        lock (_gate)
        {
            // Nothing to tear down, and no event is raised.
            if (_player == null)
            {
                _playingId = 0;
                return;
            }
            id = _playingId;
            player = _player;
            // Cleared inside the lock, so concurrent Stop calls tear down a given player only
            // once.
            _player = null;
            _playingId = 0;
        }
        try
        {
            // Unsubscribes before Pause and Dispose, so this player's events no longer call Stop.
            player.MediaEnded -= OnMediaEnded;
            player.MediaFailed -= OnMediaFailed;
            player.Pause();
            player.Dispose();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{Tag} stop error: {ex}");
        }
        if (id != 0) RaisePlayingChanged(id, false);
    }

    private void OnMediaEnded(MediaPlayer sender, object args)
    {
        // MediaEnded 可能不在 UI 线程回调，Stop 内部只操作 MediaPlayer 与 event，
        // 不直接动 UI；PlayingChanged 的订阅方负责 marshal 到 dispatcher。
        Stop();
    }

    private void OnMediaFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
    {
        Console.WriteLine($"{Tag} media failed: {args.Error} {args.ErrorMessage}");
        Stop();
    }

    private void RaisePlayingChanged(long messageId, bool isPlaying)
    {
        try
        {
            // Handler exceptions are logged instead of escaping into Play, Stop or media
            // callbacks.
            PlayingChanged?.Invoke(this, (messageId, isPlaying));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"{Tag} PlayingChanged handler error: {ex}");
        }
    }
}
