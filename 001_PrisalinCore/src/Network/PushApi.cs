/*
 * Extension methods that register or remove push tokens on the server. The three report methods
 * post to the same user/reportCid endpoint with the token as the cid query value and differ only
 * in the pushProvider value. The VoIP token goes to a separate endpoint, and removal sends a
 * DELETE carrying the cid.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network
{
    /// <summary>推送 token 上报/撤销：/api/user/reportCid、/api/user/removeCid、/api/user/reportVoipToken。</summary>
    public static class PushApi
    {
        public static Task ReportPushTokenAsync(this ApiClient api, string token)
        {
            // Every value, including the platform and provider constants, travels in the query
            // string rather than in a body.
            return api.PostQueryAsync<EmptyValue>("user/reportCid", new[] { ("cid", token), ("platform", "ios"), ("pushProvider", "apns") });
        }

        public static Task ReportFCMTokenAsync(this ApiClient api, string token)
        {
            return api.PostQueryAsync<EmptyValue>("user/reportCid", new[] { ("cid", token), ("platform", "ios"), ("pushProvider", "fcm") });
        }

        public static Task ReportGetuiCidAsync(this ApiClient api, string cid)
        {
            return api.PostQueryAsync<EmptyValue>("user/reportCid", new[] { ("cid", cid), ("platform", "ios"), ("pushProvider", "getui") });
        }

        public static Task ReportVoipTokenAsync(this ApiClient api, string token)
        {
            return api.PostQueryAsync<EmptyValue>("user/reportVoipToken", new[] { ("voipToken", token) });
        }

        public static Task RemovePushTokenAsync(this ApiClient api, string token)
        {
            // Removal sends only the cid, with no provider, so the token string alone identifies
            // the entry on the server.
            return api.DeleteAsync<EmptyValue>("user/removeCid", new[] { ("cid", token) });
        }
    }
}
