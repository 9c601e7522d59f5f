/*
 * Keeps one WebSocket connection alive through a single background loop. Each round reads the
 * access token, picks a node, connects, sends a login frame, and then receives until the socket
 * dies, followed by an exponential backoff that network-availability events or Stop can cut short.
 * A login-ack watchdog resends the login frame, and once the ack arrives a heartbeat loop probes
 * the link and aborts the socket when the probe fails. Aborting makes the receive loop end, which
 * sends control back to the main loop to reconnect. The state in _state and the active _socket are
 * shared across these tasks, with _gate guarding _state and _networkWake, and _sendLock
 * serializing writes to the socket. Business frames are pushed into a bounded channel and raised
 * through an event.
 */
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Prisalin.Core.Data;
using static Prisalin.Core.PrisalinServices;

namespace Prisalin.Core.Network
{
    /// <summary>WebSocket 长连。
    /// 每次连接选活节点（NodeDiscovery）；
    /// 登录后保活用应用层 {cmd=1 data=null} 心跳：20s 周期，探测发送失败或响应超时才主动重连。
    /// 读 accessToken 发登录帧，收 {cmd=0} 登录 ack / {cmd=2} 踢线（停止重连）；其他帧转给业务。</summary>
    public sealed class WsClient
    {
        /// <summary>
        /// The constructor is private, so this single instance is the only client, and Start and
        /// Stop control it.
        /// </summary>
        public static readonly WsClient Shared = new WsClient();

        private WsClient()
        {
        }

        public enum State
        {
            Idle,
            Connecting,
            /// <summary>
            /// A socket in this state is open, but the server has not yet accepted the login.
            /// </summary>
            Connected,         // 握手完成，等登录 ack
            Authenticated,     // 收到 cmd=0
            WaitingReconnect,
            ForceLogout,       // 收到 cmd=2，停止重连
        }

        public event Action<State>? StateChanged;
        /// <summary>
        /// The event is raised after the frame is written to Frames, so every business frame
        /// reaches both the channel and the event.
        /// </summary>
        public event Action<WsFrame>? OnBusinessFrame; // cmd!=0/1/2 的当前连接业务帧

        // ---------- 可观测状态 ----------
        public State CurrentState
        {
            get { lock (_gate) return _state; }
        }

        /// <summary>是否处于已认证态（收到过 cmd=0）。</summary>
        public bool IsAuthenticatedNow => CurrentState == State.Authenticated;

        /// <summary>
        /// Several readers may consume this channel. When 256 frames are queued without being read,
        /// the oldest frame is dropped.
        /// </summary>
        public ChannelReader<WsFrame> Frames => _frames.Reader;

        private void SetState(State s)
        {
            bool changed;
            lock (_gate)
            {
                // The old and new state are compared under the lock, but observers are called
                // after it is released, so a slow handler never holds _gate.
                changed = _state != s;
                _state = s;
            }

            if (!changed) return; // 幂等：状态未变不通知
            try
            {
                StateChanged?.Invoke(s);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WsClient] state observer error: {ex}");
            }
        }

