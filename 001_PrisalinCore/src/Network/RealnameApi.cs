/*
 * A single GET fetches the current user's real-name record, typed as nullable so an empty reply
 * deserializes to null.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network
{
    /// <summary>实名认证：/api/realname/auth/*。</summary>
    public static class RealnameApi
    {
        public static Task<RealnameAuthVo?> GetRealnameInfoAsync(this ApiClient api)
        {
            return api.GetAsync<RealnameAuthVo?>("realname/auth/info");
        }
    }
}
