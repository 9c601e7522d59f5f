/*
 * Shapes for the wallet balance, USDT top-up, withdrawal QR codes and VIP status.
 */
namespace Prisalin.Core.Network.Models;

public sealed class WalletVo
{
    /// <summary>
    /// Amounts use decimal, and both may be null.
    /// </summary>
    public decimal? balance { get; set; }
    public decimal? frozenBalance { get; set; }
}

/// <summary>
/// This class and the next two have no properties and serialize to {}.
/// </summary>
public sealed class WalletTransactionVo
{
}

public sealed class UsdtRateVo
{
}

public sealed class UsdtRechargeOrderVo
{
}

public sealed class CreateUsdtOrderRequest
{
    public decimal appAmount { get; set; }
}

public sealed class WithdrawQrcodeRequest
{
    public string? alipayQrcode { get; set; }
    public string? wechatQrcode { get; set; }
}

/// <summary>
/// vipExpireTime is a string; configs holds VipConfigVo entries, each with a level and a nullable
/// monthly price.
/// </summary>
public sealed class VipStatusVo
{
    public bool? autoRenew { get; set; }
    public List<VipConfigVo>? configs { get; set; }
    public int? level { get; set; }
    public string? vipExpireTime { get; set; }
    public decimal? walletBalance { get; set; }
}

public sealed class VipConfigVo
{
    public int level { get; set; }
    public decimal? priceMonthly { get; set; }
}

public sealed class VipUpgradeRequest
{
    public int level { get; set; }
}
