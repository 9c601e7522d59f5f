/*
 * Integer codes for recharge orders and wallet transactions. Both status sets start at 0, so an
 * unset int reads as Pending or Processing. Transaction types start at 1, leaving 0 unmatched.
 */
using System.Text.Json.Serialization;

namespace Prisalin.Core.Network.Models;

public static class UsdtRechargeOrderStatus
{
    public const int Pending = 0;
    public const int Paid = 1;
    public const int Expired = 2;
}

public static class WalletTransactionStatus
{
    public const int Processing = 0;
    public const int Success = 1;
    public const int Failed = 2;
}

public static class WalletTransactionType
{
    public const int Recharge = 1;
    public const int Withdraw = 2;
    public const int TransferOut = 3;
    public const int TransferIn = 4;
    public const int Consume = 5;
}
