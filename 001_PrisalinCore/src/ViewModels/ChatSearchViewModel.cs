/*
 * Runs a debounced global search across friends, groups and stored private and group messages, and
 * exposes the results as a flat list of header and entry rows. Search cancels any pending run and
 * starts RunAsync, which waits 220 ms, queries the repositories one after another and hands the
 * results to BuildRowsAsync. The finished rows are published to Rows on the dispatcher, together
 * with IsSearching and IsEmpty. The field _cts holds the token of the latest search, so only the
 * newest query can replace the rows. Clear and an empty query cancel that token.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Data;
using Prisalin.Core.Database;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 全局聊天搜索ViewModel - 支持联系人、群聊和消息内容检索
/// </summary>
public sealed partial class ChatSearchViewModel : PrisalinViewModel
{
    private const string Tag = "[ChatSearchVM]";

    private readonly FriendRepository _friends = FriendRepository.Shared;
    private readonly ChatRepository _chat = ChatRepository.Shared;
    private readonly TokenStore _tokens = TokenStore.Shared;

    /// <summary>
    /// 搜索结果行集合
    /// </summary>
    public ObservableCollection<ChatSearchRow> Rows { get; } = new();

    /// <summary>
    /// 是否正在搜索中
    /// </summary>
    [ObservableProperty]
    private bool _isSearching;

    /// <summary>
    /// 搜索结果是否为空
    /// </summary>
    [ObservableProperty]
    private bool _isEmpty;

    /// <summary>
    /// 防抖取消令牌源
    /// </summary>
    private CancellationTokenSource _cts;

    /// <summary>
    /// 执行搜索（带220ms防抖）
    /// </summary>
    /// <param name="raw">原始搜索输入</param>
    public void Search(string raw)
    {
        // Null input counts as empty, and the pending run is cancelled first so that a stale run
        // cannot later overwrite the cleared rows.
        var q = (raw ?? "").Trim();
        _cts?.Cancel();
        if (q.Length == 0)
        {
            ClearRows();
            IsSearching = false;
            IsEmpty = false;
            return;
        }

        // Each query gets its own token source, so a later cancel through _cts stops only this run
        // and never a newer one.
        var cts = new CancellationTokenSource();
        _cts = cts;
        IsSearching = true;
        IsEmpty = false;
        // 防抖220ms避免每次按键都查数据库
        _ = RunAsync(q, cts.Token);
    }

    /// <summary>
    /// 清除搜索状态和结果
    /// </summary>
    public void Clear()
    {
        _cts?.Cancel();
        ClearRows();
        IsSearching = false;
        IsEmpty = false;
    }

    /// <summary>
    /// 异步执行跨表搜索并构建结果行
    /// </summary>
    private async Task RunAsync(string query, CancellationToken ct)
    {
        try
        {
            // If a newer keystroke cancels during this wait, Delay throws
            // OperationCanceledException, which is swallowed below, so only the last input in a
            // 220 ms burst reaches the database.
            await Task.Delay(220, ct);
            if (ct.IsCancellationRequested) return;

            var selfId = _tokens.UserId();
            // Without a user id the spinner stops, but rows from an earlier search stay on screen.
            if (selfId is not long currentUserId)
            {
                PrisalinDispatcher.Post(() => IsSearching = false);
                return;
            }

            var friends = await _friends.SearchFriendsAsync(currentUserId, query, 30);
            var groups = await _chat.SearchGroupsAsync(currentUserId, query, 30);
            // 私聊和群聊的消息搜索量更大，设置结果上限
            var privateMsgs = await _chat.SearchPrivateMessagesAsync(currentUserId, query, 300);
            var groupMsgs = await _chat.SearchGroupMessagesAsync(currentUserId, query, 300);
            // Cancellation is checked only after all four queries, so a cancel that arrives
            // mid-query lets the remaining queries run and then discards their results.
            if (ct.IsCancellationRequested) return;

            var rows = await BuildRowsAsync(currentUserId, friends, groups, privateMsgs, groupMsgs);
            if (ct.IsCancellationRequested) return;

            PrisalinDispatcher.Post(() =>
            {
                // The token is checked again on the UI thread because a newer Search may cancel it
                // after this post was queued.
                if (ct.IsCancellationRequested) return;
                Rows.Clear();
                foreach (var row in rows) Rows.Add(row);
                IsSearching = false;
                IsEmpty = rows.Count == 0;
            });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Console.WriteLine($"{Tag} search error: {ex}");
            PrisalinDispatcher.Post(() =>
            {
                IsSearching = false;
                // On failure, IsEmpty reflects whatever rows are still shown from a previous
                // search.
                IsEmpty = Rows.Count == 0;
            });
        }
    }

    /// <summary>
    /// 将搜索结果构建为按分组排列的结果行
    /// </summary>
    private async Task<List<ChatSearchRow>> BuildRowsAsync(
        long selfId,
        List<FriendRecord> friends,
        List<GroupRecord> groups,
        List<PrivateMessageRecord> privateMsgs,
        List<GroupMessageRecord> groupMsgs)
    {
        var rows = new List<ChatSearchRow>();
        // Sections come in the fixed order contacts, groups, chat records, and each header is
        // added only when its section has entries.
        if (friends.Count > 0)
        {
            rows.Add(Header("联系人"));
            foreach (var f in friends)
                rows.Add(new ChatSearchRow
                {
                    Title = f.displayName, AvatarUrl = f.avatarURL, AvatarName = f.displayName,
                    PeerId = f.friendId, Type = 0
                });
        }
        if (groups.Count > 0)
        {
            rows.Add(Header("群聊"));
            foreach (var g in groups)
                rows.Add(new ChatSearchRow
                {
                    Title = g.name, AvatarUrl = g.avatarURL, AvatarName = g.name,
                    PeerId = g.groupId, Type = 1
                });
        }

        // 按好友/群分组匹配消息，单条匹配直接显示明细，多条显示数量
        var msgRows = new List<ChatSearchRow>();
        // Matches are collapsed per peer: three hits from peer 42 give one row with the subtitle
        // "3 条相关记录", while a single hit shows its content. Each peer costs one sequential friend
        // lookup, and an unknown peer falls back to its id as the title.
        foreach (var g in privateMsgs.GroupBy(m => m.peerId))
        {
            var msgs = g.ToList();
            var friend = await _friends.FindOneAsync(selfId, g.Key);
            var title = friend?.displayName ?? $"{g.Key}";
            var multi = msgs.Count > 1;
            msgRows.Add(new ChatSearchRow
            {
                Title = title, AvatarUrl = friend?.avatarURL, AvatarName = title, PeerId = g.Key, Type = 0,
                Subtitle = multi ? $"{msgs.Count} 条相关记录" : msgs[0].content ?? ""
            });
        }
        foreach (var g in groupMsgs.GroupBy(m => m.groupId))
        {
            var msgs = g.ToList();
            var group = await _chat.LoadGroupAsync(selfId, g.Key);
            var title = group?.name ?? $"{g.Key}";
            var multi = msgs.Count > 1;
            var first = msgs[0];
            // For a single group hit, the sender's nickname prefixes the content as "Nick: text".
            // Without a nickname, only the content is shown.
            var sub = string.IsNullOrEmpty(first.sendNickName)
                ? (first.content ?? "")
                : first.sendNickName + ": " + first.content;
            msgRows.Add(new ChatSearchRow
            {
                Title = title, AvatarUrl = group?.avatarURL, AvatarName = title, PeerId = g.Key, Type = 1,
                Subtitle = multi ? $"{msgs.Count} 条相关记录" : sub
            });
        }
        // The header is added after both loops, so it is skipped when no conversation matched.
        if (msgRows.Count > 0)
        {
            rows.Add(Header("聊天记录"));
            rows.AddRange(msgRows);
        }
        return rows;
    }

    /// <summary>
    /// 创建分组标题行
    /// </summary>
    private static ChatSearchRow Header(string title) => new() { IsHeader = true, Title = title };

    /// <summary>
    /// 清除所有搜索结果行
    /// </summary>
    private void ClearRows()
    {
        // The guard avoids raising a Reset notification when the list is already empty.
        if (Rows.Count > 0) Rows.Clear();
    }
}
