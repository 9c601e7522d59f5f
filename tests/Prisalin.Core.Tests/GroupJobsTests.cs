/*
 * Drives the group pages' view models against the test server. Each test signs in a fresh user and
 * makes two peers its friends, then acts through NewGroupViewModel, GroupInfoViewModel,
 * ChatViewModel or the shared ChatRepository. Results are checked in three places: the local
 * repository, each peer's server-side group list, and the server's own state. Changes arrive
 * asynchronously, so any check that depends on sync polls with TestEnv.WaitUntilAsync instead of
 * asserting at once. View models are started before use and stopped at the end of each test.
 */
using System.Text.Json;
using Prisalin.Core.Data;
using Prisalin.Core.ViewModels;

namespace Prisalin.Core.Tests;

/// <summary>Group list, creating a group and the group info page, through the view models the group pages use.</summary>
public class GroupJobsTests
{
    /// <summary>
    /// Every access returns the one ChatRepository.Shared instance, so all tests act on the same
    /// repository. Reads pass the signed-in user's id to pick out that user's records.
    /// </summary>
    private static ChatRepository Chat => ChatRepository.Shared;

    /// <summary>Signs the core in and makes each peer its friend (the peer applies; manual approval is off).</summary>
    private static async Task<(long me, Peer a, Peer b)> SignInWithTwoFriendsAsync()
    {
        var me = await TestEnv.SignInNewUserAsync("grp");
        var a = await Peer.CreateAsync("ma");
        var b = await Peer.CreateAsync("mb");
        // No accept call follows. The later steps that tick these peers in the friend list
        // therefore rely on the apply alone making them friends.
        foreach (var p in new[] { a, b }) await p.SendAsync(HttpMethod.Post, "friend/request/apply", new { friendId = me });
        return (me, a, b);
    }

    /// <summary>NewGroupPage: wait for the friend list, tick the peers, submit.</summary>
    private static async Task<(NewGroupViewModel vm, long? groupId)> PickAndSubmitAsync(NewGroupMode mode, params Peer[] picks)
    {
        var vm = new NewGroupViewModel(mode);
        vm.Start();
        // Waiting until at least two friends are listed makes sure both peers are loaded before
        // their ids are toggled.
        await TestEnv.WaitUntilAsync(() => Task.FromResult(vm.Friends.Count >= 2));
        foreach (var p in picks) vm.Toggle(p.Id);
        // SubmitAsync returns a success flag and a nullable group id. Callers use gid!.Value only
        // after this method has asserted ok.
        var (ok, gid) = await vm.SubmitAsync();
        // Stop runs before the assertion so the view model is stopped even when submission fails;
        // on failure ErrorMessage becomes the assertion's message.
        vm.Stop();
        Assert.True(ok, vm.ErrorMessage);
        return (vm, gid);
    }

    /// <summary>A peer's view of the group, or null when it is not (or no longer) in it.</summary>
    private static async Task<JsonElement?> GroupOfAsync(Peer p, long gid)
    {
        // Reads the group list as this peer sees it on the server. It returns the entry for gid
        // only when that entry is marked neither quit nor dissolved, so a kicked, departed or
        // dissolved membership yields null.
        foreach (var g in (await p.SendAsync(HttpMethod.Get, "group/list")).EnumerateArray())
            if (g.GetProperty("id").GetInt64() == gid && !g.GetProperty("quit").GetBoolean() && !g.GetProperty("dissolve").GetBoolean()) return g;
        return null;
    }

    /// <summary>
    /// Opens the info page and polls until the group has loaded and the member count equals the
    /// expected number. Callers therefore start from a settled page.
    /// </summary>
    private static async Task<GroupInfoViewModel> OpenInfoAsync(long gid, int members)
    {
        var info = new GroupInfoViewModel(gid);
        info.Start();
        await TestEnv.WaitUntilAsync(() => Task.FromResult(info.Group != null && info.MemberCount == members));
        return info;
    }

