/*
 * Two GET calls for system announcements: an offline list paged by a sequence-number cursor, and
 * the content of one message by id. Both results are nullable.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network
{
    /// <summary>系统公告消息：/api/message/system/*。</summary>
    public static class SystemMessageApi
    {
        /// <summary>拉离线系统消息（minSeqNo 游标；0 = 全量）。</summary>
        public static Task<List<SystemMessageVo>?> LoadSystemMessagesAsync(this ApiClient api, long minSeqNo = 0)
        {
            // minSeqNo is always sent, even at its default of 0, unlike the plaza feeds, which
            // leave out an absent cursor.
            return api.GetAsync<List<SystemMessageVo>?>("message/system/loadOfflineMessage",
                new[] { ("minSeqNo", minSeqNo.ToString()) });
        }

        /// <summary>系统消息详情（按 id 取）。</summary>
        public static Task<SystemMessageContentVo?> GetSystemMessageContentAsync(this ApiClient api, long id)
        {
            // The id goes in the query string instead of the path.
            return api.GetAsync<SystemMessageContentVo?>("message/system/content",
                new[] { ("id", id.ToString()) });
        }
    }
}
