/*
 * Extension methods for the membership endpoints: read the status, upgrade to a level, and switch
 * auto-renew off or on. The write calls post a body, either a level or an empty value, and discard
 * the reply.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network
{
    /// <summary>会员接口：/api/vip/*。</summary>
    public static class VipApi
    {
        /// <summary>我的会员 VO。</summary>
        public static Task<VipStatusVo?> GetVipStatusAsync(this ApiClient api)
        {
            // The result is nullable, so callers have to handle a missing status.
            return api.GetAsync<VipStatusVo?>("vip/status");
        }

        /// <summary>开通/升级会员：开通指定档次（level）。</summary>
        public static Task UpgradeVipAsync(this ApiClient api, int level)
        {
            // The level is sent unchanged inside a VipUpgradeRequest body.
            return api.PostAsync<VipUpgradeRequest, EmptyValue>("vip/upgrade", new VipUpgradeRequest { level = level });
        }

        /// <summary>取消自动续费（VIP）。</summary>
        public static Task CancelVipAutoRenewAsync(this ApiClient api)
        {
            // The cancel call and the enable call below are the same empty-body POST aimed at
            // different paths, so each one sets the state it names rather than toggling it.
            return api.PostAsync<EmptyValue, EmptyValue>("vip/cancel-auto-renew", new EmptyValue());
        }

        /// <summary>开启自动续费（VIP）。</summary>
        public static Task EnableVipAutoRenewAsync(this ApiClient api)
        {
            return api.PostAsync<EmptyValue, EmptyValue>("vip/enable-auto-renew", new EmptyValue());
        }
    }
}
