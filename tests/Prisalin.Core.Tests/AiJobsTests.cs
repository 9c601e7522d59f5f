/*
 * Drives the AI tab's view models and clients against the test server the way each page does,
 * signing in a fresh user at the start of every fact. EnableAsync and Ask are shared setup
 * helpers. TalkAsync reproduces the avatar page's token pipeline: each streamed token goes through
 * an emotion-tag filter and then a sentence splitter, and both are flushed once the stream ends.
 * The settings and schedule facts check persistence by loading a second, fresh view model after
 * saving, and by reading the server's stored settings directly. The fallback and tutor facts
 * change shared process state, a server flag and an environment variable, and restore it in
 * finally blocks.
 */
using System.Text;
using Prisalin.Core.Ai;
using Prisalin.Core.Data;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;

namespace Prisalin.Core.Tests;

/// <summary>The AI tab: assistants, assistant chat, biz and schedule settings, schedule list, avatar and tutor.</summary>
public class AiJobsTests : UiThreadTests
{
    /// <summary>As AiHubRootPage does: load the hub, then switch an assistant on.</summary>
    private static async Task<AIAssistant> EnableAsync(string kind)
    {
        var hub = new AiHubViewModel();
        await hub.LoadAsync();
        // Single throws if the kind is missing or listed twice, so a hub without exactly one such
        // assistant fails the calling fact here.
        var a = hub.Assistants.Single(x => x.kind == kind);
        Assert.True(await hub.EnableAsync(a));
        return a;
    }

    /// <summary>
    /// Builds a one-message history in the user role. Facts that need several turns append to the
    /// list this returns.
    /// </summary>
    private static List<DeepSeekChatMessage> Ask(string text) => new() { new DeepSeekChatMessage { role = "user", content = text } };

    [Fact]
    public async Task Browse_the_assistants_and_switch_one_on()
    {
        await TestEnv.SignInNewUserAsync("ai");
        var hub = new AiHubViewModel();
        await hub.LoadAsync();

        Assert.False(hub.LoadFailed);
        // The kinds are sorted before comparing, so the assertion does not depend on the hub's
        // display order. A new user is offered only biz and schedule, and both start switched off.
        Assert.Equal(new[] { "biz", "schedule" }, hub.Assistants.Select(a => a.kind).Order());
        Assert.All(hub.Assistants, a => Assert.False(a.enabled));
        // The hidden prisalin account still counts as an assistant chat peer.
        var prisalin = (await ApiClient.Shared.FetchAIAssistantsAsync()).Single(a => a.kind == "prisalin");
        Assert.Equal("prisalin", AiAssistantRegistry.KindOf(prisalin.userId));

        var biz = hub.Assistants.Single(a => a.kind == "biz");
        Assert.True(await hub.EnableAsync(biz));
        Assert.True(hub.Assistants.Single(a => a.kind == "biz").enabled);

        // A second view model reloads from the server. This proves the switch was persisted rather
        // than only changed in memory, and that enabling biz left schedule off.
        var again = new AiHubViewModel();
        await again.LoadAsync();
        Assert.True(again.Assistants.Single(a => a.kind == "biz").enabled);
        Assert.False(again.Assistants.Single(a => a.kind == "schedule").enabled);
    }

    [Fact]
    public async Task Chat_with_an_enabled_assistant()
    {
        await TestEnv.SignInNewUserAsync("ai");
        var biz = await EnableAsync("biz");
        Assert.True(AiAssistantRegistry.IsAssistant(biz.userId));

        // MainShell opens an ordinary private chat with the assistant's user id.
        var chat = new ChatViewModel(new ChatRouteKey(biz.userId, 0, "", null));
        await chat.StartAsync();
        // Sending happens only after the socket has authenticated, so the send does not race the
        // connection.
        await TestEnv.WaitUntilAsync(() => Task.FromResult(WsClient.Shared.IsAuthenticatedNow));
        try
        {
            chat.InputText = "本周营业额怎么样";
            await chat.SendTextCommand.ExecuteAsync(null);
            // The reply arrives asynchronously as a message from the assistant's user id. The fact
            // polls until one shows, then checks that it echoes the question and that my own
            // message is marked as self.
            await TestEnv.WaitUntilAsync(() => Task.FromResult(Snap(chat.Messages).Any(m => m.SendId == biz.userId)));
            var messages = Snap(chat.Messages);
            Assert.Contains("你说：本周营业额怎么样", messages.Single(m => m.SendId == biz.userId).Content);
            Assert.Contains(messages, m => m.IsSelf && m.Content == "本周营业额怎么样");
        }
        finally { chat.Stop(); }
    }

