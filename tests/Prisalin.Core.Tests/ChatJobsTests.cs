/*
 * Exercises the chat pages' view models end to end against the in-process test server. Each fact
 * signs in a new user, and peers talk to the server over its HTTP API. SignInWithFriendsAsync sets
 * up the friendships, OpenChatListAsync starts the chat engine and waits for the socket and the
 * first sync, and OpenChatAsync opens one conversation. Updates arrive asynchronously, so facts
 * wait on view-model collections with WaitForAsync and read server-side effects through Locked.
 * Each fact stops the chat and list view models it opened.
 */
using Prisalin.Core.Data;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;
using PrisalinServer;

namespace Prisalin.Core.Tests;

/// <summary>Chat list, conversations, sending, receiving and message actions, through the view models the chat pages use.</summary>
public class ChatJobsTests : UiThreadTests
{
    /// <summary>
    /// Shorthand for the shared repository that every fact and view model uses.
    /// </summary>
    private static ChatRepository Chat => ChatRepository.Shared;

    /// <summary>Signs the core in and makes each new peer its friend (the peer applies; manual approval is off).</summary>
    private static async Task<(long me, Peer[] peers)> SignInWithFriendsAsync(int count = 1, bool syncFriends = true)
    {
        // Each new peer applies to be my friend. The summary says manual approval is off, so the
        // friendship exists as soon as the apply returns.
        var me = await TestEnv.SignInNewUserAsync("chat");
        var peers = new Peer[count];
        for (var i = 0; i < count; i++)
        {
            peers[i] = await Peer.CreateAsync();
            await peers[i].SendAsync(HttpMethod.Post, "friend/request/apply", new { friendId = me });
        }
        // With syncFriends false the local friend table is left stale. The first fact relies on
        // this to show that the chat list resolves names itself.
        if (syncFriends) await FriendRepository.Shared.ForceSyncAsync();
        return (me, peers);
    }

    /// <summary>The Chats tab: ChatListPage starts its view model, which starts the chat engine.</summary>
    private static async Task<ChatListViewModel> OpenChatListAsync()
    {
        var list = new ChatListViewModel();
        await list.StartAsync();
        // StartAsync on the list starts the engine. The helper then waits for socket
        // authentication and for the initial sync, so every fact begins with an up-to-date local
        // store.
        await TestEnv.WaitUntilAsync(() => Task.FromResult(WsClient.Shared.IsAuthenticatedNow));
        await Chat.AwaitInitialSyncAsync();
        return list;
    }

    private static async Task<ChatViewModel> OpenChatAsync(long peerId, int type = 0)
    {
        // The facts pass type 0 for a private chat and 1 for a group.
        var vm = new ChatViewModel(new ChatRouteKey(peerId, type));
        await vm.StartAsync();
        return vm;
    }

    /// <summary>
    /// Re-evaluates the condition on a fresh Snap of the collection on each poll of WaitUntilAsync.
    /// </summary>
    private static Task WaitForAsync<T>(IEnumerable<T> items, Func<T[], bool> condition) =>
        TestEnv.WaitUntilAsync(() => Task.FromResult(condition(Snap(items))));

    /// <summary>
    /// Waits for a match to appear, then returns the first one. Callers add Id &gt; 0 to skip their
    /// own message until the server has given it an id.
    /// </summary>
    private static async Task<UiMessage> MessageAsync(ChatViewModel vm, Func<UiMessage, bool> match)
    {
        await WaitForAsync(vm.Messages, m => m.Any(match));
        return Snap(vm.Messages).First(match);
    }

    /// <summary>
    /// The response's id is the server message id. Facts use it to find the same message on my side
    /// and in the server state.
    /// </summary>
    private static async Task<long> PeerSendsAsync(Peer p, long to, string content, int type = 0) =>
        (await p.SendAsync(HttpMethod.Post, "message/private/send", new { recvId = to, content, type })).GetProperty("id").GetInt64();

    private static async Task<byte[]> DownloadAsync(string url)
    {
        using var http = new HttpClient();
        return await http.GetByteArrayAsync(url);
    }