        // 无论状态是否变化都通知观察者。
        private void SetStateForce(State s)
        {
            // This is used for WaitingReconnect, so every backoff round notifies observers even
            // when the state is already the same.
            lock (_gate) _state = s;
            try
            {
                StateChanged?.Invoke(s);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WsClient] state observer error: {ex}");
            }
        }

        // ---------------- Public API ----------------

        public void Start()
        {
            // _stopped starts out true, so the first Start proceeds. A second Start before any
            // Stop returns at once, which keeps a second loop from running.
            if (!_stopped) return;
            _stopped = false;
            // The backoff count starts from zero and a fresh token source is created, so a
            // cancelled token left by an earlier Stop does not end the new loop.
            _reconnectAttempt = 0;
            _cts = new CancellationTokenSource();
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            _runTask = Task.Run(() => RunLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            // The flag is set first so that the run loop, once it wakes, sees it and exits instead
            // of reconnecting.
            _stopped = true;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            _cts?.Cancel();
            TryCloseSocket();
            // Waking releases a pending backoff wait so the loop can see _stopped without waiting
            // out the delay.
            WakeNetwork();
            // When Stop is reached from a ForceLogout frame, this replaces ForceLogout with Idle,
            // so observers see ForceLogout followed by Idle.
            SetState(State.Idle);
        }

        /// <summary>发送上行帧。</summary>
        public async Task SendAsync(WsFrame frame)
        {
            // The field is copied into a local so a reconnect that swaps _socket mid-call can't
            // change the socket used here.
            var s = _socket;
            if (s is null || s.State != WebSocketState.Open)
            {
                Console.WriteLine($"[WsClient] send 失败：未连接，cmd={frame.cmd}");
                return;
            }

            try
            {
                // Serializing before taking the lock keeps the critical section down to the socket
                // write itself.
                var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, Json);
                // ClientWebSocket allows only one send at a time. The login frames, business
                // frames and heartbeats all share this semaphore, so they never overlap.
                await _sendLock.WaitAsync();
                try
                {
                    await s.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
                }
                finally
                {
                    _sendLock.Release();
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and not thrown, so callers can't tell that a frame was lost.
                Console.WriteLine($"[WsClient] send 异常 cmd={frame.cmd}: {ex}");
            }
        }

        public void WakeFromForeground() // 回前台：唤醒退避等待；已认证时探活，失败才重连
        {
            if (_stopped) return;
            WakeNetwork();
            // Outside the Authenticated state there is no live link to probe. The wake above is
            // enough to end a pending backoff.
            if (CurrentState != State.Authenticated) return;
            _ = ProbeAndReconnectIfDeadAsync("foreground-probe"); // 不等待
        }

        // ---------------- Internal ----------------

        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNamingPolicy = null };

        private readonly object _gate = new object();
        private State _state = State.Idle;
        private ClientWebSocket? _socket;
        private Task? _runTask;
        private CancellationTokenSource? _cts;
        private int _reconnectAttempt;
        /// <summary>
        /// This holds the completion source of the current backoff wait, and it is null when no
        /// wait is pending. WakeNetwork completes it and clears it.
        /// </summary>
        private TaskCompletionSource? _networkWake;
        /// <summary>
        /// Only the receive loop writes to the channel, which matches SingleWriter. In DropOldest
        /// mode WriteAsync never waits for space.
        /// </summary>
        private readonly Channel<WsFrame> _frames = Channel.CreateBounded<WsFrame>(new BoundedChannelOptions(256)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = false,
            SingleWriter = true,
        });
        private readonly SemaphoreSlim _sendLock = new SemaphoreSlim(1, 1);
        private volatile bool _stopped = true;
        /// <summary>
        /// The timestamp starts at MinValue so that the first message always counts as newer. It is
        /// read and written with Volatile because the heartbeat probe reads it from another task.
        /// </summary>
        private long _lastMessageAtTicks = DateTime.MinValue.Ticks;

        private readonly TimeSpan _heartbeatInterval = TimeSpan.FromSeconds(20); // {cmd=1} 保活周期：探活发送失败或响应超时才重连
        /// <summary>
        /// A probe waits 12s for any incoming message. Added to the 20s interval, heartbeat probes
        /// run roughly every 32s.
        /// </summary>
        private readonly TimeSpan _pongTimeout = TimeSpan.FromSeconds(12);

        /// <summary>退避重连主回环：取 accessToken→选活节点→WSS 连接+登录帧→接收循环，断线按指数退避重连。</summary>
        private async Task RunLoopAsync(CancellationToken ct)
        {
            while (!_stopped && !ct.IsCancelled())
            {
                // A missing token is not an error. The loop simply retries every 2s until one
                // appears or Stop is called.
                var token = TokenStore.Shared.AccessToken();
                if (token is null)
                {
                    Console.WriteLine("[WsClient] accessToken 读不到 → 2s 重试");
                    await SafeDelay(TimeSpan.FromSeconds(2), ct);
                    continue;
                }

                // The check is for equality, so the node cache is cleared once per failure streak,
                // on the round after three straight failures, and not on every later round.
                if (_reconnectAttempt == 3) NodeDiscovery.Shared.InvalidateCache(); // 连续失败疑似节点名单陈旧：清节点缓存强制重新选节点
                SetState(State.Connecting);
                var uri = await NodeDiscovery.Shared.BestWssAsync();
                if (ct.IsCancelled()) break;
                Console.WriteLine($"[WsClient] 连接 {uri} attempt={_reconnectAttempt}");

                var socket = new ClientWebSocket();
                // The socket is published before connecting so that Stop and TryCloseSocket can
                // interrupt even a connect in progress.
                _socket = socket;
                CancellationTokenSource? loginWatchdog = null;
                CancellationTokenSource? heartbeat = null;

                try
                {
                    await socket.ConnectAsync(uri, ct);
                    var loginFrame = MakeLoginFrame(token);
                    await SendAsync(loginFrame);
                    // Touching the timestamp here marks the new connection as active before any
                    // server message arrives.
                    TouchLastMessage();
                    SetState(State.Connected);
                    Console.WriteLine($"[WsClient] 登录帧已发，state=connected");

                    loginWatchdog = new CancellationTokenSource();
                    // The watchdog runs alongside and is not awaited, and it is cancelled in the
                    // finally block once this connection ends.
                    _ = LoginAckWatchdogAsync(socket, loginFrame, loginWatchdog.Token);

                    heartbeat = new CancellationTokenSource();
                    // The heartbeat source is handed to the receive loop so that the login ack can
                    // start heartbeats tied to this one connection.
                    await ReceiveLoopAsync(socket, ct, heartbeat);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WsClient] 连接/接收异常: {ex.Message}");
                }
                finally
                {
                    loginWatchdog?.Cancel();
                    heartbeat?.Cancel();
                    // _socket is cleared only if it still points at this socket, so a newer socket
                    // stored by another round is not wiped.
                    Interlocked.CompareExchange(ref _socket, null, socket);
                    socket.Abort();
                }

                if (_stopped || ct.IsCancelled()) break;

                // A ForceLogout frame calls Stop, so _stopped normally breaks out of the loop
                // above first. This check covers the case where the state alone shows ForceLogout.
                if (CurrentState == State.ForceLogout)
                {
                    Console.WriteLine("[WsClient] forceLogout，停止重连");
                    break;
                }

                // The attempt count is capped at 5 and reset to 0 by a login ack.
                _reconnectAttempt = Math.Min(_reconnectAttempt + 1, 5);
                // The delay is 2 to the power of the attempt plus random jitter in [0,1), with a
                // ceiling of 30s. Attempt 1 waits 2 to 3s, attempt 3 waits 8 to 9s, and attempt 5
                // would give 32 or more, so it is cut to 30s.
                var delay = Math.Min(Math.Pow(2, _reconnectAttempt) + Random.Shared.NextDouble(), 30);
                SetStateForce(State.WaitingReconnect);
                await WaitForReconnectOrNetworkAsync(TimeSpan.FromSeconds(delay), ct);
            }
        }

        private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken ct, CancellationTokenSource hbCts)
        {
            // A message can arrive in several fragments, so bytes are collected in 16 KB reads
            // until EndOfMessage arrives.
            var buffer = new byte[16 * 1024];
            var sb = new StringBuilder();
            // One decoder is kept for the whole connection so that a multi-byte UTF-8 character
            // split across two reads is decoded correctly. Passing EndOfMessage flushes its state
            // at the end of each message.
            var decoder = Encoding.UTF8.GetDecoder();
            while (!ct.IsCancelled() && socket.State == WebSocketState.Open)
            {
                WebSocketReceiveResult res;
                try
                {
                    // The token cancels the read when Stop is called, and an aborted socket makes
                    // the read throw. Either way the loop ends and control returns to
                    // RunLoopAsync.
                    res = await socket.ReceiveAsync(buffer, ct);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WsClient] receive 退出: {ex.Message}");
                    break;
                }

                if (res.MessageType == WebSocketMessageType.Close)
                {
                    Console.WriteLine("[WsClient] 服务端关闭");
                    break;
                }

                var chars = new char[decoder.GetCharCount(buffer, 0, res.Count, res.EndOfMessage)];
                decoder.GetChars(buffer, 0, res.Count, chars, 0, res.EndOfMessage);
                sb.Append(chars);
                if (res.EndOfMessage)
                {
                    var text = sb.ToString();
                    sb.Clear();
                    // Every complete message, whatever its type, refreshes the activity timestamp
                    // that the heartbeat probe checks.
                    TouchLastMessage();
                    var frame = DecodeFrame(text);
                    // A frame that can't be parsed is skipped so the connection stays up.
                    if (frame is null) continue;
                    await HandleFrameAsync(frame, hbCts);
                }
            }
        }

        private async Task HandleFrameAsync(WsFrame frame, CancellationTokenSource heartbeatCts)
        {
            switch (frame.cmd)
            {
                // Leaving Connected stops the login watchdog at its next check, and resetting the
                // attempt count makes the next reconnect start with a short delay.
                case WsCmd.Login: // login ack → 起 20s 应用层心跳任务，已认证态
                    SetState(State.Authenticated);
                    _reconnectAttempt = 0;
                    _ = HeartbeatLoopAsync(heartbeatCts.Token);
                    break;
                case WsCmd.HeartBeat: // 心跳回应：只刷新活动戳
                    break;
                case WsCmd.ForceLogout: // forceLogout
                    SetState(State.ForceLogout);
                    // Stop cancels the main token and closes the socket, which ends this receive
                    // loop. The main loop then exits because _stopped is set.
                    Stop();
                    break;
                default:
                    // The channel write happens before the event, so a consumer of Frames sees the
                    // frame no later than the event handlers do.
                    await _frames.Writer.WriteAsync(frame);
                    try { OnBusinessFrame?.Invoke(frame); }
                    catch (Exception ex) { Console.WriteLine($"[WsClient] business frame observer error: {ex}"); }
                    break;
            }
        }

        private async Task LoginAckWatchdogAsync(ClientWebSocket socket, WsFrame loginFrame, CancellationToken ct)
        {
            // Each round waits 2.5s and resends while the state is still Connected. After the
            // fourth resend, about 10s after connecting, the final check below runs at once.
            var attempt = 1;
            while (attempt <= 4) // 最多补发 4 次后判节点坏
            {
                await SafeDelay(TimeSpan.FromMilliseconds(2500), ct);
                if (ct.IsCancelled()) return;
                if (CurrentState != State.Connected) return; // 非 Connected 即停
                Console.WriteLine($"[WsClient] 登录 ack 超时(2.5s×{attempt})，同连接重发登录帧");
                await SendAsync(loginFrame); // 幂等
                attempt++;
            }

            if (CurrentState == State.Connected)
            {
                Console.WriteLine("[WsClient] 重发登录帧多次仍无 ack → 该节点疑似异常，清节点缓存并关连接重连");
                NodeDiscovery.Shared.InvalidateCache();
                // Closing the socket ends the receive loop, and the main loop then reconnects,
                // picking a fresh node because the cache was just cleared.
                TryCloseSocket();
            }
        }

        private async Task HeartbeatLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancelled())
            {
                await SafeDelay(_heartbeatInterval, ct);
                if (ct.IsCancelled()) break;
                // A true result means the socket was aborted. This loop stops, and the next
                // connection starts a new loop after its own login ack.
                if (await ProbeAndReconnectIfDeadAsync("heartbeat")) break; // Close 引发 ReceiveLoop 退出走重连
            }
        }

        /// <summary>发 {cmd=1} 探测并记录"发前的活动戳"，等 _pongTimeout，若戳没动则判定坏 → 主动 Close 让 RunLoop 走重连。
        /// 返回 true 表示已触发重连（调用方可退出）。</summary>
        private async Task<bool> ProbeAndReconnectIfDeadAsync(string reason)
        {
            // The timestamp is taken before sending, so any message that arrives after the probe,
            // not only a heartbeat reply, proves the link is alive.
            var before = Volatile.Read(ref _lastMessageAtTicks);
            if (!await SendHeartbeatAsync())
            {
                Console.WriteLine($"[WsClient] 心跳发送失败({reason}) → 重连");
                // Aborting makes the pending receive throw, which ends the receive loop and starts
                // the reconnect path.
                _socket?.Abort();
                return true;
            }

            await Task.Delay(_pongTimeout); // 不接 ct（被取消时任务即将被弃）
            // The timestamps are compared as ticks, so the probe fails only if nothing at all
            // arrived during the 12s wait.
            if (Volatile.Read(ref _lastMessageAtTicks) <= before)
            {
                Console.WriteLine($"[WsClient] 心跳回应超时({reason}, {_pongTimeout.TotalSeconds:0}s 无回应) → 重连");
                _socket?.Abort();
                return true;
            }

            return false;
        }

        private async Task<bool> SendHeartbeatAsync()
        {
            var s = _socket;
            // This duplicates SendAsync except that it reports success, which lets the probe tell
            // a failed send apart from a missing reply.
            if (s is null || s.State != WebSocketState.Open) return false;
            try
            {
                var bytes = JsonSerializer.SerializeToUtf8Bytes(new WsFrame { cmd = WsCmd.HeartBeat, data = null }, Json);
                await _sendLock.WaitAsync();
                try
                {
                    await s.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
                }
                finally
                {
                    _sendLock.Release();
                }
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WsClient] 心跳异常: {ex.Message}");
                return false;
            }
        }

        private WsFrame MakeLoginFrame(string token)
        {
            // The payload is built as a dictionary and turned into a JsonElement so it fits
            // WsFrame.data as {accessToken, devId}.
            var payload = new Dictionary<string, object?>
            {
                ["accessToken"] = token,
                ["devId"] = StableDevId,
            };
            var el = JsonSerializer.SerializeToElement(payload, Json);
            return new WsFrame { cmd = WsCmd.Login, data = el };
        }

        private WsFrame? DecodeFrame(string text)
        {
            try
            {
                // A malformed message gives null instead of an exception, and the receive loop
                // skips it.
                return JsonSerializer.Deserialize<WsFrame>(text, Json);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WsClient] decode frame 失败: {ex.Message}");
                return null;
            }
        }

        private void TouchLastMessage()
        {
            // UTC ticks are used so that a change of local time can't make a new message look
            // older than the probe baseline.
            Volatile.Write(ref _lastMessageAtTicks, DateTime.UtcNow.Ticks);
        }

        private void TryCloseSocket()
        {
            var s = _socket;
            if (s is null) return;
            try
            {
                // An open socket gets a normal close handshake, which is not awaited. Any other
                // state is aborted at once. Both paths end the receive loop.
                if (s.State == WebSocketState.Open)
                    s.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                else
                    s.Abort();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WsClient] close 异常: {ex.Message}");
            }
        }

        // ---------------- Helpers ----------------

        private static int StableDevId
        {
            get
            {
                // A stored value of 0 means no id has been saved yet. Random.Next(1, 1_000_000)
                // never returns 0, so once an id is saved it is always reused.
                var saved = Settings.GetLong("ws.stable_dev_id", 0);
                if (saved != 0) return unchecked((int)saved);
                var v = Random.Shared.Next(1, 1_000_000);
                Settings.SetLong("ws.stable_dev_id", v);
                return v;
            }
        }

        private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
        {
            // Only a network coming back wakes the loop. Losing the network is left for the
            // heartbeat probe to detect.
            if (e.IsAvailable) WakeNetwork();
        }

        private void WakeNetwork()
        {
            TaskCompletionSource? wake;
            lock (_gate)
            {
                // The pending waiter is taken out and cleared under the lock, and completed
                // outside it, so a second wake finds nothing left to complete.
                wake = _networkWake;
                _networkWake = null;
            }
            wake?.TrySetResult();
        }

        private async Task WaitForReconnectOrNetworkAsync(TimeSpan delay, CancellationToken ct)
        {
            // Continuations run asynchronously so that a network-event thread or a Stop caller
            // completing this source doesn't run the reconnect loop inline.
            var wake = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (_gate)
            {
                // Any earlier waiter is released first, so at most one backoff wait is registered
                // at a time.
                _networkWake?.TrySetResult();
                _networkWake = wake;
            }

            var delayTask = Task.Delay(delay, ct);
            try
            {
                // WhenAny returns when either the delay elapses or a wake arrives, whichever comes
                // first.
                await Task.WhenAny(delayTask, wake.Task);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WsClient] 退避等待异常: {ex.Message}");
            }
            finally
            {
                // Clearing the field afterwards keeps a later wake from completing a waiter that
                // has already finished.
                WakeNetwork();
            }
        }

        /// <summary>
        /// Cancellation is swallowed, so callers must check the token themselves after the delay
        /// returns.
        /// </summary>
        private static async Task SafeDelay(TimeSpan d, CancellationToken ct)
        {
            try
            {
                await Task.Delay(d, ct);
            }
            catch (OperationCanceledException) { }
        }
    }
}
