using System.Text.Json;

namespace PrisalinServer;

/// <summary>Message type numbers shared with the client (its MessageType class).</summary>
public static class MsgTypes
{
    public const int Text = 0, Image = 1, File = 2, Voice = 3, Video = 4, Recall = 10, Readed = 11, Receipt = 12, Tip = 21;

    public static bool IsRtc(int type) => type is >= 100 and <= 109 or >= 200 and <= 212;

    /// <summary>Types only the server produces; a client may not send them.</summary>
    public static bool IsControl(int type) => type is Recall or Readed or Receipt || IsRtc(type);

    public static string Preview(int type, string content) => type switch
    {
        Text or Tip => content.Length > 50 ? content[..50] : content,
        Image => "[图片]", File => "[文件]", Voice => "[语音]", Video => "[视频]", _ => "[消息]",
    };
}

public sealed class PrivateMessage
{
    public long id, sendId, recvId, sendTime;
    public string? tmpId;
    public string content = "";
    public int type, status;
    public PrivateMessage? quote;

    public object Vo() => new
    {
        id, tmpId, sendId, recvId, content, type, status, sendTime,
        quoteMessage = quote is null ? null : new { quote.id, PreviewText = MsgTypes.Preview(quote.type, quote.content) },
        encrypted = (bool?)false, encryptedKey = (string?)null,
    };
}

public sealed class GroupMessage
{
    public long id, groupId, sendId, sendTime;
    public string? tmpId, sendNickName;
    public string content = "";
    public int type, status;
    public List<long>? atUserIds;
    public GroupMessage? quote;
    public readonly HashSet<long> readBy = new();

    public object Vo() => new
    {
        id, tmpId, groupId, sendId, sendNickName, content, type, status, sendTime, readedCount = (int?)readBy.Count, atUserIds,
        quoteMessage = quote is null ? null : new { quote.id, PreviewText = MsgTypes.Preview(quote.type, quote.content) },
    };
}

public sealed class SystemMessage
{
    public long id, userId, sendTime;
    public string title = "", intro = "", richText = "";
    public string? coverUrl, externLink;
}

public sealed partial class ServerState
{
    public readonly List<PrivateMessage> PrivateMessages = new();
    public readonly List<GroupMessage> GroupMessages = new();
    public readonly List<SystemMessage> SystemMessages = new();

    public void AddSystemMessage(long userId, string title, string intro, string richText)
    {
        lock (Gate) SystemMessages.Add(new SystemMessage { id = NextId(), userId = userId, sendTime = NowMs(), title = title, intro = intro, richText = richText });
    }

    /// <summary>Stores a private message (caller holds Gate).</summary>
    public PrivateMessage StorePrivateMessage(long fromId, long toId, int type, string content, string? tmpId, long? quoteId)
    {
        var m = new PrivateMessage
        {
            id = NextId(), sendId = fromId, recvId = toId, type = type, content = content, tmpId = tmpId, sendTime = NowMs(),
            quote = quoteId is { } q ? PrivateMessages.FirstOrDefault(x => x.id == q && (x.sendId == fromId || x.recvId == fromId)) : null,
        };
        PrivateMessages.Add(m);
        return m;
    }

    /// <summary>Pushes a private message to the receiver, and as "sent" to the sender's sockets other than exceptToken.</summary>
    public async Task PushPrivateMessageAsync(PrivateMessage m, string? exceptToken)
    {
        object vo;
        lock (Gate) vo = m.Vo();
        await PushAsync(m.recvId, WsCmds.PrivateMessage, vo);
        if (m.recvId != m.sendId) await PushAsync(m.sendId, WsCmds.MessageSent, vo, exceptToken);
    }

    public async Task SendPrivateMessageAsync(long fromId, long toId, int type, string content)
    {
        PrivateMessage m;
        lock (Gate) m = StorePrivateMessage(fromId, toId, type, content, null, null);
        await PushPrivateMessageAsync(m, null);
    }

