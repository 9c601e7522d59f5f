/*
 * Two GET calls for WhatsApp data, the enabled status and the conversation list. They go through
 * ApiClient.GetWAAsync rather than GetAsync, and both results are nullable.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network
{
    /// <summary>WhatsApp 接口（<c>/whatsapp/status</c> + <c>/whatsapp/conversations</c>）：状态 + 会话列表。</summary>
    public static class WhatsAppApi
    {
        /// <summary>拉 WhatsApp 启用状态。</summary>
        public static Task<WhatsAppStatusVo?> GetWhatsAppStatusAsync(this ApiClient api)
        {
            // This file uses GetWAAsync where the other API files use GetAsync.
            return api.GetWAAsync<WhatsAppStatusVo?>("whatsapp/status");
        }

        /// <summary>拉当前登录员工的 WhatsApp 会话列表。</summary>
        public static Task<List<WhatsAppConversationVo>?> GetWhatsAppConversationsAsync(this ApiClient api)
        {
            return api.GetWAAsync<List<WhatsAppConversationVo>?>("whatsapp/conversations");
        }
    }
}
