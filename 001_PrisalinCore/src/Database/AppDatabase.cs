/*
 * Opens short-lived SQLite connections to a prisalin.db file inside the current user directory and
 * makes sure the schema exists on each one. OpenConnection bootstraps SessionStorage when no user
 * directory is set and builds a read-write-create, shared-cache connection string with foreign
 * keys on. It then switches the connection to WAL with NORMAL sync and calls EnsureSchema before
 * handing the open connection to the caller. EnsureSchema runs SchemaSql once per data source path
 * while that path stays the current one, guarded by a double-checked semaphore. Every statement in
 * the script is CREATE ... IF NOT EXISTS, so rerunning it only adds missing tables and indexes.
 */
using System;
using System.IO;
using System.Threading;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Prisalin.Core.Data;

namespace Prisalin.Core.Database
{
    /// <summary>
    /// [Desktop] SQLite 数据库单例，对应 iOS <c>MessageManager.openDB()</c>。
    /// </summary>
    public sealed class AppDatabase
    {
        /// <summary>
        /// With the private constructor, all callers share _schemaReadyFor and _initGate, which is
        /// what makes the once-per-path schema check hold process-wide.
        /// </summary>
        public static readonly AppDatabase Shared = new AppDatabase();

        /// <summary>
        /// The database file whose schema is in place; volatile so the unlocked fast-path check sees
        /// a value written by another thread.
        /// </summary>
        private volatile string? _schemaReadyFor;
        /// <summary>
        /// This one-slot semaphore lets only one thread run SchemaSql at a time. It is taken with a
        /// blocking Wait because OpenConnection is synchronous.
        /// </summary>
        private readonly SemaphoreSlim _initGate = new SemaphoreSlim(1, 1);

        private AppDatabase() { }