    [Fact]
    public async Task Configure_the_business_assistant()
    {
        await TestEnv.SignInNewUserAsync("ai");
        var vm = new BizAssistantSettingsViewModel();
        await vm.LoadAsync();
        Assert.Equal(AISettingsLoadState.Loaded, vm.State);
        Assert.True(vm.MetricRevenue);

        // The padded "  餐饮 " is expected back as "餐饮" after the reload, so the value is trimmed
        // somewhere on the save path.
        vm.Industry = "  餐饮 ";
        vm.MetricRevenue = false;
        vm.MetricSatisfaction = true;
        vm.MetricTraffic = true;
        vm.AdviceFrequencyIndex = 2;
        vm.DataSource = "收银系统";
        await vm.SaveAsync();
        // SaveError is passed as the assertion message, so a failed save reports its reason
        // instead of a bare false.
        Assert.True(vm.SavedToast, vm.SaveError);

        var again = new BizAssistantSettingsViewModel();
        await again.LoadAsync();
        Assert.Equal(AISettingsLoadState.Loaded, again.State);
        Assert.Equal("餐饮", again.Industry);
        // The tuple order is revenue, traffic, repurchase, cost, satisfaction. Only traffic and
        // satisfaction are left on, so the server stores exactly ["traffic", "satisfaction"], in
        // that order.
        Assert.Equal((false, true, false, false, true),
            (again.MetricRevenue, again.MetricTraffic, again.MetricRepurchase, again.MetricCost, again.MetricSatisfaction));
        Assert.Equal(2, again.AdviceFrequencyIndex);
        Assert.Equal("收银系统", again.DataSource);
        var saved = await ApiClient.Shared.FetchAIBusinessSettingAsync<BizAssistantConfig>("biz");
        Assert.Equal(new[] { "traffic", "satisfaction" }, saved!.metrics);
    }

    [Fact]
    public async Task Configure_the_schedule_secretary()
    {
        await TestEnv.SignInNewUserAsync("ai");
        var vm = new ScheduleSecretarySettingsViewModel();
        await vm.LoadAsync();
        Assert.Equal(AISettingsLoadState.Loaded, vm.State);
        // A new user starts at 09:00; the save below replaces that default.
        Assert.Equal(new TimeSpan(9, 0, 0), vm.WorkStart);

        vm.WorkStart = new TimeSpan(8, 15, 0);
        vm.WorkEnd = new TimeSpan(17, 45, 0);
        vm.DailyReminder = false;
        vm.ReminderTime = new TimeSpan(7, 5, 0);
        vm.ProactivePrioritize = false;
        vm.ReplyToneIndex = 1;
        vm.PushFrequencyIndex = 2;
        await vm.SaveAsync();
        Assert.True(vm.SavedToast, vm.SaveError);

        var again = new ScheduleSecretarySettingsViewModel();
        await again.LoadAsync();
        Assert.Equal((new TimeSpan(8, 15, 0), new TimeSpan(17, 45, 0), false, new TimeSpan(7, 5, 0), false, 1, 2),
            (again.WorkStart, again.WorkEnd, again.DailyReminder, again.ReminderTime, again.ProactivePrioritize, again.ReplyToneIndex, again.PushFrequencyIndex));
        // The reminder is stored on the server as a zero-padded hour:minute string: 7 h 5 min
        // becomes "07:05".
        Assert.Equal("07:05", (await ApiClient.Shared.FetchAIBusinessSettingAsync<ScheduleSecretaryConfig>("schedule"))!.dailyReminderTime);
    }