    private static string TempFile(string name, byte[] data)
    {
        // Each file gets its own new folder, so facts can reuse a file name without clashes.
        var dir = Path.Combine(TestEnv.Root, "media-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    private static T Locked<T>(Func<ServerState, T> read)
    {
        // Every read of the server's state takes its Gate lock, so it does not interleave with
        // request handlers that change that state.
        lock (TestEnv.Server.Gate) return read(TestEnv.Server);
    }

    [Fact]
    public async Task See_my_conversations_with_unread_count_preview_and_time()
    {
        // Contacts is never opened: the chat list brings the friend table up to date itself.
        var (me, p) = await SignInWithFriendsAsync(2, syncFriends: false);
        var list = await OpenChatListAsync();

        // Messages that arrive before any chat is opened show in the list.
        await PeerSendsAsync(p[0], me, "first from A");
        await PeerSendsAsync(p[0], me, "second from A");
        // The short delay gives B's message a later send time than A's, so the ordering check
        // below has a definite answer.
        await Task.Delay(5);
        await PeerSendsAsync(p[1], me, "hello from B");

        // Waits until both rows show: A with two unread, its latest text as preview and its name
        // resolved even though friends were never synced, and B with one unread.
        await WaitForAsync(list.Items, items =>
            items.Any(i => i.Session.peerId == p[0].Id && i.Session.unreadCount == 2 && i.Session.lastContent == "second from A" && i.DisplayName == p[0].Name)
            && items.Any(i => i.Session.peerId == p[1].Id && i.Session.unreadCount == 1));
        var rows = Snap(list.Items);
        var a = rows.First(i => i.Session.peerId == p[0].Id);
        Assert.Equal(p[0].Name, a.DisplayName);
        Assert.False(a.IsTop);
        // lastSendTime is in Unix milliseconds and must fall within the last minute.
        Assert.InRange(a.Session.lastSendTime, DateTimeOffset.UtcNow.AddMinutes(-1).ToUnixTimeMilliseconds(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // The latest conversation comes first.
        Assert.True(Array.FindIndex(rows, i => i.Session.peerId == p[1].Id) < Array.FindIndex(rows, i => i.Session.peerId == p[0].Id));
        // The total is the sum over the rows: 2 from A plus 1 from B gives 3.
        Assert.Equal(3, await Chat.GetTotalUnreadAsync());

        // A group someone adds me to while I am online is fetched with its first message: named in
        // the list and listed by the group list.
        var later = await p[0].SendAsync(HttpMethod.Post, "group/create", new { name = "Later" });
        var gid = later.GetProperty("id").GetInt64();
        await p[0].SendAsync(HttpMethod.Post, "group/invite", new { groupId = gid, friendIds = new[] { me } });
        // The group row shows the name "Later", so the group's info was fetched along with its
        // first message, not just its id.
        await WaitForAsync(list.Items, items => items.Any(i => i.Session.peerId == gid && i.DisplayName == "Later"));
        Assert.Contains(await Chat.LoadGroupsAsync(me), g => g.groupId == gid && g.name == "Later");
        list.Stop();
    }

    [Fact]
    public async Task Search_contacts_groups_and_history_then_open_the_result()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        // A random six-character suffix makes the key unique, so only this fact's group and
        // message match it.
        var key = "kiwi" + Guid.NewGuid().ToString("N")[..6];
        var group = await Chat.CreateGroupWithMembersAsync("Club " + key, new List<long> { p[0].Id });
        await PeerSendsAsync(p[0], me, $"do you like {key}?");
        await WaitForAsync(list.Items, items => items.Any(x => x.Session.peerId == p[0].Id));

        var search = new ChatSearchViewModel();
        search.Search(key);
        await WaitForAsync(search.Rows, r => r.Any(x => x.IsHeader && x.Title == "聊天记录"));
        var rows = Snap(search.Rows);
        // Only the groups and chat-history sections appear, in that order. The peer's name does
        // not contain the key, so there is no contacts section.
        Assert.Equal(new[] { "群聊", "聊天记录" }, rows.Where(r => r.IsHeader).Select(r => r.Title));
        Assert.Contains(rows, r => r.IsResult && r.Type == 1 && r.PeerId == group!.id);
        var hit = rows.Single(r => r.IsResult && r.Type == 0);
        Assert.Equal(p[0].Id, hit.PeerId);

        // Searching the peer's name instead brings up the contacts section with that friend.
        search.Search(p[0].Name);
        await WaitForAsync(search.Rows, r => r.Any(x => x.IsHeader && x.Title == "联系人"));
        Assert.Contains(Snap(search.Rows), r => r.IsResult && r.Type == 0 && r.PeerId == p[0].Id && r.Title == p[0].Name);

        // A click opens the conversation through MainShellPage.OpenChatWith.
        var vm = new ChatViewModel(new ChatRouteKey(hit.RouteKey.PeerId, hit.RouteKey.Type, hit.RouteKey.InitialName ?? "", hit.RouteKey.InitialAvatar));
        await vm.StartAsync();
        Assert.Equal(p[0].Name, vm.PeerName);
        Assert.Contains(Snap(vm.Messages), m => m.Content == $"do you like {key}?");
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Open_a_conversation_read_it_and_load_older_messages()
    {
        var (me, p) = await SignInWithFriendsAsync();
        // The peer sends 60 messages, more than one page.
        for (var i = 0; i < 60; i++) await PeerSendsAsync(p[0], me, $"m{i}");
        var list = await OpenChatListAsync();
        await WaitForAsync(list.Items, items => items.Any(x => x.Session.peerId == p[0].Id && x.Session.unreadCount == 60));

        var vm = await OpenChatAsync(p[0].Id);
        // The first page holds 50 of the 60, m10 to m59, and HasMore marks the ten older ones.
        // Opening clears the local unread count, and every message from the peer reaches status 3
        // on the server.
        Assert.Equal(50, Snap(vm.Messages).Length);
        Assert.Equal("m59", Snap(vm.Messages)[^1].Content);
        Assert.True(vm.HasMore);
        Assert.Equal(0, (await Chat.LoadSessionAsync(me, p[0].Id, 0))!.unreadCount);
        Assert.True(Locked(s => s.PrivateMessages.Where(m => m.sendId == p[0].Id && m.recvId == me).All(m => m.status == 3)));

        // One LoadMoreAsync puts m0 to m9 in front of the page, leaving all 60 in order with
        // HasMore false.
        await vm.LoadMoreAsync();
        Assert.Equal(Enumerable.Range(0, 60).Select(i => $"m{i}"), Snap(vm.Messages).Select(m => m.Content));
        Assert.False(vm.HasMore);

        // A new message keeps what was paged in, and the open chat reads it at once.
        var m60 = await PeerSendsAsync(p[0], me, "m60");
        // A count of 61 with m0 still first shows the new message was appended, not the list
        // reloaded to a single page.
        await WaitForAsync(vm.Messages, m => m.Length == 61 && m[0].Content == "m0" && m[^1].Content == "m60");
        await TestEnv.WaitUntilAsync(() => Task.FromResult(Locked(s => s.PrivateMessages.Single(m => m.id == m60).status == 3)));
        Assert.Equal(0, (await Chat.LoadSessionAsync(me, p[0].Id, 0))!.unreadCount);
        vm.Stop();

        // A group conversation: opening it sends the read receipt.
        var group = await Chat.CreateGroupWithMembersAsync("Readers", new List<long> { p[0].Id });
        var sent = await p[0].SendAsync(HttpMethod.Post, "message/group/send", new { groupId = group!.id, content = "group hello", type = 0 });
        // The group receipt is seen on the server as my id in the message's readBy set.
        await WaitForAsync(list.Items, items => items.Any(x => x.Session.peerId == group.id && x.Session.unreadCount == 1));
        var gvm = await OpenChatAsync(group.id, 1);
        Assert.Contains(Snap(gvm.Messages), m => m.Content == "group hello");
        var id = sent.GetProperty("id").GetInt64();
        Assert.True(Locked(s => s.GroupMessages.Single(m => m.id == id).readBy.Contains(me)));
        Assert.Equal(0, (await Chat.LoadSessionAsync(me, group.id, 1))!.unreadCount);
        gvm.Stop();

        // A message that failed to send is not paged in again with the older ones.
        await p[0].SendAsync(HttpMethod.Delete, $"friend/delete/{me}");
        var again = await OpenChatAsync(p[0].Id);
        again.InputText = "unsent";
        await again.SendTextCommand.ExecuteAsync(null);
        await MessageAsync(again, m => m.Content == "unsent" && m.Status == MessageStatus.Failed);
        // Paging in older messages must not bring the failed message in a second time, so it shows
        // exactly once.
        await again.LoadMoreAsync();
        Assert.Single(Snap(again.Messages), m => m.Content == "unsent");
        again.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Receive_live_with_receipts_and_catch_up_after_reconnecting()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();

        // Live: the message is stored and the delivery receipt goes back.
        var live = await PeerSendsAsync(p[0], me, "live one");
        await WaitForAsync(list.Items, items => items.Any(x => x.Session.peerId == p[0].Id && x.Session.lastContent == "live one"));
        // The delivery receipt is observed as the server status reaching 1 before any chat is
        // opened. Opening the chat then moves it to 3.
        await TestEnv.WaitUntilAsync(() => Task.FromResult(Locked(s => s.PrivateMessages.Single(m => m.id == live).status == 1)));

        // My message shows read once the peer reads it.
        var vm = await OpenChatAsync(p[0].Id);
        Assert.Equal(3, Locked(s => s.PrivateMessages.Single(m => m.id == live).status));
        vm.InputText = "did you get it?";
        await vm.SendTextCommand.ExecuteAsync(null);
        // The peer marks my messages read through the HTTP API, and my view follows with
        // MessageStatus.Read.
        await p[0].SendAsync(HttpMethod.Put, $"message/private/readed?friendId={me}");
        await MessageAsync(vm, m => m.Content == "did you get it?" && m.Status == MessageStatus.Read);

        // The server drops the socket; what is sent meanwhile arrives after the reconnect.
        await TestEnv.Server.CloseSocketsAsync(c => c.userId == me);
        await TestEnv.WaitUntilAsync(() => Task.FromResult(!WsClient.Shared.IsAuthenticatedNow));
        await PeerSendsAsync(p[0], me, "while you were away");
        await MessageAsync(vm, m => m.Content == "while you were away");
        Assert.True(WsClient.Shared.IsAuthenticatedNow);

        // A long text arrives over the socket in several pieces and still reads whole.
        var longText = new string('中', 20000);
        await PeerSendsAsync(p[0], me, longText);
        await MessageAsync(vm, m => m.Content == longText);
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Send_text_to_a_friend_and_to_a_group()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        var vm = await OpenChatAsync(p[0].Id);
        // The input is trimmed before sending and cleared afterwards: "  hi there  " goes out as
        // "hi there".
        vm.InputText = "  hi there  ";
        await vm.SendTextCommand.ExecuteAsync(null);
        Assert.Equal("", vm.InputText);
        var mine = await MessageAsync(vm, m => m.Content == "hi there" && m.Id > 0);
        Assert.Equal(MessageStatus.Sent, mine.Status);
        Assert.True(mine.IsSelf);
        // The peer reads its offline inbox from id 0 to confirm the server stored the text with me
        // as sender.
        var inbox = await p[0].SendAsync(HttpMethod.Get, "message/private/loadOfflineMessage?minId=0");
        Assert.Contains(inbox.EnumerateArray(), m => m.GetProperty("content").GetString() == "hi there" && m.GetProperty("sendId").GetInt64() == me);
        vm.Stop();

        var group = await Chat.CreateGroupWithMembersAsync("Talk", new List<long> { p[0].Id });
        var gvm = await OpenChatAsync(group!.id, 1);
        gvm.InputText = "hello group";
        await gvm.SendTextCommand.ExecuteAsync(null);
        await MessageAsync(gvm, m => m.Content == "hello group" && m.Id > 0);
        var groupInbox = await p[0].SendAsync(HttpMethod.Get, "message/group/loadOfflineMessage?minId=0");
        Assert.Contains(groupInbox.EnumerateArray(), m => m.GetProperty("content").GetString() == "hello group");
        await WaitForAsync(list.Items, items => items.Any(x => x.Session.peerId == group.id && x.Session.lastContent == "hello group"));
        gvm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Quote_a_message_in_a_reply()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        var qid = await PeerSendsAsync(p[0], me, "lunch at noon?");
        var vm = await OpenChatAsync(p[0].Id);
        var question = await MessageAsync(vm, m => m.Id == qid);

        // Sending clears Quoting. The reply carries the quoted id and text, and the server keeps
        // the quote id too.
        vm.SetQuote(question);
        vm.InputText = "yes";
        await vm.SendTextCommand.ExecuteAsync(null);
        Assert.Null(vm.Quoting);
        var reply = await MessageAsync(vm, m => m.Content == "yes" && m.Id > 0);
        Assert.Equal(qid, reply.QuoteId);
        Assert.Equal("lunch at noon?", reply.QuoteContent);
        Assert.Equal(qid, Locked(s => s.PrivateMessages.Single(m => m.id == reply.Id).quote!.id));
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Send_a_picture_and_view_the_pictures_full_screen()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        var vm = await OpenChatAsync(p[0].Id);
        // A 4×3 image at four bytes per pixel needs 48 bytes of pixel data, all zero here.
        var png = Png.Encode(4, 3, new byte[4 * 3 * 4]);
        var path = TempFile("photo.png", png);

        // The path, bytes and size are passed together. The message content records the uploaded
        // origin URL on the test server and the 4×3 size.
        await vm.SendImageAsync(path, png, 4, 3);
        var sent = await MessageAsync(vm, m => m.Type == MessageType.Image && m.Id > 0);
        var img = ContentJson.Parse<ImageContent>(sent.Content)!;
        Assert.StartsWith(TestEnv.BaseUrl, img.originUrl);
        Assert.Equal((4, 3), (img.width, img.height));

        // The peer's picture arrives too; the gallery flips through both, each served in full.
        var theirs = Png.Encode(2, 2, Enumerable.Repeat((byte)200, 16).ToArray());
        // The peer's picture is stored straight into the server's file store, and that URL serves
        // as both the full image and the thumbnail.
        var url = TestEnv.Server.SaveFile(theirs, "p.png", "image/png");
        await PeerSendsAsync(p[0], me, ContentJson.ToJsonString(new ImageContent { originUrl = url, thumbUrl = url, width = 2, height = 2 }), MessageType.Image);
        // The gallery follows message order, mine first and theirs second, and each URL must
        // download the exact bytes that were sent.
        await WaitForAsync(vm.Messages, m => m.Count(x => x.Type == MessageType.Image) == 2);
        var gallery = Snap(vm.Messages).Where(m => m.Type == MessageType.Image).Select(m => ContentJson.Parse<ImageContent>(m.Content)!.originUrl!).ToList();
        Assert.Equal(png, await DownloadAsync(gallery[0]));
        Assert.Equal(theirs, await DownloadAsync(gallery[1]));
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Send_a_video_and_a_file()
    {
        var (_, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        var vm = await OpenChatAsync(p[0].Id);
        // 3000 bytes counting 0 to 255 over and over, so the download comparison catches
        // truncation or reordering.
        var clip = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        var doc = System.Text.Encoding.UTF8.GetBytes("minutes of the meeting");

        // As ChatPage does: a video goes by path only; a file with its name, size and type.
        await vm.SendVideoAsync(TempFile("clip.mp4", clip));
        var docPath = TempFile("notes.txt", doc);
        await vm.SendFileAsync(localFilePath: docPath, displayName: "notes.txt", fileSize: doc.Length, mime: "text/plain");

        var video = ContentJson.Parse<VideoContent>((await MessageAsync(vm, m => m.Type == MessageType.Video && m.Id > 0)).Content)!;
        Assert.Equal(clip.Length, video.originSize);
        Assert.Equal(clip, await DownloadAsync(video.videoUrl!));
        var file = ContentJson.Parse<FileContent>((await MessageAsync(vm, m => m.Type == MessageType.File && m.Id > 0)).Content)!;
        Assert.Equal(("notes.txt", (long)doc.Length), (file.name, file.size));
        Assert.Equal(doc, await DownloadAsync(file.url!));
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Send_stickers_to_a_friend_and_a_group()
    {
        var (_, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        var vm = await OpenChatAsync(p[0].Id);
        // Stickers are sent by built-in id, and the received id must resolve to a local asset.
        await vm.SendStickerAsync(new StickerContent { id = "thumbs_up" });
        var st = ContentJson.Parse<StickerContent>((await MessageAsync(vm, m => m.Type == MessageType.Sticker && m.Id > 0)).Content)!;
        Assert.NotNull(BuiltinStickers.LocalAssetPath(st.id));
        vm.Stop();

        var group = await Chat.CreateGroupWithMembersAsync("Fun", new List<long> { p[0].Id });
        var gvm = await OpenChatAsync(group!.id, 1);
        await gvm.SendStickerAsync(new StickerContent { id = "clap" });
        await MessageAsync(gvm, m => m.Type == MessageType.Sticker && m.Id > 0);
        Assert.Contains(Locked(s => s.GroupMessages.Where(m => m.groupId == group.id).Select(m => m.type).ToList()), t => t == MessageType.Sticker);
        gvm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Send_an_app_card_to_a_friend()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        var vm = await OpenChatAsync(p[0].Id);
        // The app list is loaded first, and the first visible app with a non-zero type is used.
        await AppStore.Shared.ReloadAsync();
        var app = AppStore.Shared.VisibleApps.First(a => a.type != 0);

        await vm.SendAppCardAsync(app);
        var card = ContentJson.Parse<AppVo>((await MessageAsync(vm, m => m.Type == MessageType.UserAppCard && m.Id > 0)).Content)!;
        Assert.Equal(app.id, card.id);
        Assert.NotNull(card.ResolvedURL);
        var misc = (MiscState)TestEnv.Server.Items["misc"];
        // Sending the card records a grant on the server keyed by sender, receiver and app id.
        Assert.True(Locked(_ => misc.AppGrants.Contains((me, p[0].Id, app.id!.Value))));
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Send_a_transfer_card_only_with_money_in_the_wallet()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        await AppStore.Shared.ReloadAsync();
        Assert.True(AppStore.Shared.HasWallet);
        var vm = await OpenChatAsync(p[0].Id);

        // With no balance the transfer is refused: ErrorMessage is set and no card appears.
        await vm.SendTransferAsync(12.5m, "lunch");
        Assert.NotNull(vm.ErrorMessage);
        Assert.DoesNotContain(Snap(vm.Messages), m => m.Type == MessageType.UserTransferCard);

        // After a credit of 20, the same 12.5 transfer goes through and leaves 20 − 12.5 = 7.5.
        WalletEndpoints.Credit(TestEnv.Server, me, 20m);
        // The error is cleared first, so a leftover message from the refused attempt cannot be
        // mistaken for a new one.
        vm.ErrorMessage = null;
        await vm.SendTransferAsync(12.5m, "lunch");
        var card = ContentJson.Parse<TransferCardContent>((await MessageAsync(vm, m => m.Type == MessageType.UserTransferCard && m.Id > 0)).Content)!;
        Assert.Equal((12.5m, "lunch", p[0].Id), (card.amount, card.remark, card.toUserId));
        var wallet = (WalletState)TestEnv.Server.Items["wallet"];
        Assert.Equal(7.5m, Locked(_ => wallet.Balances[me]));
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Play_a_received_voice_message_then_translate_text_and_transcribe_the_voice()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        // 500 patterned bytes saved as an m4a file. The bubble's URL must return them unchanged.
        var audio = Enumerable.Range(0, 500).Select(i => (byte)(i * 7)).ToArray();
        var url = TestEnv.Server.SaveFile(audio, "v.m4a", "audio/mp4");
        await PeerSendsAsync(p[0], me, ContentJson.ToJsonString(new VoiceContent { duration = 3, url = url }), MessageType.Voice);
        await PeerSendsAsync(p[0], me, "Good morning everyone");
        var vm = await OpenChatAsync(p[0].Id);

        // The voice bubble hands its url to the player, which streams it.
        var voice = await MessageAsync(vm, m => m.Type == MessageType.Voice);
        Assert.Equal(audio, await DownloadAsync(ContentJson.Parse<VoiceContent>(voice.Content)!.url!));

        var text = await MessageAsync(vm, m => m.Content == "Good morning everyone");
        Assert.True(vm.CanTranslate(text));
        // The test server's translation prefixes the target language code in brackets. The result
        // is also saved on the local message, and a second toggle removes it.
        await vm.ToggleTranslateAsync(text);
        var target = TranslationManager.TargetLanguageCode;
        await MessageAsync(vm, m => m.Id == text.Id && m.TranslatedContent == $"[{target}] Good morning everyone");
        Assert.Equal($"[{target}] Good morning everyone", (await Chat.LoadRecentMessagesAsync(me, p[0].Id)).Single(m => m.id == text.Id).translatedContent);
        // UiMessage is a record, so the updated copy is read back from the collection before
        // toggling again.
        await vm.ToggleTranslateAsync(Snap(vm.Messages).Single(m => m.Id == text.Id));
        await MessageAsync(vm, m => m.Id == text.Id && m.TranslatedContent == null);

        Assert.True(vm.CanTranscribe(voice));
        // The transcript is written into TranslatedContent and begins with the voice length of 3
        // seconds.
        await vm.TranscribeVoiceAsync(voice);
        var transcript = (await MessageAsync(vm, m => m.Id == voice.Id && m.TranslatedContent != null)).TranslatedContent!;
        Assert.StartsWith("语音消息（3 秒）", transcript);
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Forward_one_message_and_a_selection()
    {
        var (me, p) = await SignInWithFriendsAsync(2);
        var list = await OpenChatListAsync();
        var group = await Chat.CreateGroupWithMembersAsync("Fwd", new List<long> { p[0].Id, p[1].Id });
        await PeerSendsAsync(p[0], me, "one");
        await PeerSendsAsync(p[0], me, "two");
        var vm = await OpenChatAsync(p[0].Id);
        var one = await MessageAsync(vm, m => m.Content == "one");
        var two = await MessageAsync(vm, m => m.Content == "two");

        Assert.True(vm.CanForward(one));
        // Forwarding one message posts it as my own private message to the second peer.
        await vm.ForwardAsync(one, p[1].Id, 0);
        Assert.True(Locked(s => s.PrivateMessages.Any(m => m.sendId == me && m.recvId == p[1].Id && m.content == "one")));

        // EnterSelectionMode selects "two" and ToggleSelection adds "one", so two are selected.
        // Forwarding them to the group leaves selection mode and posts both texts in chat order.
        vm.EnterSelectionMode(two);
        vm.ToggleSelection(one);
        Assert.Equal(2, vm.SelectedCount);
        await vm.ForwardSelectedAsync(group!.id, 1);
        Assert.False(vm.IsSelectionMode);
        Assert.Equal(new[] { "one", "two" },
            Locked(s => s.GroupMessages.Where(m => m.groupId == group.id && m.sendId == me && m.type == MessageType.Text).Select(m => m.content).ToList()));

        // A friend who has removed me refuses: both forwards fail for the page to report.
        await p[1].SendAsync(HttpMethod.Delete, $"friend/delete/{me}");
        await Assert.ThrowsAnyAsync<Exception>(() => vm.ForwardAsync(one, p[1].Id, 0));
        // Selection mode is entered again because the successful forward closed it.
        vm.EnterSelectionMode(two);
        await Assert.ThrowsAnyAsync<Exception>(() => vm.ForwardSelectedAsync(p[1].Id, 0));
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Delete_messages_on_this_computer()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        // Of three messages, one is deleted singly and one by selection, leaving only "c".
        // Deletion is local, so the server still holds all three.
        foreach (var t in new[] { "a", "b", "c" }) await PeerSendsAsync(p[0], me, t);
        var vm = await OpenChatAsync(p[0].Id);
        await WaitForAsync(vm.Messages, m => m.Length == 3);

        await vm.DeleteLocalAsync(Snap(vm.Messages).First(m => m.Content == "a"));
        vm.EnterSelectionMode(Snap(vm.Messages).First(m => m.Content == "b"));
        await vm.DeleteSelectedAsync();
        await WaitForAsync(vm.Messages, m => m.Select(x => x.Content).SequenceEqual(new[] { "c" }));
        Assert.Single(await Chat.LoadRecentMessagesAsync(me, p[0].Id));
        Assert.Equal(3, Locked(s => s.PrivateMessages.Count(m => m.sendId == p[0].Id && m.recvId == me)));

        // Deleting the newest one takes the chat list's preview with it.
        await vm.DeleteLocalAsync(Snap(vm.Messages).Single());
        Assert.Equal("", (await Chat.LoadSessionAsync(me, p[0].Id, 0))!.lastContent);
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Recall_my_message_in_time_and_see_the_peer_recall_theirs()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        var vm = await OpenChatAsync(p[0].Id);
        vm.InputText = "oops";
        await vm.SendTextCommand.ExecuteAsync(null);
        var mine = await MessageAsync(vm, m => m.Content == "oops" && m.Id > 0);
        // Send times are in milliseconds. Moving the send time back 121 000 ms, just over two
        // minutes, makes recall refused, while the real send time is accepted.
        Assert.False(vm.CanRecall(mine with { SendTime = mine.SendTime - 121_000 }));
        Assert.True(vm.CanRecall(mine));

        await vm.RecallAsync(mine);
        await MessageAsync(vm, m => m.Id == mine.Id && m.Content == "你撤回了一条消息" && m.Status == MessageStatus.Recalled);
        // After the recall, the server's stored status for the message is 2 and the bubble shows
        // the recall notice.
        Assert.Equal(2, Locked(s => s.PrivateMessages.Single(m => m.id == mine.Id).status));

        var theirs = await PeerSendsAsync(p[0], me, "sent by mistake");
        await MessageAsync(vm, m => m.Id == theirs);
        // The peer recalls through HTTP. My view replaces the text with the peer-recall notice,
        // and the list preview follows.
        await p[0].SendAsync(HttpMethod.Delete, $"message/private/recall/{theirs}");
        await MessageAsync(vm, m => m.Id == theirs && m.Content == "对方撤回了一条消息");
        await WaitForAsync(list.Items, items => items.Any(x => x.Session.peerId == p[0].Id && x.Session.lastContent == "对方撤回了一条消息"));
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Copy_a_message_text()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        await PeerSendsAsync(p[0], me, "copy me");
        var vm = await OpenChatAsync(p[0].Id);
        string? clipboard = null;
        // The clipboard hook is swapped for a lambda, so the copied text can be checked without a
        // real clipboard.
        vm.CopyToClipboard = s => clipboard = s;
        var msg = await MessageAsync(vm, m => m.Content == "copy me");

        Assert.True(vm.CanCopy(msg));
        vm.CopyMessage(msg);
        Assert.Equal("copy me", clipboard);
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Open_a_forwarded_history_card_and_a_template_card_link()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        // A merged-history card holding one message from each side. Its content must parse back
        // with both texts in order.
        var merged = new ForwardMergedContent
        {
            title = "Chat history",
            messages = new() { new() { content = "first", sendId = p[0].Id, sendName = p[0].Name, sendTime = 1, type = 0 }, new() { content = "second", sendId = me, sendName = "me", sendTime = 2, type = 0 } },
        };
        await PeerSendsAsync(p[0], me, ContentJson.ToJsonString(merged), MessageType.ForwardMerged);
        // The template card's action URL points at the test server, and downloading it returns a
        // page containing "Notes".
        var template = new AppTemplateContent { title = "Order shipped", action = new() { label = "View", url = TestEnv.BaseUrl + "apps/1" } };
        await PeerSendsAsync(p[0], me, ContentJson.ToJsonString(template), MessageType.AppTemplate);
        var vm = await OpenChatAsync(p[0].Id);

        var card = ContentJson.Parse<ForwardMergedContent>((await MessageAsync(vm, m => m.Type == MessageType.ForwardMerged)).Content)!;
        Assert.Equal("Chat history", card.title);
        Assert.Equal(new[] { "first", "second" }, card.messages!.Select(m => m.content));

        var link = ContentJson.Parse<AppTemplateContent>((await MessageAsync(vm, m => m.Type == MessageType.AppTemplate)).Content)!.action!.url!;
        Assert.StartsWith("http://", link);
        Assert.Contains("Notes", System.Text.Encoding.UTF8.GetString(await DownloadAsync(link)));
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Pin_a_conversation_from_the_chat_menu()
    {
        var (me, p) = await SignInWithFriendsAsync(2);
        var list = await OpenChatListAsync();
        await PeerSendsAsync(p[0], me, "older");
        // The delay makes p[1]'s message newer, so without pinning it is listed first.
        await Task.Delay(5);
        await PeerSendsAsync(p[1], me, "newer");
        await WaitForAsync(list.Items, items => items.Length == 2);

        var vm = await OpenChatAsync(p[0].Id);
        // Pinning moves p[0]'s older conversation to the top as pinned. Toggling again puts p[1]
        // first and leaves p[0] unpinned.
        await vm.ToggleTopCommand.ExecuteAsync(null);
        await TestEnv.WaitUntilAsync(() => Task.FromResult(vm.IsTop));
        await WaitForAsync(list.Items, items => items.Length == 2 && items[0].Session.peerId == p[0].Id && items[0].IsTop);

        await vm.ToggleTopCommand.ExecuteAsync(null);
        await WaitForAsync(list.Items, items => items.Length == 2 && items[0].Session.peerId == p[1].Id && !items[1].IsTop);
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Mute_a_friend_and_a_group_from_the_chat_menu()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        await PeerSendsAsync(p[0], me, "hi");
        var vm = await OpenChatAsync(p[0].Id);
        // Muting sets isDnd on my server-side friend entry for the peer, on the view model and on
        // the list row.
        await vm.ToggleDndCommand.ExecuteAsync(null);
        Assert.True(vm.IsDnd);
        Assert.True(Locked(s => s.Friends[me][p[0].Id].isDnd));
        await WaitForAsync(list.Items, items => items.Any(x => x.Session.peerId == p[0].Id && x.IsDnd));
        vm.Stop();

        var group = await Chat.CreateGroupWithMembersAsync("Quiet", new List<long> { p[0].Id });
        var gvm = await OpenChatAsync(group!.id, 1);
        await gvm.ToggleDndCommand.ExecuteAsync(null);
        // For a group, the mute is kept on my member entry in the server's group.
        Assert.True(Locked(s => s.Groups[group.id].members[me].isDnd));
        gvm.Stop();
        // Opened again, the chat (and the list) know it is muted.
        var again = await OpenChatAsync(group.id, 1);
        Assert.True(again.IsDnd);
        await WaitForAsync(list.Items, items => items.Any(x => x.Session.peerId == group.id && x.IsDnd));
        again.Stop();
        list.Stop();
    }

    [Fact]
    public async Task Clear_a_conversation_history_from_the_chat_menu()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var list = await OpenChatListAsync();
        await PeerSendsAsync(p[0], me, "keep?");
        var vm = await OpenChatAsync(p[0].Id);
        await MessageAsync(vm, m => m.Content == "keep?");

        await vm.ClearMessagesCommand.ExecuteAsync(null);
        await WaitForAsync(vm.Messages, m => m.Length == 0);
        Assert.Equal("", (await Chat.LoadSessionAsync(me, p[0].Id, 0))!.lastContent);
        Assert.True(Locked(s => s.PrivateMessages.Any(m => m.content == "keep?")));
        vm.Stop();
        list.Stop();
    }

    [Fact]
    public async Task The_last_chat_menu_item_leaves_the_group_or_deletes_the_conversation()
    {
        var (me, p) = await SignInWithFriendsAsync();
        var owner = p[0];
        // The peer owns the group, invites me, and sends both a group and a private message before
        // the list opens, so both arrive through the initial sync.
        var created = await owner.SendAsync(HttpMethod.Post, "group/create", new { name = "Leavers" });
        var gid = created.GetProperty("id").GetInt64();
        await owner.SendAsync(HttpMethod.Post, "group/invite", new { groupId = gid, friendIds = new[] { me } });
        await owner.SendAsync(HttpMethod.Post, "message/group/send", new { groupId = gid, content = "welcome", type = 0 });
        await PeerSendsAsync(owner, me, "private hello");
        var list = await OpenChatListAsync();
        Assert.NotNull(await Chat.LoadGroupAsync(me, gid));
        await WaitForAsync(list.Items, items => items.Any(x => x.Session.peerId == gid) && items.Any(x => x.Session.peerId == owner.Id));

        // As ChatPage.OnLeave does after the confirmation.
        var gvm = await OpenChatAsync(gid, 1);
        // QuitGroupAsync marks me as quit on the server and removes the group from the local
        // store.
        Assert.True(await Chat.QuitGroupAsync(gid));
        gvm.Stop();
        Assert.True(Locked(s => s.Groups[gid].members[me].quit));
        Assert.Null(await Chat.LoadGroupAsync(me, gid));

        var vm = await OpenChatAsync(owner.Id);
        // Deleting the private conversation mirrors the menu: clear its messages, then delete the
        // session. Both rows must then leave the list.
        await vm.ClearMessagesCommand.ExecuteAsync(null);
        await Chat.DeleteSessionAsync(owner.Id, 0);
        vm.Stop();
        await WaitForAsync(list.Items, items => !items.Any(x => x.Session.peerId == gid || x.Session.peerId == owner.Id));
        list.Stop();
    }
}
