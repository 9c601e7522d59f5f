/*
 * Caches moment lists for the signed-in user in the SQLite table im_moment. Each row carries three
 * 0/1 flags (inFeed, inMy, inFriendsFeed), so one row can belong to several lists at once. Each
 * sync method fetches one page of 20 from PlazaApi and maps the items to MomentRecord. It then
 * either replaces a list (zero its flag, upsert the page, delete rows left with no flag) or
 * appends by upserting, with flags merged by MAX. One single-slot semaphore serializes every
 * database call and both in-progress flags; it is not reentrant, so a method holding it must not
 * call another method that takes it.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Microsoft.Data.Sqlite;

namespace Prisalin.Core.Data;

/// <summary>
/// 朋友圈缓存 —— 发现 feed / 我的朋友圈 / 好友朋友圈共用 im_moment，按 selfId + 标记列区分。
///
/// - 发现 feed   → inFeed=1
/// - 我的朋友圈 → inMy=1
/// - 好友朋友圈 → inFriendsFeed=1
/// 分页：每页 20 条，续拉游标为本地该列表的最小 id。
/// </summary>
public sealed class MomentRepository
{
    /// <summary>
    /// The constructor is private, so every caller shares this one instance, its semaphore and its
    /// sync flags.
    /// </summary>
    public static readonly MomentRepository Shared = new();

    /// <summary>
    /// Default serializer options, used only by EncodeJsonArray to turn lists into JSON text
    /// columns.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new();

    /// <summary>
    /// Raised after sync writes and clears. Handlers run synchronously on the calling thread once
    /// the gate has been released, so they can call the Load methods without waiting on it.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Guards every SQL call in this class and every read or write of _feedSyncing and _mySyncing.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// True while a feed page is being fetched or stored; a concurrent SyncFeedAsync that sees it
    /// returns -1 instead of starting a parallel fetch.
    /// </summary>
    private bool _feedSyncing;
    /// <summary>
    /// Same role as _feedSyncing, for SyncMyAsync.
    /// </summary>
    private bool _mySyncing;

    private MomentRepository() { }

    private void RaiseChanged()
    {
        // A throwing subscriber is logged and swallowed, so a sync that has already committed
        // still returns its count.
        try { Changed?.Invoke(); }
        catch (Exception e)
        {
            Console.WriteLine($"[MomentRepository.RaiseChanged] {e}");
        }
    }

    // ---------- 查询 ----------

    /// <summary>
    /// 发现 feed 缓存，时间倒序。
    /// </summary>
    public async Task<System.Collections.Generic.List<MomentRecord>> LoadFeedAsync(long selfId)
    {
        // Returns every row with inFeed=1, including rows that also carry inMy or inFriendsFeed.
        return await QueryByFlagAsync(selfId, "inFeed");
    }

    /// <summary>
    /// 我的朋友圈缓存（inMy=1），时间倒序。
    /// </summary>
    public async Task<System.Collections.Generic.List<MomentRecord>> LoadMyAsync(long selfId)
    {
        return await QueryByFlagAsync(selfId, "inMy");
    }

    /// <summary>
    /// 朋友的朋友圈缓存（inFriendsFeed=1），时间倒序。
    /// </summary>
    public async Task<System.Collections.Generic.List<MomentRecord>> LoadFriendsFeedAsync(long selfId)
    {
        return await QueryByFlagAsync(selfId, "inFriendsFeed");
    }

    private async Task<System.Collections.Generic.List<MomentRecord>> QueryByFlagAsync(long selfId, string flagColumn)
    {
        // Holding the gate here makes the read wait until any replace transaction has released it.
        await _gate.WaitAsync();
        try
        {
            var result = new System.Collections.Generic.List<MomentRecord>();
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd  = conn.CreateCommand();
            // flagColumn is concatenated rather than bound, because SQLite parameters can only
            // stand for values, not column names. Within this class it is only ever inFeed, inMy
            // or inFriendsFeed. id DESC breaks ties between equal createdTimeMs values so the
            // order stays stable.
            cmd.CommandText =
                "SELECT * FROM im_moment WHERE selfId = $selfId AND "
                + flagColumn + " = 1 ORDER BY createdTimeMs DESC, id DESC";
            cmd.Parameters.AddWithValue("$selfId", selfId);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) result.Add(ReadRecord(reader));
            return result;
        }
        catch (Exception e)
        {
            // A read failure yields an empty list, which callers cannot tell apart from an empty
            // cache.
            Console.WriteLine($"[MomentRepository.QueryByFlag:{flagColumn}] {e}");
            return new System.Collections.Generic.List<MomentRecord>();
        }
        finally { _gate.Release(); }
    }

    // ---------- 按 id 查 ----------

    public async Task<MomentRecord?> FindAsync(long momentId)
    {
        var sid = TokenStore.Shared.UserId();
        // `is not > 0` rejects both a missing user id and a zero or negative one, without touching
        // the database.
        if (sid is not > 0) return null;

        await _gate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd  = conn.CreateCommand();
            // The key is (selfId, id), so the same moment id can be cached under several users;
            // the lookup stays within the current user's rows.
            cmd.CommandText = "SELECT * FROM im_moment WHERE selfId = $selfId AND id = $id LIMIT 1";
            cmd.Parameters.AddWithValue("$selfId", sid.Value);
            cmd.Parameters.AddWithValue("$id", momentId);
            using var reader = cmd.ExecuteReader();
            return reader.Read() ? ReadRecord(reader) : null;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[MomentRepository.Find] {e}");
            return null;
        }
        finally { _gate.Release(); }
    }

    // ---------- 同步（拉单页 + 落库）----------

    /// <summary>
    /// 发现 feed 一页。refresh=true 清空老的 inFeed 标记；
    /// false=基于本地最小 id 游标续拉。
    /// 返回落库条数；-1 表示未登录、正在同步中或失败。
    /// </summary>
    public async Task<int> SyncFeedAsync(bool refresh)
    {
        var sid = TokenStore.Shared.UserId();
        if (sid is not > 0) return -1;

        // The check and the set happen under the gate so two concurrent calls cannot both pass.
        // The gate is released before the network call so reads can proceed meanwhile.
        await _gate.WaitAsync();
        try
        {
            if (_feedSyncing) return -1;
            _feedSyncing = true;
        }
        finally { _gate.Release(); }

        try
        {
            // Refresh sends a null cursor. Otherwise the smallest cached inFeed id is sent: cached
            // ids 150, 130 and 120 give cursor 120. With no cached rows the cursor is also null,
            // but the page is still stored by upsert rather than replace.
            var cursorId = refresh ? null : await FeedMinIdAsync(sid.Value);
            List<PlazaMomentVo> list;
            try { list = await PlazaApi.GetPlazaFeedAsync(ApiClient.Shared, cursorId, 20); }
            catch (Exception e)
            {
                Console.WriteLine($"[MomentRepository.SyncFeed:api] {e}");
                return -1;
            }
            // Items without an id are dropped, so the count can fall below the page size: 20 items
            // with one null id store and return 19.
            var records = MapAll(list, sid.Value, inFriendsFeed: false);

            try
            {
                // Refresh rewrites the list in one transaction. Continuation only adds or updates
                // rows and never lowers a flag.
                if (refresh) await ReplaceByFlagAsync(sid.Value, "inFeed", records);
                else await UpsertMomentsAsync(records);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[MomentRepository.SyncFeed:db] {e}");
                return -1;
            }
            // Raised while _feedSyncing is still true, so a handler that calls SyncFeedAsync gets
            // -1.
            RaiseChanged();
            return records.Count;
        }
        finally
        {
            // Runs on every exit, including the early -1 returns, so a failed fetch cannot leave
            // later feed syncs refused.
            await _gate.WaitAsync();
            try { _feedSyncing = false; }
            finally { _gate.Release(); }
        }
    }

    /// <summary>
    /// 朋友的朋友圈一页。游标为本地 inFriendsFeed 列表的最小 id。
    /// refresh=true 清空老的 inFriendsFeed 标记。返回落库条数；-1 表示未登录或失败。
    /// </summary>
    public async Task<int> SyncFriendsFeedAsync(bool refresh)
    {
        var sid = TokenStore.Shared.UserId();
        if (sid is not > 0) return -1;

        // No in-progress flag is taken here, so -1 only means not logged in or failure. The cursor
        // comes from rows flagged inFriendsFeed.
        var cursorId = refresh ? null : await FriendsFeedMinIdAsync(sid.Value);
        List<PlazaMomentVo> list;
        try { list = await PlazaApi.GetPlazaFriendsFeedAsync(ApiClient.Shared, cursorId, 20); }
        catch (Exception e)
        {
            Console.WriteLine($"[MomentRepository.SyncFriendsFeed:api] {e}");
            return -1;
        }
        var records = MapAll(list, sid.Value, inFriendsFeed: true);
        // MapVo sets inFeed from visibility and audit status; clearing it keeps friends-feed pages
        // from adding rows to the discover list. inMy keeps its mapped value, so the user's own
        // moments in this page also join inMy.
        foreach (var r in records) r.inFeed = false;

        try
        {
            if (refresh) await ReplaceByFlagAsync(sid.Value, "inFriendsFeed", records);
            else await UpsertMomentsAsync(records);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[MomentRepository.SyncFriendsFeed:db] {e}");
            return -1;
        }
        RaiseChanged();
        return records.Count;
    }

    /// <summary>
    /// 我的朋友圈（inMy=1）一页。refresh=true 清空老的 inMy 标记。返回落库条数；-1 表示未登录、正在同步中或失败。
    /// </summary>
    public async Task<int> SyncMyAsync(bool refresh)
    {
        var sid = TokenStore.Shared.UserId();
        if (sid is not > 0) return -1;

        await _gate.WaitAsync();
        try
        {
            if (_mySyncing) return -1;
            _mySyncing = true;
        }
        finally { _gate.Release(); }

        try
        {
            // MinIdByFlagAsync takes the gate itself, which is why it runs only after the gate
            // above has been released.
            var cursorId = refresh ? null : await MyMinIdAsync(sid.Value);
            List<PlazaMomentVo> list;
            try { list = await PlazaApi.GetMyPlazaMomentsAsync(ApiClient.Shared, cursorId, 20); }
            catch (Exception e)
            {
                Console.WriteLine($"[MomentRepository.SyncMy:api] {e}");
                return -1;
            }
            var records = MapAll(list, sid.Value, inFriendsFeed: false);
            // inFeed is cleared for the same reason as in the friends feed. inMy comes from
            // MapVo's author check, so only items whose author is selfId are flagged for this
            // list.
            foreach (var r in records) r.inFeed = false;

            try
            {
                // On refresh the delete step also drops rows whose only flag was inMy and that are
                // not in this page.
                if (refresh) await ReplaceByFlagAsync(sid.Value, "inMy", records);
                else await UpsertMomentsAsync(records);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[MomentRepository.SyncMy:db] {e}");
                return -1;
            }
            RaiseChanged();
            return records.Count;
        }
        finally
        {
            // Runs on every exit, so _mySyncing is reset even after an API or database failure.
            await _gate.WaitAsync();
            try { _mySyncing = false; }
            finally { _gate.Release(); }
        }
    }

    /// <summary>同步单条 moment 详情（含最新评论/点赞）。成功返回true。</summary>
    public async Task<bool> SyncDetailAsync(long momentId)
    {
        var sid = TokenStore.Shared.UserId();
        if (sid is not > 0) return false;

        PlazaMomentVo vo;
        try { vo = await PlazaApi.GetPlazaMomentDetailAsync(ApiClient.Shared, momentId); }
        catch (Exception e)
        {
            Console.WriteLine($"[MomentRepository.SyncDetail:api] {e}");
            return false;
        }
        // Flags come from MapVo as for any page, and the upsert can only raise flags, so the row
        // keeps whatever list membership it already had.
        var record = MapVo(vo, sid.Value, inFriendsFeed: false);
        // A detail without an id cannot be keyed and counts as failure.
        if (record is null) return false;
        try
        {
            await UpsertMomentsAsync(new System.Collections.Generic.List<MomentRecord> { record });
            RaiseChanged();
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[MomentRepository.SyncDetail:db] {e}");
            return false;
        }
    }

    /// <summary>登出时：清掉当前用户的所有朋友圈缓存。</summary>
    public async Task ClearForCurrentUserAsync()
    {
        var sid = TokenStore.Shared.UserId();
        if (sid is not > 0) return;
        await _gate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd  = conn.CreateCommand();
            // Removes every cached row of this user, whatever its flags.
            cmd.CommandText = "DELETE FROM im_moment WHERE selfId = $selfId";
            cmd.Parameters.AddWithValue("$selfId", sid.Value);
            cmd.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            Console.WriteLine($"[MomentRepository.ClearForCurrentUser] {e}");
        }
        finally { _gate.Release(); }
        // Raised after the gate is released, even when the delete failed and was only logged.
        RaiseChanged();
    }

    // ---------- DB 细节 ----------

    private Task<long?> FeedMinIdAsync(long selfId) => MinIdByFlagAsync(selfId, "inFeed");
    private Task<long?> MyMinIdAsync(long selfId) => MinIdByFlagAsync(selfId, "inMy");
    private Task<long?> FriendsFeedMinIdAsync(long selfId) => MinIdByFlagAsync(selfId, "inFriendsFeed");

    private async Task<long?> MinIdByFlagAsync(long selfId, string flagColumn)
    {
        await _gate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd  = conn.CreateCommand();
            cmd.CommandText =
                "SELECT MIN(id) FROM im_moment WHERE selfId = $selfId AND " + flagColumn + " = 1";
            cmd.Parameters.AddWithValue("$selfId", selfId);
            var v = cmd.ExecuteScalar();
            // MIN over zero rows yields one NULL, which arrives as DBNull; null, DBNull and any
            // caught error all give a null cursor.
            if (v is null or DBNull) return null;
            return Convert.ToInt64(v);
        }
        catch (Exception e)
        {
            Console.WriteLine($"[MomentRepository.MinIdByFlag:{flagColumn}] {e}");
            return null;
        }
        finally { _gate.Release(); }
    }

    private async Task UpsertMomentsAsync(System.Collections.Generic.List<MomentRecord> records)
    {
        // An empty page returns without taking the gate or opening a transaction.
        if (records.Count == 0) return;
        // There is no catch here, so errors reach the sync callers, which log them and return -1
        // or false. Disposing the uncommitted transaction rolls back the partial batch.
        await _gate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var tx   = conn.BeginTransaction();
            foreach (var r in records) UpsertOne(conn, tx, r);
            tx.Commit();
        }
        finally { _gate.Release(); }
    }

    /// <summary>刷新：先把 selfId 范围内 flagColumn=0，再 upsert 本页（OR 合并 flag），最后清孤儿行。</summary>
    private async Task ReplaceByFlagAsync(long selfId, string flagColumn, System.Collections.Generic.List<MomentRecord> latest)
    {
        // Example for inFeed: row 100 has only inFeed, row 90 has inFeed and inMy, and row 80
        // arrives in the new page as public and audited. Step one zeroes inFeed on rows 100 and
        // 90, and the upsert sets it back to 1 on row 80. The delete then removes row 100, while
        // row 90 survives through inMy.
        await _gate.WaitAsync();
        try
        {
            using var conn = AppDatabase.Shared.OpenConnection();
            using var tx   = conn.BeginTransaction();

            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // The flag is zeroed on all of selfId's rows, so afterwards the list holds only
                // the page rows whose mapped flag is 1.
                cmd.CommandText = "UPDATE im_moment SET " + flagColumn + " = 0 WHERE selfId = $selfId";
                cmd.Parameters.AddWithValue("$selfId", selfId);
                cmd.ExecuteNonQuery();
            }
            foreach (var r in latest) UpsertOne(conn, tx, r);
            using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                // A page item whose flag mapped to 0 and carries no other flag is deleted here
                // too, for instance a non-public feed item.
                cmd.CommandText = "DELETE FROM im_moment WHERE selfId = $selfId AND inFeed = 0 AND inMy = 0 AND inFriendsFeed = 0";
                cmd.Parameters.AddWithValue("$selfId", selfId);
                cmd.ExecuteNonQuery();
            }

            // Commit makes the zeroing, upserts and deletes visible together; any failure before
            // this rolls back all three.
            tx.Commit();
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Works inside the caller's connection and transaction and does not commit. ON
    /// CONFLICT(selfId, id) requires a unique index or key on those two columns.
    /// </summary>
    private static void UpsertOne(SqliteConnection conn, SqliteTransaction tx, MomentRecord r)
    {
        using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        // Content columns take the incoming values, while the flags use MAX, so an upsert can
        // raise a flag but never clear it: a stored inMy=1 with an incoming 0 stays 1. Only the
        // UPDATE in ReplaceByFlagAsync lowers flags.
        cmd.CommandText =
            @"
INSERT INTO im_moment
    (selfId, id, userId, nickName, headImage, contentType, textContent, mediaUrlsJson,
     videoCover, linkUrl, linkTitle, linkImage, linkDesc, location, visibility,
     likeCount, commentCount, forwardCount, liked, likeUsersJson, commentsJson,
     auditStatus, createdTimeMs, inFeed, inMy, inFriendsFeed)
VALUES
    ($selfId, $id, $userId, $nickName, $headImage, $contentType, $textContent, $mediaUrlsJson,
     $videoCover, $linkUrl, $linkTitle, $linkImage, $linkDesc, $location, $visibility,
     $likeCount, $commentCount, $forwardCount, $liked, $likeUsersJson, $commentsJson,
     $auditStatus, $createdTimeMs, $inFeed, $inMy, $inFriendsFeed)
ON CONFLICT(selfId, id) DO UPDATE SET
    userId        = excluded.userId,
    nickName      = excluded.nickName,
    headImage     = excluded.headImage,
    contentType   = excluded.contentType,
    textContent   = excluded.textContent,
    mediaUrlsJson = excluded.mediaUrlsJson,
    videoCover    = excluded.videoCover,
    linkUrl       = excluded.linkUrl,
    linkTitle     = excluded.linkTitle,
    linkImage     = excluded.linkImage,
    linkDesc      = excluded.linkDesc,
    location      = excluded.location,
    visibility    = excluded.visibility,
    likeCount     = excluded.likeCount,
    commentCount  = excluded.commentCount,
    forwardCount  = excluded.forwardCount,
    liked         = excluded.liked,
    likeUsersJson = excluded.likeUsersJson,
    commentsJson  = excluded.commentsJson,
    auditStatus   = excluded.auditStatus,
    createdTimeMs = excluded.createdTimeMs,
    inFeed        = MAX(im_moment.inFeed, excluded.inFeed),
    inMy          = MAX(im_moment.inMy, excluded.inMy),
    inFriendsFeed = MAX(im_moment.inFriendsFeed, excluded.inFriendsFeed)";
        cmd.Parameters.AddWithValue("$selfId", r.selfId);
        cmd.Parameters.AddWithValue("$id", r.id);
        cmd.Parameters.AddWithValue("$userId", r.userId);
        cmd.Parameters.AddWithValue("$nickName", r.nickName);
        // Nullable strings are bound as DBNull so they are stored as SQL NULL.
        cmd.Parameters.AddWithValue("$headImage", r.headImage ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$contentType", r.contentType);
        cmd.Parameters.AddWithValue("$textContent", r.textContent ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$mediaUrlsJson", r.mediaUrlsJson ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$videoCover", r.videoCover ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$linkUrl", r.linkUrl ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$linkTitle", r.linkTitle ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$linkImage", r.linkImage ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$linkDesc", r.linkDesc ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$location", r.location ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$visibility", r.visibility);
        cmd.Parameters.AddWithValue("$likeCount", r.likeCount);
        cmd.Parameters.AddWithValue("$commentCount", r.commentCount);
        cmd.Parameters.AddWithValue("$forwardCount", r.forwardCount);
        // Booleans are stored as integers 0 and 1, which ReadRecord turns back into bools with !=
        // 0.
        cmd.Parameters.AddWithValue("$liked", r.liked ? 1 : 0);
        cmd.Parameters.AddWithValue("$likeUsersJson", r.likeUsersJson ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$commentsJson", r.commentsJson ?? (object)DBNull.Value);
        cmd.Parameters.AddWithValue("$auditStatus", r.auditStatus);
        cmd.Parameters.AddWithValue("$createdTimeMs", r.createdTimeMs);
        cmd.Parameters.AddWithValue("$inFeed", r.inFeed ? 1 : 0);
        cmd.Parameters.AddWithValue("$inMy", r.inMy ? 1 : 0);
        cmd.Parameters.AddWithValue("$inFriendsFeed", r.inFriendsFeed ? 1 : 0);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Columns are looked up by name, so the column order of SELECT * does not matter. nickName is
    /// always written non-null, because MapVo replaces a missing name with an empty string.
    /// </summary>
    private static MomentRecord ReadRecord(SqliteDataReader reader) => new()
    {
        selfId        = reader.GetInt64(reader.GetOrdinal("selfId")),
        id            = reader.GetInt64(reader.GetOrdinal("id")),
        userId        = reader.GetInt64(reader.GetOrdinal("userId")),
        nickName      = reader.GetString(reader.GetOrdinal("nickName")),
        headImage     = GetNullableString(reader, "headImage"),
        contentType   = reader.GetInt32(reader.GetOrdinal("contentType")),
        textContent   = GetNullableString(reader, "textContent"),
        mediaUrlsJson = GetNullableString(reader, "mediaUrlsJson"),
        videoCover    = GetNullableString(reader, "videoCover"),
        linkUrl       = GetNullableString(reader, "linkUrl"),
        linkTitle     = GetNullableString(reader, "linkTitle"),
        linkImage     = GetNullableString(reader, "linkImage"),
        linkDesc      = GetNullableString(reader, "linkDesc"),
        location      = GetNullableString(reader, "location"),
        visibility    = reader.GetInt32(reader.GetOrdinal("visibility")),
        likeCount     = reader.GetInt32(reader.GetOrdinal("likeCount")),
        commentCount  = reader.GetInt32(reader.GetOrdinal("commentCount")),
        forwardCount  = reader.GetInt32(reader.GetOrdinal("forwardCount")),
        liked         = reader.GetInt64(reader.GetOrdinal("liked")) != 0,
        likeUsersJson = GetNullableString(reader, "likeUsersJson"),
        commentsJson  = GetNullableString(reader, "commentsJson"),
        auditStatus   = reader.GetInt32(reader.GetOrdinal("auditStatus")),
        createdTimeMs = reader.GetInt64(reader.GetOrdinal("createdTimeMs")),
        inFeed        = reader.GetInt64(reader.GetOrdinal("inFeed")) != 0,
        inMy          = reader.GetInt64(reader.GetOrdinal("inMy")) != 0,
        inFriendsFeed = reader.GetInt64(reader.GetOrdinal("inFriendsFeed")) != 0,
    };

    private static string? GetNullableString(SqliteDataReader reader, string column)
    {
        var idx = reader.GetOrdinal(column);
        // Maps SQL NULL to null for text columns that MapVo may leave unset.
        return reader.IsDBNull(idx) ? null : reader.GetString(idx);
    }

    // ---------- vo → 记录 ----------

    private static System.Collections.Generic.List<MomentRecord> MapAll(
        System.Collections.Generic.List<PlazaMomentVo> vos, long selfId, bool inFriendsFeed)
    {
        // Capacity matches the page size; dropped items just leave it partly unused.
        var list = new System.Collections.Generic.List<MomentRecord>(vos.Count);
        foreach (var vo in vos)
        {
            var r = MapVo(vo, selfId, inFriendsFeed);
            if (r is not null) list.Add(r);
        }
        return list;
    }

    private static MomentRecord? MapVo(PlazaMomentVo vo, long selfId, bool inFriendsFeed)
    {
        // An item with no id cannot be keyed by (selfId, id), so it is skipped.
        if (vo.id is not { } id) return null; // 没有 id 不落库

        var mediaJson = EncodeJsonArray(vo.mediaUrls);
        var likeJson  = EncodeJsonArray(vo.likeUsers);
        var cmtJson   = EncodeJsonArray(vo.comments);
        // Missing numeric fields default to 0 and liked to false. A missing createdTime becomes 0,
        // which sorts after every positive timestamp in newest-first reads.
        var visibility  = vo.visibility ?? 0;
        var auditStatus = vo.auditStatus ?? 0;
        // A missing author becomes 0, which never equals selfId because every sync requires selfId
        // > 0, so such items never get inMy.
        var authorUserId = vo.userId ?? 0;

        return new MomentRecord
        {
            selfId        = selfId,
            id            = id,
            userId        = authorUserId,
            nickName      = vo.nickName ?? "",
            headImage     = vo.headImage,
            contentType   = vo.contentType ?? 0,
            textContent   = vo.textContent,
            mediaUrlsJson = mediaJson,
            videoCover    = vo.videoCover,
            linkUrl       = vo.linkUrl,
            linkTitle     = vo.linkTitle,
            linkImage     = vo.linkImage,
            linkDesc      = vo.linkDesc,
            location      = vo.location,
            visibility    = visibility,
            likeCount     = vo.likeCount ?? 0,
            commentCount  = vo.commentCount ?? 0,
            forwardCount  = vo.forwardCount ?? 0,
            liked         = vo.liked ?? false,
            likeUsersJson = likeJson,
            commentsJson  = cmtJson,
            auditStatus   = auditStatus,
            createdTimeMs = vo.createdTime ?? 0,
            // 发现可见由 visibility/auditStatus 决定（非发现来源的页由调用方清除）：公开且已审核 → 发现可见；
            // 作者是自己 → 我的朋友圈；好友朋友圈来源(inFriendsFeed)独立打标。
            inFeed        = visibility == 0 && auditStatus == 1,
            inMy          = authorUserId == selfId,
            inFriendsFeed = inFriendsFeed,
        };
    }

    private static string? EncodeJsonArray<T>(System.Collections.Generic.List<T>? list)
    {
        // Null and empty lists both store NULL, so a reader sees null rather than an empty JSON
        // array. A serialization error is logged and also stores NULL.
        if (list is null || list.Count == 0) return null;
        try { return JsonSerializer.Serialize(list, JsonOpts); }
        catch (Exception e)
        {
            Console.WriteLine($"[MomentRepository.EncodeJsonArray] {e}");
            return null;
        }
    }
}
