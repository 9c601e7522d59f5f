using static Prisalin.Core.PrisalinServices;
using Prisalin.Core.Database;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Database
{
    // ================= Call Record（通话记录，源 CallRecord.swift / CallHistoryDao）=================

    /// <summary>
    /// 通话记录表行。对应 CallHistoryDao + CallRecordModel。
    /// id=null 表示未入库。mode 默认 "voice"，direction 默认 "outgoing"，status 默认 "completed"。
    /// </summary>
    public sealed class CallRecord
    {
        /// <summary>
        /// Filled from the AUTOINCREMENT column after insert.
        /// </summary>
        public long? id { get; set; }
        public long selfId { get; set; }
        public long peerId { get; set; }
        public string peerName { get; set; }
        public string peerAvatar { get; set; }
        /// <summary>
        /// The defaults match the column defaults in call_record.
        /// </summary>
        public string mode { get; set; } = "voice";
        public string direction { get; set; } = "outgoing";
        public string status { get; set; } = "completed";
        public long startTime { get; set; }
        public int duration { get; set; }
    }
}
