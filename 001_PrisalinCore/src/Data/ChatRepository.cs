/*
 * Keeps a per-user SQLite copy of chat sessions, private and group messages, groups, members and
 * sync watermarks, and feeds it from REST calls and from WebSocket frames. Every database step
 * opens its own connection under one SemaphoreSlim gate, so steps run one at a time, and Changed
 * or MessageReceived is raised after the step, outside the gate. An outgoing message is first
 * written as a row with a negative id and a fresh tmpId, then replaced when the server's copy
 * comes back with the same tmpId, or marked failed. Start must run first: it starts the frame loop
 * and, on each WebSocket authentication, catches up offline private messages, the group list and
 * offline group messages in that order, then releases AwaitInitialSyncAsync callers.
 */
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace Prisalin.Core.Data;

// 聊天数据仓库:SQLite 单一真相源 + 与服务端消息协议的交互。

public sealed class ChatRepository
{
    /// <summary>
    /// The constructor is private, so Shared is the only instance and the gates, the cancellation
    /// source and the waiter list below are shared by the whole process.
    /// </summary>
    private ChatRepository() {}

    /// <summary>
    /// Single instance used by every caller; all state on it is process-wide.
    /// </summary>
    public static readonly ChatRepository Shared = new();

    /// <summary>
    /// A null naming policy keeps the C# property names as JSON keys, both for the stored mention
    /// lists and for the pinned-message JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = null };
    /// <summary>
    /// Guards _started and _cts together, so concurrent Start and Stop calls see one consistent
    /// pair.
    /// </summary>
    private readonly object _lifeGate = new();
    /// <summary>
    /// Gate with a count of one around every database step. SemaphoreSlim is not reentrant, so code
    /// holding it, including every WriteAsync closure, may only use the static Fetch and Save
    /// helpers on the connection it was given and must never call a method that waits on this gate
    /// again.
    /// </summary>
    private readonly SemaphoreSlim _dbGate = new(1, 1);
    /// <summary>
    /// Guards the change of _initialSyncDone and the waiter list, so a waiter is never added after
    /// the list has been drained.
    /// </summary>
    private readonly object _waitGate = new();
    /// <summary>
    /// Cancelled by Stop; its token stops the frame loop and the fallback timer and tells a running
    /// catch-up not to mark sync done.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _started;
    /// <summary>
    /// volatile so AwaitInitialSyncAsync can read it outside the lock as a fast path; it only
    /// becomes true inside _waitGate.
    /// </summary>
    private volatile bool _initialSyncDone;
    /// <summary>
    /// Waiters are completed in a batch by MarkInitialSyncDone or Stop, always after the list has
    /// been copied out of the lock.
    /// </summary>
    private readonly List<System.Threading.Tasks.TaskCompletionSource> _initialSyncWaiters = new();
    private const long AT_ALL_ID = -1;

    /// <summary>
    /// Shortcuts to the shared clients, read each time they are used rather than stored in a field.
    /// </summary>
    private ApiClient Api => ApiClient.Shared;
    private WsClient Ws => WsClient.Shared;
    private TokenStore Tokens => TokenStore.Shared;

    /// <summary>会话表 / 消息表 / 好友表发生了任何本地写入后触发。</summary>
    public event Action? Changed;

