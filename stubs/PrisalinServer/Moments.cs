namespace PrisalinServer;

public sealed class Moment
{
    public long id, userId, createdTime;
    public int contentType, visibility, auditStatus;
    public string? textContent;
    public List<string> mediaUrls = new();
    public readonly List<long> likes = new();
    public readonly List<MomentComment> comments = new();
}

public sealed class MomentComment
{
    public long id, userId;
    public long? replyUserId;
    public string content = "";
}

/// <summary>One store behind both moment/* and plaza/moments/*; new posts are approved at once.</summary>
public sealed class MomentState
{
    public readonly List<Moment> Moments = new();
}

public static class MomentEndpoints
{
    record PublishReq(int? contentType, string? textContent, List<string>? mediaUrls, int? visibility);
    record CommentReq(long? momentId, long? replyUserId, string? content);

    public static void Map(WebApplication app, ServerState s)
    {
        var st = (MomentState)s.Items.GetOrAdd("moments", _ => new MomentState());
        var g = app.UserRoutes(s);

        // Visibility 2 (partial friends) carries no friend list from this client, so it reaches the author only, like 3.
        bool CanSee(long viewer, Moment m) =>
            m.userId == viewer
            || (m.auditStatus == 1 && s.FindUser(m.userId) is { deleted: false } && !s.IsBlocked(viewer, m.userId)
                && (m.visibility == 0 || (m.visibility == 1 && s.AreFriends(viewer, m.userId))));

        IResult Page(HttpContext ctx, long? minId, int? size, Func<long, Moment, bool> filter)
        {
            var me = ctx.Me();
            lock (s.Gate)
                return Api.Ok(st.Moments
                    .Where(m => (minId is null || m.id < minId) && filter(me.id, m))
                    .OrderByDescending(m => m.id).Take(Math.Clamp(size ?? 20, 1, 100))
                    .Select(m => PlazaVo(s, m, me.id)).ToList());
        }

        g.MapGet("/plaza/moments/feed", (long? minId, int? size, HttpContext ctx) =>
            Page(ctx, minId, size, (me, m) => m.visibility == 0 && m.auditStatus == 1 && CanSee(me, m)));
        g.MapGet("/plaza/moments/friends", (long? minId, int? size, HttpContext ctx) =>
            Page(ctx, minId, size, (me, m) => m.userId != me && m.visibility <= 1 && s.AreFriends(me, m.userId) && CanSee(me, m)));
        g.MapGet("/plaza/moments/my", (long? minId, int? size, HttpContext ctx) =>
            Page(ctx, minId, size, (me, m) => m.userId == me));

        g.MapPost("/moment/publish", (PublishReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var text = r.textContent?.Trim();
            var media = r.mediaUrls?.Where(u => !string.IsNullOrWhiteSpace(u)).ToList() ?? new();
            if (string.IsNullOrEmpty(text) && media.Count == 0) return Api.Fail(400, "内容不能为空");
            if (r.visibility is < 0 or > 3 || r.contentType is < 0 or > 3) return Api.Fail(400, "参数错误");
            var m = new Moment
            {
                id = s.NextId(), userId = me.id, createdTime = s.NowMs(), contentType = r.contentType ?? 0,
                visibility = r.visibility ?? 0, auditStatus = 1, textContent = text, mediaUrls = media,
            };
            lock (s.Gate)
            {
                st.Moments.Add(m);
                return Api.Ok(DetailVo(s, m, me.id));
            }
        });

        g.MapGet("/moment/detail/{id:long}", (long id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return st.Moments.FirstOrDefault(m => m.id == id) is { } m && CanSee(me.id, m)
                    ? Api.Ok(DetailVo(s, m, me.id)) : Api.Fail(404, "动态不存在");
        });

        g.MapPost("/moment/like/{id:long}", (long id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                if (st.Moments.FirstOrDefault(m => m.id == id) is not { } m || !CanSee(me.id, m)) return Api.Fail(404, "动态不存在");
                var liked = !m.likes.Remove(me.id);
                if (liked) m.likes.Add(me.id);
                return Api.Ok(liked);
            }
        });

        g.MapPost("/moment/comment", (CommentReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var content = r.content?.Trim();
            if (string.IsNullOrEmpty(content)) return Api.Fail(400, "评论不能为空");
            lock (s.Gate)
            {
                if (st.Moments.FirstOrDefault(m => m.id == r.momentId) is not { } m || !CanSee(me.id, m)) return Api.Fail(404, "动态不存在");
                var c = new MomentComment { id = s.NextId(), userId = me.id, replyUserId = r.replyUserId, content = content };
                m.comments.Add(c);
                return Api.Ok(CommentVo(s, m.id, c));
            }
        });
    }

    static string NameOf(UserAccount? u) => u is null ? "" : string.IsNullOrEmpty(u.nickName) ? u.userName : u.nickName;

    static object CommentVo(ServerState s, long momentId, MomentComment c)
    {
        var u = s.FindUser(c.userId);
        return new { c.id, momentId, c.userId, c.replyUserId, nickName = NameOf(u), u?.headImage, c.content };
    }

    static object DetailVo(ServerState s, Moment m, long viewer)
    {
        var u = s.FindUser(m.userId);
        var liked = m.likes.Contains(viewer);
        return new
        {
            m.id, m.userId, nickName = NameOf(u), u?.headImage,
            createdTime = DateTimeOffset.FromUnixTimeMilliseconds(m.createdTime).ToLocalTime().ToString("yyyy-MM-dd HH:mm"),
            m.contentType, m.textContent, m.mediaUrls, m.visibility, m.auditStatus,
            liked, likeCount = m.likes.Count, commentCount = m.comments.Count,
            comments = m.comments.Select(c => CommentVo(s, m.id, c)).ToList(),
        };
    }

    static object PlazaVo(ServerState s, Moment m, long viewer)
    {
        var u = s.FindUser(m.userId);
        return new
        {
            id = (long?)m.id, userId = (long?)m.userId, nickName = NameOf(u), u?.headImage,
            contentType = (int?)m.contentType, m.textContent, m.mediaUrls,
            videoCover = (string?)null, linkUrl = (string?)null, linkTitle = (string?)null, linkImage = (string?)null,
            linkDesc = (string?)null, location = (string?)null, visibility = (int?)m.visibility,
            likeCount = (int?)m.likes.Count, commentCount = (int?)m.comments.Count, forwardCount = (int?)0,
            liked = (bool?)m.likes.Contains(viewer),
            likeUsers = m.likes.Select(id => s.FindUser(id)).Where(l => l is not null)
                .Select(l => new { l!.id, userId = l.id, nickName = NameOf(l), l.headImage }).ToList(),
            comments = m.comments.Select(c => CommentVo(s, m.id, c)).ToList(),
            auditStatus = (int?)m.auditStatus, createdTime = (long?)m.createdTime,
        };
    }
}