    [Fact]
    public async Task See_the_upcoming_schedule_and_cancel_an_item()
    {
        var me = await TestEnv.SignInNewUserAsync("ai");
        var schedule = await EnableAsync("schedule");
        // The chat engine is started directly because no chat page is open. The two texts are
        // phrased so the schedule assistant turns them into events.
        ChatRepository.Shared.Start();
        await TestEnv.WaitUntilAsync(() => Task.FromResult(WsClient.Shared.IsAuthenticatedNow));
        await ChatRepository.Shared.SendTextAsync(schedule.userId, "明天 9:30 开周会");
        await ChatRepository.Shared.SendTextAsync(schedule.userId, "后天 14:00 见客户");
        // Polls the local store until two replies from the assistant have arrived, so the schedule
        // list loads only after both messages were handled.
        await TestEnv.WaitUntilAsync(async () =>
            (await ChatRepository.Shared.LoadRecentMessagesAsync(me, schedule.userId)).Count(m => m.sendId == schedule.userId) == 2);

        var vm = new ScheduleListViewModel();
        await vm.LoadAsync();
        Assert.Equal(AISettingsLoadState.Loaded, vm.State);
        Assert.False(vm.IsEmpty);
        // Events come back in time order, tomorrow's 09:30 meeting before the 14:00 visit the day
        // after. The first event's time text ends with its clock time.
        Assert.Equal(new[] { "开周会", "见客户" }, vm.Events.Select(e => e.Title));
        Assert.EndsWith("09:30", vm.Events[0].TimeText);

        // The id is kept so a fresh view model can try to cancel the same event a second time
        // below.
        var stale = vm.Events[0].Id;
        await vm.CancelAsync(stale);
        Assert.Null(vm.CancelError);
        Assert.Equal(new[] { "见客户" }, vm.Events.Select(e => e.Title));

        var again = new ScheduleListViewModel();
        await again.LoadAsync();
        Assert.Equal(new[] { "见客户" }, again.Events.Select(e => e.Title));
        // An item already cancelled elsewhere is refused and the list is left as it is.
        await again.CancelAsync(stale);
        Assert.NotNull(again.CancelError);
        Assert.Single(again.Events);
    }

    /// <summary>What AvatarChatViewModel does with a reply: strip emotion tags, split sentences, flush the tail.</summary>
    private static async Task<(long? id, string text, List<string> emotions, List<string> sentences)> TalkAsync(
        List<DeepSeekChatMessage> history, long? conversationId, string scene, string? tutorLevel)
    {
        // Emotion tags are removed from each token before the text reaches the splitter, so tags
        // never appear in the spoken sentences; the tag names are collected on their own.
        var emotion = new EmotionTagFilter();
        var splitter = new SentenceSplitter();
        var text = new StringBuilder();
        var emotions = new List<string>();
        var sentences = new List<string>();
        // StreamChatAsync returns the conversation id the server assigns, or null. Callers compare
        // it across turns.
        var id = await AiChatStreamClient.Shared.StreamChatAsync(history, token =>
        {
            var res = emotion.Feed(token);
            emotions.AddRange(res.Emotions);
            text.Append(res.Text);
            sentences.AddRange(splitter.Feed(res.Text));
        }, conversationId, scene, tutorLevel);
        // Flushing releases text held back while a tag or a sentence was still incomplete. The
        // splitter's tail is added only when non-empty, so a reply ending in punctuation adds no
        // empty sentence.
        text.Append(emotion.Flush());
        var tail = splitter.Flush();
        if (tail.Length > 0) sentences.Add(tail);
        return (id, text.ToString(), emotions, sentences);
    }

