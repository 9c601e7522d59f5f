/*
 * Defines the row objects for the im_group and group_member tables. Each adds computed properties
 * that choose an image URL, and the member row also chooses a name.
 */
using static Prisalin.Core.PrisalinServices;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Database
{
    // ================= Records =================

    /// <summary>群资料表行。iOS: GroupModel + StatusResp/ResEnterResp。</summary>
    public sealed class GroupRecord
    {
        public long selfId { get; set; }
        public long groupId { get; set; }
        public string name { get; set; } = "";
        public string headImage { get; set; }
        public string headImageThumb { get; set; }
        public string notice { get; set; }
        public long ownerId { get; set; }
        public bool dissolved { get; set; }
        public bool quit { get; set; }
        public bool allMuted { get; set; }
        /// <summary>
        /// This holds serialized text that the class stores as a plain string and never parses.
        /// </summary>
        public string topMessageJson { get; set; }
        public bool isDnd { get; set; }

        /// <summary>
        /// The thumbnail wins when it is non-empty; otherwise headImage is returned, which may be
        /// null.
        /// </summary>
        public string avatarURL => !string.IsNullOrEmpty(headImageThumb) ? headImageThumb : headImage;
    }

    /// <summary>群成员表行。iOS: GroupMemberModel。</summary>
    public sealed class GroupMemberRecord
    {
        public long selfId { get; set; }
        public long groupId { get; set; }
        public long userId { get; set; }
        public string showNickName { get; set; }
        public string remarkNickName { get; set; }
        public string headImage { get; set; }
        public string headImageThumb { get; set; }
        public string companyName { get; set; }
        public bool isManager { get; set; }
        public bool isMuted { get; set; }
        public bool quit { get; set; }
        public long version { get; set; }
        public bool online { get; set; }

        public string avatarURL => !string.IsNullOrEmpty(headImageThumb) ? headImageThumb : headImage;
        /// <summary>
        /// remarkNickName is not consulted here. An empty showNickName falls back to the id, so
        /// userId 42 gives "用户 #42".
        /// </summary>
        public string displayName =>
            !string.IsNullOrEmpty(showNickName) ? showNickName : $"用户 #{userId}";
    }
}