    [Fact]
    public async Task See_my_groups_and_open_a_group_chat()
    {
        // Here the peer creates the groups and invites the user, so the signed-in user is a plain
        // member and not the owner.
        var (me, owner, _) = await SignInWithTwoFriendsAsync();
        var team = await owner.SendAsync(HttpMethod.Post, "group/create", new { name = "Team" });
        var gone = await owner.SendAsync(HttpMethod.Post, "group/create", new { name = "Gone" });
        foreach (var g in new[] { team, gone })
            await owner.SendAsync(HttpMethod.Post, "group/invite", new { groupId = g.GetProperty("id").GetInt64(), friendIds = new[] { me } });
        // The second group is deleted after the user joins it. Assert.Single below then proves
        // that the deleted group is left out of the local list.
        await owner.SendAsync(HttpMethod.Delete, $"group/{gone.GetProperty("id").GetInt64()}");
        var gid = team.GetProperty("id").GetInt64();

        // GroupListPage.ReloadAsync: start the engine, then read im_group.
        Chat.Start();
        // Polls until the synced records include Team before reading the list again for the
        // assertions.
        await TestEnv.WaitUntilAsync(async () => (await Chat.LoadGroupsAsync(me)).Any(g => g.groupId == gid));
        var groups = await Chat.LoadGroupsAsync(me);
        var rec = Assert.Single(groups);
        Assert.Equal("Team", rec.name);

        // Tapping it: OpenChatWith(groupId, 1, name, avatar) → ChatPage.
        var chat = new ChatViewModel(new ChatRouteKey(rec.groupId, 1, rec.name, rec.avatarURL));
        await chat.StartAsync();
        // IsGroup and PeerName are asserted only after at least one message has loaded, so the
        // chat is known to be running.
        await TestEnv.WaitUntilAsync(() => Task.FromResult(chat.Messages.Count > 0));
        Assert.True(chat.IsGroup);
        Assert.Equal("Team", chat.PeerName);
        chat.Stop();
    }

    [Fact]
    public async Task Create_a_group_by_picking_friends()
    {
        var (me, a, b) = await SignInWithTwoFriendsAsync();
        var (vm, gid) = await PickAndSubmitAsync(NewGroupMode.Create(), a, b);

        // The test never types a name, so NameDraft holds the picked friends' names joined by 、 in
        // pick order, a then b.
        Assert.Equal($"{a.Name}、{b.Name}", vm.NameDraft);
        var rec = Assert.Single(await Chat.LoadGroupsAsync(me));
        // The local record must carry the returned id, the draft name, and the signed-in user as
        // owner.
        Assert.Equal((gid, vm.NameDraft, me), (rec.groupId, rec.name, rec.ownerId));
        // A group session must also exist locally, and each peer must see the same name on the
        // server.
        Assert.NotNull(await Chat.LoadSessionAsync(me, gid!.Value, 1));
        foreach (var p in new[] { a, b })
            Assert.Equal(vm.NameDraft, (await GroupOfAsync(p, gid.Value))?.GetProperty("name").GetString());
    }

    [Fact]
    public async Task Group_info_rename_notice_avatar_mute_pin_and_clear_history()
    {
        var (me, a, b) = await SignInWithTwoFriendsAsync();
        // Chat.Start runs before the group is created, so sync is already running when the rename
        // and session updates arrive.
        Chat.Start();
        var (_, gid) = await PickAndSubmitAsync(NewGroupMode.Create(), a, b);
        // The count of three is the owner plus the two picked peers.
        var info = await OpenInfoAsync(gid!.Value, 3);
        Assert.True(info.IsOwner);

        info.RequestRename();
        Assert.Equal(GroupInfoViewModel.PendingActionKind.Rename, info.PendingAction);
        // The surrounding spaces are trimmed: "  Renamed " must become "Renamed", which the wait
        // below checks.
        await info.SubmitNewNameAsync("  Renamed ");
        info.RequestEditNotice();
        Assert.Equal(GroupInfoViewModel.PendingActionKind.Notice, info.PendingAction);
        await info.SubmitNewNoticeAsync("Meeting at 9");
        // A tiny 2×2 image is uploaded and set as the group avatar. headImage turns non-null once
        // the change comes back.
        await info.UploadAndSetGroupAvatarAsync(PrisalinServer.Png.Encode(2, 2, new byte[16]));
        await TestEnv.WaitUntilAsync(() => Task.FromResult(info.Group?.name == "Renamed" && info.Group.headImage != null));
        Assert.Null(info.ErrorMessage);
        Assert.Equal("Meeting at 9", info.Group!.notice);
        // The rename also reaches the local session's peerName and peer a's server view, together
        // with the notice and avatar.
        Assert.Equal("Renamed", (await Chat.LoadSessionAsync(me, gid.Value, 1))!.peerName);
        var seen = (await GroupOfAsync(a, gid.Value))!.Value;
        Assert.Equal(("Renamed", "Meeting at 9", info.Group.headImage),
            (seen.GetProperty("name").GetString(), seen.GetProperty("notice").GetString(), seen.GetProperty("headImage").GetString()));

        await info.SetDndAsync(true);
        await info.SetTopAsync(true);
        Assert.True((await Chat.LoadSessionAsync(me, gid.Value, 1))!.isTop);
        // Reopened, the page still shows both switches on.
        var again = await OpenInfoAsync(gid.Value, 3);
        Assert.True(again.IsTop);
        Assert.True(again.IsDnd);
        // The server's group table is read under its Gate lock to confirm that the DND flag
        // reached the server for this member.
        lock (TestEnv.Server.Gate) Assert.True(TestEnv.Server.Groups[gid.Value].members[me].isDnd);

        // At least one local group message must exist first; otherwise an empty result after
        // clearing would prove nothing.
        await TestEnv.WaitUntilAsync(async () => (await Chat.LoadRecentGroupMessagesAsync(me, gid.Value)).Count > 0);
        await again.ClearHistoryAsync();
        Assert.Empty(await Chat.LoadRecentGroupMessagesAsync(me, gid.Value));
        info.Stop();
        again.Stop();
    }

