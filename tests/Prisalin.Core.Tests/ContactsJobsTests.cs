/*
 * Tests contacts work: the friend list, profile cards, friend requests, the blacklist and reports,
 * through the contacts view models and FriendApi. Every test signs in a new user and makes peers
 * through Peer, and each peer acts on the server over REST. Results are checked both in view model
 * state and in TestEnv.Server's collections, which are read under Gate. Most view models load in
 * the background after Start, so the tests wait on their properties and Stop them when done.
 */
using Prisalin.Core.Data;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;
using PrisalinServer;

namespace Prisalin.Core.Tests;

/// <summary>Contacts: friends list, profile card, friend requests, blacklist and reports, through the contacts view models.</summary>
public class ContactsJobsTests
{
    /// <summary>The peer applies and, with manual approval off on my side, the stand-in makes us friends at once.</summary>
    private static async Task<Peer> FriendAsync(string prefix = "pal")
    {
        var peer = await Peer.CreateAsync(prefix);
        // source = 1 is sent with the application; friendId is the signed-in user from TokenStore.
        await peer.SendAsync(HttpMethod.Post, "friend/request/apply", new { friendId = TokenStore.Shared.UserId(), source = 1 });
        return peer;
    }

    private static async Task<ContactDetailViewModel> OpenCardAsync(long userId)
    {
        // Start loads in the background; the card is returned only once it is Loaded and has a
        // FallbackUser.
        var vm = new ContactDetailViewModel(userId);
        vm.Start();
        await TestEnv.WaitUntilAsync(() => Task.FromResult(vm.Loaded && vm.FallbackUser != null));
        return vm;
    }

    [Fact]
    public async Task Browse_friends_A_to_Z_with_the_local_filter_and_the_pending_badge()
    {
        await TestEnv.SignInNewUserAsync();
        // The shell opens the chat list first; friends made after that show when Contacts is first opened.
        var list = new ChatListViewModel();
        await list.StartAsync();
        await ChatRepository.Shared.AwaitInitialSyncAsync();
        var zoe = await FriendAsync("zoe");
        var amy = await FriendAsync("amy");
        // With manual approval on, the "asker" application stays pending, which gives the
        // PendingReceivedCount of 1.
        await FriendApi.SetManualApproveAsync(ApiClient.Shared, true);
        await (await Peer.CreateAsync("asker")).SendAsync(HttpMethod.Post, "friend/request/apply", new { friendId = TokenStore.Shared.UserId(), source = 1 });

        var vm = new ContactsViewModel();
        vm.Start();
        await TestEnv.WaitUntilAsync(() => Task.FromResult(vm.Sections.Sum(s => s.Friends.Count) == 2 && vm.PendingReceivedCount == 1));
        vm.Stop();
        list.Stop();

        // The expected letters and order rely on each peer's display name beginning with its
        // prefix, "amy" and "zoe".
        Assert.Equal(new[] { "A", "Z" }, vm.Sections.Select(s => s.Letter));
        Assert.Equal(new[] { amy.Name, zoe.Name }, vm.Sections.SelectMany(s => s.Friends).Select(f => f.displayName));
        // ContactsPage's filter: substring on the display name, regrouped.
        var filtered = ContactGrouping.GroupFriendsByLetter(vm.Sections.SelectMany(s => s.Friends)
            .Where(f => f.displayName.ToLowerInvariant().Contains("zoe")).ToList());
        Assert.Equal(zoe.Id, Assert.Single(Assert.Single(filtered).Friends).friendId);
    }

    [Fact]
    public async Task Open_a_profile_card_with_the_friend_row_user_info_and_blacklist_state()
    {
        var me = await TestEnv.SignInNewUserAsync();
        var peer = await FriendAsync();
        await peer.SendAsync(HttpMethod.Put, "user/update", new { nickName = peer.Name, signature = "hello there", sex = 2, companyName = "Acme" });
        lock (TestEnv.Server.Gate) TestEnv.Server.Blacklists[me] = new() { peer.Id };
        await FriendRepository.Shared.SyncAsync();
        var row = (await FriendRepository.Shared.LoadFriendsAsync(me)).Single();

        // The card gets the cached friend row up front, and the blacklist state and user info
        // arrive when it loads.
        var vm = new ContactDetailViewModel(peer.Id, row);
        vm.Start();
        await TestEnv.WaitUntilAsync(() => Task.FromResult(vm.FallbackUser != null && vm.IsBlocked));
        vm.Stop();

        Assert.Equal(peer.Name, vm.DisplayName);
        Assert.Equal("hello there", vm.SignatureText);
        // sex = 2 from the profile update above maps to this SexText.
        Assert.Equal("女", vm.SexText);
        Assert.Equal("Acme", vm.CompanyText);
        Assert.False(vm.IsStranger);
        Assert.False(vm.IsSelf);
    }

