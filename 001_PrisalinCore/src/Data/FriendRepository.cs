/*
 * Keeps a per-user friend table in a local SQLite database in step with the server, and tells the
 * UI when it changes. Reads go only to the local table. Edits call the server first and then
 * change the matching local row. SyncAsync fetches the whole server list and swaps it into the
 * table in one transaction. Any local change fires Changed, and a sync that fails does not fire
 * it. SyncAsync allows one running fetch at a time and skips the fetch entirely within 120 seconds
 * of the last successful one; ForceSyncAsync clears that timestamp first.
 */
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Microsoft.Data.Sqlite;

namespace Prisalin.Core.Data;

public sealed class FriendRepository
{
    /// <summary>
    /// The constructor is private, so this is the only instance, and the in-flight slot and its
    /// lock are shared by every caller in the process.
    /// </summary>
    public static readonly FriendRepository Shared = new();

    private readonly ApiClient _api = ApiClient.Shared;
    private readonly TokenStore _tokens = TokenStore.Shared;

    // in-flight sync task — all SyncAsync callers coalesce onto this instance
    private Task<bool>? _syncTask;
    /// <summary>
    /// Guards every read and write of _syncTask, both in SyncAsync and in the continuation that
    /// clears it, so the check and the assignment happen as one step.
    /// </summary>
    private readonly object _syncGate = new();

    // 刷新防抖：上一次成功的 network sync 时间戳
    private const string CooldownKeyPrefix = "friend_sync_ts_";

    private FriendRepository() { }

    /// <summary>Raised on any local DAO mutation (sync replace, remark edit, dnd toggle, delete).</summary>
    public event Action? Changed;

    /// <summary>
    /// Exceptions from subscribers are logged and dropped, so a failing handler cannot fail a write
    /// or a sync that has already been stored. A handler that throws still stops the handlers after
    /// it in the multicast list.
    /// </summary>
    private void RaiseChanged()
    {
        try { Changed?.Invoke(); }
        catch (Exception ex) { Console.WriteLine($"[FriendRepo] Changed handler threw: {ex}"); }
    }

    // ── Local DAO reads (the UI's only source of truth) ─────────────────

