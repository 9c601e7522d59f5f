/*
 * Implements the account routes on the shared ServerState: registration, password login,
 * refresh-token rotation, slider and image captchas, six-digit codes for binding a phone or email,
 * password change, a recovery lock that blocks binding and password changes, logout, unregistering
 * and a device list. Each session sits in two dictionaries, keyed by its access token and its
 * refresh token; NewSession adds it to both and DropSession removes it from both. State changes
 * run under s.Gate, and sockets are pushed to or closed only after that lock is released. After
 * three failed logins, a login needs a slider token, which can be used once and lasts five
 * minutes. Verification codes are printed to the console rather than delivered.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PrisalinServer;

public sealed partial class ServerState
{
    public const long AccessTtlSeconds = 2 * 3600, RefreshTtlSeconds = 30L * 24 * 3600;
    public const int CaptchaAfterFailures = 3;

    public readonly Dictionary<string, Session> RefreshTokens = new();
    public readonly Dictionary<string, int> SliderGaps = new();        // slider captcha id -> gap x
    public readonly Dictionary<string, long> CaptchaTokens = new();    // passed-slider token -> expiry ms
    public readonly Dictionary<string, string> ImageCaptchas = new();  // image captcha id -> digits

    public object NewSession(UserAccount u, string deviceId, int terminal, Action<Session>? fill = null)
    {
        var now = NowMs();
        var session = new Session
        {
            userId = u.id, accessToken = NewToken(), refreshToken = NewToken(), deviceId = deviceId, terminal = terminal,
            accessExpiresMs = now + AccessTtlSeconds * 1000, refreshExpiresMs = now + RefreshTtlSeconds * 1000, loginMs = now,
        };
        fill?.Invoke(session);
        Sessions[session.accessToken] = session;
        RefreshTokens[session.refreshToken] = session;
        return new
        {
            session.accessToken, session.refreshToken,
            accessTokenExpiresIn = AccessTtlSeconds, refreshTokenExpiresIn = RefreshTtlSeconds, id = u.id,
        };
    }

    public void DropSession(Session session)
    {
        Sessions.Remove(session.accessToken);
        RefreshTokens.Remove(session.refreshToken);
    }

    /// <summary>Sends cmd 2 to the sockets picked out and closes them (caller holds no lock).</summary>
    public async Task ForceLogoutAsync(Func<WsConnection, bool> which)
    {
        List<WsConnection> conns;
        lock (Gate) conns = Connections.Where(which).ToList();
        foreach (var c in conns)
        {
            await c.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { cmd = WsCmds.ForceLogout, data = (object?)null }, Json));
            await c.CloseAsync();
        }
    }

    public string NewCode(string key)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        SentCodes[key] = code;
        Console.WriteLine($"[PrisalinServer] code for {key}: {code}");
        return code;
    }

    /// <summary>True (and the code used up) when code is the one last sent to key.</summary>
    public bool CheckCode(string key, string? code) =>
        code is { Length: > 0 } && SentCodes.TryGetValue(key, out var c) && c == code.Trim() && SentCodes.TryRemove(key, out _);
}

public static class AccountEndpoints
{
    record LoginReq(string? userName, string? password, int? terminal, string? platform, int? versionCode, string? appVersion,
        string? deviceId, string? deviceModel, string? osVersion, string? captchaToken);
    record RegisterReq(string? mode, string? userName, string? password, string? nickName);
    record SmsReq(string? phone, string? id, string? code);
    record MailReq(string? email);
    record BindReq(string? phone, string? email, string? code);
    record PwdReq(string? oldPassword, string? newPassword);
    record SliderCheckReq(string? id, SliderTrack? track);
    record SliderTrack(int? bgImageWidth, int? templateImageWidth, int? left, List<TrackPoint>? trackList);
    record TrackPoint(float? x, float? y, float? t);

    public static void Map(WebApplication app, ServerState s)
    {
        app.MapPost("/register", (RegisterReq r) =>
        {
            var name = r.userName?.Trim() ?? "";
            if (name.Length == 0 || string.IsNullOrEmpty(r.password)) return Api.Fail(400, "用户名和密码不能为空");
            if (r.password.Length < 5) return Api.Fail(400, "密码至少5位");
            UserAccount user;
            lock (s.Gate)
            {
                if (s.Users.Values.Any(u => u.userName.Equals(name, StringComparison.OrdinalIgnoreCase) || u.phone == name || u.email == name))
                    return Api.Fail(10002, "用户名已被注册");
                user = s.CreateUser(name, r.password, string.IsNullOrWhiteSpace(r.nickName) ? name : r.nickName.Trim());
            }
            s.AddSystemMessage(user.id, "欢迎来到 Prisalin", $"{user.nickName}，你的账号已创建。",
                $"<p>{System.Net.WebUtility.HtmlEncode(user.nickName)}，欢迎使用 Prisalin！</p>");
            return Api.Ok();
        });

        app.MapPost("/login", async (LoginReq r) =>
        {
            var name = r.userName?.Trim() ?? "";
            var deviceId = r.deviceId ?? "";
            var terminal = r.terminal ?? 0;
            object result;
            List<Session> kicked;
            long uid;
            lock (s.Gate)
            {
                var user = s.Users.Values.FirstOrDefault(u => u.userName.Equals(name, StringComparison.OrdinalIgnoreCase)
                    || (u.phone != null && u.phone == name) || (u.email != null && u.email == name));
                if (user is null) return Api.Fail(10007, "用户不存在");
                if (user.deleted) return Api.Fail(10008, "账号已注销");
                if (user.failedLogins >= ServerState.CaptchaAfterFailures)
                {
                    if (r.captchaToken is null || !s.CaptchaTokens.Remove(r.captchaToken, out var exp) || exp < s.NowMs())
                        return Api.Fail(10005, "请完成安全验证");
                }
                if (ServerState.Hash(r.password ?? "", user.salt) != user.passwordHash)
                {
                    user.failedLogins++;
                    return Api.Fail(10001, "密码不正确");
                }
                user.failedLogins = 0;
                foreach (var old in s.Sessions.Values.Where(x => x.userId == user.id && x.deviceId == deviceId).ToList())
                    s.DropSession(old);
                // Signing in on another device of the same terminal type ends the older one.
                kicked = s.Sessions.Values.Where(x => x.userId == user.id && x.terminal == terminal && x.deviceId != deviceId).ToList();
                foreach (var old in kicked) s.DropSession(old);
                result = s.NewSession(user, deviceId, terminal, x =>
                {
                    x.platform = r.platform; x.deviceModel = r.deviceModel; x.osVersion = r.osVersion;
                    x.appVersion = r.appVersion; x.versionCode = r.versionCode ?? 0;
                });
                uid = user.id;
            }
            await s.ForceLogoutAsync(c => c.userId == uid && kicked.Any(k => k.deviceId == c.deviceId));
            return Api.Ok(result);
        });

        app.MapPut("/refreshToken", (HttpContext ctx) =>
        {
            var token = ctx.Request.Headers["refreshToken"].ToString();
            lock (s.Gate)
            {
                if (!s.RefreshTokens.TryGetValue(token, out var old) || old.refreshExpiresMs < s.NowMs()
                    || !s.Users.TryGetValue(old.userId, out var user) || user.deleted)
                    return Results.Unauthorized();
                s.DropSession(old);
                return Api.Ok(s.NewSession(user, old.deviceId, old.terminal, x =>
                {
                    x.platform = old.platform; x.deviceModel = old.deviceModel; x.osVersion = old.osVersion;
                    x.appVersion = old.appVersion; x.versionCode = old.versionCode; x.loginMs = old.loginMs;
                }));
            }
        });

        app.MapPost("/captcha/slider/generate", () =>
        {
            var (bg, tpl, gapX) = Png.Slider(Random.Shared);
            var id = ServerState.NewToken();
            lock (s.Gate) s.SliderGaps[id] = gapX;
            return Api.Ok(new
            {
                id,
                backgroundImage = "data:image/png;base64," + Convert.ToBase64String(bg),
                templateImage = "data:image/png;base64," + Convert.ToBase64String(tpl),
                backgroundImageWidth = Png.SliderWidth, backgroundImageHeight = Png.SliderHeight,
                templateImageWidth = Png.PieceSize, templateImageHeight = Png.SliderHeight,
            });
        });

        app.MapPost("/captcha/slider/check", (SliderCheckReq r) =>
        {
            int gapX;
            lock (s.Gate)
                if (r.id is null || !s.SliderGaps.Remove(r.id, out gapX)) return Api.Ok(new { success = false, token = (string?)null });
            var t = r.track;
            var endX = t?.trackList is { Count: > 0 } list ? list[^1].x ?? 0 : t?.left ?? -1000;
            // The app reports its handle position; its piece travels (bg - piece) while the handle travels 256 of 300 display px.
            var bgW = t?.bgImageWidth is > 0 ? t.bgImageWidth.Value : Png.SliderWidth;
            var tplW = t?.templateImageWidth is > 0 ? t.templateImageWidth.Value : Png.PieceSize;
            var pieceX = endX * (bgW - tplW) / (bgW * 256f / 300f);
            const int tolerance = 6;
            var ok = Math.Abs(endX - gapX) <= tolerance || Math.Abs(pieceX - gapX) <= tolerance;
            if (!ok) return Api.Ok(new { success = false, token = (string?)null });
            var token = ServerState.NewToken();
            lock (s.Gate) s.CaptchaTokens[token] = s.NowMs() + 5 * 60 * 1000;
            return Api.Ok(new { success = true, token });
        });

        var g = app.UserRoutes(s);

        g.MapPost("/captcha/img/code", () =>
        {
            var digits = RandomNumberGenerator.GetInt32(0, 10000).ToString("D4");
            var id = ServerState.NewToken();
            lock (s.Gate) s.ImageCaptchas[id] = digits;
            return Api.Ok(new { id, image = Convert.ToBase64String(Png.DigitsImage(digits, Random.Shared)) });
        });

        g.MapGet("/captcha/img/vertify", (string? id, string? code) =>
        {
            lock (s.Gate)
                return Api.Ok(id != null && s.ImageCaptchas.TryGetValue(id, out var d) && d == code?.Trim());
        });

        g.MapPost("/captcha/sms/code", (SmsReq r) =>
        {
            var phone = r.phone?.Trim() ?? "";
            if (phone.Length == 0) return Api.Fail(400, "手机号不能为空");
            lock (s.Gate)
                if (r.id is null || !s.ImageCaptchas.TryGetValue(r.id, out var d) || d != r.code?.Trim()) return Api.Fail(400, "图形验证码错误");
                else s.ImageCaptchas.Remove(r.id);
            s.NewCode(phone);
            return Api.Ok();
        });

        g.MapPost("/captcha/mail/code", (MailReq r) =>
        {
            var email = r.email?.Trim() ?? "";
            if (!email.Contains('@')) return Api.Fail(400, "邮箱格式不正确");
            s.NewCode(email);
            return Api.Ok();
        });

        g.MapPut("/user/bindPhone", (BindReq r, HttpContext ctx) => Bind(ctx.Me(), r.phone?.Trim(), r.code, phone: true));
        g.MapPut("/user/bindEmail", (BindReq r, HttpContext ctx) => Bind(ctx.Me(), r.email?.Trim(), r.code, phone: false));

        IResult Bind(UserAccount me, string? value, string? code, bool phone)
        {
            if (string.IsNullOrEmpty(value)) return Api.Fail(400, phone ? "手机号不能为空" : "邮箱不能为空");
            lock (s.Gate)
            {
                if (me.recoveryLockUntilMs > s.NowMs()) return Api.Fail(10009, "账号保护锁生效中，暂不能修改绑定");
                if (s.Users.Values.Any(u => u.id != me.id && !u.deleted && (phone ? u.phone : u.email) == value))
                    return Api.Fail(400, phone ? "该手机号已被绑定" : "该邮箱已被绑定");
                if (!s.CheckCode(value, code)) return Api.Fail(400, "验证码错误或已过期");
                if (phone) me.phone = value; else me.email = value;
            }
            return Api.Ok();
        }

        g.MapPut("/modifyPwd", (PwdReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                if (me.recoveryLockUntilMs > s.NowMs()) return Api.Fail(10009, "账号保护锁生效中，暂不能修改密码");
                if (ServerState.Hash(r.oldPassword ?? "", me.salt) != me.passwordHash) return Api.Fail(10001, "原密码不正确");
                if ((r.newPassword ?? "").Length < 6) return Api.Fail(400, "新密码至少6位");
                me.salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                me.passwordHash = ServerState.Hash(r.newPassword!, me.salt);
            }
            return Api.Ok();
        });

        g.MapPost("/account/recovery-lock", (int? days, HttpContext ctx) =>
        {
            if (days is not (1 or 7)) return Api.Fail(400, "锁定天数只能是1或7");
            var me = ctx.Me();
            lock (s.Gate) me.recoveryLockUntilMs = s.NowMs() + days.Value * 86_400_000L;
            return Api.Ok(new { locked = true, untilEpochMs = me.recoveryLockUntilMs });
        });
        g.MapGet("/account/recovery-lock", (HttpContext ctx) =>
        {
            var (locked, untilEpochMs) = LockOf(ctx.Me());
            return Api.Ok(new { locked, untilEpochMs });
        });
        g.MapDelete("/account/recovery-lock", (HttpContext ctx) =>
        {
            lock (s.Gate) ctx.Me().recoveryLockUntilMs = 0;
            return Api.Ok();
        });
        g.MapGet("/account/security", (HttpContext ctx) =>
        {
            var me = ctx.Me();
            var (locked, untilEpochMs) = LockOf(me);
            return Api.Ok(new { me.email, locked, untilEpochMs, boundProviders = Array.Empty<string>() });
        });

        (bool locked, long? untilEpochMs) LockOf(UserAccount me) =>
            me.recoveryLockUntilMs > s.NowMs() ? (true, me.recoveryLockUntilMs) : (false, null);

        g.MapPost("/user/logout", async (HttpContext ctx) =>
        {
            var session = s.SessionOf(ctx)!;
            lock (s.Gate)
            {
                session.loggedOut = true;
                s.RefreshTokens.Remove(session.refreshToken);
            }
            await s.CloseSocketsAsync(c => c.accessToken == session.accessToken);
            return Api.Ok();
        });

        g.MapDelete("/unregister", async (HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                me.deleted = true;
                foreach (var x in s.Sessions.Values.Where(x => x.userId == me.id).ToList()) s.DropSession(x);
            }
            await s.CloseSocketsAsync(c => c.userId == me.id);
            return Api.Ok();
        });

        g.MapGet("/user/device/list", (HttpContext ctx) =>
        {
            var me = ctx.Me();
            var current = s.SessionOf(ctx)!.deviceId;
            lock (s.Gate)
                return Api.Ok(s.Sessions.Values.Where(x => x.userId == me.id && !x.loggedOut)
                    .GroupBy(x => x.deviceId).Select(d => d.MaxBy(x => x.loginMs)!)
                    .OrderByDescending(x => x.loginMs)
                    .Select(x => new
                    {
                        x.deviceId, terminal = (int?)x.terminal, x.platform, x.deviceModel, x.osVersion, x.appVersion,
                        versionCode = (int?)x.versionCode, lastLoginIp = "127.0.0.1",
                        lastLoginTime = DateTimeOffset.FromUnixTimeMilliseconds(x.loginMs).ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss"),
                        current = (bool?)(x.deviceId == current),
                        online = (bool?)s.Connections.Any(c => c.userId == me.id && c.deviceId == x.deviceId),
                    }).ToList());
        });

        g.MapDelete("/user/device/{deviceId}", async (string deviceId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                foreach (var x in s.Sessions.Values.Where(x => x.userId == me.id && x.deviceId == deviceId).ToList()) s.DropSession(x);
            await s.ForceLogoutAsync(c => c.userId == me.id && c.deviceId == deviceId);
            return Api.Ok();
        });
    }
}