    [Fact]
    public async Task Manage_a_friend_remark_mute_pin_clear_history_and_delete()
    {
        var me = await TestEnv.SignInNewUserAsync();
        var peer = await FriendAsync();
        await FriendRepository.Shared.SyncAsync();
        var vm = await OpenCardAsync(peer.Id);
        Assert.NotNull(vm.Friend);

        await ChatRepository.Shared.SendTextAsync(peer.Id, "before clearing");
        // The remark's surrounding spaces are trimmed: " Buddy " is shown and stored on the server
        // as "Buddy".
        await vm.SetRemarkCommand.ExecuteAsync(" Buddy ");
        await vm.SetDndCommand.ExecuteAsync(true);
        await vm.SetTopCommand.ExecuteAsync(true);
        await TestEnv.WaitUntilAsync(() => Task.FromResult(vm.DisplayName == "Buddy" && vm.IsDnd && vm.IsTop));
        // The card's pin reaches the chat list, which orders by the session's pin.
        Assert.True((await ChatRepository.Shared.LoadSessionsAsync(me)).Single(s => s.peerId == peer.Id).isTop);
        // The remark replaces DisplayName, while OriginNickName keeps the peer's own nickname.
        Assert.Equal(peer.Name, vm.OriginNickName);
        lock (TestEnv.Server.Gate)
        {
            var link = TestEnv.Server.Friends[me][peer.Id];
            Assert.Equal(("Buddy", true, true), (link.remarkNickName, link.isDnd, link.isTop));
        }

        Assert.NotEmpty(await ChatRepository.Shared.LoadRecentMessagesAsync(me, peer.Id));
        // Clearing history empties the local messages that were just loaded.
        await vm.ClearHistoryCommand.ExecuteAsync(null);
        Assert.Empty(await ChatRepository.Shared.LoadRecentMessagesAsync(me, peer.Id));

        // Deleting dismisses the card and removes both the server link and the local row; the card
        // then turns to the stranger state.
        await vm.DeleteFriendCommand.ExecuteAsync(null);
        Assert.Null(vm.ErrorMessage);
        Assert.True(vm.Dismissed);
        Assert.False(TestEnv.Server.AreFriends(me, peer.Id));
        Assert.Null(await FriendRepository.Shared.FindOneAsync(me, peer.Id));
        await TestEnv.WaitUntilAsync(() => Task.FromResult(vm.IsStranger));
        vm.Stop();
    }

    [Fact]
    public async Task Start_a_chat_and_a_call_from_the_profile_card()
    {
        var me = await TestEnv.SignInNewUserAsync();
        var peer = await FriendAsync();
        await FriendRepository.Shared.SyncAsync();
        var card = await OpenCardAsync(peer.Id);
        // The card is stopped, but its DisplayName and DisplayAvatar stay readable for opening the
        // chat and the call.
        card.Stop();

        // "Send message" → MainShell.OpenChatWith(t.PeerId, 0, t.DisplayName, t.AvatarUrl) → ChatPage.
        var chat = new ChatViewModel(new ChatRouteKey(peer.Id, 0, card.DisplayName, card.DisplayAvatar));
        await chat.StartAsync();
        chat.InputText = "hi from the card";
        await chat.SendTextCommand.ExecuteAsync(null);
        chat.Stop();
        Assert.Equal(peer.Name, chat.PeerName);
        lock (TestEnv.Server.Gate)
            Assert.Contains(TestEnv.Server.PrivateMessages, m => m.sendId == me && m.recvId == peer.Id && m.content.Contains("hi from the card"));

        // "Voice" → MainShell.StartCallWith → CallManager.StartCall.
        CallManager.Shared.StartCall(peer.Id, card.DisplayName, card.DisplayAvatar, "voice");
        // Only the server's call record shows that StartCall went out, and its removal after
        // CancelCall shows the cancel went out too.
        await TestEnv.WaitUntilAsync(() => { lock (TestEnv.Server.Gate) return Task.FromResult(TestEnv.Server.CallBetween(me, peer.Id) != null); });
        CallManager.Shared.CancelCall();
        await TestEnv.WaitUntilAsync(() => { lock (TestEnv.Server.Gate) return Task.FromResult(TestEnv.Server.CallBetween(me, peer.Id) == null); });
    }

