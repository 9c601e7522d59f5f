namespace PrisalinServer;

public sealed partial class ServerState
{
    public readonly System.Collections.Concurrent.ConcurrentDictionary<string, (byte[] data, string mime)> Files = new();

    public object UserVo(UserAccount u, bool self) => new
    {
        u.id, u.userName, u.nickName, u.headImage, u.headImageThumb, u.signature, sex = (int?)u.sex, u.companyName,
        phone = self ? u.phone : null, email = self ? u.email : null, authStatus = (int?)0, level = (int?)u.level,
        isAudioTip = (bool?)u.isAudioTip, isManualApprove = (bool?)u.isManualApprove,
    };

    /// <summary>Stores an uploaded file and returns its absolute URL on this server.</summary>
    public string SaveFile(byte[] data, string? fileName, string? mime)
    {
        var ext = Path.GetExtension(fileName ?? "");
        var name = $"{NextId()}{(ext.Length is > 1 and <= 8 ? ext.ToLowerInvariant() : "")}";
        Files[name] = (data, string.IsNullOrEmpty(mime) ? "application/octet-stream" : mime);
        return PublicUrl("files/" + name);
    }
}

public static class UserEndpoints
{
    record UserUpdateReq(string? nickName, string? signature, int? sex, string? headImage, string? headImageThumb, string? companyName);

    public static void Map(WebApplication app, ServerState s)
    {
        app.MapGet("/node/discover", (HttpContext ctx) =>
        {
            var host = ctx.Request.Host.Value;
            var api = $"{ctx.Request.Scheme}://{host}/";
            return Results.Json(new
            {
                wsUrl = $"ws://{host}/im", apiUrl = api, uploadUrl = api, whatsappUrl = api, node = "local",
                fallbackNodes = Array.Empty<object>(),
            }, ServerState.Json);
        });

        app.MapGet("/files/{name}", (string name) =>
            s.Files.TryGetValue(name, out var f) ? Results.Bytes(f.data, f.mime) : Results.NotFound());

        var g = app.UserRoutes(s);

        g.MapGet("/user/self", (HttpContext ctx) => Api.Ok(s.UserVo(ctx.Me(), true)));

        g.MapGet("/user/find/{id:long}", (long id, HttpContext ctx) =>
        {
            var u = s.FindUser(id);
            return u is null || u.deleted ? Api.Fail(404, "用户不存在") : Api.Ok(s.UserVo(u, u.id == ctx.Me().id));
        });

        g.MapGet("/user/search", (string? name, HttpContext ctx) =>
        {
            var q = name?.Trim() ?? "";
            if (q.Length == 0) return Api.Ok(Array.Empty<object>());
            lock (s.Gate)
                return Api.Ok(s.Users.Values
                    .Where(u => !u.deleted && !u.isBot && (u.userName.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || u.nickName.Contains(q, StringComparison.OrdinalIgnoreCase) || u.phone == q || u.email == q || u.id.ToString() == q))
                    .OrderBy(u => u.userName.Equals(q, StringComparison.OrdinalIgnoreCase) ? 0 : 1).ThenBy(u => u.id)
                    .Take(50).Select(u => s.UserVo(u, u.id == ctx.Me().id)).ToList());
        });

        g.MapPut("/user/update", (UserUpdateReq r, HttpContext ctx) =>
        {
            var nick = r.nickName?.Trim() ?? "";
            if (nick.Length == 0) return Api.Fail(400, "昵称不能为空");
            if (r.sex is < 0 or > 2) return Api.Fail(400, "性别取值不正确");
            var me = ctx.Me();
            lock (s.Gate)
            {
                me.nickName = nick;
                me.signature = string.IsNullOrWhiteSpace(r.signature) ? null : r.signature.Trim();
                me.sex = r.sex ?? me.sex;
                me.headImage = r.headImage;
                me.headImageThumb = r.headImageThumb ?? r.headImage;
                me.companyName = r.companyName;
            }
            return Api.Ok();
        });

        g.MapPut("/user/manualApprove", (bool enabled, HttpContext ctx) =>
        {
            lock (s.Gate) ctx.Me().isManualApprove = enabled;
            return Api.Ok();
        });

        g.MapPut("/user/audioTip", (bool enabled, HttpContext ctx) =>
        {
            lock (s.Gate) ctx.Me().isAudioTip = enabled;
            return Api.Ok();
        });

        // The language the app shows (reported at every start); kept per account, nothing here reads it back.
        var appLanguages = (System.Collections.Concurrent.ConcurrentDictionary<long, string>)s.Items.GetOrAdd("appLanguage",
            _ => new System.Collections.Concurrent.ConcurrentDictionary<long, string>());
        g.MapPut("/user/appLanguage", (string? language, HttpContext ctx) =>
        {
            if (string.IsNullOrWhiteSpace(language)) return Api.Fail(400, "语言不能为空");
            appLanguages[ctx.Me().id] = language.Trim();
            return Api.Ok();
        });

        g.MapPost("/image/upload", async (HttpContext ctx) =>
        {
            var file = await UploadedAsync(ctx);
            if (file is null) return Api.Fail(400, "缺少文件");
            var (w, h) = ImageSize(file.Value.data);
            var url = s.SaveFile(file.Value.data, file.Value.name, file.Value.mime);
            return Api.Ok(new { originUrl = url, thumbUrl = url, width = w, height = h, originSize = (long)file.Value.data.Length });
        });

        g.MapPost("/file/upload", async (HttpContext ctx) =>
        {
            var file = await UploadedAsync(ctx);
            return file is null ? Api.Fail(400, "缺少文件") : Api.Ok(s.SaveFile(file.Value.data, file.Value.name, file.Value.mime));
        });

        g.MapPost("/video/upload", async (HttpContext ctx) =>
        {
            var file = await UploadedAsync(ctx);
            if (file is null) return Api.Fail(400, "缺少文件");
            var url = s.SaveFile(file.Value.data, file.Value.name, file.Value.mime);
            return Api.Ok(new { videoUrl = url, coverUrl = (string?)null, width = 0, height = 0, originSize = (long)file.Value.data.Length });
        });
    }

    static async Task<(byte[] data, string name, string mime)?> UploadedAsync(HttpContext ctx)
    {
        if (!ctx.Request.HasFormContentType) return null;
        var form = await ctx.Request.ReadFormAsync();
        var f = form.Files["file"];
        if (f is null || f.Length == 0) return null;
        using var ms = new MemoryStream();
        await f.CopyToAsync(ms);
        return (ms.ToArray(), f.FileName, f.ContentType);
    }

    /// <summary>Width and height from a PNG, GIF or JPEG header; (0, 0) for anything else.</summary>
    static (int w, int h) ImageSize(byte[] b)
    {
        if (b.Length > 24 && b[0] == 0x89 && b[1] == 'P')
            return (b[16] << 24 | b[17] << 16 | b[18] << 8 | b[19], b[20] << 24 | b[21] << 16 | b[22] << 8 | b[23]);
        if (b.Length > 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            return (b[6] | b[7] << 8, b[8] | b[9] << 8);
        if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            var i = 2;
            while (i + 9 < b.Length && b[i] == 0xFF)
            {
                var marker = b[i + 1];
                var len = b[i + 2] << 8 | b[i + 3];
                if (marker is >= 0xC0 and <= 0xCF && marker is not (0xC4 or 0xC8 or 0xCC))
                    return (b[i + 7] << 8 | b[i + 8], b[i + 5] << 8 | b[i + 6]);
                i += 2 + len;
            }
        }
        return (0, 0);
    }
}
