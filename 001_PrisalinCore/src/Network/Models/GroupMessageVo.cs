/*
 * Carries one group chat message: ids, sender, text, type and status codes, send time, read count,
 * mentioned users and an optional quoted message; only content gets a non-null default.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Prisalin.Core.Network.Models
{
    /// <summary>
    /// 群聊消息VO（对应Java GroupChatMessageVo）
    /// </summary>
    public sealed class GroupMessageVo
    {
        public long id { get; set; }
        public string? tmpId { get; set; }
        public long groupId { get; set; }
        public long sendId { get; set; }
        public string? sendNickName { get; set; }
        public string content { get; set; } = "";
        public int type { get; set; }
        public int status { get; set; }
        public long sendTime { get; set; }
        /// <summary>
        /// Nullable, so an absent read count stays null rather than reading as zero.
        /// </summary>
        public int? readedCount { get; set; }
        public List<long>? atUserIds { get; set; }
        public QuoteMessageVo? quoteMessage { get; set; }
    }
}
