using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Data;
using Prisalin.Core.Database;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 会话列表行：会话记录 + 好友/群的显示信息。
/// </summary>
public sealed class ChatListItem
{
    public ChatSessionRecord Session { get; init; } = new();
    public string DisplayName { get; init; } = "";
    public string? AvatarUrl { get; init; }
    public bool IsDnd { get; init; }
    public bool IsTop => Session.isTop;
}

/// <summary>
/// 会话列表ViewModel：启动聊天引擎，从本地库加载会话，随 ChatRepository.Changed 刷新；置顶在前，再按最后消息时间。
/// </summary>
public sealed partial class ChatListViewModel : PrisalinViewModel
{
    private readonly ChatRepository _chat = ChatRepository.Shared;
    private readonly FriendRepository _friends = FriendRepository.Shared;
    private bool _started;
    private int _reloadSeq;
    // Private-chat peers missing from the friend table that already had their sync in this start.
    private readonly HashSet<long> _syncedUnknownPeers = new();

    public ObservableCollection<ChatListItem> Items { get; } = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    public async Task StartAsync()
    {
        if (!_started)
        {
            _started = true;
            _chat.Changed += OnChanged;
            _friends.Changed += OnChanged;
            lock (_syncedUnknownPeers) _syncedUnknownPeers.Clear();
            _chat.Start();
        }
        IsLoading = true;
        await ReloadAsync();
        IsLoading = false;
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        _chat.Changed -= OnChanged;
        _friends.Changed -= OnChanged;
    }

    private void OnChanged() => _ = ReloadAsync();

    private async Task ReloadAsync()
    {
        // Only the latest reload is shown, so a slower earlier one cannot put back an older list.
        var seq = Interlocked.Increment(ref _reloadSeq);
        try
        {
            if (TokenStore.Shared.UserId() is not { } selfId) return;
            var sessions = await _chat.LoadSessionsAsync(selfId);
            var friends = (await _friends.LoadFriendsAsync(selfId)).ToDictionary(f => f.friendId);
            var groups = (await _chat.LoadGroupsAsync(selfId)).ToDictionary(g => g.groupId);
            // Names, mute icons and notifications read the friend table, which Contacts alone would
            // otherwise fill: a private chat with a peer not in it forces a sync, once per peer and start,
            // so a chat with a former friend does not sync on every reload.
            bool unknownPeer;
            lock (_syncedUnknownPeers)
                unknownPeer = sessions.Count(s => s.type != 1 && !friends.ContainsKey(s.peerId) && _syncedUnknownPeers.Add(s.peerId)) > 0;
            if (unknownPeer) _ = _friends.ForceSyncAsync();
            // LoadSessionsAsync already orders pinned first, then by last send time.
            var items = sessions
                .Select(s =>
                {
                    if (s.type == 1)
                    {
                        groups.TryGetValue(s.peerId, out var g);
                        return new ChatListItem { Session = s, DisplayName = g?.name ?? s.peerName ?? $"{s.peerId}", AvatarUrl = g?.avatarURL, IsDnd = g?.isDnd ?? false };
                    }
                    friends.TryGetValue(s.peerId, out var f);
                    return new ChatListItem { Session = s, DisplayName = f?.displayName ?? s.peerName ?? $"{s.peerId}", AvatarUrl = f?.avatarURL, IsDnd = f?.isDnd ?? false };
                })
                .ToList();
            PrisalinDispatcher.Post(() =>
            {
                if (seq != Volatile.Read(ref _reloadSeq)) return;
                Items.Clear();
                foreach (var i in items) Items.Add(i);
                ErrorMessage = null;
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatListViewModel] reload error: {ex}");
            PrisalinDispatcher.Post(() => ErrorMessage = ex.Message);
        }
    }
}
