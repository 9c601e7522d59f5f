/*
 * Defines plain row objects for the chat_session and sync_watermark tables, with property names
 * matching the column names. Nothing here touches the database.
 */
using System.Data.Common;
using static Prisalin.Core.PrisalinServices;
using Prisalin.Core.Database;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Database
{
    /// <summary>
    /// 会话（ChatSession）表行。会话主键为 (selfId, peerId, type)。
    /// </summary>
    public sealed class ChatSessionRecord
    {
        public long selfId { get; set; }
        public long peerId { get; set; }
        /// <summary>
        /// type is part of the key, so the same peerId under two type values gives two separate
        /// sessions.
        /// </summary>
        public int type { get; set; }
        public long? lastMessageId { get; set; }
        public string lastContent { get; set; } = "";
        public int lastMessageType { get; set; }
        public long lastSendTime { get; set; }
        public int unreadCount { get; set; }
        public string peerName { get; set; }
        /// <summary>
        /// The bool properties map to INTEGER 0/1 columns that default to 0 in the table.
        /// </summary>
        public bool atMe { get; set; }
        public bool atAll { get; set; }
        public long? lastAtMessageId { get; set; }
        public bool isTop { get; set; }
    }

    /// <summary>同步水位表行。主键 selfId。</summary>
    public sealed class SyncWatermarkRecord
    {
        /// <summary>
        /// There is one watermark row per account. Its three counters default to 0 in the table, so
        /// a new account starts from zero.
        /// </summary>
        public long selfId { get; set; }
        public long privateMaxId { get; set; }
        public long groupMaxId { get; set; }
        public long systemMaxSeq { get; set; }
    }
}
