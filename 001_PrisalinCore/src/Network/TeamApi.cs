/*
 * Fetches one page of the user's referral-chain members, with the page number and page size passed
 * straight through as query values.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network
{
    /// <summary>推荐关系/团队接口：/api/user/team/members。</summary>
    public static class TeamApi
    {
        /// <summary>我的推荐链成员，分页返回 PageVo&lt;UserVo&gt;。</summary>
        public static Task<PageVo<UserVo>?> TeamMembersAsync(this ApiClient api, long current, long size)
        {
            // Both values are sent unchecked, so any range limits are enforced by the server, not
            // by this code.
            return api.GetAsync<PageVo<UserVo>?>("user/team/members", new[]
            {
                ("current", current.ToString()), ("size", size.ToString()),
            });
        }
    }
}