    /// <summary>Stores a group message (caller holds Gate).</summary>
    public GroupMessage StoreGroupMessage(Group g, UserAccount from, int type, string content, string? tmpId, long? quoteId, List<long>? atUserIds)
    {
        var m = new GroupMessage
        {
            id = NextId(), groupId = g.id, sendId = from.id, sendNickName = from.nickName, type = type, content = content,
            tmpId = tmpId, sendTime = NowMs(), atUserIds = atUserIds,
            quote = quoteId is { } q ? GroupMessages.FirstOrDefault(x => x.id == q && x.groupId == g.id) : null,
        };
        GroupMessages.Add(m);
        return m;
    }

    /// <summary>Pushes a group message to every member still in the group, except the sender's exceptToken socket.</summary>
    public async Task PushGroupMessageAsync(GroupMessage m, string? exceptToken)
    {
        object vo;
        List<long> to;
        lock (Gate)
        {
            vo = m.Vo();
            to = Groups[m.groupId].members.Values.Where(x => !x.quit).Select(x => x.userId).ToList();
        }
        foreach (var id in to) await PushAsync(id, WsCmds.GroupMessage, vo, id == m.sendId ? exceptToken : null);
    }

    /// <summary>Marks a message delivered when its receiver's socket confirms it, and tells the sender.</summary>
    public async Task MarkDeliveredAsync(long receiverId, long messageId)
    {
        PrivateMessage? m;
        lock (Gate)
        {
            m = PrivateMessages.FirstOrDefault(x => x.id == messageId && x.recvId == receiverId && x.status == 0);
            if (m is not null) m.status = 1;
        }
        if (m is not null) await PushAsync(m.sendId, WsCmds.MessageStatusChange, new { messageId = m.id, status = 1 });
    }
}

public static class MessageEndpoints
{
    record PrivateSendReq(string? tmpId, long? recvId, string? content, int? type, long? quoteMessageId);
    record GroupSendReq(string? tmpId, long? groupId, string? content, int? type, List<long>? atUserIds, long? quoteMessageId);