    public Task<List<FriendRecord>> LoadFriendsAsync(long selfId) => Task.Run(() =>
    {
        var list = new List<FriendRecord>();
        // Read failures are logged and give an empty list rather than an exception, so a caller
        // cannot tell an empty table from a broken query.
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            // The column order must match the ordinals read in Map; the same list is repeated in
            // FindOneAsync and SearchFriendsAsync.
            cmd.CommandText = """
                SELECT selfId, friendId, nickName, remarkNickName, headImage,
                       headImageThumb, companyName, isDnd, isTop, autoCleanHours,
                       type, online, onlineApp, onlineWeb, updatedAt
                FROM friend
                WHERE selfId = $selfId
                ORDER BY nickName COLLATE NOCASE ASC
                """;
            cmd.Parameters.AddWithValue("$selfId", selfId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(Map(reader));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FriendRepo] LoadFriends failed: {ex}");
        }
        return list;
    });

    public Task<FriendRecord?> FindOneAsync(long selfId, long friendId) => Task.Run(() =>
    {
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT selfId, friendId, nickName, remarkNickName, headImage,
                       headImageThumb, companyName, isDnd, isTop, autoCleanHours,
                       type, online, onlineApp, onlineWeb, updatedAt
                FROM friend
                WHERE selfId = $selfId AND friendId = $friendId
                LIMIT 1
                """;
            cmd.Parameters.AddWithValue("$selfId", selfId);
            cmd.Parameters.AddWithValue("$friendId", friendId);
            using var reader = cmd.ExecuteReader();
            if (reader.Read()) return Map(reader);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FriendRepo] FindOne failed: {ex}");
        }
        // Null comes back both when no row matches and when the query throws.
        return null;
    });

    public Task<List<FriendRecord>> SearchFriendsAsync(long selfId, string query, int limit = 30) => Task.Run(() =>
    {
        var list = new List<FriendRecord>();
        var trimmed = query.Trim();
        // A query that is empty or only whitespace returns an empty list without opening the
        // database.
        if (trimmed.Length == 0) return list;
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                SELECT selfId, friendId, nickName, remarkNickName, headImage,
                       headImageThumb, companyName, isDnd, isTop, autoCleanHours,
                       type, online, onlineApp, onlineWeb, updatedAt
                FROM friend
                WHERE selfId = $selfId
                  AND (nickName LIKE $q ESCAPE '\' OR remarkNickName LIKE $q ESCAPE '\')
                ORDER BY nickName COLLATE NOCASE ASC
                LIMIT $lim
                """;
            cmd.Parameters.AddWithValue("$selfId", selfId);
            // Escaping lets a typed % or _ match itself and not act as a wildcard; the backslash
            // matches the ESCAPE clause in the SQL. For example, "a_b" matches only names that
            // contain that literal text.
            cmd.Parameters.AddWithValue("$q", "%" + SqlLike.Escape(trimmed) + "%");
            cmd.Parameters.AddWithValue("$lim", limit);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) list.Add(Map(reader));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FriendRepo] SearchFriends failed: {ex}");
        }
        return list;
    });

    // ── Network write-throughs ──────────────────────────────────────────

    public async Task ModifyRemarkAsync(long friendId, string remark)
    {
        // The user id is resolved before any request is made, so a logged-out call throws here and
        // changes nothing on the server.
        var selfId = _tokens.UserId() ?? throw new InvalidOperationException("未登录");
        // If the server call throws, the local update and Changed are skipped and the exception
        // goes to the caller, so local state only changes after the server accepts the edit.
        await FriendApi.ModifyFriendRemarkAsync(_api, new FriendRemarkRequest
        {
            friendId = friendId,
            remarkNickName = remark
        });
        // An empty remark is stored as NULL, so Map reads it back as null and not as "".
        await UpdateFriendRemarkAsync(selfId, friendId, string.IsNullOrEmpty(remark) ? null : remark);
        RaiseChanged();
    }

    public async Task DeleteFriendAsync(long friendId)
    {
        var selfId = _tokens.UserId() ?? throw new InvalidOperationException("未登录");
        await FriendApi.DeleteFriendAsync(_api, friendId);
        // The local row is removed only after the server delete succeeds. A missing local row
        // simply deletes nothing.
        await DeleteFriendLocalAsync(selfId, friendId);
        RaiseChanged();
    }

    public async Task SetDndAsync(long friendId, bool isDnd)
    {
        var selfId = _tokens.UserId() ?? throw new InvalidOperationException("未登录");
        await FriendApi.SetFriendDndAsync(_api, new FriendDndRequest { friendId = friendId, isDnd = isDnd });
        // The column name passed here must be one of the two that UpdateFriendBoolAsync accepts.
        await UpdateFriendBoolAsync(selfId, friendId, "isDnd", isDnd);
        RaiseChanged();
    }

    public async Task SetTopAsync(long friendId, bool isTop)
    {
        var selfId = _tokens.UserId() ?? throw new InvalidOperationException("未登录");
        await FriendApi.SetFriendTopAsync(_api, new FriendTopRequest { friendId = friendId, isTop = isTop });
        await UpdateFriendBoolAsync(selfId, friendId, "isTop", isTop);
        RaiseChanged();
    }

    // ── The two-gate sync ───────────────────────────────────────────────

    /// <summary>
    /// Gate 1: in-flight dedupe. Gate 2: 120s settings cooldown,
    /// skipped by <see cref="ForceSyncAsync"/>. Returns true on a fresh
    /// successful sync or while the cooldown is active, false on network
    /// error or requires-login.
    /// </summary>
    public Task<bool> SyncAsync()
    {
        lock (_syncGate)
        {
            // Gate 1 — return the same instance so every caller awaits
            // one network round-trip
            if (_syncTask is { } inFlight) return inFlight;

            var selfId = _tokens.UserId();
            // With no logged-in user there is nothing to sync, so false is returned without
            // touching the cooldown.
            if (selfId is null) return Task.FromResult(false); // requires login

            // Gate 2 — settings cooldown
            var cooldownKey = CooldownKeyPrefix + selfId.Value;
            var last = PrisalinServices.Settings.GetLong(cooldownKey);
            // For example, with last = 1000 and now = 1100 the gap is 100, which is under 120, so
            // true is returned and no request is made. At now = 1120 the gap is 120, which is not
            // under 120, so a fetch starts.
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - last < 120)
            {
                return Task.FromResult(true); // fresh enough
            }

            // The task is stored while the lock is still held, so a second caller that gets the
            // lock next sees it through Gate 1.
            var task = RunSyncAsync(selfId.Value, cooldownKey);
            _syncTask = task;
            // clear in-flight slot once the task completes
            _ = task.ContinueWith(_ =>
            {
                lock (_syncGate)
                {
                    // The slot is cleared only if it still holds this task, so a newer sync stored
                    // in the meantime is never wiped.
                    if (ReferenceEquals(_syncTask, task)) _syncTask = null;
                }
            }, TaskScheduler.Default);
            return task; // multiple callers share this instance → single round-trip
        }
    }

    /// <summary>Skip the cooldown gate (user-initiated refresh).</summary>
    public Task<bool> ForceSyncAsync()
    {
        var selfId = _tokens.UserId();
        if (selfId is null) return Task.FromResult(false);
        // Deleting the timestamp makes Gate 2 pass on the next check. A fetch that is already
        // running is still shared and not restarted.
        PrisalinServices.Settings.Remove(CooldownKeyPrefix + selfId.Value);
        return SyncAsync();
    }

    private async Task<bool> RunSyncAsync(long selfId, string cooldownKey)
    {
        List<FriendVo> remoteList;
        try
        {
            // A failed fetch returns false and writes no cooldown, so the next SyncAsync tries
            // again at once.
            remoteList = await FriendApi.ListFriendsAsync(_api);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FriendRepo] sync listFriends failed: {ex}");
            return false;
        }

        // updatedAt is stored in milliseconds, while the cooldown timestamp is kept in seconds.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var records = remoteList.Select(vo => ToRecord(vo, selfId, nowMs)).ToList();

        try
        {
            // If the database replace throws, the cooldown is not saved and Changed is not raised.
            await ReplaceFriendsAsync(selfId, records);
            // save cooldown after successful sync
            PrisalinServices.Settings.SetLong(cooldownKey, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            RaiseChanged();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[FriendRepo] sync replaceFriends failed: {ex}");
            return false;
        }
    }

    // ── DB writes ───────────────────────────────────────────────────────

    // Upsert remote rows, delete local rows absent from the remote list, all
    // in one transaction.
    private Task ReplaceFriendsAsync(long selfId, List<FriendRecord> latest) => Task.Run(() =>
    {
        using var conn = AppDatabase.Shared.OpenConnection();
        // All upserts and deletes share this transaction. If any command throws, Commit is never
        // reached, disposing the transaction rolls it back, and the exception reaches
        // RunSyncAsync.
        using var tx = conn.BeginTransaction();

        foreach (var row in latest)
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // INSERT OR REPLACE overwrites a row that conflicts on a unique constraint, so a
            // friend already stored is refreshed in place.
            cmd.CommandText = """
                INSERT OR REPLACE INTO friend (selfId, friendId, nickName, remarkNickName, headImage,
                    headImageThumb, companyName,
                    isDnd, isTop, autoCleanHours, type, online, onlineApp, onlineWeb, updatedAt)
                VALUES ($selfId, $friendId, $nickName, $remarkNickName, $headImage,
                    $headImageThumb, $companyName,
                    $isDnd, $isTop, $autoCleanHours, $type, $online, $onlineApp, $onlineWeb, $updatedAt)
                """;
            cmd.Parameters.AddWithValue("$selfId", row.selfId);
            cmd.Parameters.AddWithValue("$friendId", row.friendId);
            cmd.Parameters.AddWithValue("$nickName", row.nickName);
            // Null fields are bound as DBNull.Value; Map turns these columns back into null with
            // IsDBNull.
            cmd.Parameters.AddWithValue("$remarkNickName", (object?)row.remarkNickName ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$headImage", (object?)row.headImage ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$headImageThumb", (object?)row.headImageThumb ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$companyName", (object?)row.companyName ?? DBNull.Value);
            // Booleans are stored as 0 or 1 and read back in Map as != 0.
            cmd.Parameters.AddWithValue("$isDnd", row.isDnd ? 1 : 0);
            cmd.Parameters.AddWithValue("$isTop", row.isTop ? 1 : 0);
            cmd.Parameters.AddWithValue("$autoCleanHours", row.autoCleanHours);
            cmd.Parameters.AddWithValue("$type", row.type);
            cmd.Parameters.AddWithValue("$online", row.online ? 1 : 0);
            cmd.Parameters.AddWithValue("$onlineApp", row.onlineApp ? 1 : 0);
            cmd.Parameters.AddWithValue("$onlineWeb", row.onlineWeb ? 1 : 0);
            cmd.Parameters.AddWithValue("$updatedAt", row.updatedAt);
            cmd.ExecuteNonQuery();
        }

        // Diff: local − remote → delete absent
        var remoteIds = latest.Select(r => r.friendId).ToHashSet();
        // All local ids are read in full, and the reader is disposed, before any DELETE runs on
        // the same connection.
        var localIds = new List<long>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT friendId FROM friend WHERE selfId = $selfId";
            cmd.Parameters.AddWithValue("$selfId", selfId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) localIds.Add(reader.GetInt64(0));
        }

        foreach (var localId in localIds)
        {
            // Each local friend missing from the server list is deleted. An empty server list
            // therefore removes every row for this selfId.
            if (!remoteIds.Contains(localId))
            {
                using var del = conn.CreateCommand();
                del.Transaction = tx;
                del.CommandText =
                    "DELETE FROM friend WHERE selfId = $selfId AND friendId = $friendId";
                del.Parameters.AddWithValue("$selfId", selfId);
                del.Parameters.AddWithValue("$friendId", localId);
                del.ExecuteNonQuery();
            }
        }

        // Other connections see the new list only after this commit.
        tx.Commit();
    });

    private Task UpdateFriendRemarkAsync(long selfId, long friendId, string? remark) =>
        Task.Run(() =>
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                UPDATE friend SET remarkNickName = $remark
                WHERE selfId = $selfId AND friendId = $friendId
                """;
            cmd.Parameters.AddWithValue("$remark", (object?)remark ?? DBNull.Value);
            cmd.Parameters.AddWithValue("$selfId", selfId);
            cmd.Parameters.AddWithValue("$friendId", friendId);
            cmd.ExecuteNonQuery();
        });

    private Task UpdateFriendBoolAsync(long selfId, long friendId, string column, bool value) =>
        Task.Run(() =>
        {
            // The column name is put into the SQL text because a parameter cannot name a column.
            // Allowing only these two names keeps the statement limited to known columns.
            if (column is not ("isDnd" or "isTop"))
                throw new ArgumentException($"Unsupported column: {column}", nameof(column));

            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"""
                UPDATE friend SET {column} = $value
                WHERE selfId = $selfId AND friendId = $friendId
                """;
            cmd.Parameters.AddWithValue("$value", value ? 1 : 0);
            cmd.Parameters.AddWithValue("$selfId", selfId);
            cmd.Parameters.AddWithValue("$friendId", friendId);
            cmd.ExecuteNonQuery();
        });

    private Task DeleteFriendLocalAsync(long selfId, long friendId) =>
        Task.Run(() =>
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
                "DELETE FROM friend WHERE selfId = $selfId AND friendId = $friendId";
            cmd.Parameters.AddWithValue("$selfId", selfId);
            cmd.Parameters.AddWithValue("$friendId", friendId);
            cmd.ExecuteNonQuery();
        });

    // ── Mapping ─────────────────────────────────────────────────────────

    private static FriendRecord Map(SqliteDataReader r) => new()
    {
        selfId = r.GetInt64(0),
        friendId = r.GetInt64(1),
        nickName = r.GetString(2),
        remarkNickName = r.IsDBNull(3) ? null : r.GetString(3),
        headImage = r.IsDBNull(4) ? null : r.GetString(4),
        headImageThumb = r.IsDBNull(5) ? null : r.GetString(5),
        companyName = r.IsDBNull(6) ? null : r.GetString(6),
        isDnd = r.GetInt64(7) != 0,
        isTop = r.GetInt64(8) != 0,
        autoCleanHours = (int)r.GetInt64(9),
        type = (int)r.GetInt64(10),
        online = r.GetInt64(11) != 0,
        onlineApp = r.GetInt64(12) != 0,
        onlineWeb = r.GetInt64(13) != 0,
        updatedAt = r.GetInt64(14)
    };

    /// <summary>
    /// Fields the server leaves null get defaults: flags become false, autoCleanHours becomes 0 and
    /// type becomes 1. Every record from one sync shares the same updatedAt.
    /// </summary>
    private static FriendRecord ToRecord(FriendVo vo, long selfId, long now) => new()
    {
        selfId = selfId,
        friendId = vo.id,
        nickName = vo.nickName,
        remarkNickName = vo.remarkNickName,
        headImage = vo.headImage,
        headImageThumb = vo.headImageThumb,
        companyName = vo.companyName,
        isDnd = vo.isDnd ?? false,
        isTop = vo.isTop ?? false,
        autoCleanHours = vo.autoCleanHours.GetValueOrDefault(),
        type = vo.type ?? 1,
        online = vo.online ?? false,
        onlineApp = vo.onlineApp ?? false,
        onlineWeb = vo.onlineWeb ?? false,
        updatedAt = now
    };
}
