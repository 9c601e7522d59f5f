namespace PrisalinServer;

public sealed class FriendRequest
{
    public long id, sendId, recvId, applyTime;
    public int status = 1; // 1 pending, 2 approved, 3 rejected
    public string? remark;
}

public sealed partial class ServerState
{
    public readonly List<FriendRequest> FriendRequests = new();

    /// <summary>Makes a and b friends of each other (caller holds Gate).</summary>
    public void MakeFriends(long a, long b)
    {
        foreach (var (x, y) in new[] { (a, b), (b, a) })
        {
            if (!Friends.TryGetValue(x, out var f)) Friends[x] = f = new();
            f.TryAdd(y, new FriendLink());
        }
    }

    /// <summary>owner's view of friend (caller holds Gate).</summary>
    public object FriendVo(long owner, UserAccount friend)
    {
        var link = Friends.GetValueOrDefault(owner)?.GetValueOrDefault(friend.id) ?? new FriendLink();
        var online = Connections.Any(c => c.userId == friend.id);
        return new
        {
            friend.id, friend.nickName, link.remarkNickName, friend.headImage, friend.headImageThumb, friend.companyName,
            isDnd = (bool?)link.isDnd, isTop = (bool?)link.isTop, autoCleanHours = (int?)null, type = (int?)1,
            online = (bool?)online, onlineApp = (bool?)false, onlineWeb = (bool?)online,
        };
    }
}

public static class FriendEndpoints
{
    record ApplyReq(long? friendId, string? remark, int? source);
    record RemarkReq(long? friendId, string? remarkNickName);
    record FlagReq(long? friendId, bool? isDnd, bool? isTop);

    public static void Map(WebApplication app, ServerState s)
    {
        var g = app.UserRoutes(s);

        g.MapGet("/friend/list", (HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return Api.Ok((s.Friends.GetValueOrDefault(me.id)?.Keys ?? Enumerable.Empty<long>())
                    .Select(id => s.Users[id]).Where(u => !u.deleted).Select(u => s.FriendVo(me.id, u)).ToList());
        });

        g.MapGet("/friend/find/{friendId:long}", (long friendId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return s.Friends.GetValueOrDefault(me.id)?.ContainsKey(friendId) == true
                    ? Api.Ok(s.FriendVo(me.id, s.Users[friendId])) : Api.Fail(404, "对方不是你的好友");
        });

        g.MapPut("/friend/update/remark", (RemarkReq r, HttpContext ctx) => Update(ctx.Me(), r.friendId, l =>
            l.remarkNickName = string.IsNullOrWhiteSpace(r.remarkNickName) ? null : r.remarkNickName.Trim()));
        g.MapPut("/friend/dnd", (FlagReq r, HttpContext ctx) => Update(ctx.Me(), r.friendId, l => l.isDnd = r.isDnd ?? false));
        g.MapPut("/friend/top", (FlagReq r, HttpContext ctx) => Update(ctx.Me(), r.friendId, l => l.isTop = r.isTop ?? false));

        IResult Update(UserAccount me, long? friendId, Action<FriendLink> change)
        {
            lock (s.Gate)
            {
                if (friendId is not { } id || s.Friends.GetValueOrDefault(me.id)?.GetValueOrDefault(id) is not { } link)
                    return Api.Fail(404, "对方不是你的好友");
                change(link);
                return Api.Ok(s.FriendVo(me.id, s.Users[id]));
            }
        }

        g.MapDelete("/friend/delete/{friendId:long}", (long friendId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                if (s.Friends.GetValueOrDefault(me.id)?.Remove(friendId) != true) return Api.Fail(404, "对方不是你的好友");
                s.Friends.GetValueOrDefault(friendId)?.Remove(me.id);
            }
            return Api.Ok();
        });

        g.MapGet("/friend/request/list", (HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return Api.Ok(s.FriendRequests.Where(r => r.sendId == me.id || r.recvId == me.id)
                    .OrderByDescending(r => r.applyTime)
                    .Select(r =>
                    {
                        UserAccount from = s.Users[r.sendId], to = s.Users[r.recvId];
                        return new
                        {
                            id = (long?)r.id, r.sendId, r.recvId, r.status, applyTime = (long?)r.applyTime, r.remark,
                            sendNickName = from.nickName, sendHeadImage = from.headImageThumb ?? from.headImage,
                            recvNickName = to.nickName, recvHeadImage = to.headImageThumb ?? to.headImage,
                        };
                    }).ToList());
        });

        g.MapPost("/friend/request/apply", (ApplyReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                if (r.friendId is not { } id || !s.Users.TryGetValue(id, out var to) || to.deleted) return Api.Fail(404, "用户不存在");
                if (id == me.id) return Api.Fail(400, "不能添加自己为好友");
                if (s.Friends.GetValueOrDefault(me.id)?.ContainsKey(id) == true) return Api.Fail(400, "对方已经是你的好友");
                if (s.IsBlocked(id, me.id)) return Api.Fail(400, "对方拒绝了你的好友申请");
                var now = s.NowMs();
                var theirs = s.FriendRequests.FirstOrDefault(x => x.sendId == id && x.recvId == me.id && x.status == 1);
                var req = s.FriendRequests.FirstOrDefault(x => x.sendId == me.id && x.recvId == id && x.status == 1);
                if (req is null) s.FriendRequests.Add(req = new FriendRequest { id = s.NextId(), sendId = me.id, recvId = id });
                req.applyTime = now;
                req.remark = r.remark;
                if (!to.isManualApprove || theirs is not null)
                {
                    req.status = 2;
                    if (theirs is not null) theirs.status = 2;
                    s.MakeFriends(me.id, id);
                }
                return Api.Ok(new { req.id, req.status });
            }
        });

        g.MapPost("/friend/request/approve", (long id, HttpContext ctx) => Decide(ctx.Me(), id, approve: true));
        g.MapPost("/friend/request/reject", (long id, HttpContext ctx) => Decide(ctx.Me(), id, approve: false));

        IResult Decide(UserAccount me, long id, bool approve)
        {
            lock (s.Gate)
            {
                var req = s.FriendRequests.FirstOrDefault(x => x.id == id && x.recvId == me.id);
                if (req is null) return Api.Fail(404, "好友申请不存在");
                if (req.status != 1) return Api.Fail(400, "该申请已处理");
                req.status = approve ? 2 : 3;
                if (approve) s.MakeFriends(req.sendId, req.recvId);
            }
            return Api.Ok();
        }

        g.MapPost("/friend/request/recall", (long id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return s.FriendRequests.RemoveAll(x => x.id == id && x.sendId == me.id && x.status == 1) > 0
                    ? Api.Ok() : Api.Fail(404, "好友申请不存在或已处理");
        });

        g.MapPost("/blacklist/add", (long userId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                if (userId == me.id || !s.Users.ContainsKey(userId)) return Api.Fail(400, "无法拉黑该用户");
                if (!s.Blacklists.TryGetValue(me.id, out var b)) s.Blacklists[me.id] = b = new();
                b.Add(userId);
            }
            return Api.Ok();
        });

        g.MapDelete("/blacklist/remove", (long userId, HttpContext ctx) =>
        {
            lock (s.Gate) s.Blacklists.GetValueOrDefault(ctx.Me().id)?.Remove(userId);
            return Api.Ok();
        });

        g.MapGet("/blacklist/ids", (HttpContext ctx) =>
        {
            lock (s.Gate) return Api.Ok(s.Blacklists.GetValueOrDefault(ctx.Me().id)?.ToList() ?? new List<long>());
        });
    }
}