    /// <summary>
    /// Handler exceptions are caught and logged so a failing subscriber never breaks the write path
    /// that raised the event; as with any multicast delegate, handlers after the one that threw are
    /// skipped for that event.
    /// </summary>
    private void NotifyChanged()
    {
        try { Changed?.Invoke(); }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] Changed observer error: {ex}"); }
    }

    /// <summary>收到一条来自其它用户或群的新消息(已写入 SQLite 之后触发)。</summary>
    public event Action<IncomingMessageNotice>? MessageReceived;

    /// <summary>
    /// Same shielding as NotifyChanged, for new-message notices.
    /// </summary>
    private void NotifyMessageReceived(IncomingMessageNotice notice)
    {
        try { MessageReceived?.Invoke(notice); }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] MessageReceived observer error: {ex}"); }
    }


    // ============================================================
    //  总未读
    // ============================================================

    public async Task<int> GetTotalUnreadAsync()
    {
        // With no logged-in user there is nothing to count, so 0 comes back without touching the
        // database.
        if (Tokens.UserId() is not { } selfId) return 0;
        int total = 0;
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            // SUM over no rows is NULL in SQL, and COALESCE turns that into 0. Sessions of both
            // types are counted, including group sessions whose group is flagged isDnd.
            cmd.CommandText = "SELECT COALESCE(SUM(unreadCount), 0) FROM chat_session WHERE selfId = $self";
            cmd.Parameters.AddWithValue("$self", selfId);
            var result = cmd.ExecuteScalar();
            // A second guard for a null or DBNull scalar; any error is logged and the method still
            // returns 0 rather than throwing.
            total = (result == null || result is DBNull) ? 0 : Convert.ToInt32(result);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepository] GetTotalUnread error: {ex}");
        }
        finally { _dbGate.Release(); }
        return total;
    }

    // ============================================================
    //  用户名内存缓存(用于昵称缺失时回退)
    // ============================================================
    private static readonly object _nameCacheLock = new();
    /// <summary>
    /// Static and guarded by _nameCacheLock, so names cached by any caller are visible to all; it
    /// is read only as the last fallback after friend rows and stored session names.
    /// </summary>
    private static readonly Dictionary<long, string> _nameCache = new();

    public static void CacheUserName(long id, string name)
    {
        // The name is trimmed first. Ids of 0 or below, blank names and names beginning with the
        // 用户 # prefix are not cached, and a later call for the same id overwrites the earlier
        // name.
        var t = name.Trim();
        if (id <= 0 || t.Length == 0 || t.StartsWith("用户 #")) return;
        lock (_nameCacheLock) _nameCache[id] = t;
    }

    public static string? CachedUserName(long id)
    {
        // Returns null on a miss so callers can chain it with ??.
        lock (_nameCacheLock) return _nameCache.TryGetValue(id, out var n) ? n : null;
    }

    // ============================================================
    //  生命周期:启动 WS + 拉首屏增量
    // ============================================================

    public void Start()
    {
        // Flipping the flag and creating the token source happen together under the lock, so a
        // second Start returns here and never creates a second frame loop or subscription.
        lock (_lifeGate)
        {
            if (_started) return;
            _started = true;
            _cts = new CancellationTokenSource();
        }
        // Read after the lock is released; the null-forgiving operator relies on Stop not having
        // cleared _cts in between.
        var ct = _cts!.Token;

        // The frame loop runs on the thread pool until this token is cancelled or the frame reader
        // reports that no more frames will come.
        _ = Task.Run(() => FrameLoopAsync(ct), ct);
        // Subscribed before Ws.Start runs, so an Authenticated state reached as the socket starts
        // still triggers the catch-up.
        Ws.StateChanged += OnWsStateChanged;

        // Fallback: initial sync counts as done after 6 seconds, even without authentication, so
        // AwaitInitialSyncAsync callers are never blocked for good. A wait cancelled by Stop marks
        // nothing: Stop releases the waiters itself, and a late mark would count the next Start's
        // sync as done.
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(TimeSpan.FromSeconds(6), ct); }
            catch (OperationCanceledException) { return; }
            // MarkInitialSyncDone does nothing on a second call, so this is harmless when the
            // catch-up already finished first.
            MarkInitialSyncDone();
        }, ct);

        // Fills missing private session names from the friend table in the background; errors are
        // only logged and do not stop start-up.
        _ = Task.Run(async () =>
        {
            try { await BackfillSessionPeerNamesAsync(); }
            catch (Exception ex) { Console.WriteLine($"[ChatRepository] backfill on start error: {ex}"); }
        }, ct);

        // The socket is started last, once the frame loop and the state handler are ready for what
        // it produces.
        Ws.Start();
    }

    public void Stop()
    {
        // Only the first Stop after a Start does any work; repeated calls return here.
        lock (_lifeGate)
        {
            if (!_started) return;
            _started = false;
        }
        // Unsubscribed before cancelling, so no new catch-up is started for this run.
        Ws.StateChanged -= OnWsStateChanged;
        _cts?.Cancel();
        _cts = null;
        // Resetting the flag makes the next Start wait for its own sync instead of reusing this
        // run's result.
        _initialSyncDone = false;
        List<System.Threading.Tasks.TaskCompletionSource> pendingWaiters;
        // Waiters are copied out and released outside the lock. They resume even though sync did
        // not finish, so a completed AwaitInitialSyncAsync does not prove that data was fetched.
        lock (_waitGate) { pendingWaiters = new(_initialSyncWaiters); _initialSyncWaiters.Clear(); }
        foreach (var tcs in pendingWaiters) tcs.TrySetResult();
        // The socket is stopped after the token that ends the frame loop has been cancelled.
        Ws.Stop();
    }

    private void OnWsStateChanged(WsClient.State state)
    {
        // Only the Authenticated state starts work; every re-authentication after a reconnect runs
        // the whole catch-up again.
        if (state != WsClient.State.Authenticated) return;
        // A catch-up that outlives its Stop must not mark the next Start's initial sync done.
        var ct = _cts?.Token ?? new CancellationToken(true);
        // 追赶全程异步，绝不能把认证成功事件冻在初始化后面。
        _ = Task.Run(async () =>
        {
            try
            {
                // The order matters: private messages first, then the group list, so group rows
                // and names already exist when offline group messages upsert their sessions and
                // read those names.
                await SyncOfflineMessagesAsync();
                await SyncGroupListAsync();
                await SyncOfflineGroupMessagesAsync();
                // A failure in any step lands in the catch below and sync is not marked by this
                // run; the fallback timer started in Start still releases waiters.
                if (!ct.IsCancellationRequested) MarkInitialSyncDone();
            }
            catch (Exception ex) { Console.WriteLine($"[ChatRepository] offline sync error: {ex}"); }
        });
    }

    /// <summary>等待首轮群/离线补齐完成。</summary>
    public System.Threading.Tasks.Task AwaitInitialSyncAsync()
    {
        // Fast path without the lock once sync is done.
        if (_initialSyncDone) return System.Threading.Tasks.Task.CompletedTask;
        // RunContinuationsAsynchronously keeps the caller's awaiting code from running inline
        // inside MarkInitialSyncDone or Stop while they loop over the list.
        var tcs = new System.Threading.Tasks.TaskCompletionSource(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_waitGate)
        {
            // Checked again under the lock: MarkInitialSyncDone may have drained the list since
            // the first check, and a waiter added after that would never complete.
            if (_initialSyncDone) return System.Threading.Tasks.Task.CompletedTask;
            _initialSyncWaiters.Add(tcs);
        }
        return tcs.Task;
    }

    private void MarkInitialSyncDone()
    {
        List<System.Threading.Tasks.TaskCompletionSource> ready;
        lock (_waitGate)
        {
            // Only the first call changes anything; later calls from the fallback timer or a
            // reconnect catch-up return here.
            if (_initialSyncDone) return;
            _initialSyncDone = true;
            ready = new(_initialSyncWaiters);
            _initialSyncWaiters.Clear();
        }
        // TrySetResult tolerates a source that was already completed, so overlapping releases
        // cannot throw.
        foreach (var tcs in ready) tcs.TrySetResult();
    }

    /// <summary>
    /// Null when no user is logged in; the public operations below start with the same check and
    /// quietly return when it fails.
    /// </summary>
    public long? CurrentSelfId() => Tokens.UserId();

    // ============================================================
    //  本地事务写工具
    // ============================================================

    private async Task WriteAsync(Action<SqliteConnection> work)
    {
        // Failures are logged and swallowed, so callers carry on and still raise Changed after a
        // failed write; WriteOrThrowAsync is used where a failure must reach the caller.
        try { await WriteOrThrowAsync(work); }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] write error: {ex}"); }
    }

    private async Task WriteOrThrowAsync(Action<SqliteConnection> work)
    {
        // Each unit of work gets a fresh connection under the gate; no BEGIN is issued here, so
        // this method does not group the statements inside work into one transaction.
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            // The gate is released in finally even when work throws, and the exception then
            // propagates to the caller.
            work(conn);
        }
        finally { _dbGate.Release(); }
    }

    /// <summary>
    /// Runs one parameterised non-query; a null value is bound as DBNull so the column receives SQL
    /// NULL.
    /// </summary>
    private static void Exec(SqliteConnection conn, string sql, params (string name, object? value)[] args)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    // ============================================================
    //  对外查询
    // ============================================================

    public async Task<List<ChatSessionRecord>> LoadSessionsAsync(long selfId)
    {
        // Pinned sessions come first, then by last activity, newest first. A query error is logged
        // and the rows read so far are returned rather than an exception.
        var list = new List<ChatSessionRecord>();
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT * FROM chat_session
                 WHERE selfId = $self
                 ORDER BY isTop DESC, lastSendTime DESC
                """;
            cmd.Parameters.AddWithValue("$self", selfId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadSession(r));
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] LoadSessionsAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        return list;
    }

    /// <summary>
    /// Looks up one session by its key triple; the writers below use type 0 for a private chat and
    /// 1 for a group. Null when absent or on error.
    /// </summary>
    public async Task<ChatSessionRecord?> LoadSessionAsync(long selfId, long peerId, int type)
    {
        ChatSessionRecord? rec = null;
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT * FROM chat_session
                 WHERE selfId = $self AND peerId = $peer AND type = $type
                """;
            cmd.Parameters.AddWithValue("$self", selfId);
            cmd.Parameters.AddWithValue("$peer", peerId);
            cmd.Parameters.AddWithValue("$type", type);
            using var r = cmd.ExecuteReader();
            if (r.Read()) rec = ReadSession(r);
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] LoadSessionAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        return rec;
    }

    public async Task<List<PrivateMessageRecord>> LoadRecentMessagesAsync(long selfId, long peerId, int limit = 50)
    {
        var list = new List<PrivateMessageRecord>();
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Selects the newest rows with DESC and LIMIT, then the list is reversed, so the
            // caller gets the latest limit messages oldest first; id breaks ties between equal
            // sendTimes.
            cmd.CommandText = """
                SELECT * FROM private_message
                 WHERE selfId = $self AND peerId = $peer
                 ORDER BY sendTime DESC, id DESC
                 LIMIT $lim
                """;
            cmd.Parameters.AddWithValue("$self", selfId);
            cmd.Parameters.AddWithValue("$peer", peerId);
            cmd.Parameters.AddWithValue("$lim", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadPrivate(r));
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] LoadRecentMessagesAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        // Reversal happens after the gate is released and turns newest-first into display order.
        list.Reverse();
        return list;
    }

    public async Task<List<PrivateMessageRecord>> LoadOlderMessagesAsync(long selfId, long peerId, long beforeId, int limit = 30)
    {
        var list = new List<PrivateMessageRecord>();
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            // The row-value comparison pages strictly before the anchor message by (sendTime, id).
            // When beforeId is not in the table, COALESCE substitutes each row's own sendTime, so
            // the test becomes id < beforeId. Example: an anchor at sendTime 500 with id 90
            // returns rows with sendTime below 500, plus rows at 500 whose id is below 90.
            cmd.CommandText = """
                SELECT * FROM private_message
                 WHERE selfId = $self AND peerId = $peer
                   AND (sendTime, id) < (COALESCE((SELECT b.sendTime FROM private_message b WHERE b.id = $before), sendTime), $before)
                 ORDER BY sendTime DESC, id DESC
                 LIMIT $lim
                """;
            cmd.Parameters.AddWithValue("$self", selfId);
            cmd.Parameters.AddWithValue("$peer", peerId);
            cmd.Parameters.AddWithValue("$before", beforeId);
            cmd.Parameters.AddWithValue("$lim", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadPrivate(r));
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] LoadOlderMessagesAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        // The page comes back oldest first, ready to be placed above the messages already shown.
        list.Reverse();
        return list;
    }

    public async Task<List<GroupRecord>> LoadGroupsAsync(long selfId)
    {
        var list = new List<GroupRecord>();
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Dissolved and quit groups are hidden here, sorted by name.
            cmd.CommandText = """
                SELECT * FROM im_group
                 WHERE selfId = $self AND dissolved = 0 AND quit = 0
                 ORDER BY name
                """;
            cmd.Parameters.AddWithValue("$self", selfId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadGroup(r));
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] LoadGroupsAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        return list;
    }

    public async Task<GroupRecord?> LoadGroupAsync(long selfId, long groupId)
    {
        GroupRecord? rec = null;
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            // No dissolved or quit filter, unlike LoadGroupsAsync, so callers can see a group's
            // state.
            cmd.CommandText = "SELECT * FROM im_group WHERE selfId = $self AND groupId = $gid";
            cmd.Parameters.AddWithValue("$self", selfId);
            cmd.Parameters.AddWithValue("$gid", groupId);
            using var r = cmd.ExecuteReader();
            if (r.Read()) rec = ReadGroup(r);
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] LoadGroupAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        return rec;
    }

    public async Task<List<GroupRecord>> SearchGroupsAsync(long selfId, string query, int limit = 30)
    {
        var list = new List<GroupRecord>();
        var q = query.Trim();
        // An empty or whitespace query returns an empty list without touching the database.
        if (q.Length == 0) return list;
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT * FROM im_group
                 WHERE selfId = $self AND dissolved = 0 AND quit = 0
                   AND name LIKE $q ESCAPE '\'
                 ORDER BY name LIMIT $lim
                """;
            cmd.Parameters.AddWithValue("$self", selfId);
            // The escaped text is wrapped in % for a substring match, and the ESCAPE clause makes
            // backslash the escape character of the pattern; SQLite's LIKE ignores case only for
            // ASCII letters.
            cmd.Parameters.AddWithValue("$q", "%" + SqlLike.Escape(q) + "%");
            cmd.Parameters.AddWithValue("$lim", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadGroup(r));
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] SearchGroupsAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        return list;
    }

    public async Task<List<PrivateMessageRecord>> SearchPrivateMessagesAsync(long selfId, string query, int limit = 300)
    {
        var list = new List<PrivateMessageRecord>();
        var q = query.Trim();
        // A blank query returns at once, as in SearchGroupsAsync.
        if (q.Length == 0) return list;
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Only plain text rows are searched, since other types store a JSON payload in
            // content; results come newest first and are not reversed.
            cmd.CommandText = """
                SELECT * FROM private_message
                 WHERE selfId = $self AND type = $text AND content LIKE $q ESCAPE '\'
                 ORDER BY sendTime DESC, id DESC LIMIT $lim
                """;
            cmd.Parameters.AddWithValue("$self", selfId);
            cmd.Parameters.AddWithValue("$text", MessageType.Text);
            cmd.Parameters.AddWithValue("$q", "%" + SqlLike.Escape(q) + "%");
            cmd.Parameters.AddWithValue("$lim", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadPrivate(r));
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] SearchPrivateMessagesAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        return list;
    }

    public async Task<List<GroupMessageRecord>> SearchGroupMessagesAsync(long selfId, string query, int limit = 300)
    {
        var list = new List<GroupMessageRecord>();
        var q = query.Trim();
        if (q.Length == 0) return list;
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Same rules as the private search, over group_message.
            cmd.CommandText = """
                SELECT * FROM group_message
                 WHERE selfId = $self AND type = $text AND content LIKE $q ESCAPE '\'
                 ORDER BY sendTime DESC, id DESC LIMIT $lim
                """;
            cmd.Parameters.AddWithValue("$self", selfId);
            cmd.Parameters.AddWithValue("$text", MessageType.Text);
            cmd.Parameters.AddWithValue("$q", "%" + SqlLike.Escape(q) + "%");
            cmd.Parameters.AddWithValue("$lim", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadGroupMessage(r));
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] SearchGroupMessagesAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        return list;
    }

    public async Task<List<GroupMessageRecord>> LoadRecentGroupMessagesAsync(long selfId, long groupId, int limit = 50)
    {
        var list = new List<GroupMessageRecord>();
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Same newest-then-reverse paging as LoadRecentMessagesAsync, keyed by groupId.
            cmd.CommandText = """
                SELECT * FROM group_message
                 WHERE selfId = $self AND groupId = $gid
                 ORDER BY sendTime DESC, id DESC
                 LIMIT $lim
                """;
            cmd.Parameters.AddWithValue("$self", selfId);
            cmd.Parameters.AddWithValue("$gid", groupId);
            cmd.Parameters.AddWithValue("$lim", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadGroupMessage(r));
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] LoadRecentGroupMessagesAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        list.Reverse();
        return list;
    }

    public async Task<List<GroupMessageRecord>> LoadOlderGroupMessagesAsync(long selfId, long groupId, long beforeId, int limit = 30)
    {
        var list = new List<GroupMessageRecord>();
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Same row-value anchor as LoadOlderMessagesAsync; an unknown beforeId falls back to
            // id < beforeId.
            cmd.CommandText = """
                SELECT * FROM group_message
                 WHERE selfId = $self AND groupId = $gid
                   AND (sendTime, id) < (COALESCE((SELECT b.sendTime FROM group_message b WHERE b.id = $before), sendTime), $before)
                 ORDER BY sendTime DESC, id DESC
                 LIMIT $lim
                """;
            cmd.Parameters.AddWithValue("$self", selfId);
            cmd.Parameters.AddWithValue("$gid", groupId);
            cmd.Parameters.AddWithValue("$before", beforeId);
            cmd.Parameters.AddWithValue("$lim", limit);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadGroupMessage(r));
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] LoadOlderGroupMessagesAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        list.Reverse();
        return list;
    }

    public async Task<List<GroupMemberRecord>> LoadGroupMembersAsync(long selfId, long groupId)
    {
        var list = new List<GroupMemberRecord>();
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Members who quit are left out; rows are ordered by userId.
            cmd.CommandText = """
                SELECT * FROM group_member
                 WHERE selfId = $self AND groupId = $gid AND quit = 0
                 ORDER BY userId
                """;
            cmd.Parameters.AddWithValue("$self", selfId);
            cmd.Parameters.AddWithValue("$gid", groupId);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadGroupMember(r));
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepository] LoadGroupMembersAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        return list;
    }


    public async Task<List<long>> CurrentGroupMemberIdsAsync(long groupId)
    {
        // Reads only the local member table, so the result is as fresh as the last
        // SyncGroupMembersAsync; no logged-in user yields an empty list.
        if (Tokens.UserId() is not { } selfId) return new();
        var members = await LoadGroupMembersAsync(selfId, groupId);
        return members.Select(m => m.userId).ToList();
    }

    // ============================================================
    //  交互副作用
    // ============================================================

    public async Task DeleteSessionAsync(long peerId, int type)
    {
        // Removes only the session row; the messages stay, so a later message recreates the
        // session while the history is still there.
        if (Tokens.UserId() is not { } selfId) return;
        await WriteAsync(conn => Exec(conn,
            "DELETE FROM chat_session WHERE selfId = $self AND peerId = $peer AND type = $type",
            ("$self", selfId), ("$peer", peerId), ("$type", type)));
        NotifyChanged();
    }

    public async Task ToggleSessionTopAsync(long peerId, int type, bool isTop)
    {
        if (Tokens.UserId() is not { } selfId) return;
        // Stored as 0 or 1; LoadSessionsAsync sorts pinned rows first.
        await WriteAsync(conn => Exec(conn,
            "UPDATE chat_session SET isTop = $top WHERE selfId = $self AND peerId = $peer AND type = $type",
            ("$top", isTop ? 1 : 0), ("$self", selfId), ("$peer", peerId), ("$type", type)));
        NotifyChanged();
    }

    public async Task SetGroupDndLocalAsync(long groupId, bool isDnd)
    {
        if (Tokens.UserId() is not { } selfId) return;
        // Changes the local flag only; no server call is made here.
        await WriteAsync(conn => Exec(conn,
            "UPDATE im_group SET isDnd = $dnd WHERE selfId = $self AND groupId = $gid",
            ("$dnd", isDnd ? 1 : 0), ("$self", selfId), ("$gid", groupId)));
        NotifyChanged();
    }

    /// <summary>私聊会话标已读。</summary>
    public async Task MarkReadAsync(long peerId)
    {
        if (Tokens.UserId() is not { } selfId) return;
        // The local count is zeroed and Changed raised before the server call, so the badge clears
        // at once; a server failure is only logged and the local zero stays.
        await WriteAsync(conn => Exec(conn,
            "UPDATE chat_session SET unreadCount = 0 WHERE selfId = $self AND peerId = $peer AND type = 0",
            ("$self", selfId), ("$peer", peerId)));
        NotifyChanged();
        try { await MessageApi.MarkPrivateReadAsync(Api, peerId); }
        catch (Exception ex) { Console.WriteLine($"[ChatRepo] markPrivateRead({peerId}) failed: {ex}"); }
    }

    /// <summary>群聊会话标已读。</summary>
    public async Task MarkGroupReadAsync(long groupId)
    {
        if (Tokens.UserId() is not { } selfId) return;
        // Same order as MarkReadAsync for a group session: local zero first, then the server call,
        // whose failure is only logged.
        await WriteAsync(conn => Exec(conn,
            "UPDATE chat_session SET unreadCount = 0 WHERE selfId = $self AND peerId = $peer AND type = 1",
            ("$self", selfId), ("$peer", groupId)));
        NotifyChanged();
        try { await GroupApi.MarkGroupReadAsync(Api, groupId); }
        catch (Exception ex) { Console.WriteLine($"[GroupReaded] markGroupRead error: {ex}"); }
    }

    /// <summary>点会话进入聊天页后重置 @ 计数。</summary>
    public async Task ResetAtMessageAsync(long groupId)
    {
        // A group id of 0 or below returns early along with a missing user.
        if (Tokens.UserId() is not { } selfId || groupId <= 0) return;
        // Clears both mention flags and the remembered mention id, which
        // UpsertSessionFromGroupMessage otherwise keeps set across later messages.
        await WriteAsync(conn => Exec(conn, """
            UPDATE chat_session
               SET atMe = 0, atAll = 0, lastAtMessageId = NULL
             WHERE selfId = $self AND peerId = $peer AND type = 1
            """,
            ("$self", selfId), ("$peer", groupId)));
        NotifyChanged();
    }

    public async Task DeleteLocalPrivateAsync(long messageId)
    {
        await WriteAsync(conn =>
        {
            // Deletes by id alone, with no user filter; afterwards any private session whose
            // preview pointed at this id loses its preview text and id.
            Exec(conn, "DELETE FROM private_message WHERE id = $id", ("$id", messageId));
            // The chat list's preview goes with the row it shows, as ClearPrivateMessagesAsync does.
            Exec(conn, "UPDATE chat_session SET lastContent = '', lastMessageId = NULL WHERE type = 0 AND lastMessageId = $id",
                ("$id", messageId));
        });
        NotifyChanged();
    }

    public async Task DeleteLocalGroupAsync(long messageId)
    {
        await WriteAsync(conn =>
        {
            Exec(conn, "DELETE FROM group_message WHERE id = $id", ("$id", messageId));
            // Group counterpart: the preview of any group session pointing at the deleted id is
            // blanked.
            Exec(conn, "UPDATE chat_session SET lastContent = '', lastMessageId = NULL WHERE type = 1 AND lastMessageId = $id",
                ("$id", messageId));
        });
        NotifyChanged();
    }

    public async Task ClearPrivateMessagesAsync(long peerId)
    {
        if (Tokens.UserId() is not { } selfId) return;
        // Deletes every message with the peer and blanks the preview, but keeps the session row,
        // its unread count and its pin.
        await WriteAsync(conn =>
        {
            Exec(conn, "DELETE FROM private_message WHERE selfId = $self AND peerId = $peer",
                ("$self", selfId), ("$peer", peerId));
            Exec(conn, """
                UPDATE chat_session SET lastContent = '', lastMessageId = NULL
                 WHERE selfId = $self AND peerId = $peer AND type = 0
                """, ("$self", selfId), ("$peer", peerId));
        });
        NotifyChanged();
    }

    public async Task ClearGroupMessagesAsync(long groupId)
    {
        if (Tokens.UserId() is not { } selfId) return;
        // Group counterpart of ClearPrivateMessagesAsync; the group row and members are kept.
        await WriteAsync(conn =>
        {
            Exec(conn, "DELETE FROM group_message WHERE selfId = $self AND groupId = $gid",
                ("$self", selfId), ("$gid", groupId));
            Exec(conn, """
                UPDATE chat_session SET lastContent = '', lastMessageId = NULL
                 WHERE selfId = $self AND peerId = $gid AND type = 1
                """, ("$self", selfId), ("$gid", groupId));
        });
        NotifyChanged();
    }

    // ============================================================
    //  私聊文本发送
    // ============================================================

    public Task<PrivateMessageVo?> SendTextAsync(long peerId, string content, long? quoteMessageId = null, string? quotePreview = null)
        => SendPrivateInternalAsync(peerId, MessageType.Text, content, quoteMessageId, quotePreview);

    /// <summary>
    /// Sends content of any type that is already encoded, with no quote; the sticker and card
    /// helpers below serialise their payload with ContentJson first.
    /// </summary>
    public Task<PrivateMessageVo?> SendRawPrivateAsync(long peerId, int type, string content)
        => SendPrivateInternalAsync(peerId, type, content, null, null);

    public Task<PrivateMessageVo?> SendStickerAsync(long peerId, StickerContent sticker)
        => SendRawPrivateAsync(peerId, MessageType.Sticker, ContentJson.ToJsonString(sticker));

    public Task<PrivateMessageVo?> SendUserCardAsync(long peerId, UserCardContent card)
        => SendRawPrivateAsync(peerId, MessageType.UserCard, ContentJson.ToJsonString(card));

    public Task<PrivateMessageVo?> SendAppCardAsync(long peerId, AppVo app)
        => SendRawPrivateAsync(peerId, MessageType.UserAppCard, ContentJson.ToJsonString(app));

    public Task<PrivateMessageVo?> SendTransferCardAsync(long peerId, TransferCardContent card)
        => SendRawPrivateAsync(peerId, MessageType.UserTransferCard, ContentJson.ToJsonString(card));

    /// <summary>
    /// Forwarding sends the given type and content unchanged as a new message from the current
    /// user.
    /// </summary>
    public Task<PrivateMessageVo?> ForwardPrivateAsync(long peerId, int type, string content)
        => SendRawPrivateAsync(peerId, type, content);

    public async Task<PrivateMessageVo?> RetrySendAsync(long failedMessageId, long peerId, string content)
    {
        // The failed row is removed first so only the retry's new placeholder shows; the retry
        // always goes out as plain text without a quote.
        await DeleteLocalPrivateAsync(failedMessageId);
        return await SendTextAsync(peerId, content);
    }

    private async Task<PrivateMessageVo?> SendPrivateInternalAsync(
        long peerId, int type, string content, long? quoteMessageId, string? quotePreview)
    {
        // No logged-in user: nothing is written and null comes back.
        if (Tokens.UserId() is not { } selfId) return null;

        // tmpId ties the local placeholder to the server's reply; ApplyServerMessageAsync looks
        // the placeholder up by it and deletes it.
        var tmpId = Guid.NewGuid().ToString();
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A negative id marks the row as local: ApplyServerMessageAsync only deletes a tmpId match
        // whose id is below zero, UpsertSession neither counts it as unread nor stores it as
        // lastMessageId, and the watermark setters ignore it. Example: a send at 5000 ms gets id
        // -5000.
        var placeholderId = -nowMs;
        var local = new PrivateMessageRecord
        {
            id = placeholderId,
            tmpId = tmpId,
            selfId = selfId,
            peerId = peerId,
            sendId = selfId,
            recvId = peerId,
            content = content,
            type = type,
            status = MessageStatus.Sending,
            sendTime = nowMs,
            quoteId = quoteMessageId,
            quoteContent = quotePreview,
            encrypted = false
        };

        // Placeholder and session preview are written before the network call, so the message
        // shows at once with status Sending.
        await WriteAsync(conn =>
        {
            // replace: true lets this row overwrite an existing row with the same key instead of
            // failing.
            SavePrivate(conn, local, replace: true);
            UpsertSession(conn, local);
        });

        NotifyChanged();

        try
        {
            var vo = await MessageApi.SendPrivateMessageAsync(Api, new PrivateMessageSendRequest
            {
                tmpId = tmpId,
                recvId = peerId,
                content = content,
                type = type,
                quoteMessageId = quoteMessageId
            });

            // Stores the server copy, removes the placeholder through tmpId and moves the private
            // watermark; a local write error while doing so also falls into the catch below.
            await ApplyServerMessageAsync(selfId, vo);
            return vo;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] sendPrivate({peerId}) failed: {ex}");
            // A null newContent keeps the placeholder's original content; only the status changes
            // to Failed.
            await MarkPrivateFailedAsync(placeholderId, newContent: null);
            return null;
        }
    }

    // ============================================================
    //  图片 / 语音 / 文件 / 视频
    // ============================================================

    public async Task<PrivateMessageVo?> SendImageAsync(
        long peerId, string localFilePath, byte[] imageData, int width, int height)
    {
        if (Tokens.UserId() is not { } selfId) return null;

        var tmpId = Guid.NewGuid().ToString();
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var placeholderId = -nowMs;

        var display = $"file://{localFilePath}";
        var placeholderContent = new ImageContent
        {
            originUrl = display,
            thumbUrl = display,
            width = width,
            height = height,
            originSize = imageData.LongLength,
        };

        // Built by NewPrivatePlaceholder, which sets no quote fields.
        var placeholder = NewPrivatePlaceholder(selfId, peerId, tmpId, placeholderId, nowMs,
            MessageType.Image, ContentJson.ToJsonString(placeholderContent));
        await WriteAsync(conn =>
        {
            SavePrivate(conn, placeholder, replace: true);
            UpsertSession(conn, placeholder);
        });
        NotifyChanged();

        UploadImageVo uploaded;
        try
        {
            // An upload failure marks the placeholder failed with its local content and stops
            // before any message is sent.
            uploaded = await FriendApi.UploadImageAsync(Api, imageData,
                FileNameOf(localFilePath), MimeForImage(localFilePath));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] uploadImage FAILED: {ex}");
            await MarkPrivateFailedAsync(placeholderId, newContent: null);
            return null;
        }

        // Server-reported dimensions win; a width or height of 0 or below falls back to the
        // caller's value. Example: the server reports 0 by 600 and the caller passed 800 by 600,
        // so 800 by 600 is sent.
        var finalContent = ImageContent.From(uploaded);
        if (finalContent.width <= 0) finalContent.width = width;
        if (finalContent.height <= 0) finalContent.height = height;
        var serverJson = ContentJson.ToJsonString(finalContent);

        // Second stage: send the message that points at the uploaded file, with the same tmpId and
        // placeholder id.
        return await FinishPrivateUploadAsync(selfId, peerId, tmpId, placeholderId,
            MessageType.Image, serverJson);
    }

    public async Task<PrivateMessageVo?> SendVoiceAsync(long peerId, string localFilePath, int durationSec)
    {
        if (Tokens.UserId() is not { } selfId) return null;

        var tmpId = Guid.NewGuid().ToString();
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var placeholderId = -nowMs;

        var display = $"file://{localFilePath}";
        // The voice placeholder carries the duration and the local file URL.
        var placeholderContent = new VoiceContent { duration = durationSec, url = display };
        var placeholder = NewPrivatePlaceholder(selfId, peerId, tmpId, placeholderId, nowMs,
            MessageType.Voice, ContentJson.ToJsonString(placeholderContent));
        await WriteAsync(conn =>
        {
            SavePrivate(conn, placeholder, replace: true);
            UpsertSession(conn, placeholder);
        });
        NotifyChanged();

        byte[] voiceData;
        // A missing or unreadable file marks the placeholder failed; the upload below is always
        // labelled audio/mp4 whatever the file's extension.
        try { voiceData = await ReadFileAsync(localFilePath); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] read voice failed: {ex}");
            await MarkPrivateFailedAsync(placeholderId, null);
            return null;
        }

        string remoteUrl;
        try
        {
            remoteUrl = await FriendApi.UploadFileAsync(Api, voiceData,
                FileNameOf(localFilePath), "audio/mp4");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] upload voice failed: {ex}");
            await MarkPrivateFailedAsync(placeholderId, null);
            return null;
        }

        // The final content swaps the local URL for the uploaded one and keeps the duration.
        var serverJson = ContentJson.ToJsonString(
            new VoiceContent { duration = durationSec, url = remoteUrl });
        return await FinishPrivateUploadAsync(selfId, peerId, tmpId, placeholderId,
            MessageType.Voice, serverJson);
    }

    public async Task<PrivateMessageVo?> SendFileAsync(
        long peerId, string localFilePath, string displayName, long fileSize, string mime)
    {
        if (Tokens.UserId() is not { } selfId) return null;

        var tmpId = Guid.NewGuid().ToString();
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var placeholderId = -nowMs;

        var display = $"file://{localFilePath}";
        // displayName and fileSize come from the caller and are reused unchanged in the final
        // content.
        var placeholderContent = new FileContent { name = displayName, size = fileSize, url = display };
        var placeholder = NewPrivatePlaceholder(selfId, peerId, tmpId, placeholderId, nowMs,
            MessageType.File, ContentJson.ToJsonString(placeholderContent));

        await WriteAsync(conn =>
        {
            SavePrivate(conn, placeholder, replace: true);
            UpsertSession(conn, placeholder);
        });
        NotifyChanged();

        byte[] fileData;
        try { fileData = await ReadFileAsync(localFilePath); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] read file failed: {ex}");
            await MarkPrivateFailedAsync(placeholderId, null);
            return null;
        }

        string remoteUrl;
        try
        {
            // Uploaded under the caller's display name and MIME type, not the file name taken from
            // the path.
            remoteUrl = await FriendApi.UploadFileAsync(Api, fileData, displayName, mime);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] upload file failed: {ex}");
            await MarkPrivateFailedAsync(placeholderId, null);
            return null;
        }

        var serverJson = ContentJson.ToJsonString(
            new FileContent { name = displayName, size = fileSize, url = remoteUrl });
        return await FinishPrivateUploadAsync(selfId, peerId, tmpId, placeholderId,
            MessageType.File, serverJson);
    }

    public async Task<PrivateMessageVo?> SendVideoAsync(
        long peerId, string videoFilePath, string? coverFilePath, int width, int height)
    {
        if (Tokens.UserId() is not { } selfId) return null;

        var tmpId = Guid.NewGuid().ToString();
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var placeholderId = -nowMs;

        var display = $"file://{videoFilePath}";
        // A missing cover becomes an empty string, not null.
        var cover = coverFilePath is not null ? $"file://{coverFilePath}" : "";
        // Size comes from the file system; null when the file is missing or cannot be inspected.
        var originSize = TryFileLength(videoFilePath);

        var placeholderContent = new VideoContent
        {
            videoUrl = display,
            coverUrl = cover,
            width = width,
            height = height,
            originSize = originSize,
        };
        var placeholder = NewPrivatePlaceholder(selfId, peerId, tmpId, placeholderId, nowMs,
            MessageType.Video, ContentJson.ToJsonString(placeholderContent));

        await WriteAsync(conn =>
        {
            SavePrivate(conn, placeholder, replace: true);
            UpsertSession(conn, placeholder);
        });
        NotifyChanged();

        byte[] videoData;
        try { videoData = await ReadFileAsync(videoFilePath); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] read video failed: {ex}");
            await MarkPrivateFailedAsync(placeholderId, null);
            return null;
        }

        UploadVideoVo uploaded;
        try
        {
            uploaded = await FriendApi.UploadVideoAsync(Api, videoData,
                FileNameOf(videoFilePath), MimeForVideo(videoFilePath));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] upload video failed: {ex}");
            await MarkPrivateFailedAsync(placeholderId, null);
            return null;
        }

        var finalContent = VideoContent.From(uploaded);
        // Unlike images, the caller's dimensions win when both are positive; otherwise whatever
        // VideoContent.From set stands. Example: a caller passing 0 by 720 keeps the server's
        // size.
        if (width > 0 && height > 0)
        {
            finalContent.width = width;
            finalContent.height = height;
        }
        var serverJson = ContentJson.ToJsonString(finalContent);
        return await FinishPrivateUploadAsync(selfId, peerId, tmpId, placeholderId,
            MessageType.Video, serverJson);
    }

    private PrivateMessageRecord NewPrivatePlaceholder(
        long selfId, long peerId, string tmpId, long placeholderId, long nowMs, int type, string content)
    {
        // Same fields as the text placeholder in SendPrivateInternalAsync, without the quote
        // fields.
        return new PrivateMessageRecord
        {
            id = placeholderId,
            tmpId = tmpId,
            selfId = selfId,
            peerId = peerId,
            sendId = selfId,
            recvId = peerId,
            content = content,
            type = type,
            status = MessageStatus.Sending,
            sendTime = nowMs,
            encrypted = false,
        };
    }

    private async Task<PrivateMessageVo?> FinishPrivateUploadAsync(
        long selfId, long peerId, string tmpId, long placeholderId, int type, string serverJson)
    {
        try
        {
            // tmpId is the one stored on the placeholder, so the server's reply can replace it.
            var sendVo = await MessageApi.SendPrivateMessageAsync(Api, new PrivateMessageSendRequest
            {
                tmpId = tmpId,
                recvId = peerId,
                content = serverJson,
                type = type
            });
            await ApplyServerMessageAsync(selfId, sendVo);
            return sendVo;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] sendPrivateMessage FAILED: {ex}");
            // On failure the content becomes the server JSON, so the failed row keeps the uploaded
            // URLs rather than the local path.
            await MarkPrivateFailedAsync(placeholderId, serverJson);
            return null;
        }
    }

    private async Task MarkPrivateFailedAsync(long placeholderId, string? newContent)
    {
        await WriteAsync(conn =>
        {
            // With content given, status and content change together; with null, only the status.
            if (newContent is not null)
            {
                Exec(conn,
                    "UPDATE private_message SET status = $st, content = $c WHERE id = $id",
                    ("$st", MessageStatus.Failed), ("$c", newContent), ("$id", placeholderId));
            }
            else
            {
                Exec(conn,
                    "UPDATE private_message SET status = $st WHERE id = $id",
                    ("$st", MessageStatus.Failed), ("$id", placeholderId));
            }
        });
        // Raised even when the write itself failed, since WriteAsync swallows errors.
        NotifyChanged();
    }

    // ============================================================
    //  群聊发送 + 群管理
    // ============================================================

    public Task<GroupMessageVo?> SendGroupTextAsync(
        long groupId, string content, List<long>? atUserIds = null,
        long? quoteMessageId = null, string? quotePreview = null)
        => SendGroupInternalAsync(groupId, MessageType.Text, content, atUserIds, quoteMessageId, quotePreview);

    /// <summary>
    /// Group counterpart of SendRawPrivateAsync: no mentions and no quote.
    /// </summary>
    public Task<GroupMessageVo?> SendRawGroupAsync(long groupId, int type, string content)
        => SendGroupInternalAsync(groupId, type, content, null, null, null);

    public Task<GroupMessageVo?> SendGroupStickerAsync(long groupId, StickerContent sticker)
        => SendRawGroupAsync(groupId, MessageType.Sticker, ContentJson.ToJsonString(sticker));

    public Task<GroupMessageVo?> SendGroupUserCardAsync(long groupId, UserCardContent card)
        => SendRawGroupAsync(groupId, MessageType.UserCard, ContentJson.ToJsonString(card));

    public Task<GroupMessageVo?> SendGroupAppCardAsync(long groupId, AppVo app)
        => SendRawGroupAsync(groupId, MessageType.UserAppCard, ContentJson.ToJsonString(app));

    public Task<GroupMessageVo?> ForwardGroupAsync(long groupId, int type, string content)
        => SendRawGroupAsync(groupId, type, content);

    /// <summary>只更新某条消息的翻译文本（私聊 or 群聊）。</summary>
    public async Task UpdateTranslatedContentAsync(long messageId, bool isGroup, string text)
    {
        // The table name is picked from two literals by the bool and inlined, since a SQL
        // parameter cannot stand for a table name.
        string table = isGroup ? "group_message" : "private_message";
        // Changed is not raised after this write.
        await WriteAsync(conn => Exec(conn,
            $"UPDATE {table} SET translatedContent = $tc WHERE id = $id",
            ("$tc", text), ("$id", messageId)));
    }

    public async Task<GroupMessageVo?> RetrySendGroupAsync(long failedMessageId, long groupId, string content)
    {
        // The failed row is removed first; the retry goes out as plain text with no mentions and
        // no quote.
        await DeleteLocalGroupAsync(failedMessageId);
        return await SendGroupTextAsync(groupId, content);
    }

    private async Task<GroupMessageVo?> SendGroupInternalAsync(
        long groupId, int type, string content, List<long>? atUserIds, long? quoteMessageId, string? quotePreview)
    {
        if (Tokens.UserId() is not { } selfId) return null;

        var tmpId = Guid.NewGuid().ToString();
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var placeholderId = -nowMs;

        // A null or empty mention list encodes to null, so the column stays NULL.
        var atJson = EncodeAtIds(atUserIds);

        // Own messages are stored without a sender nickname, and readedCount starts at 0.
        var local = new GroupMessageRecord
        {
            id = placeholderId,
            tmpId = tmpId,
            selfId = selfId,
            groupId = groupId,
            sendId = selfId,
            sendNickName = null,
            content = content,
            type = type,
            status = MessageStatus.Sending,
            sendTime = nowMs,
            quoteId = quoteMessageId,
            quoteContent = quotePreview,
            atUserIdsJson = atJson,
            readedCount = 0
        };

        await WriteAsync(conn =>
        {
            SaveGroupMessage(conn, local, replace: true);
            UpsertSessionFromGroupMessage(conn, local);
        });
        NotifyChanged();

        try
        {
            // An empty mention list is sent as null rather than as an empty array.
            var vo = await GroupApi.SendGroupMessageAsync(Api, new GroupMessageSendRequest
            {
                tmpId = tmpId,
                groupId = groupId,
                content = content,
                type = type,
                atUserIds = (atUserIds is not null && atUserIds.Count > 0) ? atUserIds : null,
                quoteMessageId = quoteMessageId
            });

            // Same tmpId replacement and watermark handling as the private path, through
            // ApplyServerGroupMessageAsync.
            await ApplyServerGroupMessageAsync(selfId, vo);
            return vo;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] sendGroup({groupId}) failed: {ex}");
            await MarkGroupFailedAsync(placeholderId, newContent: null);
            return null;
        }
    }

    // ============================================================
    //  群聊图 / 语 / 文 / 视
    // ============================================================

    public async Task<GroupMessageVo?> SendGroupImageAsync(
        long groupId, string localFilePath, byte[] imageData, int width, int height)
    {
        if (Tokens.UserId() is not { } selfId) return null;

        var tmpId = Guid.NewGuid().ToString();
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var placeholderId = -nowMs;

        var display = $"file://{localFilePath}";
        var placeholderContent = new ImageContent
        {
            originUrl = display,
            thumbUrl = display,
            width = width,
            height = height,
            originSize = imageData.LongLength,
        };
        // Built by NewGroupPlaceholder, so media placeholders carry no mentions or quote.
        var placeholder = NewGroupPlaceholder(selfId, groupId, tmpId, placeholderId, nowMs,
            MessageType.Image, ContentJson.ToJsonString(placeholderContent));

        await WriteAsync(conn =>
        {
            SaveGroupMessage(conn, placeholder, replace: true);
            UpsertSessionFromGroupMessage(conn, placeholder);
        });
        NotifyChanged();

        UploadImageVo uploaded;
        try
        {
            uploaded = await FriendApi.UploadImageAsync(Api, imageData,
                FileNameOf(localFilePath), MimeForImage(localFilePath));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] group uploadImage failed: {ex}");
            await MarkGroupFailedAsync(placeholderId, null);
            return null;
        }

        // Same dimension rule as the private image path: server values win unless they are 0 or
        // below.
        var finalContent = ImageContent.From(uploaded);
        if (finalContent.width <= 0) finalContent.width = width;
        if (finalContent.height <= 0) finalContent.height = height;
        var serverJson = ContentJson.ToJsonString(finalContent);
        return await FinishGroupUploadAsync(selfId, groupId, tmpId, placeholderId,
            MessageType.Image, serverJson);
    }

    public async Task<GroupMessageVo?> SendGroupVoiceAsync(
        long groupId, string localFilePath, int durationSec)
    {
        if (Tokens.UserId() is not { } selfId) return null;

        var tmpId = Guid.NewGuid().ToString();
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var placeholderId = -nowMs;

        var display = $"file://{localFilePath}";
        var placeholderContent = new VoiceContent { duration = durationSec, url = display };
        // Voice placeholder with duration and local URL, as in the private path.
        var placeholder = NewGroupPlaceholder(selfId, groupId, tmpId, placeholderId, nowMs,
            MessageType.Voice, ContentJson.ToJsonString(placeholderContent));

        await WriteAsync(conn =>
        {
            SaveGroupMessage(conn, placeholder, replace: true);
            UpsertSessionFromGroupMessage(conn, placeholder);
        });
        NotifyChanged();

        byte[] voiceData;
        try { voiceData = await ReadFileAsync(localFilePath); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] group read voice failed: {ex}");
            await MarkGroupFailedAsync(placeholderId, null);
            return null;
        }

        string remoteUrl;
        try
        {
            remoteUrl = await FriendApi.UploadFileAsync(Api, voiceData,
                FileNameOf(localFilePath), "audio/mp4");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] group upload voice failed: {ex}");
            await MarkGroupFailedAsync(placeholderId, null);
            return null;
        }

        // Final content replaces the local URL with the uploaded one.
        var serverJson = ContentJson.ToJsonString(
            new VoiceContent { duration = durationSec, url = remoteUrl });
        return await FinishGroupUploadAsync(selfId, groupId, tmpId, placeholderId,
            MessageType.Voice, serverJson);
    }

    public async Task<GroupMessageVo?> SendGroupFileAsync(
        long groupId, string localFilePath, string displayName, long fileSize, string mime)
    {
        if (Tokens.UserId() is not { } selfId) return null;

        var tmpId = Guid.NewGuid().ToString();
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var placeholderId = -nowMs;

        var display = $"file://{localFilePath}";
        var placeholderContent = new FileContent { name = displayName, size = fileSize, url = display };
        // Caller's name and size are kept in both the placeholder and the final content.
        var placeholder = NewGroupPlaceholder(selfId, groupId, tmpId, placeholderId, nowMs,
            MessageType.File, ContentJson.ToJsonString(placeholderContent));

        await WriteAsync(conn =>
        {
            SaveGroupMessage(conn, placeholder, replace: true);
            UpsertSessionFromGroupMessage(conn, placeholder);
        });
        NotifyChanged();

        byte[] fileData;
        try { fileData = await ReadFileAsync(localFilePath); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] group read file failed: {ex}");
            await MarkGroupFailedAsync(placeholderId, null);
            return null;
        }

        string remoteUrl;
        try
        {
            remoteUrl = await FriendApi.UploadFileAsync(Api, fileData, displayName, mime);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] group upload file failed: {ex}");
            await MarkGroupFailedAsync(placeholderId, null);
            return null;
        }

        var serverJson = ContentJson.ToJsonString(
            new FileContent { name = displayName, size = fileSize, url = remoteUrl });
        return await FinishGroupUploadAsync(selfId, groupId, tmpId, placeholderId,
            MessageType.File, serverJson);
    }

    public async Task<GroupMessageVo?> SendGroupVideoAsync(
        long groupId, string videoFilePath, string? coverFilePath, int width, int height)
    {
        if (Tokens.UserId() is not { } selfId) return null;

        var tmpId = Guid.NewGuid().ToString();
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var placeholderId = -nowMs;

        var display = $"file://{videoFilePath}";
        var cover = coverFilePath is not null ? $"file://{coverFilePath}" : "";
        // Size from the file system, null when the file cannot be inspected.
        var originSize = TryFileLength(videoFilePath);

        var placeholderContent = new VideoContent
        {
            videoUrl = display,
            coverUrl = cover,
            width = width,
            height = height,
            originSize = originSize,
        };
        var placeholder = NewGroupPlaceholder(selfId, groupId, tmpId, placeholderId, nowMs,
            MessageType.Video, ContentJson.ToJsonString(placeholderContent));

        await WriteAsync(conn =>
        {
            SaveGroupMessage(conn, placeholder, replace: true);
            UpsertSessionFromGroupMessage(conn, placeholder);
        });
        NotifyChanged();

        byte[] videoData;
        try { videoData = await ReadFileAsync(videoFilePath); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] group read video failed: {ex}");
            await MarkGroupFailedAsync(placeholderId, null);
            return null;
        }

        UploadVideoVo uploaded;
        try
        {
            uploaded = await FriendApi.UploadVideoAsync(Api, videoData,
                FileNameOf(videoFilePath), MimeForVideo(videoFilePath));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] group upload video failed: {ex}");
            await MarkGroupFailedAsync(placeholderId, null);
            return null;
        }

        var finalContent = VideoContent.From(uploaded);
        // Caller's dimensions win when both are positive, as in SendVideoAsync.
        if (width > 0 && height > 0)
        {
            finalContent.width = width;
            finalContent.height = height;
        }
        var serverJson = ContentJson.ToJsonString(finalContent);
        return await FinishGroupUploadAsync(selfId, groupId, tmpId, placeholderId,
            MessageType.Video, serverJson);
    }

    private GroupMessageRecord NewGroupPlaceholder(
        long selfId, long groupId, string tmpId, long placeholderId, long nowMs, int type, string content)
    {
        // Group counterpart of NewPrivatePlaceholder: no mentions, no quote, readedCount 0.
        return new GroupMessageRecord
        {
            id = placeholderId,
            tmpId = tmpId,
            selfId = selfId,
            groupId = groupId,
            sendId = selfId,
            sendNickName = null,
            content = content,
            type = type,
            status = MessageStatus.Sending,
            sendTime = nowMs,
            atUserIdsJson = null,
            readedCount = 0,
        };
    }

    private async Task<GroupMessageVo?> FinishGroupUploadAsync(
        long selfId, long groupId, string tmpId, long placeholderId, int type, string serverJson)
    {
        try
        {
            // tmpId matches the placeholder so the server's reply replaces it.
            var sendVo = await GroupApi.SendGroupMessageAsync(Api, new GroupMessageSendRequest
            {
                tmpId = tmpId,
                groupId = groupId,
                content = serverJson,
                type = type
            });
            await ApplyServerGroupMessageAsync(selfId, sendVo);
            return sendVo;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] sendGroupMessage FAILED: {ex}");
            // The failed row keeps the server JSON with the uploaded URLs.
            await MarkGroupFailedAsync(placeholderId, serverJson);
            return null;
        }
    }

    /// <summary>
    /// Same as MarkPrivateFailedAsync, on group_message.
    /// </summary>
    private async Task MarkGroupFailedAsync(long placeholderId, string? newContent)
    {
        await WriteAsync(conn =>
        {
            if (newContent is not null)
            {
                Exec(conn,
                    "UPDATE group_message SET status = $st, content = $c WHERE id = $id",
                    ("$st", MessageStatus.Failed), ("$c", newContent), ("$id", placeholderId));
            }
            else
            {
                Exec(conn,
                    "UPDATE group_message SET status = $st WHERE id = $id",
                    ("$st", MessageStatus.Failed), ("$id", placeholderId));
            }
        });
        NotifyChanged();
    }
    // ============================================================
    //  群管理
    // ============================================================

    public async Task<GroupVo?> CreateGroupWithMembersAsync(string name, List<long> friendIds)
    {
        if (Tokens.UserId() is not { } selfId) return null;

        GroupVo group;
        try
        {
            // From here on the group exists on the server; later failures in this method do not
            // undo it.
            group = await GroupApi.CreateGroupAsync(Api, new GroupCreateRequest { name = name });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] createGroup failed: {ex}");
            return null;
        }

        // The server's name is preferred; if it comes back empty, the requested name is used.
        var displayName = !string.IsNullOrEmpty(group.name) ? group.name! : name;
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        await WriteAsync(conn =>
        {
            // ownerId falls back to the current user when the server omits it.
            SaveGroup(conn, new GroupRecord
            {
                selfId = selfId,
                groupId = group.id,
                name = displayName,
                headImage = group.headImage,
                headImageThumb = group.headImageThumb,
                notice = group.notice,
                ownerId = group.ownerId ?? selfId,
                dissolved = group.dissolve ?? false,
                quit = group.quit ?? false,
                allMuted = group.isAllMuted ?? false,
            });
            // The session starts with an empty preview and lastSendTime now, so the new group
            // sorts near the top among unpinned sessions.
            SaveSession(conn, new ChatSessionRecord
            {
                selfId = selfId,
                peerId = group.id,
                type = 1,
                lastMessageId = null,
                lastContent = "",
                lastMessageType = 0,
                lastSendTime = nowMs,
                unreadCount = 0,
                peerName = displayName,
            });
        });
        NotifyChanged();

        // Invites only when members were chosen; a failed invite returns null while the group and
        // its local rows stay in place.
        if (friendIds.Count > 0)
        {
            try
            {
                await GroupApi.InviteToGroupAsync(Api, new GroupInviteRequest
                {
                    groupId = group.id,
                    friendIds = friendIds
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ChatRepo] inviteToGroup failed: {ex}");
                return null;
            }
        }

        return group;
    }

    public async Task<GroupVo?> JoinGroupAsync(long groupId)
    {
        if (Tokens.UserId() is not { } selfId) return null;

        // 先检查本地是否已是成员，避免重复 POST 导致服务端报错。
        bool alreadyMember = false;
        // Local precheck: a row that has not quit means the user already belongs to the group.
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM im_group WHERE selfId = $self AND groupId = $gid AND quit = 0";
            cmd.Parameters.AddWithValue("$self", selfId);
            cmd.Parameters.AddWithValue("$gid", groupId);
            // A precheck error leaves alreadyMember false, so the join request is sent.
            alreadyMember = Convert.ToInt64(cmd.ExecuteScalar() ?? 0L) > 0;
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepo] joinGroup precheck error: {ex}"); }
        finally { _dbGate.Release(); }

        GroupVo group;
        try
        {
            // A member only re-fetches the group; everyone else sends the join request.
            group = alreadyMember
                ? await GroupApi.FindGroupAsync(Api, groupId)
                : await GroupApi.JoinGroupAsync(Api, groupId);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] joinGroup failed: {ex}");
            return null;
        }

        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var groupName = group.name ?? "";

        await WriteAsync(conn =>
        {
            // The stored row is read first so the pinned-message JSON and the DND flag survive
            // SaveGroup, which rewrites every column.
            var existing = FetchGroup(conn, selfId, group.id);
            SaveGroup(conn, new GroupRecord
            {
                selfId = selfId,
                groupId = group.id,
                name = groupName,
                headImage = group.headImage,
                headImageThumb = group.headImageThumb,
                notice = group.notice,
                ownerId = group.ownerId ?? 0,
                dissolved = group.dissolve ?? false,
                quit = group.quit ?? false,
                allMuted = group.isAllMuted ?? false,
                topMessageJson = existing?.topMessageJson,
                isDnd = group.isDnd ?? existing?.isDnd ?? false,
            });
            // 不覆盖已有会话的 lastSendTime
            if (FetchSession(conn, selfId, group.id, 1) == null)
            {
                // A new session gets an empty preview; an empty group name is stored as null so
                // the name fallbacks can fill it later.
                SaveSession(conn, new ChatSessionRecord
                {
                    selfId = selfId,
                    peerId = group.id,
                    type = 1,
                    lastMessageId = null,
                    lastContent = "",
                    lastMessageType = 0,
                    lastSendTime = nowMs,
                    unreadCount = 0,
                    peerName = groupName.Length == 0 ? null : groupName,
                });
            }
        });
        NotifyChanged();

        // The member list is fetched once the local rows exist; its own failure is only logged.
        await SyncGroupMembersAsync(group.id);
        return group;
    }

    public async Task<bool> InviteToGroupAsync(long groupId, List<long> friendIds)
    {
        // An empty list is treated as success without a server call.
        if (friendIds.Count == 0) return true;
        try
        {
            await GroupApi.InviteToGroupAsync(Api, new GroupInviteRequest
            {
                groupId = groupId,
                friendIds = friendIds
            });
            // Members are re-synced only after the invite succeeded; any failure returns false.
            await SyncGroupMembersAsync(groupId);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] inviteToGroup failed: {ex}");
            return false;
        }
    }

    public async Task<GroupVo?> ModifyGroupAsync(
        long groupId, string? name = null, string? notice = null,
        string? headImage = null, string? headImageThumb = null)
    {
        if (Tokens.UserId() is not { } selfId) return null;

        GroupVo updated;
        try
        {
            // Null arguments go to the server as null; its reply is the source for the merge
            // below.
            updated = await GroupApi.ModifyGroupAsync(Api, new GroupModifyRequest
            {
                id = groupId,
                name = name,
                notice = notice,
                headImage = headImage,
                headImageThumb = headImageThumb,
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] modifyGroup failed: {ex}");
            return null;
        }

        await WriteAsync(conn =>
        {
            var existing = FetchGroup(conn, selfId, groupId);
            // Each field prefers the server reply, then the stored row, then a default. Example:
            // the reply has notice null and the stored notice is set, so the stored notice is
            // kept.
            var merged = new GroupRecord
            {
                selfId = selfId,
                groupId = updated.id,
                name = updated.name ?? existing?.name ?? "",
                headImage = updated.headImage ?? existing?.headImage,
                headImageThumb = updated.headImageThumb ?? existing?.headImageThumb,
                notice = updated.notice ?? existing?.notice,
                ownerId = updated.ownerId ?? existing?.ownerId ?? selfId,
                dissolved = updated.dissolve ?? existing?.dissolved ?? false,
                quit = updated.quit ?? existing?.quit ?? false,
                allMuted = updated.isAllMuted ?? existing?.allMuted ?? false,
                isDnd = updated.isDnd ?? existing?.isDnd ?? false,
                topMessageJson = existing?.topMessageJson,
            };
            SaveGroup(conn, merged);
            // 群名变更同步到会话
            if (merged.name.Length > 0)
            {
                // The session is renamed only when it exists and its name differs.
                var sess = FetchSession(conn, selfId, groupId, 1);
                if (sess is not null && sess.peerName != merged.name)
                {
                    Exec(conn,
                        "UPDATE chat_session SET peerName = $name WHERE selfId = $self AND peerId = $peer AND type = 1",
                        ("$name", merged.name), ("$self", selfId), ("$peer", groupId));
                }
            }
        });
        NotifyChanged();
        return updated;
    }

    public async Task<bool> QuitGroupAsync(long groupId)
    {
        if (Tokens.UserId() is not { } selfId) return false;
        // Server first: on failure nothing local changes and false comes back.
        try { await GroupApi.QuitGroupAsync(Api, groupId); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] quitGroup failed: {ex}");
            return false;
        }
        // Local rows go only after the server accepted the quit.
        await DeleteGroupCascadeAsync(selfId, groupId);
        return true;
    }

    public async Task<bool> DissolveGroupAsync(long groupId)
    {
        if (Tokens.UserId() is not { } selfId) return false;
        try { await GroupApi.DissolveGroupAsync(Api, groupId); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] dissolveGroup failed: {ex}");
            return false;
        }
        // Same local cascade as after quitting.
        await DeleteGroupCascadeAsync(selfId, groupId);
        return true;
    }

    private async Task DeleteGroupCascadeAsync(long selfId, long groupId)
    {
        await WriteAsync(conn =>
        {
            // Removes the group, its members, its messages and its session; SaveServerGroup's
            // removal for quit or dissolved groups keeps the messages.
            Exec(conn,
                "DELETE FROM im_group WHERE selfId = $self AND groupId = $gid",
                ("$self", selfId), ("$gid", groupId));
            Exec(conn,
                "DELETE FROM group_member WHERE selfId = $self AND groupId = $gid",
                ("$self", selfId), ("$gid", groupId));
            Exec(conn,
                "DELETE FROM group_message WHERE selfId = $self AND groupId = $gid",
                ("$self", selfId), ("$gid", groupId));
            Exec(conn,
                "DELETE FROM chat_session WHERE selfId = $self AND peerId = $gid AND type = 1",
                ("$self", selfId), ("$gid", groupId));
        });
        NotifyChanged();
    }

    public async Task<bool> SetGroupTopMessageAsync(long groupId, long messageId)
    {
        if (Tokens.UserId() is not { } selfId) return false;
        try { await GroupApi.SetGroupTopMessageAsync(Api, groupId, messageId); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] setGroupTopMessage failed: {ex}");
            return false;
        }

        // The pinned JSON is built from the local copy of the message; if that row is missing,
        // null is stored and the local pin is cleared even though the server call succeeded.
        var json = await EncodeLocalGroupMessageAsVoAsync(selfId, messageId, groupId);
        await UpdateGroupTopMessageJsonAsync(selfId, groupId, json);
        return true;
    }

    public async Task<bool> RemoveGroupTopMessageAsync(long groupId)
    {
        if (Tokens.UserId() is not { } selfId) return false;
        try { await GroupApi.RemoveGroupTopMessageAsync(Api, groupId); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] removeGroupTopMessage failed: {ex}");
            return false;
        }
        // Removing and hiding both clear the same local column.
        await UpdateGroupTopMessageJsonAsync(selfId, groupId, null);
        return true;
    }

    public async Task<bool> HideGroupTopMessageAsync(long groupId)
    {
        if (Tokens.UserId() is not { } selfId) return false;
        try { await GroupApi.HideGroupTopMessageAsync(Api, groupId); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] hideGroupTopMessage failed: {ex}");
            return false;
        }
        // Hiding clears the local pin just like removing does.
        await UpdateGroupTopMessageJsonAsync(selfId, groupId, null);
        return true;
    }

    private async Task UpdateGroupTopMessageJsonAsync(long selfId, long groupId, string? json)
    {
        await WriteAsync(conn => Exec(conn, """
            UPDATE im_group SET topMessageJson = $json
             WHERE selfId = $self AND groupId = $gid
            """,
            ("$json", json), ("$self", selfId), ("$gid", groupId)));
        NotifyChanged();
    }

    private async Task<string?> EncodeLocalGroupMessageAsVoAsync(long selfId, long messageId, long groupId)
    {
        GroupMessageRecord? rec = null;
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM group_message WHERE selfId = $self AND groupId = $gid AND id = $id";
            cmd.Parameters.AddWithValue("$self", selfId);
            cmd.Parameters.AddWithValue("$gid", groupId);
            cmd.Parameters.AddWithValue("$id", messageId);
            using var r = cmd.ExecuteReader();
            if (r.Read()) rec = ReadGroupMessage(r);
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepo] encodeLocalGroupMessageAsVo error: {ex}"); }
        finally { _dbGate.Release(); }

        if (rec is null) return null;

        // The stored JSON list is parsed back; bad JSON gives an empty list.
        var atIds = ParseAtUserIds(rec.atUserIdsJson);
        // quoteMessage is always null here, so the stored pin carries no quote, and an empty
        // mention list becomes null.
        var vo = new GroupMessageVo
        {
            id = rec.id,
            tmpId = rec.tmpId,
            groupId = rec.groupId,
            sendId = rec.sendId,
            sendNickName = rec.sendNickName,
            content = rec.content,
            type = rec.type,
            status = rec.status,
            sendTime = rec.sendTime,
            readedCount = rec.readedCount,
            atUserIds = atIds.Count == 0 ? null : atIds,
            quoteMessage = null,
        };
        // A serialization error is logged and null is stored, clearing the pin.
        try { return JsonSerializer.Serialize(vo, Json); }
        catch (Exception ex) { Console.WriteLine($"[ChatRepo] encode vo failed: {ex}"); return null; }
    }

    // ============================================================
    //  群消息已读回执读取
    // ============================================================

    public async Task<List<long>?> LoadGroupReadedUsersAsync(long groupId, long messageId)
    {
        // Ids of 0 or below, including local placeholders, are rejected before any server call.
        if (groupId <= 0 || messageId <= 0) return null;
        List<long> ids;
        try { ids = await GroupApi.FindReadedUsersAsync(Api, groupId, messageId); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] findReadedUsers failed: {ex}");
            return null;
        }

        // readedCount becomes the number of ids the server returned; the row is matched by id
        // alone.
        await WriteAsync(conn => Exec(conn,
            "UPDATE group_message SET readedCount = $c WHERE id = $id",
            ("$c", ids.Count), ("$id", messageId)));
        NotifyChanged();

        return ids;
    }

    // ============================================================
    //  群成员同步
    // ============================================================

    public async Task SyncGroupMembersAsync(long groupId)
    {
        if (Tokens.UserId() is not { } selfId) return;

        List<GroupMemberVo> server;
        // A fetch failure returns early and leaves the stored member list as it was.
        try { server = await GroupApi.LoadGroupMembersAsync(Api, groupId, 0L); }
        catch (Exception ex) { Console.WriteLine($"[ChatRepo] syncGroupMembers({groupId}) failed: {ex}"); return; }

        // Server nulls default to false or 0; members marked quit are stored too and filtered at
        // read time by LoadGroupMembersAsync.
        var records = server.Select(vo => new GroupMemberRecord
        {
            selfId = selfId,
            groupId = groupId,
            userId = vo.userId,
            showNickName = vo.showNickName,
            remarkNickName = vo.remarkNickName,
            headImage = vo.headImage,
            headImageThumb = vo.headImageThumb,
            companyName = vo.companyName,
            isManager = vo.isManager ?? false,
            isMuted = vo.isMuted ?? false,
            quit = vo.quit ?? false,
            version = vo.version ?? 0,
            online = vo.online ?? false,
        }).ToList();

        await WriteAsync(conn =>
        {
            // Delete then insert makes the stored list match the server's exactly, dropping anyone
            // the server no longer returns.
            Exec(conn,
                "DELETE FROM group_member WHERE selfId = $self AND groupId = $gid",
                ("$self", selfId), ("$gid", groupId));
            foreach (var r in records) SaveGroupMember(conn, r);

            // 服务端没起群名时，用已知成员昵称在客户端合成临时群名。
            var g = FetchGroup(conn, selfId, groupId);
            if (g is not null && g.name.Length == 0)
            {
                // Derived from the members just written; null when no other member has a nickname,
                // which leaves the name empty.
                var derived = DerivedGroupName(conn, selfId, groupId);
                if (derived is not null)
                {
                    Exec(conn,
                        "UPDATE im_group SET name = $name WHERE selfId = $self AND groupId = $gid",
                        ("$name", derived), ("$self", selfId), ("$gid", groupId));
                    // The session is renamed only if it exists and its name differs.
                    var sess = FetchSession(conn, selfId, groupId, 1);
                    if (sess is not null && sess.peerName != derived)
                    {
                        Exec(conn,
                            "UPDATE chat_session SET peerName = $name WHERE selfId = $self AND peerId = $peer AND type = 1",
                            ("$name", derived), ("$self", selfId), ("$peer", groupId));
                    }
                }
            }
        });
        NotifyChanged();
    }

    // ============================================================
    //  撤回
    // ============================================================

    public async Task<bool> RecallPrivateMessageAsync(long messageId)
    {
        if (Tokens.UserId() is not { } selfId) return false;
        // Server recall first; only on success is the local row rewritten, with the current user
        // as the recaller.
        try { await MessageApi.RecallPrivateMessageAsync(Api, messageId); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] recallPrivate failed: {ex}");
            return false;
        }

        await ApplyPrivateRecallAsync(selfId, messageId, selfId);
        return true;
    }

    public async Task<bool> RecallGroupMessageAsync(long messageId, long groupId)
    {
        if (Tokens.UserId() is not { } selfId) return false;
        // Same order for groups; the caller supplies groupId because the server call takes only
        // the message id.
        try { await GroupApi.RecallGroupMessageAsync(Api, messageId); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] recallGroup failed: {ex}");
            return false;
        }
        await ApplyGroupRecallAsync(selfId, groupId, messageId, selfId);
        return true;
    }

    private async Task ApplyPrivateRecallAsync(long selfId, long originalId, long recallSenderId)
    {
        await WriteAsync(conn =>
        {
            // A message that is not stored locally is ignored.
            var orig = FetchPrivate(conn, originalId);
            if (orig is null) return;
            // A row already turned into a recall tip is left alone, so a second recall for the
            // same message changes nothing.
            if (orig.status == MessageStatus.Recalled && orig.type == MessageType.TipText) return;
            // The hint depends on who recalled: the current user or the peer.
            var hint = recallSenderId == selfId ? "你撤回了一条消息" : "对方撤回了一条消息";
            Exec(conn,
                "UPDATE private_message SET content = $c, type = $t, status = $s WHERE id = $id",
                ("$c", hint), ("$t", MessageType.TipText),
                ("$s", MessageStatus.Recalled), ("$id", originalId));

            var session = FetchSession(conn, selfId, orig.peerId, 0);
            // The preview changes only when the recalled message is the session's last one.
            if (session?.lastMessageId == originalId)
            {
                Exec(conn,
                    "UPDATE chat_session SET lastContent = $c, lastMessageType = $t WHERE selfId = $self AND peerId = $peer AND type = 0",
                    ("$c", hint), ("$t", MessageType.TipText),
                    ("$self", selfId), ("$peer", orig.peerId));
            }
        });
        NotifyChanged();
    }

    private async Task ApplyGroupRecallAsync(long selfId, long groupId, long originalId, long recallSenderId)
    {
        await WriteAsync(conn =>
        {
            var orig = FetchGroupMessage(conn, originalId);
            if (orig is null) return;
            if (orig.status == MessageStatus.Recalled && orig.type == MessageType.TipText) return;
            // The hint names the current user, else the stored sender nickname of the original
            // message, else a generic word when that nickname is empty.
            var hint = (recallSenderId == selfId ? "你" : string.IsNullOrEmpty(orig.sendNickName) ? "对方" : orig.sendNickName)
                + "撤回了一条消息";
            Exec(conn,
                "UPDATE group_message SET content = $c, type = $t, status = $s WHERE id = $id",
                ("$c", hint), ("$t", MessageType.TipText),
                ("$s", MessageStatus.Recalled), ("$id", originalId));

            var session = FetchSession(conn, selfId, groupId, 1);
            if (session?.lastMessageId == originalId)
            {
                Exec(conn,
                    "UPDATE chat_session SET lastContent = $c, lastMessageType = $t WHERE selfId = $self AND peerId = $peer AND type = 1",
                    ("$c", hint), ("$t", MessageType.TipText),
                    ("$self", selfId), ("$peer", groupId));
            }
        });
        NotifyChanged();
    }

    // ============================================================
    //  control 信令处理
    // ============================================================

    private async Task ClearSessionUnreadAsync(long selfId, long peerId, int type)
    {
        // Clears unread on one session of either type.
        await WriteAsync(conn => Exec(conn,
            "UPDATE chat_session SET unreadCount = 0 WHERE selfId = $self AND peerId = $peer AND type = $type",
            ("$self", selfId), ("$peer", peerId), ("$type", type)));
        NotifyChanged();
    }

    private async Task MarkOutboundAsReadAsync(long selfId, long peerId)
    {
        // Only messages the current user sent to this peer move to Read; statuses below zero are
        // left alone and statuses at or above Read are not lowered.
        await WriteAsync(conn => Exec(conn, """
            UPDATE private_message
               SET status = $read
             WHERE selfId = $self AND peerId = $peer
               AND sendId = $self AND recvId = $peer
               AND status >= 0 AND status < $read
            """,
            ("$read", MessageStatus.Read), ("$self", selfId), ("$peer", peerId)));
        NotifyChanged();
    }

    private async Task ApplyMessageStatusChangeAsync(long messageId, int status)
    {
        // status < $st means a status only moves upward; a late, lower update is ignored.
        await WriteAsync(conn => Exec(conn,
            "UPDATE private_message SET status = $st WHERE id = $id AND status < $st",
            ("$st", status), ("$id", messageId)));
        NotifyChanged();
    }

    // ============================================================
    //  WS 帧分派
    // ============================================================

    private async Task FrameLoopAsync(CancellationToken ct)
    {
        // Ws.Frames is read as a channel reader: WaitToReadAsync waits for data and TryRead drains
        // what is buffered.
        var reader = Ws.Frames;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // false means the writer has completed; the loop ends and this class does not
                // restart it.
                if (!await reader.WaitToReadAsync(ct)) break;
                while (reader.TryRead(out var frame))
                {
                    // Frames are handled one at a time in arrival order; an exception from one is
                    // logged and the next frame is still read.
                    try { await HandleFrameAsync(frame); }
                    catch (Exception ex) { Console.WriteLine($"[ChatRepository] handle frame error (cmd={frame.cmd}): {ex}"); }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { Console.WriteLine($"[ChatRepository] frame loop iteration error: {ex}"); }
        }
    }

    private async Task HandleFrameAsync(WsFrame frame)
    {
        // Frames that arrive with no logged-in user are dropped.
        if (Tokens.UserId() is not { } selfId) return;

        switch (frame.cmd)
        {
            case WsCmd.PrivateMessage:
            {
                var vo = frame.DecodeData<PrivateMessageVo>();
                if (vo is null) return;
                // WebRTC 信令不入库、不提示
                if (IsRtcSignal(vo.type)) break;
                // The message is stored before the ack is sent and before listeners hear of it.
                await ApplyServerMessageAsync(selfId, vo);

                // Ack and notice go out only for messages from someone else that are not control
                // types.
                if (vo.sendId != selfId && !IsControlType(vo.type))
                {
                    // The ack carries the message id and the sender id together with the terminal
                    // value given here.
                    var receiptData = JsonSerializer.SerializeToElement(new Dictionary<string, object?>
                    {
                        ["messageId"] = vo.id,
                        ["senderId"] = vo.sendId,
                        ["senderTerminal"] = 4
                    }, Json);
                    await Ws.SendAsync(new WsFrame
                    {
                        cmd = WsCmd.MessageAck,
                        data = receiptData
                    });
                    // In a private chat the peer and the sender are the same user; SessionType 0
                    // marks a private chat.
                    NotifyMessageReceived(new IncomingMessageNotice
                    {
                        SenderId = vo.sendId,
                        PeerId = vo.sendId,
                        SessionType = 0,
                        MessageType = vo.type,
                        Content = vo.content ?? ""
                    });
                }
                break;
            }

            case WsCmd.GroupMessage:
            {
                var vo = frame.DecodeData<GroupMessageVo>();
                if (vo is null) return;
                if (IsRtcSignal(vo.type)) break;     // 群呼过滤
                // A group someone added us to while online has no local row until it is fetched.
                var unknownGroup = await LoadGroupAsync(selfId, vo.groupId) is null;
                // The message is applied first because it creates the session row, and
                // StoreServerGroupAsync only renames a session that exists, so the fetched group
                // name reaches the chat list.
                await ApplyServerGroupMessageAsync(selfId, vo);
                if (unknownGroup)
                {
                    // A fetch failure is logged; the message stays stored either way.
                    try { await StoreServerGroupAsync(await GroupApi.FindGroupAsync(Api, vo.groupId)); }
                    catch (Exception ex) { Console.WriteLine($"[ChatRepo] findGroup {vo.groupId} failed: {ex}"); }
                }
                if (vo.sendId != selfId && !IsControlType(vo.type))
                {
                    // The peer is the group and SessionType is 1; the notice is raised after any
                    // group fetch.
                    NotifyMessageReceived(new IncomingMessageNotice
                    {
                        SenderId = vo.sendId,
                        PeerId = vo.groupId,
                        SessionType = 1,
                        MessageType = vo.type,
                        Content = vo.content ?? ""
                    });
                }
                break;
            }

            case WsCmd.MessageStatusChange:
            {
                if (frame.data is not { } el) return;
                // ReadJsonLong turns a missing or unreadable field into 0, which the guard below
                // rejects.
                var messageId = ReadJsonLong(el, "messageId");
                var newStatus = (int)ReadJsonLong(el, "status");
                // A zero or negative id and a negative status are ignored.
                if (messageId <= 0 || newStatus < 0) return;
                await ApplyMessageStatusChangeAsync(messageId, newStatus);
                break;
            }

            case WsCmd.MessageSent:
            {
                var vo = frame.DecodeData<PrivateMessageVo>();
                if (vo is null) return;
                // Applied like an incoming private message, with no ack and no notice.
                await ApplyServerMessageAsync(selfId, vo);
                break;
            }

            // ALREADY_READ / CONFIRM:保留，本 Core 无业务处理。
            case WsCmd.AlreadyRead:
            // Recognised but left without handling, like any unknown command.
            case WsCmd.Confirm:
            default:
                break;
        }
    }

    private static bool IsControlType(int type)
    {
        // Types that change state rather than carry chat text; HandleFrameAsync sends no ack and
        // raises no notice for them.
        return type is MessageType.Recall
            or MessageType.Readed
            or MessageType.Receipt
            or MessageType.GroupTopMessage;
    }

    /// <summary>
    /// Call-signalling types are filtered by both frame branches before anything is stored.
    /// </summary>
    private static bool IsRtcSignal(int type) => RtcSignalType.IsRtcSignal(type);

    /// <summary>
    /// Routes one server private message: control types change other rows, ordinary ones replace
    /// any placeholder and upsert the session. updateWatermark false lets the offline loop set the
    /// watermark once per page.
    /// </summary>
    private async Task ApplyServerMessageAsync(long selfId, PrivateMessageVo vo, bool updateWatermark = true)
    {
        // 好友类控制包意外混进消息流:只推水位线,不入库。
        if (IsFriendControlType(vo.type))
        {
            // Friend control types only advance the watermark, so they are not fetched again.
            if (updateWatermark) await SetPrivateMaxIdAsync(selfId, vo.id);
            return;
        }

        // A recall's content holds the original id as text; content that does not parse is
        // ignored, but the watermark still moves.
        if (vo.type == MessageType.Recall)
        {
            if (long.TryParse(vo.content, out var origId))
                await ApplyPrivateRecallAsync(selfId, origId, vo.sendId);
            if (updateWatermark) await SetPrivateMaxIdAsync(selfId, vo.id);
            return;
        }

        if (vo.type == MessageType.Readed)
        {
            // Readed clears unread for the session keyed by vo.recvId; no row is stored and the
            // watermark stays.
            await ClearSessionUnreadAsync(selfId, vo.recvId, 0);
            return;
        }

        // 收到对端已读回执 → 批量把我的所有已发消息推进到 READ
        if (vo.type == MessageType.Receipt)
        {
            // A receipt from the peer, whose id is vo.sendId here; no row is stored and the
            // watermark stays.
            await MarkOutboundAsReadAsync(selfId, vo.sendId);
            return;
        }

        // The peer is whichever side is not the current user, so own and incoming messages land in
        // one conversation. Example: user 7 sending to 9 gives peer 9, and 9 sending to 7 also
        // gives 9.
        var peerId = (vo.sendId == selfId) ? vo.recvId : vo.sendId;

        // Only the quoted message's id and preview text are kept, not the whole quote.
        var record = new PrivateMessageRecord
        {
            id = vo.id,
            tmpId = vo.tmpId,
            selfId = selfId,
            peerId = peerId,
            sendId = vo.sendId,
            recvId = vo.recvId,
            content = vo.content,
            type = vo.type,
            status = vo.status,
            sendTime = vo.sendTime,
            quoteId = vo.quoteMessage?.id,
            quoteContent = vo.quoteMessage?.PreviewText,
            encrypted = vo.encrypted ?? false,
            encryptedKey = vo.encryptedKey
        };

        // WriteOrThrowAsync lets a failed write reach the caller: the send paths then mark the
        // placeholder failed, the frame loop logs it, and the watermark below is not advanced for
        // an unstored message.
        await WriteOrThrowAsync(conn =>
        {
            if (!string.IsNullOrEmpty(vo.tmpId))
            {
                var old = FetchPrivateByTmpId(conn, vo.tmpId!);
                // Deletes only a local placeholder with a negative id; a stored server row sharing
                // the tmpId is left to the replace below.
                if (old is not null && old.id < 0)
                    Exec(conn, "DELETE FROM private_message WHERE id = $id", ("$id", old.id));
            }
            SavePrivate(conn, record, replace: true);
            UpsertSession(conn, record);
        });
        NotifyChanged();

        // SetPrivateMaxIdAsync keeps the larger value, so an older message never lowers the
        // watermark.
        if (updateWatermark) await SetPrivateMaxIdAsync(selfId, vo.id);
    }

    /// <summary>
    /// Friend-request and friendship types that ApplyServerMessageAsync keeps out of the message
    /// table.
    /// </summary>
    private static bool IsFriendControlType(int type) =>
        type == MessageType.FriendReqApprove
        || type == MessageType.FriendReqReject
        || type == MessageType.FriendNew
        || type == MessageType.FriendDel
        || type == MessageType.FriendReqApply
        || type == MessageType.FriendReqRejected
        || type == MessageType.FriendReqAdded
        || type == MessageType.FriendReqRecall;

    /// <summary>
    /// Updates the private session for msg inside an open write. The name comes from the friend's
    /// display name, then the stored session name, then the memory cache.
    /// </summary>
    private static void UpsertSession(SqliteConnection conn, PrivateMessageRecord msg)
    {
        var existing = FetchSession(conn, msg.selfId, msg.peerId, 0);
        var fr = FetchFriend(conn, msg.selfId, msg.peerId);
        var peerName = fr?.displayName
            ?? existing?.peerName
            ?? CachedUserName(msg.peerId);

        // Unread grows only for others' stored messages not already read; own messages and
        // placeholders never count.
        var incUnread = msg.sendId != msg.selfId && msg.id > 0 && msg.status != MessageStatus.Read;

        // A message older than the current preview leaves the preview alone and may only change
        // unread and name. Example: preview at sendTime 2000, a peer message at 1500, unread 3
        // becomes 4.
        if (existing is not null && existing.lastSendTime > msg.sendTime)
        {
            var inc = incUnread ? 1 : 0;
            var nameChanged = existing.peerName != peerName;
            // Nothing is written when neither unread nor name changes.
            if (inc > 0 || nameChanged)
            {
                Exec(conn,
                    "UPDATE chat_session SET unreadCount = unreadCount + $inc, peerName = $name WHERE selfId = $self AND peerId = $peer AND type = 0",
                    ("$inc", inc), ("$name", peerName), ("$self", msg.selfId), ("$peer", msg.peerId));
            }
            return;
        }

        // A newer or equal message rewrites the whole row, carrying unread and isTop over because
        // SaveSession replaces every column.
        var nextUnread = (existing?.unreadCount ?? 0) + (incUnread ? 1 : 0);
        // A placeholder keeps the previous lastMessageId while its content becomes the preview
        // text.
        var merged = new ChatSessionRecord
        {
            selfId = msg.selfId,
            peerId = msg.peerId,
            type = 0,
            lastMessageId = msg.id > 0 ? msg.id : existing?.lastMessageId,
            lastContent = msg.content,
            lastMessageType = msg.type,
            lastSendTime = msg.sendTime,
            unreadCount = nextUnread,
            peerName = peerName,
            isTop = existing?.isTop ?? false,
        };
        SaveSession(conn, merged);
    }

    public async Task BackfillSessionPeerNamesAsync()
    {
        if (Tokens.UserId() is not { } selfId) return;
        await WriteAsync(conn =>
        {
            // Remark wins over nickname, and the first row per friendId is kept.
            var fromFriend = new Dictionary<long, string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT friendId, nickName, remarkNickName FROM friend WHERE selfId = $self";
                cmd.Parameters.AddWithValue("$self", selfId);
                using var r = cmd.ExecuteReader();
                while (r.Read())
                {
                    var fid = r.GetInt64(0);
                    var nick = r.IsDBNull(1) ? "" : r.GetString(1);
                    var remark = r.IsDBNull(2) ? null : r.GetString(2);
                    var display = !string.IsNullOrEmpty(remark) ? remark! : nick;
                    if (!fromFriend.ContainsKey(fid)) fromFriend[fid] = display;
                }
            }

            // This return leaves only the closure; Changed is still raised after WriteAsync.
            if (fromFriend.Count == 0) return;
            foreach (var (peerId, name) in fromFriend)
            {
                // Only private sessions are touched, and the condition skips those whose name
                // already matches.
                Exec(conn, """
                    UPDATE chat_session SET peerName = $name
                     WHERE selfId = $self AND peerId = $peer AND type = 0
                       AND (peerName IS NULL OR peerName <> $name)
                    """,
                    ("$name", name), ("$self", selfId), ("$peer", peerId));
            }
        });
        NotifyChanged();
    }

    public async Task EnsurePrivateSessionAsync(long peerId, string peerName)
    {
        if (Tokens.UserId() is not { } selfId) return;
        // lastSendTime now puts a new empty session among the most recent.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        await WriteAsync(conn =>
        {
            // An existing session is left untouched, name included.
            if (FetchSession(conn, selfId, peerId, 0) is not null) return;
            var fr = FetchFriend(conn, selfId, peerId);
            var trimmed = peerName?.Trim();
            // The friend's display name wins, then the trimmed argument, then the cache; the
            // result may be null.
            var resolved = fr?.displayName
                ?? (!string.IsNullOrEmpty(trimmed) ? trimmed : null)
                ?? CachedUserName(peerId);
            SaveSession(conn, new ChatSessionRecord
            {
                selfId = selfId,
                peerId = peerId,
                type = 0,
                lastMessageId = null,
                lastContent = "",
                lastMessageType = 0,
                lastSendTime = nowMs,
                unreadCount = 0,
                peerName = resolved,
            });
        });
        NotifyChanged();
    }

    /// <summary>只在 peerName 为空时填充名字（会话已有名字时不覆盖）。</summary>
    public async Task SetSessionPeerNameIfEmptyAsync(long selfId, long peerId, string name)
    {
        // A blank name returns before any write.
        var trimmed = name.Trim();
        if (trimmed.Length == 0) return;
        await WriteAsync(conn =>
        {
            var session = FetchSession(conn, selfId, peerId, 0);
            // Only an existing private session with an empty name is filled; a set name is never
            // overwritten.
            if (session is null) return;
            if (string.IsNullOrEmpty(session.peerName))
                Exec(conn,
                    "UPDATE chat_session SET peerName = $name WHERE selfId = $self AND peerId = $peer AND type = 0",
                    ("$name", trimmed), ("$self", selfId), ("$peer", peerId));
        });
        // Raised whether or not a name was written.
        NotifyChanged();
    }

    private async Task SyncOfflineMessagesAsync()
    {
        if (Tokens.UserId() is not { } selfId) return;
        // Paging starts after the stored private watermark, or from 0 when no watermark row
        // exists.
        var mark = await WatermarkAsync(selfId);
        var minId = mark?.privateMaxId ?? 0L;

        int loop = 0;
        // At most 50 pages of 200, so one catch-up handles up to 10,000 messages; the rest waits
        // for the next authentication.
        while (loop < 50)
        {
            loop++;
            List<PrivateMessageVo> list;
            // A fetch error ends the loop; pages already applied keep their watermark.
            try { list = await MessageApi.LoadOfflinePrivateMessagesAsync(Api, minId, 200); }
            catch (Exception ex)
            {
                Console.WriteLine($"[ChatRepo] syncOfflineMessages failed (minId={minId}): {ex}");
                break;
            }

            if (list.Count == 0) return;
            foreach (var vo in list)
            {
                // The watermark is not moved per message but once per page, after the whole page
                // is stored.
                await ApplyServerMessageAsync(selfId, vo, updateWatermark: false);
            }

            // The page's largest id becomes the next start. Example: minId 100 and ids 101 to 300
            // give newMax 300. If newMax does not pass minId the loop stops, so the same page is
            // never fetched forever.
            var newMax = list.Count > 0 ? list.Max(v => v.id) : minId;
            if (newMax <= minId) return;
            await SetPrivateMaxIdAsync(selfId, newMax);
            minId = newMax;

            // A page shorter than 200 is taken as the end.
            if (list.Count < 200) return;
        }
    }

    /// <summary>
    /// Group counterpart of ApplyServerMessageAsync, with the same updateWatermark rule.
    /// </summary>
    private async Task ApplyServerGroupMessageAsync(long selfId, GroupMessageVo vo, bool updateWatermark = true)
    {
        // 过滤仅客户端使用的控制/退群类型
        switch (vo.type)
        {
            // Membership and system notices are dropped before storage and do not move the
            // watermark here.
            case MessageType.GroupSystem:
            case MessageType.GroupMemberAdd:
            case MessageType.GroupMemberQuit:
            case MessageType.GroupMemberKicked:
            case MessageType.GroupDissolve:
            case MessageType.GroupHandover:
                return;
        }

        // — 已读回执：带 readedCount 则直接落库并推 —
        if (vo.type == MessageType.Receipt && vo.id > 0)
        {
            // Only a positive readedCount is written; the receipt itself is never stored and the
            // watermark stays.
            if (vo.readedCount is { } rc and > 0)
            {
                await WriteAsync(conn => Exec(conn,
                    "UPDATE group_message SET readedCount = $c WHERE id = $id",
                    ("$c", rc), ("$id", vo.id)));
                NotifyChanged();
            }
            return;
        }

        // As in the private path, an unparsable recall target is ignored while the watermark still
        // moves.
        if (vo.type == MessageType.Recall)
        {
            if (long.TryParse(vo.content, out var origId))
                await ApplyGroupRecallAsync(selfId, vo.groupId, origId, vo.sendId);
            if (updateWatermark) await SetGroupMaxIdAsync(selfId, vo.id);
            return;
        }

        if (vo.type == MessageType.GroupTopMessage)
        {
            // The content is stored as the pinned-message JSON; empty content clears the pin.
            var json = string.IsNullOrEmpty(vo.content) ? null : vo.content;
            await UpdateGroupTopMessageJsonAsync(selfId, vo.groupId, json);
            return;
        }

        // A null or empty mention list is stored as NULL.
        var atJson = EncodeAtIds(vo.atUserIds);

        var record = new GroupMessageRecord
        {
            id = vo.id,
            tmpId = vo.tmpId,
            selfId = selfId,
            groupId = vo.groupId,
            sendId = vo.sendId,
            sendNickName = vo.sendNickName,
            content = vo.content,
            type = vo.type,
            status = vo.status,
            sendTime = vo.sendTime,
            quoteId = vo.quoteMessage?.id,
            quoteContent = vo.quoteMessage?.PreviewText,
            atUserIdsJson = atJson,
            readedCount = vo.readedCount ?? 0
        };

        // Same throwing write as the private path, so the send paths can mark the placeholder
        // failed.
        await WriteOrThrowAsync(conn =>
        {
            if (!string.IsNullOrEmpty(vo.tmpId))
            {
                var old = FetchGroupMessageByTmpId(conn, vo.tmpId!);
                // Only a negative-id placeholder with this tmpId is deleted.
                if (old is not null && old.id < 0)
                    Exec(conn, "DELETE FROM group_message WHERE id = $id", ("$id", old.id));
            }
            SaveGroupMessage(conn, record, replace: true);
            UpsertSessionFromGroupMessage(conn, record);
        });
        NotifyChanged();

        if (updateWatermark) await SetGroupMaxIdAsync(selfId, vo.id);
    }

    /// <summary>
    /// Group counterpart of UpsertSession, which also tracks mention flags and the latest
    /// mentioning message.
    /// </summary>
    private static void UpsertSessionFromGroupMessage(SqliteConnection conn, GroupMessageRecord msg)
    {
        var existing = FetchSession(conn, msg.selfId, msg.groupId, 1);
        var group = FetchGroup(conn, msg.selfId, msg.groupId);
        // The name is the group's name when non-empty; otherwise the stored session name unless it
        // is empty or starts with the 群 # prefix; otherwise a name derived from members, which may
        // be null.
        var name = (group is { name.Length: > 0 })
            ? group.name
            : (!string.IsNullOrEmpty(existing?.peerName) && !existing!.peerName!.StartsWith("群 #"))
                ? existing.peerName!
                : DerivedGroupName(conn, msg.selfId, msg.groupId);

        // Mentions only count on messages that also count as unread.
        var isOthersNormal = msg.sendId != msg.selfId && msg.id > 0 && msg.status != MessageStatus.Read;
        var atIds = isOthersNormal ? ParseAtUserIds(msg.atUserIdsJson) : new List<long>();
        var mentionsMe = isOthersNormal && atIds.Contains(msg.selfId);
        // The @all entry and the current user's id are looked for in the same list.
        var mentionsAll = isOthersNormal && atIds.Contains(AT_ALL_ID);

        // A message older than the current preview leaves the preview but may still change unread,
        // name and mentions.
        if (existing is not null && existing.lastSendTime > msg.sendTime)
        {
            var inc = isOthersNormal ? 1 : 0;
            var nameChanged = existing.peerName != name;
            // Mention flags only ever turn on here; ResetAtMessageAsync turns them off.
            var newAtMe = mentionsMe && !existing.atMe;
            var newAtAll = mentionsAll && !existing.atAll;
            // lastAtMessageId moves to this message's id whenever it mentions the user, even when
            // it arrives late and is older.
            var updateLastAtId = (mentionsMe || mentionsAll) && msg.id > 0
                && existing.lastAtMessageId != msg.id;
            var atChanged = newAtMe || newAtAll || updateLastAtId;
            if (inc > 0 || nameChanged || atChanged)
            {
                var atMeCol = existing.atMe || mentionsMe;
                var atAllCol = existing.atAll || mentionsAll;
                long? lastAtCol = updateLastAtId ? msg.id : existing.lastAtMessageId;
                Exec(conn, """
                    UPDATE chat_session
                       SET unreadCount = unreadCount + $inc, peerName = $name,
                           atMe = $atme, atAll = $atall, lastAtMessageId = $lastat
                     WHERE selfId = $self AND peerId = $peer AND type = 1
                    """,
                    ("$inc", inc), ("$name", name),
                    ("$atme", atMeCol ? 1 : 0), ("$atall", atAllCol ? 1 : 0), ("$lastat", lastAtCol),
                    ("$self", msg.selfId), ("$peer", msg.groupId));
            }
            return;
        }

        // Newer or equal message: unread and mention flags accumulate onto the existing values.
        var nextUnread = (existing?.unreadCount ?? 0) + (isOthersNormal ? 1 : 0);
        var atMeNext = (existing?.atMe ?? false) || mentionsMe;
        var atAllNext = (existing?.atAll ?? false) || mentionsAll;
        long? lastAtNext = (mentionsMe || mentionsAll) && msg.id > 0
            ? msg.id : existing?.lastAtMessageId;

        var merged = new ChatSessionRecord
        {
            selfId = msg.selfId,
            peerId = msg.groupId,
            type = 1,
            lastMessageId = msg.id > 0 ? msg.id : existing?.lastMessageId,
            lastContent = msg.content,
            lastMessageType = msg.type,
            lastSendTime = msg.sendTime,
            unreadCount = nextUnread,
            peerName = name,
            atMe = atMeNext,
            atAll = atAllNext,
            lastAtMessageId = lastAtNext,
            isTop = existing?.isTop ?? false,
        };
        // SaveSession rewrites every column, which is why isTop and the mention fields are carried
        // over.
        SaveSession(conn, merged);
    }

    private static List<long> ParseAtUserIds(string? json)
    {
        // Null or empty JSON gives an empty list; bad JSON is logged and also gives an empty list.
        if (string.IsNullOrEmpty(json)) return new List<long>();
        try { return JsonSerializer.Deserialize<List<long>>(json!, Json) ?? new List<long>(); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] parseAtUserIds failed: {ex}");
            return new List<long>();
        }
    }

    private static string? EncodeAtIds(List<long>? ids)
    {
        // An empty list is stored as null, not as an empty JSON array.
        if (ids is null || ids.Count <= 0) return null;
        try { return JsonSerializer.Serialize(ids, Json); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] encodeAtIds failed: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Builds a name from up to three member nicknames other than the current user, joined by 、 and
    /// cut to 32 chars. Example: members A, B, C and D give A、B、C. Null when no usable nickname
    /// exists.
    /// </summary>
    private static string? DerivedGroupName(SqliteConnection conn, long selfId, long groupId)
    {
        var names = new List<string>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT userId, showNickName FROM group_member WHERE selfId = $self AND groupId = $gid";
            cmd.Parameters.AddWithValue("$self", selfId);
            cmd.Parameters.AddWithValue("$gid", groupId);
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                // The current user is never part of the derived name.
                if (r.GetInt64(0) == selfId) continue;
                var nick = r.IsDBNull(1) ? null : r.GetString(1);
                if (!string.IsNullOrEmpty(nick)) names.Add(nick!);
            }
        }
        if (names.Count == 0) return null;
        // No ORDER BY, so which three names appear follows the order in which SQLite returns rows.
        var joined = string.Join("、", names.Take(3));
        // The cut counts UTF-16 chars, so it may end inside a name.
        return joined.Length > 32 ? joined[..32] : joined;
    }

    private async Task SyncGroupListAsync()
    {
        if (Tokens.UserId() is not { } selfId) return;

        // The cooldown is kept in settings per user id, in Unix seconds.
        var cooldownKey = "group_list_sync_ts_" + selfId;
        var lastRun = PrisalinServices.Settings.GetLong(cooldownKey, 0L);
        var nowSec = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Skipped when the last successful run was under 120 s ago. Example: last run at 1000, now
        // 1100, a difference of 100, so nothing is fetched.
        if (nowSec - lastRun < 120) return;

        List<GroupVo> list;
        try { list = await GroupApi.LoadGroupListAsync(Api); }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] syncGroupList failed: {ex}");
            return;
        }

        // The timestamp is set only after a successful fetch, so a failure allows an immediate
        // retry.
        PrisalinServices.Settings.SetLong(cooldownKey, nowSec);

        await WriteAsync(conn =>
        {
            // Groups missing from the list are not removed; only entries flagged quit or dissolved
            // are deleted.
            foreach (var g in list) SaveServerGroup(conn, selfId, g);
        });
        NotifyChanged();
    }

    /// <summary>Stores a group fetched from the server (find or list) and tells listeners.</summary>
    public async Task StoreServerGroupAsync(GroupVo g)
    {
        if (Tokens.UserId() is not { } selfId) return;
        await WriteAsync(conn => SaveServerGroup(conn, selfId, g));
        NotifyChanged();
    }

    private void SaveServerGroup(SqliteConnection conn, long selfId, GroupVo g)
    {
        // A quit or dissolved group loses its row, members and session; its messages stay in
        // group_message.
        var isDissolvedOrQuit = (g.quit ?? false) || (g.dissolve ?? false);
        if (isDissolvedOrQuit)
        {
            Exec(conn,
                "DELETE FROM im_group WHERE selfId = $self AND groupId = $gid",
                ("$self", selfId), ("$gid", g.id));
            Exec(conn,
                "DELETE FROM group_member WHERE selfId = $self AND groupId = $gid",
                ("$self", selfId), ("$gid", g.id));
            Exec(conn,
                "DELETE FROM chat_session WHERE selfId = $self AND peerId = $gid AND type = 1",
                ("$self", selfId), ("$gid", g.id));
            return;
        }

        string? topJson = null;
        if (g.topMessage is not null)
        {
            // A serialization error leaves topJson null, which clears the stored pin.
            try { topJson = JsonSerializer.Serialize(g.topMessage, Json); }
            catch (Exception ex) { Console.WriteLine($"[ChatRepo] encode topMessage failed: {ex}"); }
        }
        // An empty server name falls back to a name derived from stored members, else stays empty.
        var fixedName = g.name ?? "";
        if (fixedName.Length == 0)
            fixedName = DerivedGroupName(conn, selfId, g.id) ?? "";
        // Every column is rewritten from the server's view: dissolved and quit are false because
        // such groups returned above, and topMessageJson and isDnd come from the server, not the
        // stored row.
        SaveGroup(conn, new GroupRecord
        {
            selfId = selfId,
            groupId = g.id,
            name = fixedName,
            headImage = g.headImage,
            headImageThumb = g.headImageThumb,
            notice = g.notice,
            ownerId = g.ownerId ?? 0,
            dissolved = false,
            quit = false,
            allMuted = g.isAllMuted ?? false,
            topMessageJson = topJson,
            isDnd = g.isDnd ?? false,
        });
        // The session is renamed only when a name exists and differs.
        if (fixedName.Length > 0)
        {
            var sess = FetchSession(conn, selfId, g.id, 1);
            if (sess is not null && sess.peerName != fixedName)
            {
                Exec(conn,
                    "UPDATE chat_session SET peerName = $name WHERE selfId = $self AND peerId = $peer AND type = 1",
                    ("$name", fixedName), ("$self", selfId), ("$peer", g.id));
            }
        }
    }

    private async Task SyncOfflineGroupMessagesAsync()
    {
        if (Tokens.UserId() is not { } selfId) return;
        var mark = await WatermarkAsync(selfId);
        // Same paging rules as SyncOfflineMessagesAsync, on the group watermark.
        var minId = mark?.groupMaxId ?? 0L;

        int loop = 0;
        while (loop < 50)
        {
            loop++;
            List<GroupMessageVo> list;
            try { list = await GroupApi.LoadOfflineGroupMessagesAsync(Api, minId, 200); }
            catch (Exception ex)
            {
                Console.WriteLine($"[ChatRepo] syncOfflineGroupMessages failed (minId={minId}): {ex}");
                break;
            }

            if (list.Count == 0) return;
            foreach (var vo in list)
            {
                await ApplyServerGroupMessageAsync(selfId, vo, updateWatermark: false);
            }

            // The page's largest id becomes the next start; no progress ends the loop.
            var newMax = list.Count > 0 ? list.Max(v => v.id) : minId;
            if (newMax <= minId) return;
            await SetGroupMaxIdAsync(selfId, newMax);
            minId = newMax;

            if (list.Count < 200) return;
        }
    }

    // ============================================================
    //  SyncWatermark 辅助
    // ============================================================

    private async Task<SyncWatermarkRecord?> WatermarkAsync(long selfId)
    {
        // Null when no watermark row exists yet or the read fails; callers then start from 0.
        SyncWatermarkRecord? rec = null;
        await _dbGate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT selfId, privateMaxId, groupMaxId, systemMaxSeq FROM sync_watermark WHERE selfId = $self";
            cmd.Parameters.AddWithValue("$self", selfId);
            using var r = cmd.ExecuteReader();
            if (r.Read())
            {
                rec = new SyncWatermarkRecord
                {
                    selfId = r.GetInt64(0),
                    privateMaxId = r.GetInt64(1),
                    groupMaxId = r.GetInt64(2),
                    systemMaxSeq = r.GetInt64(3)
                };
            }
        }
        catch (Exception ex) { Console.WriteLine($"[ChatRepo] WatermarkAsync error: {ex}"); }
        finally { _dbGate.Release(); }
        return rec;
    }

    private async Task SetPrivateMaxIdAsync(long selfId, long id)
    {
        // Ids of 0 or below, including placeholder ids, never reach the table.
        if (id <= 0) return;
        // Upsert: the first write creates the row with the other watermarks at 0, later writes
        // keep the larger of old and new.
        await WriteAsync(conn => Exec(conn, """
            INSERT INTO sync_watermark (selfId, privateMaxId, groupMaxId, systemMaxSeq)
            VALUES ($self, $id, 0, 0)
            ON CONFLICT(selfId) DO UPDATE SET privateMaxId = MAX(privateMaxId, $id)
            """, ("$self", selfId), ("$id", id)));
    }

    private async Task SetGroupMaxIdAsync(long selfId, long id)
    {
        if (id <= 0) return;
        // Same upsert for the group watermark; privateMaxId is untouched on conflict.
        await WriteAsync(conn => Exec(conn, """
            INSERT INTO sync_watermark (selfId, privateMaxId, groupMaxId, systemMaxSeq)
            VALUES ($self, 0, $id, 0)
            ON CONFLICT(selfId) DO UPDATE SET groupMaxId = MAX(groupMaxId, $id)
            """, ("$self", selfId), ("$id", id)));
    }

    // ============================================================
    //  低层读写(同步函数,由 WriteAsync 闭包调用)
    // ============================================================

    private static void SavePrivate(SqliteConnection conn, PrivateMessageRecord m, bool replace)
    {
        // replace chooses INSERT OR REPLACE, and the callers here pass true. Every column is
        // written from m, so whatever m leaves null is stored as NULL.
        var verb = replace ? "INSERT OR REPLACE" : "INSERT";
        Exec(conn, $$"""
            {{verb}} INTO private_message
              (id, tmpId, selfId, peerId, sendId, recvId, content, type, status, sendTime,
               quoteId, quoteContent, encrypted, encryptedKey, translatedContent)
            VALUES ($id, $tmp, $self, $peer, $send, $recv, $content, $type, $status, $time,
                    $qid, $qc, $enc, $ek, $tc)
            """,
            ("$id", m.id), ("$tmp", m.tmpId), ("$self", m.selfId), ("$peer", m.peerId),
            ("$send", m.sendId), ("$recv", m.recvId), ("$content", m.content),
            ("$type", m.type), ("$status", m.status), ("$time", m.sendTime),
            ("$qid", m.quoteId), ("$qc", m.quoteContent),
            ("$enc", m.encrypted ? 1 : 0), ("$ek", m.encryptedKey),
            ("$tc", m.translatedContent));
    }

    private static void SaveGroupMessage(SqliteConnection conn, GroupMessageRecord m, bool replace)
    {
        // Same rules as SavePrivate, for group messages.
        var verb = replace ? "INSERT OR REPLACE" : "INSERT";
        Exec(conn, $$"""
            {{verb}} INTO group_message
              (id, tmpId, selfId, groupId, sendId, sendNickName, content, type, status, sendTime,
               quoteId, quoteContent, atUserIdsJson, readedCount, translatedContent)
            VALUES ($id, $tmp, $self, $gid, $send, $nick, $content, $type, $status, $time,
                    $qid, $qc, $at, $rc, $tc)
            """,
            ("$id", m.id), ("$tmp", m.tmpId), ("$self", m.selfId), ("$gid", m.groupId),
            ("$send", m.sendId), ("$nick", m.sendNickName), ("$content", m.content),
            ("$type", m.type), ("$status", m.status), ("$time", m.sendTime),
            ("$qid", m.quoteId), ("$qc", m.quoteContent),
            ("$at", m.atUserIdsJson), ("$rc", m.readedCount),
            ("$tc", m.translatedContent));
    }

    /// <summary>
    /// INSERT OR REPLACE rewrites every listed column, so callers must copy over the fields they
    /// mean to keep, such as isTop and the mention fields.
    /// </summary>
    private static void SaveSession(SqliteConnection conn, ChatSessionRecord s)
    {
        Exec(conn, """
            INSERT OR REPLACE INTO chat_session
              (selfId, peerId, type, lastMessageId, lastContent, lastMessageType, lastSendTime,
               unreadCount, peerName, atMe, atAll, lastAtMessageId, isTop)
            VALUES ($self, $peer, $type, $lmid, $lc, $lmt, $lst, $uc, $name, $atme, $atall, $lastat, $top)
            """,
            ("$self", s.selfId), ("$peer", s.peerId), ("$type", s.type),
            ("$lmid", s.lastMessageId), ("$lc", s.lastContent), ("$lmt", s.lastMessageType),
            ("$lst", s.lastSendTime), ("$uc", s.unreadCount), ("$name", s.peerName),
            ("$atme", s.atMe ? 1 : 0), ("$atall", s.atAll ? 1 : 0), ("$lastat", s.lastAtMessageId),
            ("$top", s.isTop ? 1 : 0));
    }

    /// <summary>
    /// Rewrites every column too, which is why callers carry topMessageJson and isDnd from the
    /// stored row when they mean to keep them.
    /// </summary>
    private static void SaveGroup(SqliteConnection conn, GroupRecord g)
    {
        Exec(conn, """
            INSERT OR REPLACE INTO im_group
              (selfId, groupId, name, headImage, headImageThumb, notice, ownerId,
               dissolved, quit, allMuted, topMessageJson, isDnd)
            VALUES ($self, $gid, $name, $hi, $hit, $notice, $owner, $diss, $quit, $mute, $top, $dnd)
            """,
            ("$self", g.selfId), ("$gid", g.groupId), ("$name", g.name),
            ("$hi", g.headImage), ("$hit", g.headImageThumb), ("$notice", g.notice),
            ("$owner", g.ownerId), ("$diss", g.dissolved ? 1 : 0), ("$quit", g.quit ? 1 : 0),
            ("$mute", g.allMuted ? 1 : 0), ("$top", g.topMessageJson), ("$dnd", g.isDnd ? 1 : 0));
    }

    /// <summary>
    /// Called once per member after SyncGroupMembersAsync cleared the group's rows.
    /// </summary>
    private static void SaveGroupMember(SqliteConnection conn, GroupMemberRecord m)
    {
        Exec(conn, """
            INSERT OR REPLACE INTO group_member
              (selfId, groupId, userId, showNickName, remarkNickName, headImage, headImageThumb,
               companyName, isManager, isMuted, quit, version, online)
            VALUES ($self, $gid, $uid, $show, $remark, $hi, $hit, $company, $mgr, $mute, $quit, $ver, $online)
            """,
            ("$self", m.selfId), ("$gid", m.groupId), ("$uid", m.userId),
            ("$show", m.showNickName), ("$remark", m.remarkNickName),
            ("$hi", m.headImage), ("$hit", m.headImageThumb),
            ("$company", m.companyName), ("$mgr", m.isManager ? 1 : 0),
            ("$mute", m.isMuted ? 1 : 0), ("$quit", m.quit ? 1 : 0),
            ("$ver", m.version), ("$online", m.online ? 1 : 0));
    }

    // ============================================================
    //  Fetch 单行(UpsertSession 依赖)
    // ============================================================

    private static ChatSessionRecord? FetchSession(SqliteConnection conn, long selfId, long peerId, int type)
    {
        // The Fetch helpers run on the caller's connection without taking the gate; they are for
        // use inside a WriteAsync closure or other code already holding it.
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            SELECT * FROM chat_session
             WHERE selfId = $self AND peerId = $peer AND type = $type
            """;
        cmd.Parameters.AddWithValue("$self", selfId);
        cmd.Parameters.AddWithValue("$peer", peerId);
        cmd.Parameters.AddWithValue("$type", type);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadSession(r) : null;
    }

    private static PrivateMessageRecord? FetchPrivate(SqliteConnection conn, long id)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM private_message WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadPrivate(r) : null;
    }

    private static PrivateMessageRecord? FetchPrivateByTmpId(SqliteConnection conn, string tmpId)
    {
        using var cmd = conn.CreateCommand();
        // LIMIT 1: if several rows share a tmpId, one of them is returned.
        cmd.CommandText = "SELECT * FROM private_message WHERE tmpId = $tmp LIMIT 1";
        cmd.Parameters.AddWithValue("$tmp", tmpId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadPrivate(r) : null;
    }

    private static GroupMessageRecord? FetchGroupMessage(SqliteConnection conn, long id)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM group_message WHERE id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadGroupMessage(r) : null;
    }

    private static GroupMessageRecord? FetchGroupMessageByTmpId(SqliteConnection conn, string tmpId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM group_message WHERE tmpId = $tmp LIMIT 1";
        cmd.Parameters.AddWithValue("$tmp", tmpId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadGroupMessage(r) : null;
    }

    private static GroupRecord? FetchGroup(SqliteConnection conn, long selfId, long groupId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT * FROM im_group WHERE selfId = $self AND groupId = $gid";
        cmd.Parameters.AddWithValue("$self", selfId);
        cmd.Parameters.AddWithValue("$gid", groupId);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadGroup(r) : null;
    }

    /// <summary>
    /// The remark wins when set, else the nickname, matching the choice in
    /// BackfillSessionPeerNamesAsync.
    /// </summary>
    private sealed record FriendLite(string nickName, string? remarkNickName)
    {
        public string displayName =>
            string.IsNullOrEmpty(remarkNickName) ? nickName : remarkNickName;
    }

    private static FriendLite? FetchFriend(SqliteConnection conn, long selfId, long friendId)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT nickName, remarkNickName FROM friend WHERE selfId = $self AND friendId = $fid";
        cmd.Parameters.AddWithValue("$self", selfId);
        cmd.Parameters.AddWithValue("$fid", friendId);
        using var r = cmd.ExecuteReader();
        if (!r.Read()) return null;
        // A NULL nickname becomes an empty string, so displayName is never null.
        var nick = r.IsDBNull(0) ? "" : r.GetString(0);
        var remark = r.IsDBNull(1) ? null : r.GetString(1);
        return new FriendLite(nick, remark);
    }

    // ============================================================
    //  Read* 投影
    // ============================================================

    private static PrivateMessageRecord ReadPrivate(SqliteDataReader r) => new()
    {
        id = GetLong(r, "id"),
        tmpId = GetStr(r, "tmpId"),
        selfId = GetLong(r, "selfId"),
        peerId = GetLong(r, "peerId"),
        sendId = GetLong(r, "sendId"),
        recvId = GetLong(r, "recvId"),
        content = GetStr(r, "content") ?? "",
        type = (int)GetLong(r, "type"),
        status = (int)GetLong(r, "status"),
        sendTime = GetLong(r, "sendTime"),
        quoteId = GetLongOrNull(r, "quoteId"),
        quoteContent = GetStr(r, "quoteContent"),
        encrypted = GetLong(r, "encrypted") != 0,
        encryptedKey = GetStr(r, "encryptedKey"),
        translatedContent = GetStr(r, "translatedContent"),
    };

    /// <summary>
    /// Columns are looked up by name, so the SELECT * order does not matter; NULL integers read as
    /// 0 and NULL content as an empty string.
    /// </summary>
    private static GroupMessageRecord ReadGroupMessage(SqliteDataReader r) => new()
    {
        id = GetLong(r, "id"),
        tmpId = GetStr(r, "tmpId"),
        selfId = GetLong(r, "selfId"),
        groupId = GetLong(r, "groupId"),
        sendId = GetLong(r, "sendId"),
        sendNickName = GetStr(r, "sendNickName"),
        content = GetStr(r, "content") ?? "",
        type = (int)GetLong(r, "type"),
        status = (int)GetLong(r, "status"),
        sendTime = GetLong(r, "sendTime"),
        quoteId = GetLongOrNull(r, "quoteId"),
        quoteContent = GetStr(r, "quoteContent"),
        atUserIdsJson = GetStr(r, "atUserIdsJson"),
        readedCount = (int)GetLong(r, "readedCount"),
        translatedContent = GetStr(r, "translatedContent"),
    };

    /// <summary>
    /// Flags are stored as integers and read as true when non-zero; nullable ids stay null.
    /// </summary>
    private static ChatSessionRecord ReadSession(SqliteDataReader r) => new()
    {
        selfId = GetLong(r, "selfId"),
        peerId = GetLong(r, "peerId"),
        type = (int)GetLong(r, "type"),
        lastMessageId = GetLongOrNull(r, "lastMessageId"),
        lastContent = GetStr(r, "lastContent") ?? "",
        lastMessageType = (int)GetLong(r, "lastMessageType"),
        lastSendTime = GetLong(r, "lastSendTime"),
        unreadCount = (int)GetLong(r, "unreadCount"),
        peerName = GetStr(r, "peerName"),
        atMe = GetLong(r, "atMe") != 0,
        atAll = GetLong(r, "atAll") != 0,
        lastAtMessageId = GetLongOrNull(r, "lastAtMessageId"),
        isTop = GetLong(r, "isTop") != 0,
    };

    /// <summary>
    /// A NULL name reads as empty, which the name fallbacks above test for.
    /// </summary>
    private static GroupRecord ReadGroup(SqliteDataReader r) => new()
    {
        selfId = GetLong(r, "selfId"),
        groupId = GetLong(r, "groupId"),
        name = GetStr(r, "name") ?? "",
        headImage = GetStr(r, "headImage"),
        headImageThumb = GetStr(r, "headImageThumb"),
        notice = GetStr(r, "notice"),
        ownerId = GetLong(r, "ownerId"),
        dissolved = GetLong(r, "dissolved") != 0,
        quit = GetLong(r, "quit") != 0,
        allMuted = GetLong(r, "allMuted") != 0,
        topMessageJson = GetStr(r, "topMessageJson"),
        isDnd = GetLong(r, "isDnd") != 0,
    };

    /// <summary>
    /// Same projection rules for members.
    /// </summary>
    private static GroupMemberRecord ReadGroupMember(SqliteDataReader r) => new()
    {
        selfId = GetLong(r, "selfId"),
        groupId = GetLong(r, "groupId"),
        userId = GetLong(r, "userId"),
        showNickName = GetStr(r, "showNickName"),
        remarkNickName = GetStr(r, "remarkNickName"),
        headImage = GetStr(r, "headImage"),
        headImageThumb = GetStr(r, "headImageThumb"),
        companyName = GetStr(r, "companyName"),
        isManager = GetLong(r, "isManager") != 0,
        isMuted = GetLong(r, "isMuted") != 0,
        quit = GetLong(r, "quit") != 0,
        version = GetLong(r, "version"),
        online = GetLong(r, "online") != 0,
    };

    /// <summary>
    /// NULL reads as 0, so a missing value cannot be told apart from a stored 0.
    /// </summary>
    private static long GetLong(SqliteDataReader r, string col)
    {
        var i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? 0 : r.GetInt64(i);
    }

    /// <summary>
    /// Keeps NULL as null for optional ids such as quoteId and lastMessageId.
    /// </summary>
    private static long? GetLongOrNull(SqliteDataReader r, string col)
    {
        var i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? null : r.GetInt64(i);
    }

    /// <summary>
    /// NULL stays null; callers supply their own defaults.
    /// </summary>
    private static string? GetStr(SqliteDataReader r, string col)
    {
        var i = r.GetOrdinal(col);
        return r.IsDBNull(i) ? null : r.GetString(i);
    }

    private static long ReadJsonLong(JsonElement el, string key)
    {
        // Accepts a number or a numeric string. Example: messageId "42" and messageId 42 both give
        // 42; a non-object, a missing key, a fraction or a value beyond Int64 give 0.
        if (el.ValueKind != JsonValueKind.Object) return 0;
        if (!el.TryGetProperty(key, out var v)) return 0;
        return v.ValueKind switch
        {
            JsonValueKind.String when long.TryParse(v.GetString(), out var s) => s,
            JsonValueKind.Number when v.TryGetInt64(out var n) => n,
            _ => 0
        };
    }

    private static async Task<byte[]> ReadFileAsync(string path)
    {
        var clean = path.StartsWith("file://") ? path["file://".Length..] : path;
        return await System.IO.File.ReadAllBytesAsync(clean);
    }

    private static long? TryFileLength(string path)
    {
        try
        {
            // Same prefix stripping; any error is logged and gives null.
            var clean = path.StartsWith("file://") ? path["file://".Length..] : path;
            var fi = new FileInfo(clean);
            return fi.Exists ? fi.Length : (long?)null;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRepo] file length error: {ex}");
            return null;
        }
    }

    /// <summary>
    /// Used only for the upload file name.
    /// </summary>
    private static string FileNameOf(string path) => System.IO.Path.GetFileName(path);

    private static string MimeForImage(string filename)
    {
        // Matched on the lowercased ending; anything not listed is labelled image/jpeg. Example:
        // PHOTO.PNG gives image/png.
        var lower = filename.ToLowerInvariant();
        if (lower.EndsWith(".png")) return "image/png";
        if (lower.EndsWith(".gif")) return "image/gif";
        if (lower.EndsWith(".webp")) return "image/webp";
        if (lower.EndsWith(".heic")) return "image/heic";
        return "image/jpeg";
    }

    private static string MimeForVideo(string filename)
    {
        // Anything not ending in .mov or .m4v is labelled video/mp4.
        var lower = filename.ToLowerInvariant();
        if (lower.EndsWith(".mov")) return "video/quicktime";
        if (lower.EndsWith(".m4v")) return "video/x-m4v";
        return "video/mp4";
    }
}
