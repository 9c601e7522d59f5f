/*
 * Defines the row object for the im_moment table. It keeps list-shaped data such as media URLs,
 * likes and comments as raw JSON strings.
 */
using System.Text.Json;
using static Prisalin.Core.PrisalinServices;
using Prisalin.Core.Database;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Database
{
    // ================= Moment Records =================

    /// <summary>动态表行。对应 IMMomentTable；本层只做持久化 POCO。</summary>
    public sealed class MomentRecord
    {
        public long selfId { get; set; }
        public long id { get; set; }
        public long userId { get; set; }
        public string nickName { get; set; } = "";
        public string headImage { get; set; }
        public int contentType { get; set; }
        public string textContent { get; set; }
        /// <summary>
        /// mediaUrlsJson, likeUsersJson and commentsJson hold serialized text that this class never
        /// parses. Readers must decode them and treat null as empty.
        /// </summary>
        public string mediaUrlsJson { get; set; }
        public string videoCover { get; set; }
        public string linkUrl { get; set; }
        public string linkTitle { get; set; }
        public string linkImage { get; set; }
        public string linkDesc { get; set; }
        public string location { get; set; }
        public int visibility { get; set; }
        public int likeCount { get; set; }
        public int commentCount { get; set; }
        public int forwardCount { get; set; }
        public bool liked { get; set; }
        public string likeUsersJson { get; set; }
        public string commentsJson { get; set; }
        public int auditStatus { get; set; }
        public long createdTimeMs { get; set; }
        /// <summary>
        /// The three membership flags are independent, so one row can belong to several lists. The
        /// schema gives each flag its own index together with selfId.
        /// </summary>
        public bool inFeed { get; set; }
        public bool inMy { get; set; }
        public bool inFriendsFeed { get; set; }
    }
}
