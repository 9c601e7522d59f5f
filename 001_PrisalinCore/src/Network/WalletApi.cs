/*
 * Extension methods for the wallet endpoints: balance and history, withdrawal and collection
 * codes, USDT top-up orders, and chat transfer cards. Each method maps to one ApiClient call.
 * Money amounts are decimal values formatted with the invariant culture when they go into a query.
 * Transfer cards follow a flow of initiate, then query, then confirm, with each step returning the
 * card's current TransferCardContent.
 */
using System.Globalization;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network
{
    /// <summary>钱包/USDT 接口：/api/wallet/*。</summary>
    public static class WalletApi
    {
        /// <summary>钱包信息。</summary>
        public static Task<WalletVo?> GetMyWalletAsync(this ApiClient api)
        {
            // The path has no trailing segment, so this is the base wallet resource.
            return api.GetAsync<WalletVo?>("wallet");
        }

        /// <summary>钱包流水（按数组解析）。</summary>
        public static Task<List<WalletTransactionVo>?> GetWalletTransactionsAsync(this ApiClient api)
        {
            return api.GetAsync<List<WalletTransactionVo>?>("wallet/transactions");
        }

        /// <summary>提现（amount 元）。</summary>
        public static Task WithdrawAsync(this ApiClient api, decimal amount)
        {
            // The invariant culture keeps the decimal separator a dot on any machine locale. For
            // example, 12.5m becomes "12.5", never "12,5".
            return api.PostQueryAsync<EmptyValue>("wallet/withdraw",
                new[] { ("amount", amount.ToString(CultureInfo.InvariantCulture)) });
        }

        /// <summary>保存收款码（PUT，两个 URL 二选一或都传）。</summary>
        public static Task SetWithdrawQrcodeAsync(this ApiClient api, string? wechat, string? alipay)
        {
            // Both QR-code fields are sent in one PUT body. Either one may be null, and that value
            // is passed through as it is.
            return api.PutWithBodyAsync<WithdrawQrcodeRequest, EmptyValue>("wallet/withdraw-qrcode", new WithdrawQrcodeRequest
            {
                wechatQrcode = wechat,
                alipayQrcode = alipay,
            });
        }

        // ========== USDT 充值 ==========

        /// <summary>USDT 汇率 + 收款地址。</summary>
        public static Task<UsdtRateVo?> GetUsdtRateAsync(this ApiClient api)
        {
            return api.GetAsync<UsdtRateVo?>("wallet/usdt/rate");
        }

        /// <summary>创建 USDT 充值订单。</summary>
        public static Task<UsdtRechargeOrderVo?> CreateUsdtOrderAsync(this ApiClient api, decimal appAmount)
        {
            // Unlike the other amount calls, appAmount travels in a JSON body, so its format is
            // left to the serializer rather than to the invariant culture.
            return api.PostAsync<CreateUsdtOrderRequest, UsdtRechargeOrderVo?>("wallet/usdt/order",
                new CreateUsdtOrderRequest { appAmount = appAmount });
        }

        /// <summary>我的待支付充值订单。</summary>
        public static Task<UsdtRechargeOrderVo?> GetPendingUsdtOrderAsync(this ApiClient api)
        {
            return api.GetAsync<UsdtRechargeOrderVo?>("wallet/usdt/order/pending");
        }

        /// <summary>查充值订单详情。</summary>
        public static Task<UsdtRechargeOrderVo?> GetUsdtOrderAsync(this ApiClient api, string orderNo)
        {
            // The order number is appended as the final path segment, so "A1" requests
            // wallet/usdt/order/A1.
            return api.GetAsync<UsdtRechargeOrderVo?>("wallet/usdt/order/" + orderNo);
        }

        // ========== 转账卡片（发起/查询/确认） ==========

        /// <summary>发起转账（amount 元）。</summary>
        public static Task<TransferCardContent?> TransferInitiateAsync(this ApiClient api, long toUserId, decimal amount)
        {
            // The recipient and the amount both go in the query string, with the amount formatted
            // as in WithdrawAsync.
            return api.PostQueryAsync<TransferCardContent?>("wallet/transfer/initiate", new[]
            {
                ("toUserId", toUserId.ToString()), ("amount", amount.ToString(CultureInfo.InvariantCulture)),
            });
        }

        /// <summary>查询转账状态。</summary>
        public static Task<TransferCardContent?> GetTransferAsync(this ApiClient api, long transferId)
        {
            return api.GetAsync<TransferCardContent?>($"wallet/transfer/{transferId}");
        }

        /// <summary>确认领取转账（msgId 为转账消息的消息 id）。</summary>
        public static Task<TransferCardContent?> ConfirmTransferAsync(this ApiClient api, long transferId, long msgId)
        {
            // The transfer id is in the path and the message id is in the query, which ties the
            // confirmation to the chat message that showed the card.
            return api.PostQueryAsync<TransferCardContent?>($"wallet/transfer/confirm/{transferId}", new[]
            {
                ("msgId", msgId.ToString()),
            });
        }
    }
}
