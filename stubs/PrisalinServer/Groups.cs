using Microsoft.AspNetCore.Mvc;

namespace PrisalinServer;

public sealed class Group
{
    public long id, ownerId;
    public string name = "";
    public string? headImage, headImageThumb, notice;
    public bool dissolve;
    public readonly Dictionary<long, GroupMember> members = new();
}

public sealed class GroupMember
{
    public long userId;
    public long joinedAfterId; // messages with a larger id are visible to this member
    public bool quit, isDnd;
    public long readMaxId;
}

public sealed partial class ServerState
{
    public readonly Dictionary<long, Group> Groups = new();

    public static bool IsActiveMember(Group g, long userId) =>
        !g.dissolve && g.members.TryGetValue(userId, out var m) && !m.quit;

    /// <summary>viewer's view of a group (caller holds Gate).</summary>
    public object GroupVo(Group g, long viewer)
    {
        var m = g.members.GetValueOrDefault(viewer);
        return new
        {
            g.id, g.name, g.headImage, g.headImageThumb, g.notice, ownerId = (long?)g.ownerId, dissolve = (bool?)g.dissolve,
            quit = (bool?)(m?.quit ?? true), isAllMuted = (bool?)false, isDnd = (bool?)(m?.isDnd ?? false), topMessage = (object?)null,
        };
    }
}

public static class GroupEndpoints
{
    record CreateReq(string? name);
    record InviteReq(long? groupId, List<long>? friendIds);
    record ModifyReq(long? id, string? name, string? notice, string? headImage, string? headImageThumb);
    record RemoveReq(long? groupId, List<long>? userIds);
    record DndReq(long? groupId, bool? isDnd);

    public static void Map(WebApplication app, ServerState s)
    {
        var g = app.UserRoutes(s);

        g.MapGet("/group/list", (HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return Api.Ok(s.Groups.Values.Where(x => x.members.ContainsKey(me.id)).Select(x => s.GroupVo(x, me.id)).ToList());
        });

        g.MapGet("/group/find/{groupId:long}", (long groupId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return s.Groups.TryGetValue(groupId, out var x) && x.members.ContainsKey(me.id)
                    ? Api.Ok(s.GroupVo(x, me.id)) : Api.Fail(404, "群聊不存在");
        });

        g.MapPost("/group/create", (CreateReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var name = r.name?.Trim() ?? "";
            if (name.Length == 0) return Api.Fail(400, "群名称不能为空");
            lock (s.Gate)
            {
                var x = new Group { id = s.NextId(), ownerId = me.id, name = name };
                x.members[me.id] = new GroupMember { userId = me.id, joinedAfterId = x.id };
                s.Groups[x.id] = x;
                return Api.Ok(s.GroupVo(x, me.id));
            }
        });

        g.MapPost("/group/invite", async (InviteReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            GroupMessage tip;
            lock (s.Gate)
            {
                if (r.groupId is not { } gid || !s.Groups.TryGetValue(gid, out var x) || !ServerState.IsActiveMember(x, me.id))
                    return Api.Fail(404, "群聊不存在");
                var added = (r.friendIds ?? new()).Distinct()
                    .Where(id => s.Friends.GetValueOrDefault(me.id)?.ContainsKey(id) == true && !ServerState.IsActiveMember(x, id)).ToList();
                if (added.Count == 0) return Api.Ok();
                var mark = s.NextId();
                foreach (var id in added) x.members[id] = new GroupMember { userId = id, joinedAfterId = mark };
                tip = s.StoreGroupMessage(x, me, MsgTypes.Tip,
                    $"{me.nickName} 邀请 {string.Join("、", added.Select(id => s.Users[id].nickName))} 加入了群聊", null, null, null);
            }
            await s.PushGroupMessageAsync(tip, null);
            return Api.Ok();
        });

        g.MapPut("/group/modify", (ModifyReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                if (r.id is not { } gid || !s.Groups.TryGetValue(gid, out var x) || !ServerState.IsActiveMember(x, me.id))
                    return Api.Fail(404, "群聊不存在");
                if (x.ownerId != me.id) return Api.Fail(403, "只有群主可以修改群资料");
                if (r.name is { } name)
                {
                    if (name.Trim().Length == 0) return Api.Fail(400, "群名称不能为空");
                    x.name = name.Trim();
                }
                if (r.notice is not null) x.notice = r.notice;
                if (r.headImage is not null) x.headImage = r.headImage;
                if (r.headImageThumb is not null || r.headImage is not null) x.headImageThumb = r.headImageThumb ?? r.headImage;
                return Api.Ok(s.GroupVo(x, me.id));
            }
        });