    [Fact]
    public async Task Find_people_by_name_and_send_a_friend_request()
    {
        var me = await TestEnv.SignInNewUserAsync();
        var peer = await Peer.CreateAsync("found");
        // With manual approval on, my application stays pending, which is why its status is
        // Pending below.
        await peer.SendAsync(HttpMethod.Put, "user/manualApprove?enabled=true");

        var vm = new AddFriendViewModel();
        vm.Start();
        // Setting Query starts a search without an explicit command; the wait covers its result.
        vm.Query = peer.Name;
        await TestEnv.WaitUntilAsync(() => Task.FromResult(vm.Results.Any(u => u.id == peer.Id)));
        // The remark " it's me " is trimmed before it is stored, as the Pending request below
        // shows.
        await vm.ApplyCommand.ExecuteAsync(new AddFriendViewModel.ApplyParams(peer.Id, " it's me "));

        Assert.Null(vm.ErrorMessage);
        Assert.Equal("申请已发送", vm.Toast);
        Assert.Contains(peer.Id, vm.AppliedIds);
        var sent = Assert.Single(FriendRequestRepository.Shared.Current, r => r.recvId == peer.Id);
        Assert.Equal((FriendRequestStatus.Pending, "it's me"), (sent.status, sent.remark));

        // Searching for myself finds nobody: I am left out of my own results.
        vm.Query = TestEnv.Server.FindUser(me)!.userName;
        await vm.SearchNowCommand.ExecuteAsync(null);
        Assert.Empty(vm.Results);
    }

    [Fact]
    public async Task Find_a_person_from_a_QR_code_user_id()
    {
        await TestEnv.SignInNewUserAsync();
        var peer = await Peer.CreateAsync("qr");

        // AddFriendPage: QrImageDecoder.ParseTarget("prisalin://user/{id}") gives the id, then user/find.
        var user = await FriendApi.FindUserAsync(ApiClient.Shared, peer.Id);
        Assert.Equal((peer.Id, peer.Name), (user!.id, user.nickName));
        // No user exists with id long.MaxValue, so the lookup throws ApiException rather than
        // returning null.
        await Assert.ThrowsAsync<ApiException>(() => FriendApi.FindUserAsync(ApiClient.Shared, long.MaxValue));
    }

    [Fact]
    public async Task Send_a_friend_request_from_a_strangers_profile()
    {
        var me = await TestEnv.SignInNewUserAsync();
        var peer = await Peer.CreateAsync("stranger");
        // The stranger requires approval, so my application stays on the server with status 1.
        await peer.SendAsync(HttpMethod.Put, "user/manualApprove?enabled=true");

        var vm = await OpenCardAsync(peer.Id);
        Assert.True(vm.IsStranger);
        await vm.ApplyFriendCommand.ExecuteAsync(null);
        vm.Stop();

        Assert.Null(vm.ErrorMessage);
        Assert.True(vm.Applied);
        lock (TestEnv.Server.Gate)
            Assert.Contains(TestEnv.Server.FriendRequests, r => r.sendId == me && r.recvId == peer.Id && r.status == 1);
    }

    [Fact]
    public async Task Approve_reject_and_withdraw_friend_requests_and_the_new_friend_shows()
    {
        var me = await TestEnv.SignInNewUserAsync();
        // My manual approval keeps the keep and drop applications pending; busy requires approval
        // too, so my own application to them is pending as well. That gives three items, two of
        // them received.
        await FriendApi.SetManualApproveAsync(ApiClient.Shared, true);
        var (keep, drop, busy) = (await Peer.CreateAsync("keep"), await Peer.CreateAsync("drop"), await Peer.CreateAsync("busy"));
        await keep.SendAsync(HttpMethod.Post, "friend/request/apply", new { friendId = me, source = 1 });
        await drop.SendAsync(HttpMethod.Post, "friend/request/apply", new { friendId = me, source = 1 });
        await busy.SendAsync(HttpMethod.Put, "user/manualApprove?enabled=true");
        Assert.True(await FriendRequestRepository.Shared.ApplyAsync(busy.Id));

        var contacts = new ContactsViewModel();
        contacts.Start();
        var vm = new NewFriendsViewModel();
        vm.Start();
        await TestEnv.WaitUntilAsync(() => Task.FromResult(vm.Items.Count == 3 && contacts.PendingReceivedCount == 2 && !contacts.IsLoading));
        NewFriendsItem Of(Peer p) => vm.Items.Single(i => (i.IsReceived ? i.Request.sendNickName : i.Request.recvNickName) == p.Name);

        Assert.False(Of(busy).IsReceived);
        await vm.ApproveCommand.ExecuteAsync(Of(keep).Id);
        await vm.RejectCommand.ExecuteAsync(Of(drop).Id);
        // Withdrawing my request to busy removes it from the list, leaving two items and no
        // pending received requests.
        await vm.RecallCommand.ExecuteAsync(Of(busy).Id);
        // The new friend shows in the list at once, within the friend-list sync cooldown.
        await TestEnv.WaitUntilAsync(() => Task.FromResult(contacts.Sections.SelectMany(s => s.Friends).Any(f => f.friendId == keep.Id)));
        await TestEnv.WaitUntilAsync(() => Task.FromResult(vm.Items.Count == 2 && contacts.PendingReceivedCount == 0));
        vm.Stop();
        // Someone who needs no approval is a friend at once and shows without a refresh.
        var easy = await Peer.CreateAsync("easy");
        // This peer needs no approval, so ApplyAsync makes us friends at once, and Contacts shows
        // them without a refresh.
        Assert.True(await FriendRequestRepository.Shared.ApplyAsync(easy.Id));
        await TestEnv.WaitUntilAsync(() => Task.FromResult(contacts.Sections.SelectMany(s => s.Friends).Any(f => f.friendId == easy.Id)));
        contacts.Stop();

        Assert.Null(vm.ErrorMessage);
        // The items are read after Stop and still carry the statuses the approve and reject
        // commands set.
        Assert.Equal(FriendRequestStatus.Approved, Of(keep).Request.status);
        Assert.Equal(FriendRequestStatus.Rejected, Of(drop).Request.status);
        Assert.True(TestEnv.Server.AreFriends(me, keep.Id));
        Assert.False(TestEnv.Server.AreFriends(me, drop.Id));
    }