    [Fact]
    public async Task Group_info_remove_a_member_add_members_and_dissolve()
    {
        var (me, a, b) = await SignInWithTwoFriendsAsync();
        var (_, gid) = await PickAndSubmitAsync(NewGroupMode.Create(), a, b);
        var info = await OpenInfoAsync(gid!.Value, 3);

        info.ToggleRemoveMode();
        Assert.True(info.RemoveMode);
        // Remove mode is on for the owner, yet the owner's own entry is not removable.
        Assert.False(info.IsMemberRemovable(me));
        // RequestKick records the pending confirmation and the target. KickMemberAsync is then
        // given the stored PendingKickUserId.
        info.RequestKick(b.Id, b.Name);
        Assert.Equal(GroupInfoViewModel.PendingActionKind.ConfirmKick, info.PendingAction);
        await info.KickMemberAsync(info.PendingKickUserId);
        await TestEnv.WaitUntilAsync(() => Task.FromResult(info.MemberCount == 2));
        // Once kicked, b no longer sees the group as an active membership.
        Assert.Null(await GroupOfAsync(b, gid.Value));

        // The "+" tile: NewGroupPage in invite mode, present members excluded.
        var (invite, _) = await PickAndSubmitAsync(NewGroupMode.Invite(gid.Value, info.ExistingMemberIds), a, b);
        // Both peers were ticked, but only b ends up selected: a is still a member and is passed
        // in ExistingMemberIds.
        Assert.Equal(new[] { b.Id }, invite.SelectedIds);
        // The invite went through another view model, so the info page is refreshed explicitly
        // before the count is awaited.
        await info.RefreshFromServerAsync();
        await TestEnv.WaitUntilAsync(() => Task.FromResult(info.MemberCount == 3));
        Assert.NotNull(await GroupOfAsync(b, gid.Value));

        info.RequestDissolve();
        Assert.True(await info.PerformDissolveAsync());
        // After dissolving, StillInGroup turns false, the local group list empties and peer a
        // loses the group.
        await TestEnv.WaitUntilAsync(() => Task.FromResult(!info.StillInGroup));
        Assert.Empty(await Chat.LoadGroupsAsync(me));
        Assert.Null(await GroupOfAsync(a, gid.Value));
        info.Stop();
    }

    [Fact]
    public async Task Group_info_as_a_member_cannot_manage_and_leaves()
    {
        var (me, owner, _) = await SignInWithTwoFriendsAsync();
        // The peer owns Club and the user is only invited, so the page opens with two members.
        var gid = (await owner.SendAsync(HttpMethod.Post, "group/create", new { name = "Club" })).GetProperty("id").GetInt64();
        await owner.SendAsync(HttpMethod.Post, "group/invite", new { groupId = gid, friendIds = new[] { me } });
        Chat.Start();
        await TestEnv.WaitUntilAsync(async () => (await Chat.LoadGroupsAsync(me)).Count == 1);
        var info = await OpenInfoAsync(gid, 2);

        // The user is neither owner nor admin. Toggling remove mode therefore does nothing, and a
        // rename attempt fails with an ErrorMessage.
        Assert.False(info.IsOwner || info.IsOwnerOrAdmin);
        info.ToggleRemoveMode();
        Assert.False(info.RemoveMode);
        await info.SubmitNewNameAsync("Mine");
        Assert.NotNull(info.ErrorMessage);

        info.RequestQuit();
        // After quitting, the server still lists the user among the members, flagged quit rather
        // than removed.
        Assert.True(await info.PerformQuitAsync());
        await TestEnv.WaitUntilAsync(() => Task.FromResult(!info.StillInGroup));
        Assert.Empty(await Chat.LoadGroupsAsync(me));
        var members = await owner.SendAsync(HttpMethod.Get, $"group/members/{gid}");
        Assert.Contains(members.EnumerateArray(), m => m.GetProperty("userId").GetInt64() == me && m.GetProperty("quit").GetBoolean());
        info.Stop();
    }
}