        g.MapDelete("/group/{groupId:long}", (long groupId, HttpContext ctx) => Leave(ctx.Me(), groupId, dissolve: true));
        g.MapDelete("/group/quit/{groupId:long}", (long groupId, HttpContext ctx) => Leave(ctx.Me(), groupId, dissolve: false));

        async Task<IResult> Leave(UserAccount me, long groupId, bool dissolve)
        {
            GroupMessage tip;
            lock (s.Gate)
            {
                if (!s.Groups.TryGetValue(groupId, out var x) || !ServerState.IsActiveMember(x, me.id)) return Api.Fail(404, "群聊不存在");
                if (dissolve != (x.ownerId == me.id)) return Api.Fail(403, dissolve ? "只有群主可以解散群聊" : "群主不能退出群聊，请先解散");
                tip = s.StoreGroupMessage(x, me, MsgTypes.Tip, dissolve ? $"{me.nickName} 解散了群聊" : $"{me.nickName} 退出了群聊", null, null, null);
                if (dissolve) x.dissolve = true;
                else x.members[me.id].quit = true;
            }
            await s.PushGroupMessageAsync(tip, null);
            return Api.Ok();
        }

        g.MapGet("/group/members/{groupId:long}", (long groupId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                if (!s.Groups.TryGetValue(groupId, out var x) || !x.members.ContainsKey(me.id)) return Api.Fail(404, "群聊不存在");
                var mine = s.Friends.GetValueOrDefault(me.id);
                return Api.Ok(x.members.Values.Select(m =>
                {
                    var u = s.Users[m.userId];
                    return new
                    {
                        userId = u.id, showNickName = u.nickName, remarkNickName = mine?.GetValueOrDefault(u.id)?.remarkNickName,
                        u.headImage, u.headImageThumb, u.companyName, isManager = (bool?)(u.id == x.ownerId), isMuted = (bool?)false,
                        quit = (bool?)m.quit, version = (long?)0, online = (bool?)s.Connections.Any(c => c.userId == u.id),
                    };
                }).ToList());
            }
        });

        g.MapDelete("/group/members/remove", async ([FromBody] RemoveReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            GroupMessage tip;
            lock (s.Gate)
            {
                if (r.groupId is not { } gid || !s.Groups.TryGetValue(gid, out var x) || !ServerState.IsActiveMember(x, me.id))
                    return Api.Fail(404, "群聊不存在");
                if (x.ownerId != me.id) return Api.Fail(403, "只有群主可以移除成员");
                var removed = (r.userIds ?? new()).Where(id => id != me.id && ServerState.IsActiveMember(x, id)).Distinct().ToList();
                if (removed.Count == 0) return Api.Ok();
                tip = s.StoreGroupMessage(x, me, MsgTypes.Tip,
                    $"{me.nickName} 将 {string.Join("、", removed.Select(id => s.Users[id].nickName))} 移出了群聊", null, null, null);
                foreach (var id in removed) x.members[id].quit = true;
            }
            await s.PushGroupMessageAsync(tip, null);
            return Api.Ok();
        });

        g.MapPut("/group/dnd", (DndReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                if (r.groupId is not { } gid || !s.Groups.TryGetValue(gid, out var x) || !ServerState.IsActiveMember(x, me.id))
                    return Api.Fail(404, "群聊不存在");
                x.members[me.id].isDnd = r.isDnd ?? false;
            }
            return Api.Ok();
        });
    }
}
