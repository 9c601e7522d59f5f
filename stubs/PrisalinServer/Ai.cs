/*
 * Registers three assistant bot accounts and answers private messages sent to them through the
 * OnPrivateMessage hook; it also serves routes to enable assistants, save biz or schedule settings
 * as JSON objects, list and cancel schedule items, chat, stream chat and produce speech. A reply
 * echoes the last user message. The schedule assistant reads a time with TimePattern and files an
 * item, moving a time already past to the next day when no day word is given. Streamed replies go
 * out as server-sent events in chunks of at least four UTF-16 chars that never split a text
 * element, spaced 15 ms apart, and then a done event. Speech is silent MP3 lasting 200 ms plus 120
 * ms per text element.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace PrisalinServer;

public sealed class ScheduleItem
{
    public long id, userId, startTime;
    public string title = "";
    public bool cancelled;
}

/// <summary>
/// The AI stand-in: no model; every answer is computed from the input (the last user message
/// echoed back with the scene, tutor level and turn reflected), speech is silent MP3 whose length
/// follows the text, and the schedule secretary files an item for every message naming a time.
/// </summary>
public sealed class AiState
{
    public readonly Dictionary<string, UserAccount> Assistants = new();     // kind -> its account
    public readonly HashSet<(long userId, string kind)> Enabled = new();
    public readonly Dictionary<(long userId, string kind), JsonElement> Settings = new();
    public readonly List<ScheduleItem> Schedule = new();
    public readonly Dictionary<long, long> Conversations = new();           // conversationId -> owner
    /// <summary>When set, ai/chat/stream answers 404, as a service without the streaming route does.</summary>
    public volatile bool StreamUnavailable;
}

public static class AiEndpoints
{
    record ChatMessage(string? role, string? content);
    record ChatReq(List<ChatMessage>? messages);
    record StreamReq(long? conversationId, string? scene, string? tutorLevel, List<ChatMessage>? messages);
    record SaveReq(string? kind, JsonElement? config);
    record TtsReq(string? text, string? voice);

    static readonly (string kind, string name)[] Kinds = { ("prisalin", "Prisalin"), ("schedule", "日程秘书"), ("biz", "经营助手") };

    public static void Map(WebApplication app, ServerState s)
    {
        var ai = (AiState)s.Items.GetOrAdd("ai", _ => new AiState());
        foreach (var (kind, name) in Kinds)
        {
            var u = s.CreateUser("ai_" + kind, ServerState.NewToken(), name);
            u.isBot = true;
            ai.Assistants[kind] = u;
        }
        s.OnPrivateMessage = (from, to, type, content) => AnswerAsync(s, ai, from, to, type, content);

        // The general assistant needs no switching on.
        bool IsEnabled(long userId, string kind) => kind == "prisalin" || ai.Enabled.Contains((userId, kind));
        var g = app.UserRoutes(s);

        g.MapGet("/ai/assistants", (HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return Api.Ok(ai.Assistants.Select(a => new
                {
                    kind = a.Key, userId = a.Value.id, name = a.Value.nickName, avatar = a.Value.headImage,
                    enabled = (bool?)IsEnabled(me.id, a.Key),
                }).ToList());
        });

        g.MapPost("/ai/assistants/{kind}/enable", (string kind, HttpContext ctx) =>
        {
            if (!ai.Assistants.ContainsKey(kind)) return Api.Fail(404, "助手不存在");
            lock (s.Gate) ai.Enabled.Add((ctx.Me().id, kind));
            return Api.Ok();
        });

        g.MapGet("/ai/setting/{kind}", (string kind, HttpContext ctx) =>
        {
            if (kind is not ("biz" or "schedule")) return Api.Fail(400, "设置类型无效");
            lock (s.Gate)
                return Api.Ok(new { kind, config = ai.Settings.TryGetValue((ctx.Me().id, kind), out var c) ? (JsonElement?)c : null });
        });

        g.MapPost("/ai/setting/save", (SaveReq r, HttpContext ctx) =>
        {
            if (r.kind is not { } kind || kind is not ("biz" or "schedule")) return Api.Fail(400, "设置类型无效");
            if (r.config is not { ValueKind: JsonValueKind.Object } config) return Api.Fail(400, "设置内容无效");
            lock (s.Gate) ai.Settings[(ctx.Me().id, kind)] = config.Clone();
            return Api.Ok();
        });

        g.MapGet("/ai/schedule/upcoming", (HttpContext ctx) =>
        {
            var me = ctx.Me();
            var now = s.NowMs();
            lock (s.Gate)
                return Api.Ok(ai.Schedule.Where(e => e.userId == me.id && !e.cancelled && e.startTime >= now)
                    .OrderBy(e => e.startTime)
                    .Select(e => new { e.id, e.title, startTime = (long?)e.startTime, location = (string?)null }).ToList());
        });

        g.MapPost("/ai/schedule/{id:long}/cancel", (long id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
            {
                if (ai.Schedule.FirstOrDefault(e => e.id == id && e.userId == me.id && !e.cancelled) is not { } e)
                    return Api.Fail(404, "日程不存在");
                e.cancelled = true;
            }
            return Api.Ok();
        });

        g.MapPost("/ai/chat", (ChatReq r) =>
            Reply(r.messages, null, null) is { } text ? Api.Ok(new { content = text }) : Api.Fail(400, "消息不能为空"));

        g.MapPost("/ai/chat/stream", async (StreamReq r, HttpContext ctx) =>
        {
            if (ai.StreamUnavailable)
            {
                ctx.Response.StatusCode = 404;
                return;
            }
            var me = ctx.Me();
            var text = Reply(r.messages, r.scene, r.tutorLevel);
            var res = ctx.Response;
            res.ContentType = "text/event-stream";
            res.Headers.CacheControl = "no-cache";
            async Task Send(string ev, object data)
            {
                await res.WriteAsync($"event: {ev}\ndata: {JsonSerializer.Serialize(data, ServerState.Json)}\n\n", ctx.RequestAborted);
                await res.Body.FlushAsync(ctx.RequestAborted);
            }
            if (text is null)
            {
                await Send("error", new { message = "消息不能为空" });
                return;
            }
            // A conversation id the caller does not own starts a new conversation.
            long conversationId;
            lock (s.Gate)
            {
                if (r.conversationId is not { } c || ai.Conversations.GetValueOrDefault(c) != me.id)
                    ai.Conversations[c = s.NextId()] = me.id;
                conversationId = c;
            }
            var e = StringInfo.GetTextElementEnumerator(text);
            var piece = new StringBuilder();
            while (e.MoveNext())
            {
                piece.Append(e.GetTextElement());
                if (piece.Length < 4) continue;
                await Send("delta", new { v = piece.ToString() });
                piece.Clear();
                await Task.Delay(15, ctx.RequestAborted);
            }
            if (piece.Length > 0) await Send("delta", new { v = piece.ToString() });
            await Send("done", new { conversationId });
        });

        g.MapPost("/ai/tts", (TtsReq r) =>
        {
            var text = r.text?.Trim();
            if (string.IsNullOrEmpty(text)) return Api.Fail(400, "文本不能为空");
            var ms = 200 + 120 * new StringInfo(text).LengthInTextElements;
            return Api.Ok(new { audioBase64 = Convert.ToBase64String(SilentMp3(ms)), blendShapes = (float[][]?)null, fps = (int?)60 });
        });
    }

    /// <summary>The last user message echoed back; null when there is none.</summary>
    static string? Reply(List<ChatMessage>? messages, string? scene, string? tutorLevel)
    {
        var users = messages?.Where(m => m.role == "user" && !string.IsNullOrWhiteSpace(m.content)).ToList() ?? new();
        if (users.Count == 0) return null;
        var prefix = scene switch
        {
            "tutor" => $"[tutor {tutorLevel}] ",
            "avatar" => "[avatar] ",
            _ => "",
        };
        return $"{prefix}#{users.Count} 你说：{users[^1].content!.Trim()}";
    }

    /// <summary>An assistant answers a private message sent to its account.</summary>
    static async Task AnswerAsync(ServerState s, AiState ai, long from, long to, int type, string content)
    {
        string answer;
        lock (s.Gate)
        {
            if (ai.Assistants.FirstOrDefault(a => a.Value.id == to).Key is not { } kind) return;
            if (kind != "prisalin" && !ai.Enabled.Contains((from, kind))) answer = $"{ai.Assistants[kind].nickName}尚未开通，请先在 AI 助手页开通。";
            else if (type != 0) answer = "目前只能理解文字消息。";
            else answer = kind switch
            {
                "schedule" => ScheduleAnswer(s, ai, from, content),
                "biz" => BizAnswer(ai, from, content),
                _ => Reply(new() { new("user", content) }, null, null) ?? "请说点什么。",
            };
        }
        PrivateMessage m;
        lock (s.Gate)
        {
            m = s.StorePrivateMessage(to, from, 0, answer, null, null);
            // Stamped after the message it answers, so the two never share a millisecond.
            var asked = s.PrivateMessages.Last(x => x.sendId == from && x.recvId == to).sendTime;
            if (m.sendTime <= asked) m.sendTime = asked + 1;
        }
        await s.PushPrivateMessageAsync(m, null);
    }

    static readonly Regex TimePattern = new(@"(?<day>今天|明天|后天|today|tomorrow)?\s*(?<h>\d{1,2})[:：](?<m>\d{2})", RegexOptions.IgnoreCase);

    // Caller holds Gate. A message naming a time ("10:30", "明天 9:00", "tomorrow 9:00") files an item.
    static string ScheduleAnswer(ServerState s, AiState ai, long userId, string text)
    {
        var detailed = Setting(ai, userId, "schedule", "replyTone") == "detailed";
        var match = TimePattern.Match(text);
        if (!match.Success || int.Parse(match.Groups["h"].Value) > 23 || int.Parse(match.Groups["m"].Value) > 59)
        {
            var count = ai.Schedule.Count(e => e.userId == userId && !e.cancelled && e.startTime >= s.NowMs());
            return $"请告诉我时间，例如“明天 9:00 开会”。你现在有 {count} 个待办日程。";
        }
        var day = match.Groups["day"].Value.ToLowerInvariant() switch
        {
            "明天" or "tomorrow" => 1,
            "后天" => 2,
            _ => 0,
        };
        var now = DateTime.Now;
        var at = now.Date.AddDays(day).AddHours(int.Parse(match.Groups["h"].Value)).AddMinutes(int.Parse(match.Groups["m"].Value));
        if (!match.Groups["day"].Success && at <= now) at = at.AddDays(1);
        var title = text.Remove(match.Index, match.Length).Trim(' ', ',', '，', '。', '.', ':', '：', '、');
        var item = new ScheduleItem
        {
            id = s.NextId(), userId = userId, title = title.Length > 0 ? title : "日程",
            startTime = new DateTimeOffset(at).ToUnixTimeMilliseconds(),
        };
        ai.Schedule.Add(item);
        var answer = $"已添加日程：{item.title}，{at:yyyy-MM-dd HH:mm}。";
        return detailed ? answer + $"你在此之前还有 {ai.Schedule.Count(e => e.userId == userId && !e.cancelled && e.startTime >= s.NowMs() && e.startTime < item.startTime)} 个日程。" : answer;
    }

    // Caller holds Gate.
    static string BizAnswer(AiState ai, long userId, string text)
    {
        var industry = Setting(ai, userId, "biz", "industry");
        var metrics = ai.Settings.TryGetValue((userId, "biz"), out var c) && c.TryGetProperty("metrics", out var m) && m.ValueKind == JsonValueKind.Array
            ? string.Join("、", m.EnumerateArray().Select(x => x.ToString())) : "";
        return $"[{(string.IsNullOrEmpty(industry) ? "未设置行业" : industry)}] 关注指标：{(metrics.Length > 0 ? metrics : "未设置")}。你说：{text.Trim()}";
    }

    static string? Setting(AiState ai, long userId, string kind, string name) =>
        ai.Settings.TryGetValue((userId, kind), out var c) && c.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>Silent MPEG-1 Layer III, 32 kHz mono 32 kbit/s: 144-byte frames of 36 ms each.</summary>
    static byte[] SilentMp3(int ms)
    {
        var frames = Math.Max(1, (ms + 35) / 36);
        var data = new byte[frames * 144];
        for (var i = 0; i < data.Length; i += 144)
        {
            data[i] = 0xFF; data[i + 1] = 0xFB; data[i + 2] = 0x18; data[i + 3] = 0xC0;
        }
        return data;
    }
}
