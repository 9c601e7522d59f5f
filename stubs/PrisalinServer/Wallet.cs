using System.Globalization;

namespace PrisalinServer;

public sealed class VipInfo
{
    public int level;
    public long expireMs;
    public bool autoRenew;
}

/// <summary>
/// The billing stand-in: nothing pays, every balance starts at 0 and only a test's own
/// <see cref="WalletEndpoints.Credit"/> adds money; transfers and VIP purchases spend it.
/// </summary>
public sealed class WalletState
{
    public readonly Dictionary<long, decimal> Balances = new();
    public readonly Dictionary<long, VipInfo> Vip = new();
}

public static class WalletEndpoints
{
    record UpgradeReq(int? level);

    static readonly decimal[] Prices = { 0m, 30m, 68m, 128m };
    const long MonthMs = 30L * 24 * 3600 * 1000;

    static WalletState Of(ServerState s) => (WalletState)s.Items.GetOrAdd("wallet", _ => new WalletState());

    /// <summary>Tests only: adds money to a user's wallet (there is no HTTP way to pay in).</summary>
    public static void Credit(ServerState s, long userId, decimal amount)
    {
        var w = Of(s);
        lock (s.Gate) w.Balances[userId] = w.Balances.GetValueOrDefault(userId) + amount;
    }

    public static void Map(WebApplication app, ServerState s)
    {
        var w = Of(s);
        var g = app.UserRoutes(s);

        // Caller holds Gate. An expired membership drops back to level 0.
        VipInfo VipOf(UserAccount u)
        {
            if (!w.Vip.TryGetValue(u.id, out var v)) w.Vip[u.id] = v = new VipInfo();
            if (v.level > 0 && v.expireMs <= s.NowMs()) v.level = 0;
            u.level = v.level;
            return v;
        }

        g.MapGet("/wallet", (HttpContext ctx) =>
        {
            lock (s.Gate) return Api.Ok(new { balance = w.Balances.GetValueOrDefault(ctx.Me().id), frozenBalance = 0m });
        });

        g.MapPost("/wallet/transfer/initiate", (long? toUserId, string? amount, HttpContext ctx) =>
        {
            var me = ctx.Me();
            if (!decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture, out var sum) || sum <= 0 || decimal.Round(sum, 2) != sum)
                return Api.Fail(400, "转账金额无效");
            if (toUserId == me.id) return Api.Fail(400, "不能给自己转账");
            if (toUserId is not { } to || s.FindUser(to) is not { deleted: false, isBot: false }) return Api.Fail(404, "收款人不存在");
            lock (s.Gate)
            {
                var balance = w.Balances.GetValueOrDefault(me.id);
                if (balance < sum) return Api.Fail(400, "余额不足");
                w.Balances[me.id] = balance - sum;
                w.Balances[to] = w.Balances.GetValueOrDefault(to) + sum;
                return Api.Ok(new { id = s.NextId(), fromUserId = me.id, toUserId = to, amount = sum, status = 1, remark = (string?)null });
            }
        });

        g.MapGet("/vip/status", (HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                var v = VipOf(me);
                return Api.Ok(new
                {
                    level = (int?)v.level, autoRenew = (bool?)v.autoRenew,
                    walletBalance = (decimal?)w.Balances.GetValueOrDefault(me.id),
                    vipExpireTime = v.level > 0 ? v.expireMs.ToString(CultureInfo.InvariantCulture) : null,
                    configs = Enumerable.Range(1, 3).Select(l => new { level = l, priceMonthly = (decimal?)Prices[l] }).ToList(),
                });
            }
        });

        g.MapPost("/vip/upgrade", (UpgradeReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            if (r.level is not { } level || level is < 1 or > 3) return Api.Fail(400, "会员等级无效");
            lock (s.Gate)
            {
                var v = VipOf(me);
                if (level < v.level) return Api.Fail(400, "不能降级到更低的会员等级");
                var balance = w.Balances.GetValueOrDefault(me.id);
                if (balance < Prices[level]) return Api.Fail(400, "余额不足，请先充值");
                w.Balances[me.id] = balance - Prices[level];
                // The same tier extends the current term; a higher tier starts a new month now.
                v.expireMs = (level == v.level ? v.expireMs : s.NowMs()) + MonthMs;
                v.level = me.level = level;
                return Api.Ok();
            }
        });

        g.MapPost("/vip/cancel-auto-renew", (HttpContext ctx) => SetAutoRenew(ctx.Me(), false));
        g.MapPost("/vip/enable-auto-renew", (HttpContext ctx) => SetAutoRenew(ctx.Me(), true));

        IResult SetAutoRenew(UserAccount me, bool on)
        {
            lock (s.Gate) VipOf(me).autoRenew = on;
            return Api.Ok();
        }
    }
}