    [Fact]
    public async Task Talk_with_the_avatar()
    {
        await TestEnv.SignInNewUserAsync("ai");
        var first = await TalkAsync(Ask("<emo:happy>你好呀，今天天气真不错。我们去公园散步吧"), null, "avatar", null);
        Assert.NotNull(first.id);
        // The test server echoes the input with a scene and turn prefix, and the <emo:happy> tag
        // is reported as one emotion and removed from the text. The splitter breaks after "，" and
        // "。". The last clause has no closing punctuation, so it comes only from Flush.
        Assert.Equal(new[] { "happy" }, first.emotions);
        Assert.Equal("[avatar] #1 你说：你好呀，今天天气真不错。我们去公园散步吧", first.text);
        Assert.Equal(new[] { "[avatar] #1 你说：你好呀，", "今天天气真不错。", "我们去公园散步吧" }, first.sentences);

        // Each sentence is spoken through ai/tts: MP3 frames, longer for longer text.
        var shortAudio = Convert.FromBase64String((await ApiClient.Shared.AiTtsAsync(new AITtsRequest { text = first.sentences[1] })).audioBase64!);
        var longAudio = Convert.FromBase64String((await ApiClient.Shared.AiTtsAsync(new AITtsRequest { text = first.sentences[0] })).audioBase64!);
        // Checks the first two bytes of the decoded audio against a fixed frame header, and that
        // the longer first sentence yields more bytes than the shorter second one.
        Assert.Equal(new byte[] { 0xFF, 0xFB }, shortAudio[..2]);
        Assert.True(longAudio.Length > shortAudio.Length);

        // The next turn carries the history and continues the conversation.
        var history = Ask("你好");
        history.Add(new DeepSeekChatMessage { role = "assistant", content = first.text });
        history.AddRange(Ask("再见"));
        // Passing the first conversation id back keeps the same id, and the server numbers this
        // turn #2.
        var second = await TalkAsync(history, first.id, "avatar", null);
        Assert.Equal(first.id, second.id);
        Assert.Equal("[avatar] #2 你说：再见", second.text);

        // A request the service refuses arrives as an SSE error event.
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => AiChatStreamClient.Shared.StreamChatAsync(new(), _ => { }, scene: "avatar"));
        Assert.Contains("消息不能为空", ex.Message);
    }

    [Fact]
    public async Task Without_the_stream_route_the_reply_comes_from_plain_chat()
    {
        await TestEnv.SignInNewUserAsync("ai");
        // AiState lives in the shared server, so the flag is reset in finally; otherwise later
        // streaming facts would also take the fallback.
        var ai = (PrisalinServer.AiState)TestEnv.Server.Items["ai"];
        ai.StreamUnavailable = true;
        try
        {
            var reply = await TalkAsync(Ask("Hello there."), 5, "tutor", "B1");
            // The fallback returns no conversation id, even though 5 was passed in.
            Assert.Null(reply.id);
            // The fallback sends only the messages: no scene, no level.
            Assert.Equal("#1 你说：Hello there.", reply.text);
        }
        finally { ai.StreamUnavailable = false; }
    }

    [Fact]
    public async Task Learn_with_the_tutor_at_the_assessed_level()
    {
        await TestEnv.SignInNewUserAsync("ai");
        // XDG_DATA_HOME is pointed at a folder under the test root, so the stored level starts
        // empty and nothing outside the test tree is written. The old value is restored
        // afterwards.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(TestEnv.Root, "localappdata"));
        try
        {
            // No stored level: the hub opens the assessment, whose result is stored.
            Assert.Null(TutorLevelStore.Get());
            TutorLevelStore.Set("B1");
            var level = TutorLevelStore.Get();
            Assert.Equal("B1", level);

            var reply = await TalkAsync(Ask("I like reading."), null, "tutor", level);
            // The level sent with the tutor scene appears in the echoed prefix as "[tutor B1]".
            Assert.Equal("[tutor B1] #1 你说：I like reading.", reply.text);

            // Re-assess clears it.
            TutorLevelStore.Set(null);
            Assert.Null(TutorLevelStore.Get());
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", data); }
    }
}