    [Fact]
    public async Task Block_and_unblock_from_the_profile_and_from_the_settings_blacklist()
    {
        var me = await TestEnv.SignInNewUserAsync();
        var peer = await FriendAsync();
        await FriendRepository.Shared.SyncAsync();
        var vm = await OpenCardAsync(peer.Id);

        await vm.ToggleBlockCommand.ExecuteAsync(null);
        Assert.True(vm.IsBlocked);
        Assert.Equal("已加入黑名单", vm.ToastMessage);
        Assert.True(TestEnv.Server.IsBlocked(me, peer.Id));
        await vm.ToggleBlockCommand.ExecuteAsync(null);
        Assert.False(vm.IsBlocked);
        Assert.False(TestEnv.Server.IsBlocked(me, peer.Id));
        // The third toggle blocks the peer again, so the settings blacklist below has exactly this
        // one id.
        await vm.ToggleBlockCommand.ExecuteAsync(null);
        vm.Stop();

        // Settings → Message notifications → Blacklist: the list, the name of each row, Remove.
        Assert.Equal(new[] { peer.Id }, await FriendApi.ListBlacklistIdsAsync(ApiClient.Shared));
        Assert.Equal(peer.Name, (await FriendApi.FindFriendAsync(ApiClient.Shared, peer.Id))!.nickName);
        await FriendApi.RemoveFromBlacklistAsync(ApiClient.Shared, peer.Id);
        Assert.Empty((await FriendApi.ListBlacklistIdsAsync(ApiClient.Shared))!);

        // The profile opened again reconciles with the server.
        var again = new ContactDetailViewModel(peer.Id);
        again.Start();
        await TestEnv.WaitUntilAsync(() => Task.FromResult(again.Loaded && !again.IsBlocked));
        again.Stop();
    }

    [Fact]
    public async Task Report_a_person_with_a_reason_text_and_an_image()
    {
        var me = await TestEnv.SignInNewUserAsync();
        var peer = await Peer.CreateAsync("bad");

        // ReportDialog.OnPrimaryClick: upload each image, then complaint/initiate.
        var png = Png.Encode(2, 3, new byte[2 * 3 * 4]);
        var uploaded = await FriendApi.UploadImageAsync(ApiClient.Shared, png, "proof.png", "image/png");
        await ComplaintApi.SubmitComplaintAsync(ApiClient.Shared, new ComplaintRequest
        {
            targetType = (int)ReportTargetType.User, targetId = peer.Id, targetName = peer.Name, type = 2,
            content = $"[好友详情 #{peer.Id}] asks for money", images = new() { ComplaintImageDto.From(uploaded!) },
        });

        var misc = (MiscState)TestEnv.Server.Items["misc"];
        Complaint c;
        lock (TestEnv.Server.Gate) c = Assert.Single(misc.Complaints, x => x.userId == me);
        // ReportTargetType.User arrives on the server as targetType 1, along with the peer's id,
        // name and the type 2 sent.
        Assert.Equal((1, peer.Id, 2, peer.Name), (c.targetType, c.targetId, c.type, c.targetName));
        // The complaint holds the uploaded image's originUrl as its only image.
        Assert.Equal(uploaded!.originUrl, Assert.Single(c.imageUrls));
        Assert.Equal((2, 3), (uploaded.width, uploaded.height));
    }
}