        /// <summary>
        /// CREATE TABLE IF NOT EXISTS never alters a table that already exists, so a column added
        /// here does not reach an existing database file. Each table carries selfId, and every
        /// table has a primary key or index that begins with it. call_record alone uses
        /// AUTOINCREMENT, so SQLite does not reuse its ids after deletes.
        /// </summary>
        private const string SchemaSql = @"
-- v1: private_message
CREATE TABLE IF NOT EXISTS private_message (
    id              INTEGER PRIMARY KEY,
    tmpId           TEXT,
    selfId          INTEGER NOT NULL,
    peerId          INTEGER NOT NULL,
    sendId          INTEGER NOT NULL,
    recvId          INTEGER NOT NULL,
    content         TEXT    NOT NULL,
    type            INTEGER NOT NULL,
    status          INTEGER NOT NULL,
    sendTime        INTEGER NOT NULL,
    quoteId         INTEGER,
    quoteContent    TEXT,
    encrypted       INTEGER NOT NULL DEFAULT 0,
    encryptedKey    TEXT,
    translatedContent TEXT
);
CREATE INDEX IF NOT EXISTS idx_msg_tmpid ON private_message (tmpId);
CREATE INDEX IF NOT EXISTS idx_msg_self_peer_time ON private_message (selfId, peerId, sendTime);

-- v1 + v5/v6/v13: chat_session
CREATE TABLE IF NOT EXISTS chat_session (
    selfId          INTEGER NOT NULL,
    peerId          INTEGER NOT NULL,
    type            INTEGER NOT NULL,
    lastMessageId   INTEGER,
    lastContent     TEXT    NOT NULL DEFAULT '',
    lastMessageType INTEGER NOT NULL DEFAULT 0,
    lastSendTime    INTEGER NOT NULL DEFAULT 0,
    unreadCount     INTEGER NOT NULL DEFAULT 0,
    peerName        TEXT,
    atMe            INTEGER NOT NULL DEFAULT 0,
    atAll           INTEGER NOT NULL DEFAULT 0,
    lastAtMessageId INTEGER,
    isTop           INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (selfId, peerId, type)
);
CREATE INDEX IF NOT EXISTS idx_session_self_time ON chat_session (selfId, lastSendTime);

-- v1: sync_watermark
CREATE TABLE IF NOT EXISTS sync_watermark (
    selfId          INTEGER PRIMARY KEY,
    privateMaxId    INTEGER NOT NULL DEFAULT 0,
    groupMaxId      INTEGER NOT NULL DEFAULT 0,
    systemMaxSeq    INTEGER NOT NULL DEFAULT 0
);

-- v2: friend
CREATE TABLE IF NOT EXISTS friend (
    selfId          INTEGER NOT NULL,
    friendId        INTEGER NOT NULL,
    nickName        TEXT    NOT NULL,
    remarkNickName  TEXT,
    headImage       TEXT,
    headImageThumb  TEXT,
    companyName     TEXT,
    isDnd           INTEGER NOT NULL DEFAULT 0,
    isTop           INTEGER NOT NULL DEFAULT 0,
    autoCleanHours  INTEGER NOT NULL DEFAULT 0,
    type            INTEGER NOT NULL DEFAULT 1,
    online          INTEGER NOT NULL DEFAULT 0,
    onlineApp       INTEGER NOT NULL DEFAULT 0,
    onlineWeb       INTEGER NOT NULL DEFAULT 0,
    updatedAt       INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (selfId, friendId)
);
CREATE INDEX IF NOT EXISTS idx_friend_self_name ON friend (selfId, nickName);

-- v3 + v7/v11: im_group
CREATE TABLE IF NOT EXISTS im_group (
    selfId          INTEGER NOT NULL,
    groupId         INTEGER NOT NULL,
    name            TEXT    NOT NULL DEFAULT '',
    headImage       TEXT,
    headImageThumb  TEXT,
    notice          TEXT,
    ownerId         INTEGER NOT NULL DEFAULT 0,
    dissolved       INTEGER NOT NULL DEFAULT 0,
    quit            INTEGER NOT NULL DEFAULT 0,
    allMuted        INTEGER NOT NULL DEFAULT 0,
    topMessageJson  TEXT,
    isDnd           INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (selfId, groupId)
);

-- v3 + v9: group_message
CREATE TABLE IF NOT EXISTS group_message (
    id              INTEGER PRIMARY KEY,
    tmpId           TEXT,
    selfId          INTEGER NOT NULL,
    groupId         INTEGER NOT NULL,
    sendId          INTEGER NOT NULL,
    sendNickName    TEXT,
    content         TEXT    NOT NULL,
    type            INTEGER NOT NULL,
    status          INTEGER NOT NULL,
    sendTime        INTEGER NOT NULL,
    quoteId         INTEGER,
    quoteContent    TEXT,
    atUserIdsJson   TEXT,
    readedCount     INTEGER NOT NULL DEFAULT 0,
    translatedContent TEXT
);
CREATE INDEX IF NOT EXISTS idx_gmsg_tmpid ON group_message (tmpId);
CREATE INDEX IF NOT EXISTS idx_gmsg_self_group_time ON group_message (selfId, groupId, sendTime);

-- v4: group_member
CREATE TABLE IF NOT EXISTS group_member (
    selfId          INTEGER NOT NULL,
    groupId         INTEGER NOT NULL,
    userId          INTEGER NOT NULL,
    showNickName    TEXT,
    remarkNickName  TEXT,
    headImage       TEXT,
    headImageThumb  TEXT,
    companyName     TEXT,
    isManager       INTEGER NOT NULL DEFAULT 0,
    isMuted         INTEGER NOT NULL DEFAULT 0,
    quit            INTEGER NOT NULL DEFAULT 0,
    version         INTEGER NOT NULL DEFAULT 0,
    online          INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (selfId, groupId, userId)
);
CREATE INDEX IF NOT EXISTS idx_gmember_self_group ON group_member (selfId, groupId);

-- v8 + v12: im_moment
CREATE TABLE IF NOT EXISTS im_moment (
    selfId          INTEGER NOT NULL,
    id              INTEGER NOT NULL,
    userId          INTEGER NOT NULL DEFAULT 0,
    nickName        TEXT    NOT NULL DEFAULT '',
    headImage       TEXT,
    contentType     INTEGER NOT NULL DEFAULT 0,
    textContent     TEXT,
    mediaUrlsJson   TEXT,
    videoCover      TEXT,
    linkUrl         TEXT,
    linkTitle       TEXT,
    linkImage       TEXT,
    linkDesc        TEXT,
    location        TEXT,
    visibility      INTEGER NOT NULL DEFAULT 0,
    likeCount       INTEGER NOT NULL DEFAULT 0,
    commentCount    INTEGER NOT NULL DEFAULT 0,
    forwardCount    INTEGER NOT NULL DEFAULT 0,
    liked           INTEGER NOT NULL DEFAULT 0,
    likeUsersJson   TEXT,
    commentsJson    TEXT,
    auditStatus     INTEGER NOT NULL DEFAULT 0,
    createdTimeMs   INTEGER NOT NULL DEFAULT 0,
    inFeed          INTEGER NOT NULL DEFAULT 0,
    inMy            INTEGER NOT NULL DEFAULT 0,
    inFriendsFeed   INTEGER NOT NULL DEFAULT 0,
    PRIMARY KEY (selfId, id)
);
CREATE INDEX IF NOT EXISTS idx_moment_self_feed ON im_moment (selfId, inFeed);
CREATE INDEX IF NOT EXISTS idx_moment_self_my ON im_moment (selfId, inMy);
CREATE INDEX IF NOT EXISTS idx_moment_self_friends ON im_moment (selfId, inFriendsFeed);

-- v10: call_record（id 自增主键）
CREATE TABLE IF NOT EXISTS call_record (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    selfId          INTEGER NOT NULL,
    peerId          INTEGER NOT NULL,
    peerName        TEXT,
    peerAvatar      TEXT,
    mode            TEXT    NOT NULL DEFAULT 'voice',
    direction       TEXT    NOT NULL DEFAULT 'outgoing',
    status          TEXT    NOT NULL DEFAULT 'completed',
    startTime       INTEGER NOT NULL DEFAULT 0,
    duration        INTEGER NOT NULL DEFAULT 0
);
CREATE INDEX IF NOT EXISTS idx_call_self_time ON call_record (selfId, startTime);
";