    public static void Map(WebApplication app, ServerState s)
    {
        var g = app.UserRoutes(s);

        g.MapPost("/message/private/send", async (PrivateSendReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var type = r.type ?? MsgTypes.Text;
            if (MsgTypes.IsControl(type)) return Api.Fail(400, "不支持的消息类型");
            if (string.IsNullOrEmpty(r.content)) return Api.Fail(400, "消息内容不能为空");
            PrivateMessage m;
            lock (s.Gate)
            {
                if (r.recvId is not { } to || !s.Users.TryGetValue(to, out var peer) || peer.deleted) return Api.Fail(404, "用户不存在");
                if (!peer.isBot && !me.isBot && !s.AreFriends(me.id, to)) return Api.Fail(400, "对方不是你的好友");
                if (s.IsBlocked(to, me.id)) return Api.Fail(400, "消息已发出，但被对方拒收了");
                m = s.StorePrivateMessage(me.id, to, type, r.content, r.tmpId, r.quoteMessageId);
            }
            await s.PushPrivateMessageAsync(m, s.SessionOf(ctx)?.accessToken);
            if (s.OnPrivateMessage is { } hook) _ = hook(me.id, m.recvId, type, m.content);
            lock (s.Gate) return Api.Ok(m.Vo());
        });

        g.MapGet("/message/private/loadOfflineMessage", (long? minId, int? size, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return Api.Ok(s.PrivateMessages.Where(x => x.id > (minId ?? 0) && (x.sendId == me.id || x.recvId == me.id))
                    .Take(Math.Clamp(size ?? 200, 1, 1000)).Select(x => x.Vo()).ToList());
        });

        g.MapPut("/message/private/readed", async (long friendId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            List<long> read;
            lock (s.Gate)
            {
                var unread = s.PrivateMessages.Where(x => x.sendId == friendId && x.recvId == me.id && x.status is 0 or 1).ToList();
                foreach (var x in unread) x.status = 3;
                read = unread.Select(x => x.id).ToList();
            }
            foreach (var id in read) await s.PushAsync(friendId, WsCmds.MessageStatusChange, new { messageId = id, status = 3 });
            // The reader's other devices clear this chat's unread count.
            await s.PushAsync(me.id, WsCmds.MessageSent, new PrivateMessage { sendId = me.id, recvId = friendId, type = MsgTypes.Readed, sendTime = s.NowMs() }.Vo(),
                s.SessionOf(ctx)?.accessToken);
            return Api.Ok();
        });

        g.MapDelete("/message/private/recall/{messageId:long}", async (long messageId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            PrivateMessage orig, notice;
            lock (s.Gate)
            {
                var found = s.PrivateMessages.FirstOrDefault(x => x.id == messageId && x.sendId == me.id);
                if (found is null || MsgTypes.IsControl(found.type) || found.type == MsgTypes.Tip) return Api.Fail(404, "消息不存在");
                if (found.status == 2) return Api.Fail(400, "消息已撤回");
                if (s.NowMs() - found.sendTime > 2 * 60 * 1000 + 10_000) return Api.Fail(400, "超过2分钟的消息不能撤回");
                orig = found;
                orig.status = 2;
                notice = s.StorePrivateMessage(me.id, orig.recvId, MsgTypes.Recall, orig.id.ToString(), null, null);
            }
            await s.PushAsync(orig.recvId, WsCmds.MessageStatusChange, new { messageId = orig.id, status = 2 });
            await s.PushPrivateMessageAsync(notice, s.SessionOf(ctx)?.accessToken);
            lock (s.Gate) return Api.Ok(orig.Vo());
        });

        g.MapPost("/message/group/send", async (GroupSendReq r, HttpContext ctx) =>
        {
            var me = ctx.Me();
            var type = r.type ?? MsgTypes.Text;
            if (MsgTypes.IsControl(type)) return Api.Fail(400, "不支持的消息类型");
            if (string.IsNullOrEmpty(r.content)) return Api.Fail(400, "消息内容不能为空");
            GroupMessage m;
            lock (s.Gate)
            {
                if (r.groupId is not { } gid || !s.Groups.TryGetValue(gid, out var group)) return Api.Fail(404, "群聊不存在");
                if (!ServerState.IsActiveMember(group, me.id)) return Api.Fail(400, group.dissolve ? "群聊已解散" : "你已不在该群聊中");
                m = s.StoreGroupMessage(group, me, type, r.content, r.tmpId, r.quoteMessageId, r.atUserIds);
            }
            await s.PushGroupMessageAsync(m, s.SessionOf(ctx)?.accessToken);
            lock (s.Gate) return Api.Ok(m.Vo());
        });

        g.MapGet("/message/group/loadOfflineMessage", (long? minId, int? size, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return Api.Ok(s.GroupMessages.Where(x => x.id > (minId ?? 0)
                        && s.Groups[x.groupId].members.GetValueOrDefault(me.id) is { quit: false } m && x.id > m.joinedAfterId)
                    .Take(Math.Clamp(size ?? 200, 1, 1000)).Select(x => x.Vo()).ToList());
        });

        g.MapPut("/message/group/readed", async (long groupId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            List<GroupMessage> read;
            lock (s.Gate)
            {
                if (!s.Groups.TryGetValue(groupId, out var group) || !group.members.TryGetValue(me.id, out var member))
                    return Api.Fail(404, "群聊不存在");
                read = s.GroupMessages.Where(x => x.groupId == groupId && x.id > member.readMaxId && x.id > member.joinedAfterId
                    && x.sendId != me.id && !MsgTypes.IsControl(x.type) && x.type != MsgTypes.Tip && x.readBy.Add(me.id)).ToList();
                member.readMaxId = s.GroupMessages.Where(x => x.groupId == groupId).Select(x => x.id).DefaultIfEmpty(member.readMaxId).Max();
            }
            foreach (var x in read)
            {
                object receipt;
                lock (s.Gate)
                    receipt = new { x.id, x.groupId, sendId = me.id, content = "", type = MsgTypes.Receipt, x.status, x.sendTime, readedCount = (int?)x.readBy.Count };
                await s.PushAsync(x.sendId, WsCmds.GroupMessage, receipt);
            }
            return Api.Ok();
        });

        g.MapDelete("/message/group/recall/{messageId:long}", async (long messageId, HttpContext ctx) =>
        {
            var me = ctx.Me();
            GroupMessage orig, notice;
            lock (s.Gate)
            {
                var found = s.GroupMessages.FirstOrDefault(x => x.id == messageId && x.sendId == me.id);
                if (found is null || MsgTypes.IsControl(found.type) || found.type == MsgTypes.Tip) return Api.Fail(404, "消息不存在");
                if (found.status == 2) return Api.Fail(400, "消息已撤回");
                if (s.NowMs() - found.sendTime > 2 * 60 * 1000 + 10_000) return Api.Fail(400, "超过2分钟的消息不能撤回");
                var group = s.Groups[found.groupId];
                if (!ServerState.IsActiveMember(group, me.id)) return Api.Fail(400, "你已不在该群聊中");
                orig = found;
                orig.status = 2;
                notice = s.StoreGroupMessage(group, me, MsgTypes.Recall, orig.id.ToString(), null, null, null);
            }
            await s.PushGroupMessageAsync(notice, s.SessionOf(ctx)?.accessToken);
            lock (s.Gate) return Api.Ok(orig.Vo());
        });

        g.MapPost("/translation/message", (long messageId, int messageType, string? targetLanguage, HttpContext ctx) =>
        {
            var text = VisibleMessage(s, ctx.Me(), messageId, messageType);
            if (text is null) return Api.Fail(404, "消息不存在");
            var (type, content) = text.Value;
            // Stand-in translation: no translation model here, so the text comes back marked with the target language.
            return Api.Ok(new { translatedContent = type == MsgTypes.Text && content.Trim().Length > 0 ? $"[{targetLanguage}] {content}" : "" });
        });

        g.MapPost("/transcription/audio", (long messageId, int messageType, string? targetLanguage, HttpContext ctx) =>
        {
            var msg = VisibleMessage(s, ctx.Me(), messageId, messageType);
            if (msg is not { type: MsgTypes.Voice } voice) return Api.Fail(404, "语音消息不存在");
            // Stand-in transcription: no speech model here, so the text is derived from the voice message itself.
            var seconds = 0;
            try { seconds = JsonDocument.Parse(voice.content).RootElement.GetProperty("duration").GetInt32(); } catch (Exception) { }
            var text = $"语音消息（{seconds} 秒）";
            var translate = !string.IsNullOrEmpty(targetLanguage) && !targetLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
            return Api.Ok(new
            {
                messageId = (long?)messageId, messageType = (int?)messageType, transcribedText = text, detectedLanguage = "zh-CN",
                translatedText = translate ? $"[{targetLanguage}] {text}" : null, needsTranslation = (bool?)translate,
            });
        });

        g.MapGet("/message/system/loadOfflineMessage", (long? minSeqNo, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return Api.Ok(s.SystemMessages.Where(x => (x.userId == me.id || x.userId == 0) && x.id > (minSeqNo ?? 0))
                    .Select(x => new Dictionary<string, object?>
                    {
                        ["id"] = x.id, ["SeqNo"] = x.id, ["seqNo"] = x.id, ["title"] = x.title, ["intro"] = x.intro,
                        ["coverUrl"] = x.coverUrl, ["sendTime"] = x.sendTime,
                    })
                    .ToList());
        });

        g.MapGet("/message/system/content", (long id, HttpContext ctx) =>
        {
            var me = ctx.Me();
            lock (s.Gate)
                return s.SystemMessages.FirstOrDefault(x => x.id == id && (x.userId == me.id || x.userId == 0)) is { } m
                    ? Api.Ok(new { m.externLink, m.richText }) : Api.Fail(404, "消息不存在");
        });
    }

    /// <summary>(type, content) of a message the user can see; messageType 1 = private, 2 = group.</summary>
    static (int type, string content)? VisibleMessage(ServerState s, UserAccount me, long id, int messageType)
    {
        lock (s.Gate)
        {
            if (messageType == 2)
                return s.GroupMessages.FirstOrDefault(x => x.id == id && s.Groups[x.groupId].members.ContainsKey(me.id)) is { } gm
                    ? (gm.type, gm.content) : null;
            return s.PrivateMessages.FirstOrDefault(x => x.id == id && (x.sendId == me.id || x.recvId == me.id)) is { } pm
                ? (pm.type, pm.content) : null;
        }
    }
}
