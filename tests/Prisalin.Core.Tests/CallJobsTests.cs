/*
 * Runs one-to-one calls end to end. CallManager.Shared is the side under test; the peer rings and
 * answers over REST through Peer, and watches its own WebSocket through PeerSocket. SetUpAsync
 * starts WsClient, CallManager and ChatRepository in the shell's order, installs a
 * RecordingEngine, and waits until the socket is authenticated. Each test then waits on CallPhase
 * changes, on signal frames reaching the peer, and on rows in call_record and call messages in the
 * chat, because all of these arrive asynchronously. Dispose ends any call and stops the
 * singletons, since they outlive each test instance.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Prisalin.Core.Data;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.ViewModels;

namespace Prisalin.Core.Tests;

/// <summary>
/// One-to-one calls through CallManager as the shell starts it (WsClient, then CallManager), with the
/// peer ringing over its own socket and answering over REST; the media device is a recording engine.
/// </summary>
public class CallJobsTests : IDisposable
{
    /// <summary>
    /// One CallManager for the whole process, so its phase and flags carry over unless Dispose
    /// resets them.
    /// </summary>
    private static CallManager Call => CallManager.Shared;

    [Fact]
    public async Task Place_a_video_call_the_peer_accepts_and_both_are_in_the_room_until_the_peer_hangs_up()
    {
        var (me, peer, ws, engine) = await SetUpAsync();
        // The avatar is null and the mode is "video"; Phase is Outgoing as soon as StartCall
        // returns, before any network round trip.
        Call.StartCall(peer.Id, peer.Name, null, "video");
        Assert.Equal(CallPhase.Outgoing, Call.Phase);
        // Waits until the peer's socket has a type-101 signal from me, so the peer accepts a call
        // that has actually reached it.
        await ws.SignalAsync(101, me);

        // The accept is sent by the peer over REST; CallManager only learns of it through its
        // WebSocket and must move on to Active.
        await peer.SendAsync(HttpMethod.Post, $"webrtc/private/accept?uid={me}");
        await PhaseAsync(CallPhase.Active);
        // The peer's trtc-info gives the room it would join, and it must equal the room the engine
        // entered, with my id as the engine's user id.
        var peerRoom = await peer.SendAsync(HttpMethod.Get, $"webrtc/private/trtc-info?uid={me}");
        Assert.Equal(peerRoom.GetProperty("roomId").GetInt64(), engine.RoomId);
        Assert.Equal(me.ToString(), engine.UserId);
        Assert.True(engine.Video);

        await peer.SendAsync(HttpMethod.Post, $"webrtc/private/handup?uid={me}");
        await PhaseAsync(CallPhase.Idle);
        Assert.True(engine.Saw("LeaveRoom"));
        // Exactly one record, once the peer's hang-up has returned CallManager to Idle and the
        // engine has left the room.
        Assert.Equal(new[] { ("outgoing", "completed", "video") }, await RecordsAsync(me, 1));
        var (type, content) = (await CallMessagesAsync(me, peer.Id, 1))[0];
        Assert.Equal(41, type);
        // The video-call message (type 41) has to carry a duration formatted as two-digit minutes
        // and seconds.
        Assert.Matches(@"^通话时长 \d\d:\d\d$", content);
    }

    [Fact]
    public async Task Receive_a_call_accept_it_while_a_second_caller_is_rejected_as_busy()
    {
        var (me, peer, ws, engine) = await SetUpAsync();
        var other = await Peer.CreateAsync("other");
        await other.SendAsync(HttpMethod.Post, "friend/request/apply", new { friendId = me });
        var otherWs = await PeerSocket.OpenAsync(other);

        // An incoming voice call from the peer; CallManager is in Incoming once the peer's setup
        // reaches it over the socket.
        await peer.SendAsync(HttpMethod.Post, $"webrtc/private/setup?uid={me}&mode=voice");
        await PhaseAsync(CallPhase.Incoming);
        Assert.Equal(peer.Id, Call.PeerId);

        await other.SendAsync(HttpMethod.Post, $"webrtc/private/setup?uid={me}&mode=video");
        // The second caller's socket gets a type-103 signal from me, while Phase and PeerId below
        // stay with the first caller.
        await otherWs.SignalAsync(103, me);
        Assert.Equal(CallPhase.Incoming, Call.Phase);
        Assert.Equal(peer.Id, Call.PeerId);

        Call.AcceptCall();
        // After AcceptCall, the first peer sees a type-102 signal before the call goes Active.
        await ws.SignalAsync(102, me);
        await PhaseAsync(CallPhase.Active);
        // The accepted call was set up in voice mode, so the engine entered the room without
        // video.
        Assert.False(engine.Video);

        await peer.SendAsync(HttpMethod.Post, $"webrtc/private/handup?uid={me}");
        await PhaseAsync(CallPhase.Idle);
        Assert.Equal(new[] { ("incoming", "completed", "voice") }, await RecordsAsync(me, 1));
        // The refused second caller leaves only a type-41 message in my chat with them, and no
        // call_record row (the count above is one).
        Assert.Equal(new[] { (41, "对方忙线") }, await CallMessagesAsync(me, other.Id, 1));
    }

    [Fact]
    public async Task Reject_a_call_and_a_call_the_caller_cancels_while_ringing_is_missed_as_is_one_that_rings_out()
    {
        var (me, peer, ws, _) = await SetUpAsync();
        await peer.SendAsync(HttpMethod.Post, $"webrtc/private/setup?uid={me}&mode=voice");
        await PhaseAsync(CallPhase.Incoming);
        // RejectCall resets Phase to Idle at once; the peer's type-103 signal arrives after that.
        Call.RejectCall();
        Assert.Equal(CallPhase.Idle, Call.Phase);
        await ws.SignalAsync(103, me);
        // Waits for the first row to land so that, ordered by id, the next call's row comes
        // second.
        await RecordsAsync(me, 1);

        await peer.SendAsync(HttpMethod.Post, $"webrtc/private/setup?uid={me}&mode=video");
        await PhaseAsync(CallPhase.Incoming);
        // The peer cancels while it is still ringing here, which is recorded as missed rather than
        // rejected.
        await peer.SendAsync(HttpMethod.Post, $"webrtc/private/cancel?uid={me}");
        await PhaseAsync(CallPhase.Idle);
        Assert.Equal(new[] { ("incoming", "rejected", "voice"), ("incoming", "missed", "video") }, await RecordsAsync(me, 2));

        // The stand-in's ring time (PRISALIN_SERVER_RING_SECONDS) shortened for this call.
        var ring = TestEnv.Server.RingSeconds;
        // TestEnv.Server is shared by every test, so the one-second ring time is restored in
        // finally even if an assertion fails.
        TestEnv.Server.RingSeconds = 1;
        try
        {
            await peer.SendAsync(HttpMethod.Post, $"webrtc/private/setup?uid={me}&mode=voice");
            await PhaseAsync(CallPhase.Incoming);
            // Once the one-second ring runs out, the peer's socket gets a type-105 signal as from
            // me and CallManager goes back to Idle.
            await ws.SignalAsync(105, me);
            await PhaseAsync(CallPhase.Idle);
            // Index 2 is this third call's message; the voice mode gives type 40.
            Assert.Equal((40, "未接听"), (await CallMessagesAsync(me, peer.Id, 3))[2]);
        }
        finally { TestEnv.Server.RingSeconds = ring; }
    }

    [Fact]
    public async Task In_call_controls_reach_the_engine_and_hang_up_ends_the_call_on_both_sides()
    {
        var (me, peer, ws, engine) = await SetUpAsync();
        await peer.SendAsync(HttpMethod.Post, $"webrtc/private/setup?uid={me}&mode=video");
        await PhaseAsync(CallPhase.Incoming);
        Call.AcceptCall();
        await PhaseAsync(CallPhase.Active);

        // Each toggle goes to the engine as a logged string; bool formats as "True", hence
        // "MuteLocalAudio True".
        Call.ToggleMute();
        Call.ToggleVideo();
        Call.SwitchCamera();
        Assert.True(Call.IsMuted && Call.IsVideoMuted);
        Assert.True(engine.Saw("MuteLocalAudio True") && engine.Saw("MuteLocalVideo True") && engine.Saw("SwitchCamera"));

        // HangUp puts Phase back to Idle and clears both mute flags before returning; the peer's
        // type-106 signal and LeaveRoom follow.
        Call.HangUp();
        Assert.Equal(CallPhase.Idle, Call.Phase);
        Assert.False(Call.IsMuted || Call.IsVideoMuted);
        await ws.SignalAsync(106, me);
        Assert.True(engine.Saw("LeaveRoom"));
        Assert.Equal(new[] { ("incoming", "completed", "video") }, await RecordsAsync(me, 1));
    }

    [Fact]
    public async Task Beauty_settings_are_saved_and_handed_to_the_engine_in_a_video_call()
    {
        var (me, peer, ws, engine) = await SetUpAsync();
        Call.StartCall(peer.Id, peer.Name, null, "video");
        await ws.SignalAsync(101, me);
        await peer.SendAsync(HttpMethod.Post, $"webrtc/private/accept?uid={me}");
        await PhaseAsync(CallPhase.Active);
        // Entering a video call hands the engine the stored beauty settings.
        Assert.Equal(BeautyStore.Shared.Current, engine.Beauty);

        // As BeautyPanel's chips do; the lite engine (0) is the one that runs without an Xmagic licence.
        var next = BeautyStore.Shared.Current.WithPreset(BeautySettings.Preset.Strong).WithWhitenessLevel(8).WithEngine(BeautySettings.EngineLite);
        // Update passes the very same instance on to the engine (Assert.Same) and writes the
        // fields to Settings under the "beauty." keys.
        BeautyStore.Shared.Update(next);
        Assert.Same(next, engine.Beauty);
        Assert.Equal(8, PrisalinServices.Settings.GetLong("beauty.whitenessLevel", 0));
        Assert.Equal(7, PrisalinServices.Settings.GetLong("beauty.beautyLevel", 0));
        Call.HangUp();
    }

    [Fact]
    public async Task A_call_cancelled_by_the_caller_and_one_the_peer_rejects_each_leave_a_row()
    {
        var (me, peer, ws, _) = await SetUpAsync();
        Call.StartCall(peer.Id, peer.Name, null, "voice");
        // Waits for the type-100 signal so the cancel comes after the peer has been rung.
        await ws.SignalAsync(100, me);
        Call.CancelCall();
        Assert.Equal(CallPhase.Idle, Call.Phase);
        await ws.SignalAsync(104, me);
        // Waits for the cancelled row first so the rejected call's row sorts after it.
        await RecordsAsync(me, 1);

        Call.StartCall(peer.Id, peer.Name, null, "video");
        // Waits until exactly one type-101 signal from me has reached the peer, so the peer
        // rejects a call that is already ringing.
        await TestEnv.WaitUntilAsync(() => Task.FromResult(ws.Count(101, me) == 1));
        await peer.SendAsync(HttpMethod.Post, $"webrtc/private/reject?uid={me}");
        await PhaseAsync(CallPhase.Idle);
        Assert.Equal(new[] { ("outgoing", "cancelled", "voice"), ("outgoing", "rejected", "video") }, await RecordsAsync(me, 2));
        // The voice call gives a type-40 message and the video call a type-41 message, in order.
        Assert.Equal(new[] { (40, "已取消"), (41, "已拒绝") }, await CallMessagesAsync(me, peer.Id, 2));
    }

    [Fact]
    public async Task A_call_cancelled_while_its_setup_is_in_flight_leaves_only_the_cancelled_row()
    {
        var (me, peer, _, _) = await SetUpAsync();
        // The peer has blocked me, so the setup that the held stand-in answers after the cancel fails.
        await peer.SendAsync(HttpMethod.Post, $"blacklist/add?userId={me}");
        // Blocks the server's Gate, so the setup request StartCall sends cannot be answered until
        // the cancel has happened.
        var release = HoldStandIn();
        Call.StartCall(peer.Id, peer.Name, null, "voice");
        Call.CancelCall();
        // Once released, the server answers the held setup with a failure because of the
        // blacklist, and that late answer must add no second row.
        release();

        // Time for the setup path to run on after the stand-in answered it.
        await Task.Delay(1000);
        Assert.Equal(new[] { ("outgoing", "cancelled", "voice") }, await RecordsAsync(me, 1));
    }

    [Fact]
    public async Task Hanging_up_while_connecting_ends_the_call_with_one_record_as_caller_and_as_callee()
    {
        var (me, peer, ws, engine) = await SetUpAsync();
        Call.StartCall(peer.Id, peer.Name, null, "voice");
        await ws.SignalAsync(100, me);
        // The peer's accept (as the stand-in's accept records and signals it) lands while the stand-in holds
        // its requests, so the call stays in Connecting until the hang-up.
        var release = HoldStandIn(() =>
        {
            // Runs on the holding thread inside Gate: it marks the call accepted and signals type
            // 102 as the peer, while CallManager's own requests stay blocked.
            TestEnv.Server.CallBetween(me, peer.Id)!.accepted = true;
            TestEnv.Server.SignalAsync(peer.Id, me, 102).Wait();
        });
        // The 102 signal moves CallManager to Connecting, where it stays because its follow-up
        // requests are held.
        await PhaseAsync(CallPhase.Connecting);
        Call.HangUp();
        release();
        // My hang-up reaches the peer as a type-106 signal once the server is released.
        await ws.SignalAsync(106, me);

        await peer.SendAsync(HttpMethod.Post, $"webrtc/private/setup?uid={me}&mode=voice");
        await PhaseAsync(CallPhase.Incoming);
        // The callee case: AcceptCall starts its requests while the server is held, and HangUp
        // comes before any answer.
        release = HoldStandIn();
        Call.AcceptCall();
        Call.HangUp();
        release();
        // Count covers every frame received so far, so 2 means this second hang-up's signal has
        // arrived, not just the earlier one.
        await TestEnv.WaitUntilAsync(() => Task.FromResult(ws.Count(106, me) == 2));

        // Time for the accept paths to run on after the stand-in answered them.
        await Task.Delay(1000);
        Assert.Equal(CallPhase.Idle, Call.Phase);
        // Neither accept path got to EnterRoom, even after its held requests were answered.
        Assert.False(engine.Saw("EnterRoom"));
        Assert.Equal(new[] { ("outgoing", "cancelled", "voice"), ("incoming", "cancelled", "voice") }, await RecordsAsync(me, 2));
    }

    public void Dispose()
    {
        // Ends a call in whatever phase a passing or failing test left it, then stops the services
        // that SetUpAsync starts, so the next test starts clean.
        Call.CancelCall();
        Call.RejectCall();
        Call.HangUp();
        Call.Stop();
        ChatRepository.Shared.Stop();
        WsClient.Shared.Stop();
    }

    /// <summary>A fresh core user and a befriended peer with its socket open; the shell's start of WsClient and CallManager.</summary>
    private static async Task<(long me, Peer peer, PeerSocket ws, RecordingEngine engine)> SetUpAsync()
    {
        var me = await TestEnv.SignInNewUserAsync("call");
        var peer = await Peer.CreateAsync();
        // The peer applies to me; with my manual approval off, this makes us friends at once, so
        // calls between us are allowed.
        await peer.SendAsync(HttpMethod.Post, "friend/request/apply", new { friendId = me });
        var engine = new RecordingEngine();
        // The engine is set before Start, so every room entry in the test goes to this recorder.
        Call.SetEngine(engine);
        WsClient.Shared.Start();
        Call.Start();
        ChatRepository.Shared.Start();
        // Signals only reach CallManager once WsClient's socket has authenticated, so no call
        // starts before then.
        await TestEnv.WaitUntilAsync(() => Task.FromResult(WsClient.Shared.IsAuthenticatedNow));
        return (me, peer, await PeerSocket.OpenAsync(peer), engine);
    }

    /// <summary>
    /// Polls the singleton's phase through WaitUntilAsync until it matches.
    /// </summary>
    private static Task PhaseAsync(CallPhase phase) => TestEnv.WaitUntilAsync(() => Task.FromResult(Call.Phase == phase));

    /// <summary>Waits for n rows in call_record and returns them (direction, status, mode) in order.</summary>
    private static async Task<List<(string, string, string)>> RecordsAsync(long me, int n)
    {
        // Each poll clears the list and rereads every row for selfId, and only an exact count of n
        // ends the wait; more rows than n keep it waiting.
        var rows = new List<(string, string, string)>();
        await TestEnv.WaitUntilAsync(() =>
        {
            rows.Clear();
            using var conn = AppDatabase.Shared.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT direction, status, mode FROM call_record WHERE selfId = $me ORDER BY id";
            cmd.Parameters.AddWithValue("$me", me);
            using var r = cmd.ExecuteReader();
            while (r.Read()) rows.Add((r.GetString(0), r.GetString(1), r.GetString(2)));
            return Task.FromResult(rows.Count == n);
        });
        return rows;
    }

    /// <summary>Waits for n call-record messages (type 40 voice, 41 video) in the chat with peer and returns (type, content) in order.</summary>
    private static async Task<List<(int, string)>> CallMessagesAsync(long me, long peer, int n)
    {
        var rows = new List<(int, string)>();
        await TestEnv.WaitUntilAsync(async () =>
        {
            // Reads the chat with peer through ChatRepository and keeps only call messages, in the
            // order LoadRecentMessagesAsync gives them.
            rows = (await ChatRepository.Shared.LoadRecentMessagesAsync(me, peer)).Where(m => m.type is 40 or 41).Select(m => (m.type, m.content)).ToList();
            return rows.Count == n;
        });
        return rows;
    }

    /// <summary>Holds the stand-in's state lock on a thread of its own (running whileHeld first) until the returned action; requests wait meanwhile.</summary>
    private static Action HoldStandIn(Action? whileHeld = null)
    {
        // A Monitor lock has to be released by the thread that took it, so a dedicated thread
        // takes Gate, runs whileHeld, reports through held, and waits for release. Waiting on held
        // ensures the lock is taken before the caller goes on; the returned release.Set lets the
        // thread leave the lock.
        var held = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        new Thread(() => { lock (TestEnv.Server.Gate) { whileHeld?.Invoke(); held.Set(); release.Wait(); } }).Start();
        held.Wait();
        return release.Set;
    }

    /// <summary>The peer's WebSocket to the stand-in's /im, signed in with the login frame WsClient sends.</summary>
    private sealed class PeerSocket
    {
        private readonly ClientWebSocket _ws = new();
        private readonly List<JsonElement> _frames = new();

        public static async Task<PeerSocket> OpenAsync(Peer peer)
        {
            string token;
            // Uses the access token of the peer's existing server session, found by user id under
            // Gate.
            lock (TestEnv.Server.Gate) token = TestEnv.Server.Sessions.First(s => s.Value.userId == peer.Id).Key;
            var p = new PeerSocket();
            await p._ws.ConnectAsync(new Uri("ws" + TestEnv.BaseUrl[4..] + "im"), default);
            // The login frame is cmd 0 with the access token and device id 1.
            var login = JsonSerializer.SerializeToUtf8Bytes(new { cmd = 0, data = new { accessToken = token, devId = 1 } });
            await p._ws.SendAsync(login, WebSocketMessageType.Text, true, default);
            // The read loop runs unawaited for the socket's lifetime; the next line waits until it
            // has collected the cmd-0 reply.
            _ = p.ReadAsync();
            await TestEnv.WaitUntilAsync(() => Task.FromResult(p.Frames().Any(f => f.GetProperty("cmd").GetInt32() == 0)));
            return p;
        }

        private async Task ReadAsync()
        {
            // A message can span several receives, so chunks build up in text until EndOfMessage
            // and are then parsed. The element is cloned so it no longer depends on the
            // JsonDocument, and the stream is emptied for the next message. A Close frame or a
            // WebSocketException ends the loop quietly.
            var buffer = new byte[16 * 1024];
            using var text = new MemoryStream();
            try
            {
                while (true)
                {
                    var res = await _ws.ReceiveAsync(buffer, default);
                    if (res.MessageType == WebSocketMessageType.Close) return;
                    text.Write(buffer, 0, res.Count);
                    if (!res.EndOfMessage) continue;
                    var frame = JsonDocument.Parse(text.ToArray()).RootElement.Clone();
                    text.SetLength(0);
                    lock (_frames) _frames.Add(frame);
                }
            }
            catch (WebSocketException) { }
        }

        /// <summary>
        /// Returns a copy taken under the lock, because the read loop adds frames from another
        /// thread.
        /// </summary>
        private List<JsonElement> Frames() { lock (_frames) return _frames.ToList(); }

        /// <summary>RTC signals (private-message frames) of this type from sender received so far.</summary>
        public int Count(int type, long sender) => Frames().Count(f => f.GetProperty("cmd").GetInt32() == 3
            && f.GetProperty("data").GetProperty("type").GetInt32() == type && f.GetProperty("data").GetProperty("sendId").GetInt64() == sender);

        /// <summary>
        /// Frames are never consumed, so a matching frame from earlier in the test already
        /// satisfies a later wait.
        /// </summary>
        public Task SignalAsync(int type, long sender) => TestEnv.WaitUntilAsync(() => Task.FromResult(Count(type, sender) > 0));
    }

    /// <summary>The media device: records what CallManager asks of it.</summary>
    private sealed class RecordingEngine : ITrtcEngine
    {
        /// <summary>
        /// Calls arrive on CallManager's threads, so the log is read and written under its own
        /// lock, and Beauty is volatile for the test thread that reads it.
        /// </summary>
        private readonly List<string> _log = new();
        public string UserId = "";
        public long RoomId;
        public bool Video;
        public volatile BeautySettings? Beauty;

        private void Add(string s) { lock (_log) _log.Add(s); }
        public bool Saw(string s) { lock (_log) return _log.Contains(s); }

        /// <summary>
        /// Keeps the last room's user, room id and video flag, which the tests compare with the
        /// server's room.
        /// </summary>
        public void EnterRoom(int sdkAppId, string userId, string userSig, long roomId, bool video)
        {
            (UserId, RoomId, Video) = (userId, roomId, video);
            Add("EnterRoom");
        }
        public void LeaveRoom() => Add("LeaveRoom");
        public void StartLocalAudio() => Add("StartLocalAudio");
        public void StopLocalAudio() => Add("StopLocalAudio");
        public void StartLocalVideo(object? viewHandle) => Add("StartLocalVideo");
        public void StopLocalVideo() => Add("StopLocalVideo");
        public void StartRemoteVideo(string userId, object? viewHandle) => Add("StartRemoteVideo " + userId);
        public void StopRemoteVideo(string userId) => Add("StopRemoteVideo " + userId);
        public void MuteLocalAudio(bool mute) => Add("MuteLocalAudio " + mute);
        public void MuteLocalVideo(bool mute) => Add("MuteLocalVideo " + mute);
        public void SwitchCamera() => Add("SwitchCamera");
        public void ApplyBeauty(BeautySettings settings) => Beauty = settings;

        /// <summary>
        /// Subscribing and unsubscribing do nothing, so this engine never raises these events.
        /// </summary>
        public event Action<string>? OnUserEnter { add { } remove { } }
        public event Action<string, int>? OnUserLeave { add { } remove { } }
        public event Action<string, bool>? OnRemoteVideoAvailable { add { } remove { } }
        public event Action<int, string>? OnError { add { } remove { } }
    }
}
