/*
 * Drives one conversation screen. StartAsync resolves the signed-in user and loads peer details,
 * then subscribes to the repository's Changed event, marks the conversation read and loads
 * messages, pin state and the has-more flag. Each repository change reloads the list on a worker
 * task, and ReplaceMessages reconciles the result into Messages on the UI thread by StableId.
 * LoadMoreAsync prepends older pages and records how far paging reached, so later reloads keep
 * those rows. Send, recall, delete, translate and forward go through ChatRepository and the API
 * helpers. Most of them log failures into ErrorMessage, but forwarding also rethrows. The Changed
 * handler stays attached until Stop.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Data;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// Per-conversation chat VM. Loads peer info, hydrates the session, observes the
/// repository's message table and reflects it in <see cref="Messages"/>, and exposes
/// send actions plus message-menu commands.
/// </summary>
public partial class ChatViewModel : PrisalinViewModel
{
    /// <summary>
    /// Identifies the conversation. Type 1 marks a group and any other value a private chat; PeerId
    /// is the group or friend id passed to the repository calls.
    /// </summary>
    public ChatRouteKey RouteKey { get; }

    /// <summary>
    /// Shorthand for the same shared instance the other members reach through
    /// ChatRepository.Shared.
    /// </summary>
    private ChatRepository Chat => ChatRepository.Shared;

    /// <summary>Clipboard writer supplied by the platform layer.</summary>
    public Action<string>? CopyToClipboard { get; set; }

    /// <summary>
    /// Kept oldest to newest. It is only mutated on the UI thread, because ReplaceMessages,
    /// PrependMessages and ApplyTranslatedContent repost themselves there when called from
    /// elsewhere.
    /// </summary>
    public ObservableCollection<UiMessage> Messages { get; } = new();

    /// <summary>
    /// Starts true and is cleared when ReloadMessagesAsync succeeds or fails, or when StartAsync
    /// finds no signed-in user.
    /// </summary>
    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private string _peerName = "";
    [ObservableProperty] private string? _peerAvatar;
    [ObservableProperty] private string _inputText = "";
    [ObservableProperty] private bool _isGroup;
    /// <summary>
    /// Stays 0 until StartAsync finds the signed-in user; ReloadMessagesAsync,
    /// ReloadSessionTopAsync and LoadMoreAsync do nothing while it is 0.
    /// </summary>
    [ObservableProperty] private long _selfId;
    /// <summary>
    /// Set by FetchHistoryAsync when the recent page is full (50 rows) and by LoadMoreAsync when an
    /// older page is full (30 rows).
    /// </summary>
    [ObservableProperty] private bool _hasMore;
    [ObservableProperty] private bool _isSending;
    [ObservableProperty] private string? _errorMessage;
    /// <summary>
    /// ToggleTopAsync does not set this; only ReloadSessionTopAsync writes it, from the stored
    /// session.
    /// </summary>
    [ObservableProperty] private bool _isTop;
    [ObservableProperty] private bool _isDnd;
    /// <summary>Message currently being quoted, or null.</summary>
    [ObservableProperty] private UiMessage? _quoting;

    /// <summary>
    /// Guards the Changed subscription so repeated StartAsync calls subscribe once.
    /// MarkReadIfUnreadAsync checks it so reads stop after Stop.
    /// </summary>
    private bool _started;

    // The oldest row LoadMoreAsync paged in, and how many rows paging added: a reload reaches back
    // to that row, so what has been paged in survives new messages.
    private long _oldestPagedId;
    /// <summary>
    /// Worked example: after two LoadMoreAsync pages of 30 rows, _pagedCount is 60, so a reload
    /// asks for up to 110 rows older than its recent page and keeps those with id at or above
    /// _oldestPagedId.
    /// </summary>
    private int _pagedCount;

    /// <summary>Multi-selection mode; the top bar switches to a count + Forward/Delete.</summary>
    [ObservableProperty] private bool _isSelectionMode;
    /// <summary>
    /// Mirrors _selectedIds.Count after every selection change.
    /// </summary>
    [ObservableProperty] private int _selectedCount;

    /// <summary>
    /// Ids with a translation or transcription in flight. Both operations share this set, so one
    /// message never runs two requests at once. It is locked because the async continuations may
    /// resume on other threads.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<long> _translatingIds = new();
    /// <summary>
    /// Only positive ids get in: EnterSelectionMode goes through CanForward, and ToggleSelection
    /// rejects ids at or below zero.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<long> _selectedIds = new();

    /// <summary>
    /// The route key's name and avatar show at once; LoadPeerInfoAsync later replaces them with
    /// stored values.
    /// </summary>
    public ChatViewModel(ChatRouteKey routeKey)
    {
        RouteKey = routeKey;
        IsGroup = routeKey.Type == 1;
        PeerName = routeKey.InitialName ?? "";
        PeerAvatar = routeKey.InitialAvatar;
    }

    /// <summary>
    /// The order matters. The self id is needed by every load, and peer info is loaded first
    /// because EnsurePrivateSessionAsync receives PeerName. The subscription is made before the
    /// first reload, so a change that lands meanwhile still triggers a reload.
    /// </summary>
    public async Task StartAsync()
    {
        ChatRepository.Shared.Start();
        var selfId = ChatRepository.Shared.CurrentSelfId();
        // With no signed-in user the spinner is dropped and nothing is subscribed or loaded.
        if (selfId is null) { IsLoading = false; return; }
        SelfId = selfId.Value;
        await LoadPeerInfoAsync();

        if (!_started)
        {
            _started = true;
            ChatRepository.Shared.Changed += OnRepositoryChanged;
        }

        if (IsGroup)
        {
            await ChatRepository.Shared.MarkGroupReadAsync(RouteKey.PeerId);
        }
        else
        {
            // PeerName here is the stored friend name if LoadPeerInfoAsync found one, otherwise
            // the route key's initial name or "".
            await ChatRepository.Shared.EnsurePrivateSessionAsync(RouteKey.PeerId, PeerName);
            await ChatRepository.Shared.MarkReadAsync(RouteKey.PeerId);
        }
        await ReloadMessagesAsync();
        await ReloadSessionTopAsync();
        // Reloads the recent page only to decide HasMore; Messages is filled by
        // ReloadMessagesAsync above.
        await FetchHistoryAsync();
    }

    /// <summary>
    /// Safe to call repeatedly; after it, MarkReadIfUnreadAsync stops marking messages read.
    /// </summary>
    public void Stop()
    {
        if (!_started) return;
        _started = false;
        ChatRepository.Shared.Changed -= OnRepositoryChanged;
    }

    private void OnRepositoryChanged()
    {
        // Each change starts its own thread-pool task, so the code raising Changed is not blocked;
        // errors are only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await ReloadMessagesAsync();
                // Reuses the session that ReloadSessionTopAsync already loaded to decide whether
                // unread messages need marking.
                await MarkReadIfUnreadAsync(await ReloadSessionTopAsync());
            }
            catch (Exception ex) { Console.WriteLine($"[ChatViewModel] OnRepositoryChanged error: {ex}"); }
        });
    }

    /// <summary>A message that arrives in the open chat is read at once, with the calls StartAsync uses.</summary>
    private async Task MarkReadIfUnreadAsync(ChatSessionRecord? session)
    {
        // Needs a non-null session with unreadCount above 0. A missing session, zero unread or a
        // stopped view does nothing.
        if (!_started || session is not { unreadCount: > 0 }) return;
        if (IsGroup) await ChatRepository.Shared.MarkGroupReadAsync(RouteKey.PeerId);
        else await ChatRepository.Shared.MarkReadAsync(RouteKey.PeerId);
    }

    private async Task ReloadMessagesAsync()
    {
        // Does nothing until StartAsync has set SelfId.
        if (SelfId == 0) return;
        try
        {
            List<UiMessage> items;
            if (IsGroup)
            {
                var records = await ChatRepository.Shared.LoadRecentGroupMessagesAsync(SelfId, RouteKey.PeerId, 50);
                // The smallest positive id in the recent page, skipping unsaved rows (id 0 or
                // below); an empty page gives 0.
                var from = records.Where(r => r.id > 0).Select(r => r.id).DefaultIfEmpty(0).Min();
                // Example: recent rows bottom out at id 900, paging reached 820 and _pagedCount is
                // 30. Up to 80 rows older than 900 are loaded, those with id 820 or above are
                // kept, and they go in front. If from is 0 or already at or below 820, nothing
                // extra is needed.
                if (_oldestPagedId > 0 && from > _oldestPagedId)
                    records.InsertRange(0, (await ChatRepository.Shared.LoadOlderGroupMessagesAsync(SelfId, RouteKey.PeerId, from, _pagedCount + 50)).Where(r => r.id >= _oldestPagedId));
                // Presence payloads are dropped after conversion so they never reach Messages.
                items = records.Select(UiMessage.From).Where(m => !IsPresenceNotification(m)).ToList();
            }
            else
            {
                var records = await ChatRepository.Shared.LoadRecentMessagesAsync(SelfId, RouteKey.PeerId, 50);
                var from = records.Where(r => r.id > 0).Select(r => r.id).DefaultIfEmpty(0).Min();
                if (_oldestPagedId > 0 && from > _oldestPagedId)
                    records.InsertRange(0, (await ChatRepository.Shared.LoadOlderMessagesAsync(SelfId, RouteKey.PeerId, from, _pagedCount + 50)).Where(r => r.id >= _oldestPagedId));
                items = records.Select(UiMessage.From).Where(m => !IsPresenceNotification(m)).ToList();
            }
            // Hands off to the UI thread when needed; IsLoading may be cleared before the posted
            // update runs.
            ReplaceMessages(items);
            IsLoading = false;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] ReloadMessages error: {ex}");
            IsLoading = false;
            // The existing Messages are left as they were and the error text is shown.
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Reconciles the authoritative message list into <see cref="Messages"/> in place,
    /// keyed by stable id: identical snapshots are a no-op, reordered/removed rows
    /// move/drop, and only genuinely new rows are inserted.
    /// Avoids the clear-all + full re-add rebuild that flashed/jumped the conversation to
    /// the latest message when a live incoming message triggered a reload.
    /// </summary>
    private void ReplaceMessages(List<UiMessage> items)
    {
        // Reposts itself with the same list and returns, so the collection is only touched on the
        // UI thread.
        if (!PrisalinDispatcher.IsOnUi) { PrisalinDispatcher.Post(() => ReplaceMessages(items)); return; }

        // Steady state: same rows in the same order (live highlight overlay + periodic
        // reloads with no change). Nothing to do — no clear, no jump.
        if (Messages.Count == items.Count)
        {
            var unchanged = true;
            for (var i = 0; i < items.Count; i++)
            {
                if (!Messages[i].Equals(items[i])) { unchanged = false; break; }
            }
            if (unchanged) return;
        }

        // The StableIds of the new snapshot decide which existing rows survive.
        var stableKeys = new HashSet<string>(items.Select(m => m.StableId));
        // Remove rows that are gone, keeping the survivors (and their scroll position).
        for (var i = Messages.Count - 1; i >= 0; i--)
        {
            if (!stableKeys.Contains(Messages[i].StableId)) Messages.RemoveAt(i);
        }

        // Bring each item to position i by reusing the existing instance when its
        // stableKey already matches, otherwise moving/refreshing/inserting.
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            // Same row already in place: it is replaced only when Equals reports a difference,
            // otherwise the existing instance stays.
            if (i < Messages.Count && Messages[i].StableId == item.StableId)
            {
                if (!Messages[i].Equals(item)) Messages[i] = item;
                continue;
            }

            // Only later positions are searched, since positions before i already match items.
            var from = -1;
            for (var j = i + 1; j < Messages.Count; j++)
                if (Messages[j].StableId == item.StableId) { from = j; break; }

            if (from >= 0)
            {
                var existing = Messages[from];
                Messages.RemoveAt(from);
                // Moves the row up to i, keeping the old instance when it is equal. Example:
                // Messages [A,B,C] and items [A,C,B]. At i=1, C is found at 2 and moved to 1,
                // giving [A,C,B]; at i=2, B already matches.
                Messages.Insert(i, existing.Equals(item) ? existing : item);
            }
            else
            {
                // No existing row has this StableId, so it is a new message.
                Messages.Insert(i, item);
            }
        }

        // Drop any tail left over (defensive; counts already match after the above).
        while (Messages.Count > items.Count) Messages.RemoveAt(Messages.Count - 1);
    }

    /// <summary>Reads the session's pin; returns the session so a change handler need not load it again.</summary>
    private async Task<ChatSessionRecord?> ReloadSessionTopAsync()
    {
        // Returns null without loading when no user is known yet.
        if (SelfId == 0) return null;
        try
        {
            var session = await ChatRepository.Shared.LoadSessionAsync(SelfId, RouteKey.PeerId, RouteKey.Type);
            // A missing session counts as not pinned.
            IsTop = session?.isTop ?? false;
            return session;
        }
        catch (Exception ex) { Console.WriteLine($"[ChatViewModel] ReloadSessionTop error: {ex}"); }
        return null;
    }

    /// <summary>Online-status JSON payloads are hidden from the conversation.</summary>
    private static bool IsPresenceNotification(UiMessage msg)
    {
        var content = msg.Content;
        // All three tests must hold. {"userId":5,"online":true} is hidden, while a text that
        // mentions "online" but does not start with { stays visible.
        return content.Contains("\"online\"") && content.Contains("\"userId\"") && content.StartsWith("{");
    }

    // ---- Commands ----

    [RelayCommand]
    private async Task ToggleTopAsync()
    {
        // The target is read from the current IsTop and nothing is set here, so the pin shows once
        // ReloadSessionTopAsync runs again.
        var target = !IsTop;
        try
        {
            await ChatRepository.Shared.ToggleSessionTopAsync(RouteKey.PeerId, RouteKey.Type, target);
        }
        catch (Exception ex) { Console.WriteLine($"[ChatViewModel] toggleTop error: {ex}"); }
    }

    [RelayCommand]
    private async Task ToggleDndAsync()
    {
        var target = !IsDnd;
        // The UI flips before the network call and flips back in the catch if it throws.
        IsDnd = target; // optimistic
        try
        {
            if (IsGroup)
            {
                // For groups the server is updated first. If that throws, the local flag is not
                // written and IsDnd is reverted.
                await GroupApi.SetGroupDndAsync(ApiClient.Shared, new GroupDndRequest
                {
                    groupId = RouteKey.PeerId, isDnd = target,
                });
                await ChatRepository.Shared.SetGroupDndLocalAsync(RouteKey.PeerId, target);
            }
            else
                await FriendRepository.Shared.SetDndAsync(RouteKey.PeerId, target);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] toggleDnd error: {ex}");
            // Restores the value held before the toggle.
            IsDnd = !target;
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Failures are only logged; ErrorMessage is not set.
    /// </summary>
    [RelayCommand]
    private async Task ClearMessagesAsync()
    {
        try
        {
            if (IsGroup) await ChatRepository.Shared.ClearGroupMessagesAsync(RouteKey.PeerId);
            else await ChatRepository.Shared.ClearPrivateMessagesAsync(RouteKey.PeerId);
        }
        catch (Exception ex) { Console.WriteLine($"[ChatViewModel] clearMessages error: {ex}"); }
    }

    // ---- Message menu ----

    /// <summary>Copy is offered for non-empty text messages only.</summary>
    public bool CanCopy(UiMessage msg) => msg.Type == MessageType.Text && msg.Content.Length > 0;

    /// <summary>
    /// Only the user's own persisted messages qualify, not recall, tip or call records, and only
    /// within 120_000 ms of SendTime. Example: sent 90 s ago gives 90_000, so recall is allowed; at
    /// 121 s it is refused.
    /// </summary>
    public bool CanRecall(UiMessage msg)
    {
        if (!msg.IsSelf || msg.Id <= 0) return false;
        if (msg.Type is MessageType.Recall or MessageType.TipText or MessageType.ActRtVoice or MessageType.ActRtVideo) return false;
        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - msg.SendTime <= 120_000L;
    }

    public async Task RecallAsync(UiMessage msg)
    {
        try
        {
            bool ok = IsGroup
                ? await ChatRepository.Shared.RecallGroupMessageAsync(msg.Id, RouteKey.PeerId)
                : await ChatRepository.Shared.RecallPrivateMessageAsync(msg.Id);
            // A false result without an exception still shows a fixed failure text.
            if (!ok) ErrorMessage = "撤回失败";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] recall error: {ex}");
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Failures are only logged; ErrorMessage is not set.
    /// </summary>
    public async Task DeleteLocalAsync(UiMessage msg)
    {
        try
        {
            if (IsGroup) await ChatRepository.Shared.DeleteLocalGroupAsync(msg.Id);
            else await ChatRepository.Shared.DeleteLocalPrivateAsync(msg.Id);
        }
        catch (Exception ex) { Console.WriteLine($"[ChatViewModel] deleteLocal error: {ex}"); }
    }

    [RelayCommand]
    private async Task SendTextAsync()
    {
        // Whitespace-only input is ignored and leaves the input and quote untouched.
        var text = InputText.Trim();
        if (text.Length == 0) return;
        // The input and quote are cleared before the await, so the box empties at once and stays
        // empty even if the send fails.
        InputText = "";
        IsSending = true;
        // The id and preview are captured before Quoting is cleared below.
        var quotedId = Quoting?.Id;
        var quotedPreview = Quoting is { } q ? QuotePreviewText(q) : null;
        Quoting = null;
        try
        {
            if (IsGroup) await ChatRepository.Shared.SendGroupTextAsync(RouteKey.PeerId, text, null, quotedId, quotedPreview);
            else await ChatRepository.Shared.SendTextAsync(RouteKey.PeerId, text, quotedId, quotedPreview);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] sendText error: {ex}");
            ErrorMessage = ex.Message;
        }
        finally { IsSending = false; }
    }

    /// <summary>Sets or clears the message being quoted in the next text send.</summary>
    public void SetQuote(UiMessage msg) => Quoting = msg;
    public void ClearQuote() => Quoting = null;

    /// <summary>Pre-rendered quote preview.</summary>
    public string QuotePreviewText(UiMessage msg) => msg.Type switch
    {
        MessageType.Text => msg.Content.Length <= 60 ? msg.Content : msg.Content[..60],
        MessageType.Image => "[图片]",
        MessageType.File => "[文件]",
        MessageType.Voice => "[语音]",
        MessageType.Video => "[视频]",
        MessageType.Sticker => "[表情]",
        _ => "[消息]",
    };

    /// <summary>Any persisted message can be forwarded except the types 10, 21, 40 and 41.</summary>
    public bool CanForward(UiMessage msg)
    {
        // Unsaved rows (id 0 or below) cannot be forwarded.
        if (msg.Id <= 0) return false;
        return msg.Type is not (MessageType.Recall or MessageType.TipText or MessageType.ActRtVoice or MessageType.ActRtVideo);
    }

    /// <summary>Re-sends to another conversation.</summary>
    public async Task ForwardAsync(UiMessage msg, long toPeerId, int type)
    {
        try
        {
            // A refused send comes back as null; it fails like an error, so the page reports it.
            object? sent;
            // Type 1 forwards to a group; any other value forwards to a private chat. Only the
            // message type and content are re-sent.
            if (type == 1)
            {
                sent = await ChatRepository.Shared.ForwardGroupAsync(toPeerId, msg.Type, msg.Content);
            }
            else
            {
                sent = await ChatRepository.Shared.ForwardPrivateAsync(toPeerId, msg.Type, msg.Content);
            }
            if (sent is null) throw new InvalidOperationException("转发失败");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] forward error: {ex}");
            ErrorMessage = ex.Message;
            // Unlike the send methods, the error is rethrown so the caller learns the forward
            // failed.
            throw;
        }
    }

    /// <summary>
    /// Same test as CanCopy: non-empty text only.
    /// </summary>
    public bool CanTranslate(UiMessage msg) => msg.Type == MessageType.Text && msg.Content.Length > 0;

    /// <summary>
    /// Only persisted voice messages, since the server transcribes by message id.
    /// </summary>
    public bool CanTranscribe(UiMessage msg) => msg.Type == MessageType.Voice && msg.Id > 0;

    public bool IsTranslating(long messageId)
    {
        lock (_translatingIds) return _translatingIds.Contains(messageId);
    }

    /// <summary>
    /// If a translation is already shown, this call clears it on screen and in storage instead,
    /// without checking whether a request is in flight.
    /// </summary>
    public async Task ToggleTranslateAsync(UiMessage msg)
    {
        if (!string.IsNullOrEmpty(msg.TranslatedContent))
        {
            ApplyTranslatedContent(msg.Id, null);
            try { await ChatRepository.Shared.UpdateTranslatedContentAsync(msg.Id, IsGroup, null); }
            catch (Exception ex) { Console.WriteLine($"[ChatViewModel] clear translation error: {ex}"); }
            return;
        }
        // Add returns false when this id is already being translated or transcribed, so a second
        // tap does nothing.
        lock (_translatingIds) { if (!_translatingIds.Add(msg.Id)) return; }
        try
        {
            // Prefer server-side translate (handles target lang + already-in-target check).
            var translated = await TranslationManager.TranslateViaServerAsync(msg.Id, IsGroup, msg.Content);
            // An empty result stores nothing; the finally block still frees the id.
            if (translated.Length == 0) { ErrorMessage = "无需翻译（原文已是目标语言）或译文为空"; return; }
            // The screen updates before persisting. If the save throws, the translation stays
            // visible and the error is shown.
            ApplyTranslatedContent(msg.Id, translated);
            await ChatRepository.Shared.UpdateTranslatedContentAsync(msg.Id, IsGroup, translated);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] translate error: {ex}");
            ErrorMessage = ex.Message;
        }
        finally
        {
            lock (_translatingIds) _translatingIds.Remove(msg.Id);
        }
    }

    /// <summary>
    /// The same in-flight set as translation prevents concurrent requests for one message. The
    /// scope argument is 2 for groups and 1 for private chats.
    /// </summary>
    public async Task TranscribeVoiceAsync(UiMessage msg)
    {
        lock (_translatingIds) { if (!_translatingIds.Add(msg.Id)) return; }
        try
        {
            var resp = await MessageApi.TranscribeAudioAsync(
                ApiClient.Shared, msg.Id, IsGroup ? 2 : 1, TranslationManager.TargetLanguageCode);
            // A null transcription is treated as empty.
            var text = (resp.transcribedText?.Trim() ?? "");
            if (text.Length == 0)
            {
                ErrorMessage = "未识别到语音内容";
                return;
            }
            // A translation, when the server says one is needed, goes on a second line. Example:
            // "hello" becomes "hello\n" plus the trimmed translated text.
            if (resp.needsTranslation == true && !string.IsNullOrWhiteSpace(resp.translatedText))
                text += "\n" + resp.translatedText.Trim();
            ApplyTranslatedContent(msg.Id, text);
            await ChatRepository.Shared.UpdateTranslatedContentAsync(msg.Id, IsGroup, text);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] transcribe error: {ex}");
            ErrorMessage = ex.Message;
        }
        finally
        {
            lock (_translatingIds) _translatingIds.Remove(msg.Id);
        }
    }

    /// <summary>
    /// Replaces the first row with this id by a copy carrying the new text; null clears it, and no
    /// match does nothing.
    /// </summary>
    private void ApplyTranslatedContent(long messageId, string? text)
    {
        if (!PrisalinDispatcher.IsOnUi) { PrisalinDispatcher.Post(() => ApplyTranslatedContent(messageId, text)); return; }
        for (var i = 0; i < Messages.Count; i++)
        {
            if (Messages[i].Id == messageId)
            {
                Messages[i] = Messages[i] with { TranslatedContent = text };
                return;
            }
        }
    }

    // ---- Multi-select ----

    public event Action? SelectionChanged;

    /// <summary>
    /// Reads the set without a lock, unlike _translatingIds.
    /// </summary>
    public bool IsSelected(long messageId) => _selectedIds.Contains(messageId);

    /// <summary>
    /// Selection restarts empty, and the first message is added only if it can be forwarded.
    /// SelectionChanged fires after the count and mode are updated.
    /// </summary>
    public void EnterSelectionMode(UiMessage initial)
    {
        _selectedIds.Clear();
        if (CanForward(initial)) _selectedIds.Add(initial.Id);
        SelectedCount = _selectedIds.Count;
        IsSelectionMode = true;
        SelectionChanged?.Invoke();
    }

    public void ExitSelectionMode()
    {
        _selectedIds.Clear();
        SelectedCount = 0;
        IsSelectionMode = false;
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Remove returns false when the id was absent, and then it is added, so each call flips
    /// membership. CanForward is not checked here.
    /// </summary>
    public void ToggleSelection(UiMessage msg)
    {
        if (msg.Id <= 0) return;
        if (!_selectedIds.Remove(msg.Id)) _selectedIds.Add(msg.Id);
        SelectedCount = _selectedIds.Count;
        SelectionChanged?.Invoke();
    }

    /// <summary>Forwards all selected (forwardable) messages in chronological order to one
    /// target; exits selection mode afterward.</summary>
    public async Task ForwardSelectedAsync(long toPeerId, int type)
    {
        // Only selected ids still present in Messages are forwarded, oldest SendTime first, and
        // non-forwardable ones are filtered out.
        var ordered = Messages
            .Where(m => _selectedIds.Contains(m.Id) && CanForward(m))
            .OrderBy(m => m.SendTime)
            .ToList();
        string? failure = null;
        foreach (var msg in ordered)
        {
            // Each item fails on its own. One error does not stop the rest, and ErrorMessage keeps
            // the last error, which the page is then told of.
            try
            {
                object? sent = type == 1
                    ? await ChatRepository.Shared.ForwardGroupAsync(toPeerId, msg.Type, msg.Content)
                    : await ChatRepository.Shared.ForwardPrivateAsync(toPeerId, msg.Type, msg.Content);
                if (sent is null) throw new InvalidOperationException("转发失败");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ChatViewModel] batch forward error: {ex}");
                // failure keeps the last error's text for the exception thrown after the loop.
                ErrorMessage = failure = ex.Message;
            }
        }
        // Selection mode ends even when some forwards failed, before the error is raised.
        ExitSelectionMode();
        // One exception carries the last failure; the earlier ones were only logged.
        if (failure is not null) throw new InvalidOperationException(failure);
    }

    /// <summary>Deletes all selected messages locally and exits selection mode.</summary>
    public async Task DeleteSelectedAsync()
    {
        // Iterates a copy because ExitSelectionMode clears the set. Every selected id is deleted,
        // forwardable or not, and failures are only logged.
        foreach (var id in _selectedIds.ToList())
        {
            try
            {
                if (IsGroup) await ChatRepository.Shared.DeleteLocalGroupAsync(id);
                else await ChatRepository.Shared.DeleteLocalPrivateAsync(id);
            }
            catch (Exception ex) { Console.WriteLine($"[ChatViewModel] batch delete error: {ex}"); }
        }
        ExitSelectionMode();
    }

    // ---- Sending rich content ----

    /// <summary>Sends a sticker to this conversation.</summary>
    public async Task SendStickerAsync(StickerContent sticker)
    {
        try
        {
            if (IsGroup) await ChatRepository.Shared.SendGroupStickerAsync(RouteKey.PeerId, sticker);
            else await ChatRepository.Shared.SendStickerAsync(RouteKey.PeerId, sticker);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] sendSticker error: {ex}");
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// Like the other send methods, this picks the group or private repository call and reports
    /// failures through ErrorMessage instead of throwing.
    /// </summary>
    public async Task SendImageAsync(string localFilePath, byte[] imageData, int width, int height)
    {
        try
        {
            if (IsGroup) await ChatRepository.Shared.SendGroupImageAsync(RouteKey.PeerId, localFilePath, imageData, width, height);
            else await ChatRepository.Shared.SendImageAsync(RouteKey.PeerId, localFilePath, imageData, width, height);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] sendImage error: {ex}");
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// mime defaults to the generic binary type when the caller gives none.
    /// </summary>
    public async Task SendFileAsync(string localFilePath, string displayName, long fileSize, string mime = "application/octet-stream")
    {
        try
        {
            if (IsGroup) await ChatRepository.Shared.SendGroupFileAsync(RouteKey.PeerId, localFilePath, displayName, fileSize, mime);
            else await ChatRepository.Shared.SendFileAsync(RouteKey.PeerId, localFilePath, displayName, fileSize, mime);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] sendFile error: {ex}");
            ErrorMessage = ex.Message;
        }
    }

    public async Task SendVoiceAsync(string localFilePath, int durationSec)
    {
        try
        {
            if (IsGroup) await ChatRepository.Shared.SendGroupVoiceAsync(RouteKey.PeerId, localFilePath, durationSec);
            else await ChatRepository.Shared.SendVoiceAsync(RouteKey.PeerId, localFilePath, durationSec);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] sendVoice error: {ex}");
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// The cover path may be null, and width and height default to 0; all are passed straight to
    /// the repository.
    /// </summary>
    public async Task SendVideoAsync(string videoFilePath, string? coverFilePath = null, int width = 0, int height = 0)
    {
        try
        {
            if (IsGroup) await ChatRepository.Shared.SendGroupVideoAsync(RouteKey.PeerId, videoFilePath, coverFilePath, width, height);
            else await ChatRepository.Shared.SendVideoAsync(RouteKey.PeerId, videoFilePath, coverFilePath, width, height);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] sendVideo error: {ex}");
            ErrorMessage = ex.Message;
        }
    }

    public async Task SendAppCardAsync(AppVo app)
    {
        try
        {
            // In private chats, app cards of a non-zero type are authorized for the
            // recipient before sending, so the peer can open them immediately.
            var selfId = ChatRepository.Shared.CurrentSelfId();
            // Authorization happens only in a private chat, for a non-zero app type with an id and
            // a signed-in user. If it throws, the card is not sent.
            if (!IsGroup && app.type != 0 && app.id is { } appId && selfId is { } uid)
                await AppApi.AuthorizeAppAsync(ApiClient.Shared, uid, RouteKey.PeerId, appId);

            if (IsGroup) await ChatRepository.Shared.SendGroupAppCardAsync(RouteKey.PeerId, app);
            else await ChatRepository.Shared.SendAppCardAsync(RouteKey.PeerId, app);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] sendAppCard error: {ex}");
            ErrorMessage = ex.Message;
        }
    }

    public async Task SendTransferAsync(decimal amount, string remark)
    {
        try
        {
            // The wallet call runs first and returns the card content; if it throws, no card is
            // sent.
            var content = await WalletApi.TransferInitiateAsync(ApiClient.Shared, RouteKey.PeerId, amount);
            // A blank remark leaves whatever remark the server returned.
            if (!string.IsNullOrWhiteSpace(remark)) content.remark = remark;
            await ChatRepository.Shared.SendTransferCardAsync(RouteKey.PeerId, content);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatViewModel] sendTransfer error: {ex}");
            ErrorMessage = ex.Message;
        }
    }

    // ---- History & paging ----

    public async Task FetchHistoryAsync()
    {
        // Uses the repository's current user rather than SelfId, and returns quietly when there is
        // none.
        if (Chat.CurrentSelfId() is not { } selfId) return;
        try
        {
            if (IsGroup)
            {
                var page = await ChatRepository.Shared.LoadRecentGroupMessagesAsync(selfId, RouteKey.PeerId, 50);
                // A full page of 50 or more means older rows may exist.
                HasMore = page.Count >= 50;
            }
            else
            {
                var page = await ChatRepository.Shared.LoadRecentMessagesAsync(selfId, RouteKey.PeerId, 50);
                HasMore = page.Count >= 50;
            }
        }
        catch (Exception ex) { Console.WriteLine($"[ChatViewModel] fetchHistory error: {ex}"); }
    }

    public async Task LoadMoreAsync()
    {
        // Nothing to anchor on when the list is empty or no user is known.
        if (SelfId == 0 || Messages.Count == 0) return;
        // Pages from the smallest positive id on screen; if every row is unsaved the anchor is 0
        // and nothing loads.
        var oldestId = Messages.Where(m => m.Id > 0).Select(m => m.Id).DefaultIfEmpty(0).Min();
        if (oldestId <= 0) return;

        try
        {
            List<UiMessage> older;
            if (IsGroup)
            {
                var page = await ChatRepository.Shared.LoadOlderGroupMessagesAsync(SelfId, RouteKey.PeerId, oldestId, 30);
                older = page.Select(UiMessage.From).Where(m => !IsPresenceNotification(m)).ToList();
            }
            else
            {
                var page = await ChatRepository.Shared.LoadOlderMessagesAsync(SelfId, RouteKey.PeerId, oldestId, 30);
                older = page.Select(UiMessage.From).Where(m => !IsPresenceNotification(m)).ToList();
            }
            // Counted after presence rows are filtered out; a full page of 30 sets HasMore.
            HasMore = older.Count >= 30;
            var oldestPaged = older.Where(m => m.Id > 0).Select(m => m.Id).DefaultIfEmpty(0).Min();
            // Records the deepest row reached so ReloadMessagesAsync keeps paged rows. Example: a
            // page reaching id 820 with 30 rows sets _oldestPagedId to 820 and adds 30 to
            // _pagedCount.
            if (oldestPaged > 0) { _oldestPagedId = oldestPaged; _pagedCount += older.Count; }
            PrependMessages(older);
        }
        catch (Exception ex) { Console.WriteLine($"[ChatViewModel] loadMore error: {ex}"); }
    }

    /// <summary>
    /// Example: older [a,b,c] is inserted as c, then b, then a at index 0, giving
    /// [a,b,c,…existing].
    /// </summary>
    private void PrependMessages(List<UiMessage> older)
    {
        if (!PrisalinDispatcher.IsOnUi) { PrisalinDispatcher.Post(() => PrependMessages(older)); return; }
        // Insert at 0, preserving order so [oldest…newest] stays chronological.
        for (var i = older.Count - 1; i >= 0; i--) Messages.Insert(0, older[i]);
    }

    /// <summary>Copies the given message's text to the system clipboard. The actual
    /// clipboard write is provided by the platform layer (it is unavailable in
    /// <c>Prisalin.Core</c>); when no provider is wired this is a no-op.</summary>
    public void CopyMessage(UiMessage msg)
    {
        // The delegate is read once so it cannot change between the check and the call.
        var copy = CopyToClipboard;
        if (copy is not null) { copy(msg.Content); return; }
        Console.WriteLine("[ChatViewModel] CopyToClipboard not wired; cannot copy.");
    }

    // ---- Helpers ----

    private async Task LoadPeerInfoAsync()
    {
        // Without a signed-in user the route key's name and avatar stay.
        if (Chat.CurrentSelfId() is not { } selfId) return;
        try
        {
            if (IsGroup)
            {
                var group = await ChatRepository.Shared.LoadGroupAsync(selfId, RouteKey.PeerId);
                if (group is not null)
                {
                    // An empty group name keeps the current name. For friends, displayName is
                    // applied as it is.
                    if (group.name.Length > 0) PeerName = group.name;
                    PeerAvatar = group.avatarURL;
                    IsDnd = group.isDnd;
                }
            }
            else
            {
                var friend = await FriendRepository.Shared.FindOneAsync(selfId, RouteKey.PeerId);
                if (friend is not null)
                {
                    PeerName = friend.displayName;
                    PeerAvatar = friend.avatarURL;
                    IsDnd = friend.isDnd;
                }
            }
        }
        catch (Exception ex) { Console.WriteLine($"[ChatViewModel] loadPeerInfo error: {ex}"); }
    }
}
