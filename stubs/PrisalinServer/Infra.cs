using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;

namespace PrisalinServer;

public static class Api
{
    public static IResult Ok(object? data = null) =>
        Results.Json(new { code = 200, message = "success", data }, ServerState.Json);

    public static IResult Fail(int code, string message) =>
        Results.Json(new { code, message, data = (object?)null }, ServerState.Json);

    /// <summary>A route group whose endpoints answer HTTP 401 unless the accessToken header names a live session; handlers read the caller with <see cref="Me"/>.</summary>
    public static RouteGroupBuilder UserRoutes(this WebApplication app, ServerState s)
    {
        var g = app.MapGroup("");
        g.AddEndpointFilter(async (ctx, next) =>
        {
            var user = s.UserOf(ctx.HttpContext);
            if (user is null) return Results.Unauthorized();
            ctx.HttpContext.Items[typeof(UserAccount)] = user;
            return await next(ctx);
        });
        return g;
    }

    public static UserAccount Me(this HttpContext ctx) => (UserAccount)ctx.Items[typeof(UserAccount)]!;
}

public sealed class UserAccount
{
    public long id;
    public string userName = "";
    public string nickName = "";
    public string? headImage;
    public string? headImageThumb;
    public string passwordHash = "";
    public string salt = "";
    public string? phone;
    public string? email;
    public string? signature;
    public string? companyName;
    public int sex;
    /// <summary>VIP level 0-3 shown by user/self; the VIP endpoints keep it current.</summary>
    public int level;
    public bool isAudioTip = true;
    public bool isManualApprove;
    /// <summary>An account that is not a person (e.g. an AI assistant): anyone may message it without being friends.</summary>
    public bool isBot;
    public bool deleted;
    public int failedLogins;
    public long recoveryLockUntilMs;
    public long createdMs;
}

public sealed partial class ServerState
{
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = null, IncludeFields = true, Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
    };

    public object Gate { get; } = new();
    public ConcurrentDictionary<string, object> Items { get; } = new();

    /// <summary>SMS and mail codes the stand-in "sent", keyed by phone number or mail address (read by tests).</summary>
    public ConcurrentDictionary<string, string> SentCodes { get; } = new();

    /// <summary>This server's own base address ending in "/", set once it listens.</summary>
    public string BaseUrl { get; set; } = "http://127.0.0.1:5080/";

    /// <summary>Called after a person sent a private message (fromId, toId, type, content); lets assistants answer.</summary>
    public Func<long, long, int, string, Task>? OnPrivateMessage { get; set; }

    private long _nextId = 10000;
    public long NextId() => Interlocked.Increment(ref _nextId);
    public long NowMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public readonly Dictionary<long, UserAccount> Users = new();
    public readonly Dictionary<string, Session> Sessions = new();        // by access token
    public readonly Dictionary<long, Dictionary<long, FriendLink>> Friends = new(); // owner -> friend -> owner's settings
    public readonly Dictionary<long, HashSet<long>> Blacklists = new();

    public UserAccount? UserOf(HttpContext ctx)
    {
        var token = ctx.Request.Headers["accessToken"].ToString();
        if (token.Length == 0) return null;
        lock (Gate)
        {
            if (!Sessions.TryGetValue(token, out var s) || s.accessExpiresMs < NowMs()) return null;
            return Users.TryGetValue(s.userId, out var u) && !u.deleted ? u : null;
        }
    }

    public Session? SessionOf(HttpContext ctx)
    {
        lock (Gate) return Sessions.GetValueOrDefault(ctx.Request.Headers["accessToken"].ToString());
    }

    public UserAccount? FindUser(long id)
    {
        lock (Gate) return Users.GetValueOrDefault(id);
    }

    /// <summary>Creates an account (used by sign-up, and by other areas for assistant accounts with isBot set).</summary>
    public UserAccount CreateUser(string userName, string password, string nickName)
    {
        var salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        var u = new UserAccount
        {
            id = NextId(), userName = userName, nickName = nickName,
            salt = salt, passwordHash = Hash(password, salt), createdMs = NowMs(),
        };
        lock (Gate) Users[u.id] = u;
        return u;
    }

    public bool AreFriends(long a, long b)
    {
        lock (Gate) return Friends.TryGetValue(a, out var f) && f.ContainsKey(b);
    }

    public IReadOnlyList<long> FriendIds(long userId)
    {
        lock (Gate) return Friends.TryGetValue(userId, out var f) ? f.Keys.ToList() : new List<long>();
    }

    public bool IsBlocked(long owner, long other)
    {
        lock (Gate) return Blacklists.TryGetValue(owner, out var b) && b.Contains(other);
    }

    public string PublicUrl(string relativePath) => BaseUrl.TrimEnd('/') + "/" + relativePath.TrimStart('/');

    public static string Hash(string password, string salt) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(salt + ":" + password)));

    public static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>Makes an access token expired at once, so the next call with it gets HTTP 401 (for tests of the refresh path).</summary>
    public void ExpireAccessToken(string accessToken)
    {
        lock (Gate)
            if (Sessions.TryGetValue(accessToken, out var s)) s.accessExpiresMs = 0;
    }

    // ---------- WebSocket connections ----------
    public readonly List<WsConnection> Connections = new();

    public Task PushAsync(long userId, int cmd, object data) => PushAsync(userId, cmd, data, null);

    /// <summary>Pushes to every socket of userId except those signed in with exceptToken (the caller's own session).</summary>
    public async Task PushAsync(long userId, int cmd, object? data, string? exceptToken)
    {
        List<WsConnection> targets;
        lock (Gate) targets = Connections.Where(c => c.userId == userId && c.accessToken != exceptToken).ToList();
        if (targets.Count == 0) return;
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { cmd, data }, Json);
        foreach (var c in targets) await c.SendAsync(bytes);
    }

    public bool IsOnline(long userId)
    {
        lock (Gate) return Connections.Any(c => c.userId == userId);
    }
}

public sealed class FriendLink
{
    public string? remarkNickName;
    public bool isDnd;
    public bool isTop;
}

public sealed class Session
{
    public long userId;
    public string accessToken = "";
    public string refreshToken = "";
    public long accessExpiresMs;
    public long refreshExpiresMs;
    public string deviceId = "";
    public int terminal;
    public string? platform;
    public string? deviceModel;
    public string? osVersion;
    public string? appVersion;
    public int versionCode;
    public long loginMs;
    /// <summary>Signed out with user/logout: the device is gone and cannot refresh, but like a JWT the access token lives on until it expires.</summary>
    public bool loggedOut;
}

public sealed class WsConnection(WebSocket socket)
{
    public long userId;
    public string accessToken = "";
    public string deviceId = "";
    public int terminal;
    public WebSocket Socket { get; } = socket;
    private readonly SemaphoreSlim _send = new(1, 1);

    public async Task SendAsync(byte[] bytes)
    {
        await _send.WaitAsync();
        try
        {
            if (Socket.State == WebSocketState.Open)
                await Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
        finally { _send.Release(); }
    }

    public async Task CloseAsync()
    {
        try
        {
            if (Socket.State == WebSocketState.Open)
                await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception e) when (e is WebSocketException or ObjectDisposedException) { }
    }
}
