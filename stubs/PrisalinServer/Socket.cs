using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace PrisalinServer;

/// <summary>WebSocket command numbers shared with the client (its WsCmd / WsCommands).</summary>
public static class WsCmds
{
    public const int Login = 0, HeartBeat = 1, ForceLogout = 2, PrivateMessage = 3, GroupMessage = 4, MessageAck = 10, MessageStatusChange = 11,
        MessageSent = 12;
}

public sealed partial class ServerState
{
    public async Task CloseSocketsAsync(Func<WsConnection, bool> which)
    {
        List<WsConnection> conns;
        lock (Gate) conns = Connections.Where(which).ToList();
        foreach (var c in conns) await c.CloseAsync();
    }
}

public static class SocketEndpoints
{
    public static void Map(WebApplication app, ServerState s)
    {
        app.Map("/im", async (HttpContext ctx) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) return Results.BadRequest();
            using var socket = await ctx.WebSockets.AcceptWebSocketAsync();
            var conn = new WsConnection(socket);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, app.Lifetime.ApplicationStopping);
            try { await ReceiveLoopAsync(s, conn, cts.Token); }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally
            {
                lock (s.Gate) s.Connections.Remove(conn);
            }
            return Results.Empty;
        });
    }

    static async Task ReceiveLoopAsync(ServerState s, WsConnection conn, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        while (conn.Socket.State == WebSocketState.Open)
        {
            var res = await conn.Socket.ReceiveAsync(buffer, ct);
            if (res.MessageType == WebSocketMessageType.Close)
            {
                await conn.CloseAsync();
                return;
            }
            text.Write(buffer, 0, res.Count);
            if (!res.EndOfMessage) continue;
            var frame = text.ToArray();
            text.SetLength(0);
            JsonElement root;
            try { root = JsonDocument.Parse(frame).RootElement; }
            catch (JsonException) { continue; }
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("cmd", out var cmdEl) || !cmdEl.TryGetInt32(out var cmd)) continue;
            root.TryGetProperty("data", out var data);
            await HandleAsync(s, conn, cmd, data);
        }
    }

    static async Task HandleAsync(ServerState s, WsConnection conn, int cmd, JsonElement data)
    {
        switch (cmd)
        {
            case WsCmds.Login:
            {
                var token = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("accessToken", out var t) ? t.GetString() ?? "" : "";
                Session? session;
                List<WsConnection> stale;
                lock (s.Gate)
                {
                    session = s.Sessions.GetValueOrDefault(token);
                    if (session is null || session.loggedOut || session.accessExpiresMs < s.NowMs() || s.Users[session.userId].deleted) return;
                    conn.userId = session.userId;
                    conn.accessToken = token;
                    conn.deviceId = session.deviceId;
                    conn.terminal = session.terminal;
                    // An earlier socket of the same device (a reconnect the server has not noticed yet) is replaced.
                    stale = s.Connections.Where(c => c != conn && c.userId == conn.userId && c.deviceId == conn.deviceId).ToList();
                    s.Connections.RemoveAll(stale.Contains);
                    if (!s.Connections.Contains(conn)) s.Connections.Add(conn);
                }
                foreach (var c in stale) await c.CloseAsync();
                await conn.SendAsync(Frame(WsCmds.Login, new { userId = conn.userId }));
                break;
            }
            case WsCmds.HeartBeat:
                await conn.SendAsync(Frame(WsCmds.HeartBeat, null));
                break;
            case WsCmds.MessageAck when conn.userId != 0 && data.ValueKind == JsonValueKind.Object:
                if (data.TryGetProperty("messageId", out var idEl) && idEl.TryGetInt64(out var messageId))
                    await s.MarkDeliveredAsync(conn.userId, messageId);
                break;
        }
    }

    static byte[] Frame(int cmd, object? data) => JsonSerializer.SerializeToUtf8Bytes(new { cmd, data }, ServerState.Json);
}
