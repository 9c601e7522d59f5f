/*
 * Defines the row object for the friend table, plus two computed properties that choose which name
 * and which image to show.
 */
using static Prisalin.Core.PrisalinServices;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Database
{
    /// <summary>
    /// 好友表行。主键 (selfId, friendId)。
    /// online/onlineApp/onlineWeb 不参与 PK。
    /// </summary>
    public sealed class FriendRecord
    {
        public long selfId { get; set; }
        public long friendId { get; set; }
        public string nickName { get; set; } = "";
        public string remarkNickName { get; set; }
        public string headImage { get; set; }
        public string headImageThumb { get; set; }
        public string companyName { get; set; }
        public bool isDnd { get; set; }
        public bool isTop { get; set; }
        public int autoCleanHours { get; set; }
        public int type { get; set; }
        public bool online { get; set; }
        public bool onlineApp { get; set; }
        public bool onlineWeb { get; set; }
        public long updatedAt { get; set; }

        /// <summary>
        /// The remark name is used when it is non-empty. For example, remarkNickName "" with
        /// nickName "Lee" yields "Lee".
        /// </summary>
        public string displayName => !string.IsNullOrEmpty(remarkNickName) ? remarkNickName : nickName;
        /// <summary>
        /// The thumbnail is preferred over the full image. The result is null when both are null or
        /// empty.
        /// </summary>
        public string avatarURL => !string.IsNullOrEmpty(headImageThumb) ? headImageThumb : headImage;
    }
}
