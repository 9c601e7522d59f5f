using System.Security.Cryptography;
using System.Text;

namespace PrisalinServer;

public sealed class Call
{
    public long callerId, calleeId, roomId, lastBeatMs, acceptedMs;
    public string mode = "voice";
    public bool accepted;
}

public sealed partial class ServerState
{
    public const int RtcVoiceCall = 100, RtcVideoCall = 101, RtcAccept = 102, RtcReject = 103, RtcCancel = 104, RtcTimeout = 105, RtcHangup = 106;
    /// <summary>Call-record messages (voice, video) written into the chat when a call ends.</summary>
    public const int CallRecordVoice = 40, CallRecordVideo = 41;
    /// <summary>A call with no heartbeat for this long counts as ended.</summary>
    public const long CallStaleMs = 90_000;
    /// <summary>How long a call rings unanswered before it times out (PRISALIN_SERVER_RING_SECONDS).</summary>
    public int RingSeconds { get; set; } = int.Parse(Environment.GetEnvironmentVariable("PRISALIN_SERVER_RING_SECONDS") ?? "60");

    public readonly List<Call> Calls = new();
    public readonly string SignSecret = NewToken();

    /// <summary>The live call between me and peer, dropping stale ones (caller holds Gate).</summary>
    public Call? CallBetween(long me, long peer)
    {
        DropStaleCalls();
        return Calls.FirstOrDefault(c => (c.callerId == me && c.calleeId == peer) || (c.callerId == peer && c.calleeId == me));
    }

    public void DropStaleCalls() => Calls.RemoveAll(c => NowMs() - c.lastBeatMs > CallStaleMs);

    /// <summary>RTC signals travel as private-message frames (cmd 3) that are never stored.</summary>
    public Task SignalAsync(long fromId, long toId, int type, string content = "") =>
        PushAsync(toId, WsCmds.PrivateMessage, new PrivateMessage { sendId = fromId, recvId = toId, type = type, content = content, sendTime = NowMs() }.Vo());

    /// <summary>The call's record in the chat of the two, sent as the caller's message; the client's call bubble reads the outcome from the text.</summary>
    public Task SendCallRecordAsync(Call call, string content) =>
        SendPrivateMessageAsync(call.callerId, call.calleeId, call.mode == "video" ? CallRecordVideo : CallRecordVoice, content);

    /// <summary>Times the call out with 105 to both sides when nobody answered it within RingSeconds.</summary>
    public async Task RingOutAsync(Call call)
    {
        await Task.Delay(TimeSpan.FromSeconds(RingSeconds));
        lock (Gate) if (call.accepted || !Calls.Remove(call)) return;
        await SignalAsync(call.callerId, call.calleeId, RtcTimeout);
        await SignalAsync(call.calleeId, call.callerId, RtcTimeout);
        await SendCallRecordAsync(call, "未接听");
    }
}

public static class CallEndpoints
{
    /// <summary>The TRTC stand-in accepts any app id; this one just marks stand-in credentials.</summary>
    const int StandInSdkAppId = 1;

    public static void Map(WebApplication app, ServerState s)
    {
        var g = app.UserRoutes(s);

        g.MapPost("/webrtc/private/setup", async (long uid, string? mode, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var video = mode == "video";
            Call call;
            lock (s.Gate)
            {
                if (!s.Users.TryGetValue(uid, out var peer) || peer.deleted || uid == me.id) return Api.Fail(404, "用户不存在");
                if (!s.AreFriends(me.id, uid)) return Api.Fail(400, "对方不是你的好友");
                if (s.IsBlocked(uid, me.id)) return Api.Fail(400, "对方拒绝了你的通话");
                // A new call by me replaces whatever call of mine is left over; a busy peer still rings
                // and rejects it itself.
                s.DropStaleCalls();
                s.Calls.RemoveAll(c => c.callerId == me.id || c.calleeId == me.id);
                s.Calls.Add(call = new Call { callerId = me.id, calleeId = uid, mode = video ? "video" : "voice", roomId = s.NextId(), lastBeatMs = s.NowMs() });
            }
            await s.SignalAsync(me.id, uid, video ? ServerState.RtcVideoCall : ServerState.RtcVoiceCall, video ? "video" : "voice");
            _ = s.RingOutAsync(call);
            return Api.Ok();
        });

        g.MapPost("/webrtc/private/accept", (long uid, HttpContext ctx) => Change(ctx.Me(), uid, ServerState.RtcAccept));
        g.MapPost("/webrtc/private/reject", (long uid, HttpContext ctx) => Change(ctx.Me(), uid, ServerState.RtcReject));
        g.MapPost("/webrtc/private/cancel", (long uid, HttpContext ctx) => Change(ctx.Me(), uid, ServerState.RtcCancel));
        g.MapPost("/webrtc/private/handup", (long uid, HttpContext ctx) => Change(ctx.Me(), uid, ServerState.RtcHangup));

        async Task<IResult> Change(UserAccount me, long uid, int signal)
        {
            Call? call;
            string? record = null;
            lock (s.Gate)
            {
                call = s.CallBetween(me.id, uid);
                var allowed = signal switch
                {
                    ServerState.RtcAccept or ServerState.RtcReject => call is { accepted: false } && call.calleeId == me.id,
                    ServerState.RtcCancel => call is { accepted: false } && call.callerId == me.id,
                    _ => call is not null,
                };
                if (!allowed) return Api.Fail(404, "通话不存在或已结束");
                if (signal == ServerState.RtcAccept) { call!.accepted = true; call.lastBeatMs = call.acceptedMs = s.NowMs(); }
                else
                {
                    s.Calls.Remove(call!);
                    var secs = (s.NowMs() - call!.acceptedMs) / 1000;
                    record = signal switch
                    {
                        // Busy: the callee still has another call, and its client rejected this one.
                        ServerState.RtcReject => s.Calls.Any(c => c.callerId == me.id || c.calleeId == me.id) ? "对方忙线" : "已拒绝",
                        _ when call.accepted => $"通话时长 {secs / 60:00}:{secs % 60:00}",
                        _ => "已取消",
                    };
                }
            }
            await s.SignalAsync(me.id, uid, signal);
            if (record is not null) await s.SendCallRecordAsync(call!, record);
            return Api.Ok();
        }

        g.MapPost("/webrtc/private/heartbeat", (long uid, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                if (s.CallBetween(ctx.Me().id, uid) is not { } call) return Api.Fail(404, "通话不存在或已结束");
                call.lastBeatMs = s.NowMs();
            }
            return Api.Ok();
        });

        g.MapGet("/webrtc/private/trtc-info", (long uid, HttpContext ctx) =>
        {
            var me = ctx.Me();
            long roomId;
            lock (s.Gate)
            {
                if (s.CallBetween(me.id, uid) is not { accepted: true } call) return Api.Fail(404, "通话不存在或未接通");
                roomId = call.roomId;
            }
            var userId = me.id.ToString();
            var sig = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(s.SignSecret), Encoding.UTF8.GetBytes($"{roomId}:{userId}")));
            return Api.Ok(new { sdkAppId = StandInSdkAppId, userId, userSig = sig.ToLowerInvariant(), roomId });
        });

        g.MapGet("/webrtc/private/info", (long uid, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var call = s.CallBetween(ctx.Me().id, uid);
                return Api.Ok(new { accepted = (bool?)(call?.accepted ?? false), isChating = (bool?)(call?.accepted ?? false) });
            }
        });
    }
}