        /// <summary>
        /// 打开一个新的连接（每个操作短连接，与 iOS 风格接近）。打开时确保 schema 存在。
        /// 注意：调用方负责 Dispose。数据库文件落在 <see cref="SessionStorage.CurrentUserDir"/> 下。
        /// </summary>
        public SqliteConnection OpenConnection()
        {
            // An empty user directory triggers SessionStorage.Bootstrap once, and then the path is
            // read again.
            string dir = SessionStorage.CurrentUserDir;
            if (string.IsNullOrEmpty(dir))
            {
                SessionStorage.Bootstrap();
                dir = SessionStorage.CurrentUserDir;
            }
            Directory.CreateDirectory(dir);
            // The file name is fixed, so each user directory holds its own database. A change of
            // directory changes DataSource, which makes EnsureSchema run again.
            string dbPath = Path.Combine(dir, "prisalin.db");
            // ReadWriteCreate creates the file if it is missing. Shared cache lets connections in
            // this process to the same file share one page cache.
            var cs = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared,
                ForeignKeys = true,
            }.ToString();

            var conn = new SqliteConnection(cs);
            conn.Open();

            using (var pragma = conn.CreateCommand())
            {
                // journal_mode WAL is stored in the database file, but synchronous applies only to
                // the current connection, so both are set on every open. WAL lets readers proceed
                // while another connection writes.
                pragma.CommandText = "PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL;";
                pragma.ExecuteNonQuery();
            }

            // The schema check runs on the caller's own connection, so the first open for a path
            // pays the cost of running the script.
            EnsureSchema(conn);
            return conn;
        }

        private void EnsureSchema(SqliteConnection conn)
        {
            // The file path depends on CurrentUserDir, so a database opened in another user
            // directory runs SchemaSql again.
            if (_schemaReadyFor == conn.DataSource) return;
            // Another thread may finish the script while this one waits, hence the second
            // comparison right after the lock is taken.
            _initGate.Wait();
            try
            {
                if (_schemaReadyFor == conn.DataSource) return;
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = SchemaSql;
                    // Microsoft.Data.Sqlite runs every statement in the command text in order.
                    // Without a transaction, a failure partway through leaves the earlier tables
                    // created, which a retry then skips.
                    cmd.ExecuteNonQuery();
                    // Set only after success; on an exception it stays unchanged and the next
                    // open retries.
                    _schemaReadyFor = conn.DataSource;
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine($"[AppDatabase.EnsureSchema] {ex}");
                // The bare throw keeps the original stack trace, and the failure reaches the
                // caller of OpenConnection.
                throw;
            }
            finally
            {
                // Release runs in the finally block, so the semaphore is also freed on the early
                // return taken when another thread already built the schema.
                _initGate.Release();
            }
        }
    }
}
