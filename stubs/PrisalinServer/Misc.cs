using System.Net;
using System.Text.Json;

namespace PrisalinServer;

public sealed class AppEntry
{
    public long id;
    public int type;   // 0 app, 1 official app, 2 wallet-type (not listed; its presence turns the wallet on, appUrl "User Level" the membership row)
    public string appName = "";
    public string? appDesc, appUrl, images;
}

public sealed class Complaint
{
    public long id, userId, targetId, createdMs;
    public int targetType, type;
    public string targetName = "", content = "";
    public List<string> imageUrls = new();
}

public sealed class MiscState
{
    public readonly List<Complaint> Complaints = new();
    public readonly HashSet<(long myId, long friendId, long appId)> AppGrants = new();
}

public static class MiscEndpoints
{
    record ComplaintImage(string? originUrl);
    record ComplaintReq(string? targetName, int? targetType, long? targetId, string? content, int? type, List<ComplaintImage>? images);
    record AuthorizeReq(long? myId, long? friendId, long? appId);

    // The newest client build the stand-in knows of, the oldest one it still lets in, and where the newest is had.
    static readonly int LatestVersionCode = int.Parse(Environment.GetEnvironmentVariable("PRISALIN_SERVER_LATEST_VERSION_CODE") ?? "101"),
        MinVersionCode = int.Parse(Environment.GetEnvironmentVariable("PRISALIN_SERVER_MIN_VERSION_CODE") ?? "100");
    static readonly string LatestVersionName = Environment.GetEnvironmentVariable("PRISALIN_SERVER_LATEST_VERSION_NAME") ?? "1.0.1";
    static readonly string? DownloadUrl = Environment.GetEnvironmentVariable("PRISALIN_SERVER_DOWNLOAD_URL");

    public static void Map(WebApplication app, ServerState s)
    {
        var st = (MiscState)s.Items.GetOrAdd("misc", _ => new MiscState());
        var apps = JsonSerializer.Deserialize<List<AppEntry>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "apps.json")), ServerState.Json)!;

        // apps.json keeps server-relative addresses ("/apps/1"); each app's page is served below.
        app.MapGet("/apps/{id:long}", (long id) => apps.FirstOrDefault(a => a.id == id && a.type != 2) is { } a
            ? Results.Content($"<!doctype html><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(a.appName)}</title><h1>{WebUtility.HtmlEncode(a.appName)}</h1><p>{WebUtility.HtmlEncode(a.appDesc)}</p>", "text/html; charset=utf-8")
            : Results.NotFound());

        var g = app.UserRoutes(s);

        g.MapGet("/app/list", () => Api.Ok(apps.Select(a => new
        {
            id = (long?)a.id, type = (int?)a.type, a.appName, a.appDesc,
            appUrl = a.appUrl?.StartsWith('/') == true ? s.PublicUrl(a.appUrl) : a.appUrl, a.images,
        }).ToList()));

        g.MapPost("/app/authorize", (AuthorizeReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            if (r.myId != me.id) return Api.Fail(403, "无权操作");
            if (apps.FirstOrDefault(a => a.id == r.appId) is not { } a) return Api.Fail(404, "应用不存在");
            if (r.friendId is not { } friendId || s.FindUser(friendId) is not { deleted: false }) return Api.Fail(404, "用户不存在");
            lock (s.Gate) st.AppGrants.Add((me.id, friendId, a.id));
            return Api.Ok();
        });

        g.MapPost("/complaint/initiate", (ComplaintReq r, HttpContext ctx) =>
        {
            if (r.type is not (1 or 2 or 3 or 99) || r.targetId is not > 0 || r.targetType is not > 0) return Api.Fail(400, "举报参数错误");
            if (string.IsNullOrWhiteSpace(r.content)) return Api.Fail(400, "请填写举报内容");
            var c = new Complaint
            {
                id = s.NextId(), userId = ctx.Me().id, targetId = r.targetId.Value, createdMs = s.NowMs(),
                targetType = r.targetType.Value, type = r.type.Value, targetName = r.targetName ?? "", content = r.content.Trim(),
                imageUrls = r.images?.Select(i => i.originUrl).OfType<string>().ToList() ?? new(),
            };
            lock (s.Gate) st.Complaints.Add(c);
            return Api.Ok();
        });

        // There is no real-name submission in this client, so nobody has started one.
        g.MapGet("/realname/auth/info", () => Api.Ok(new { authStatus = (int?)0, failReason = (string?)null, realName = (string?)null }));

        g.MapGet("/system/checkVersion", (int? versionCode) =>
        {
            if (versionCode is not { } code) return Api.Fail(400, "缺少版本号");
            return Api.Ok(new
            {
                isLatestVersion = (bool?)(code >= LatestVersionCode), forceUpdate = (bool?)(code < MinVersionCode),
                latestVersionName = LatestVersionName,
                updateContent = code >= LatestVersionCode ? null : $"{LatestVersionName} 已发布",
                downloadUrl = DownloadUrl,
            });
        });
    }
}
