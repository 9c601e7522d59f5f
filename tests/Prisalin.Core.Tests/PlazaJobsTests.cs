/*
 * Exercises the plaza tab's view models (public feed, friends feed, my posts) against the test
 * server. Peers publish over raw HTTP, while the signed-in user publishes through MomentApi on
 * ApiClient.Shared. Lists are read as snapshots and checked with UntilAsync, because the view
 * models rebuild them after repository change events. The tests cover visibility, audit state,
 * paging, likes, comments, friend requests, complaints and blacklisting, and check both what the
 * view models show and what the server records.
 */
using System.Text.Json;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;
using PrisalinServer;

namespace Prisalin.Core.Tests;

/// <summary>The plaza tab: feeds, publish, detail, like, comment, add author, report, block, as PlazaPage joins them.</summary>
public class PlazaJobsTests : UiThreadTests
{
    /// <summary>
    /// A peer publishes a text-only post (contentType 0) with the given visibility and gets back
    /// the new moment's server id.
    /// </summary>
    static async Task<long> PublishAsync(Peer p, int visibility, string text = "post") =>
        (await p.SendAsync(HttpMethod.Post, "moment/publish", new { contentType = 0, textContent = text, visibility })).GetProperty("id").GetInt64();

    /// <summary>
    /// contentType becomes 1 when media URLs are given and 0 otherwise. Text-only posts send null
    /// mediaUrls.
    /// </summary>
    static Task<MomentVo> PublishAsMeAsync(int visibility, string text = "mine", List<string>? mediaUrls = null) =>
        MomentApi.PublishMomentAsync(ApiClient.Shared, new MomentPublishRequest
        {
            contentType = mediaUrls is null ? 0 : 1, textContent = text, mediaUrls = mediaUrls, visibility = visibility,
        });

    /// <summary>
    /// Keeps the snapshot's order, which matters because several assertions compare ids with
    /// SequenceEqual.
    /// </summary>
    static List<long> Ids(IEnumerable<MomentRecord> list) => Snap(list).Select(m => m.id).ToList();

    /// <summary>Waits for the lists the view models rebuild from the repository's Changed event.</summary>
    static Task UntilAsync(Func<bool> condition) => TestEnv.WaitUntilAsync(() => Task.FromResult(condition()));

    /// <summary>
    /// Starts the feed and polls until the wanted post has arrived, then returns its record from a
    /// fresh snapshot.
    /// </summary>
    static async Task<MomentRecord> OpenFeedAtAsync(PlazaFeedViewModel feed, long id)
    {
        await feed.StartAsync();
        await UntilAsync(() => Snap(feed.Feed).Any(m => m.id == id));
        return Snap(feed.Feed).First(m => m.id == id);
    }

    [Fact]
    public async Task Browse_the_public_feed_the_friends_feed_and_my_posts()
    {
        var me = await TestEnv.SignInNewUserAsync("plz");
        var friend = await Peer.CreateAsync();
        // Only the friend applies, so the stranger stays unrelated to the signed-in user.
        await friend.SendAsync(HttpMethod.Post, "friend/request/apply", new { source = 1, friendId = me });
        var stranger = await Peer.CreateAsync();
        var fPublic = await PublishAsync(friend, MomentVisibility.Public);
        var fFriends = await PublishAsync(friend, MomentVisibility.FriendsOnly);
        var fPrivate = await PublishAsync(friend, MomentVisibility.Private);
        var sPublic = await PublishAsync(stranger, MomentVisibility.Public);
        var sFriends = await PublishAsync(stranger, MomentVisibility.FriendsOnly);
        var myPrivate = (await PublishAsMeAsync(MomentVisibility.Private)).id;
        var myPending = (await PublishAsMeAsync(MomentVisibility.Public)).id;
        // Takes the server's moment state from its Items bag and marks one of my public posts as
        // pending audit under the Gate lock. The feed must then hide that post while My still
        // lists it.
        var st = (MomentState)TestEnv.Server.Items["moments"];
        lock (TestEnv.Server.Gate) st.Moments.First(m => m.id == myPending).auditStatus = MomentAuditStatus.Pending;

        // PlazaPage starts the three tabs in this order.
        var feed = new PlazaFeedViewModel();
        var friends = new PlazaFriendsViewModel();
        var my = new PlazaMyViewModel();
        await feed.StartAsync();
        await friends.StartAsync();
        await my.StartAsync();
        // The public feed must hold both public posts from others and none of the friends-only,
        // private or own posts. Friends must list exactly the friend's friends-only and public
        // posts, newest first. My must hold both of my posts, newest first, including the pending
        // one.
        await UntilAsync(() => Ids(feed.Feed).Contains(sPublic) && Ids(feed.Feed).Contains(fPublic)
            && !Ids(feed.Feed).Intersect([fFriends, fPrivate, sFriends, myPrivate, myPending]).Any()
            && Ids(friends.Feed).SequenceEqual([fFriends, fPublic])
            && Ids(my.Items).SequenceEqual([myPending, myPrivate]));
    }

    [Fact]
    public async Task Load_more_pages_the_feed_on_past_the_first_twenty()
    {
        await TestEnv.SignInNewUserAsync("plz");
        // This older public post of mine is published before the 25 others, so it sits beyond them
        // in the feed's order.
        await PublishAsMeAsync(MomentVisibility.Public);
        var author = await Peer.CreateAsync();
        var ids = new List<long>();
        // Twenty-five posts are more than the first page of twenty can hold.
        for (int i = 0; i < 25; i++) ids.Add(await PublishAsync(author, MomentVisibility.Public));

        var feed = new PlazaFeedViewModel();
        // Waiting only for the newest post leaves the rest to paging, so NoMore must still be
        // false.
        await OpenFeedAtAsync(feed, ids[^1]);
        Assert.False(feed.NoMore);
        // PlazaPage starts My as well: my older public post does not move the feed's paging cursor.
        await new PlazaMyViewModel().StartAsync();
        await feed.LoadMoreCommand.ExecuteAsync(null);
        // After one load-more, every one of the 25 ids must be present.
        await UntilAsync(() => ids.All(Ids(feed.Feed).Contains));
    }

    [Fact]
    public async Task Publish_a_post_with_text_and_images_choosing_who_can_see_it()
    {
        var me = await TestEnv.SignInNewUserAsync("plz");
        var friend = await Peer.CreateAsync();
        await friend.SendAsync(HttpMethod.Post, "friend/request/apply", new { source = 1, friendId = me });
        var feed = new PlazaFeedViewModel();
        var my = new PlazaMyViewModel();
        await feed.StartAsync();
        await my.StartAsync();

        // The shell's WsClient.Start discovers the node, which sets the upload address.
        await NodeDiscovery.Shared.BestWssAsync();
        // As PlazaPublishDialog: each picked image is uploaded, then the post goes out with the chosen audience.
        var png = Png.Encode(2, 2, new byte[16]);
        // The upload returns an originUrl, which the post below carries as its only media entry.
        var up = await FriendApi.UploadImageAsync(ApiClient.Shared, png, "a.png", "image/png");
        var open = await PublishAsMeAsync(MomentVisibility.Public, "hello", [up!.originUrl!]);
        var forFriends = await PublishAsMeAsync(MomentVisibility.FriendsOnly);
        var hidden = await PublishAsMeAsync(MomentVisibility.Private);
        // Both tabs are refreshed explicitly after publishing before their lists are checked.
        await feed.RefreshCommand.ExecuteAsync(null);
        await my.RefreshCommand.ExecuteAsync(null);
        // The feed shows only the public post. My lists all three, newest first: hidden,
        // forFriends, open.
        await UntilAsync(() => Ids(feed.Feed).Contains(open.id) && !Ids(feed.Feed).Intersect([forFriends.id, hidden.id]).Any()
            && Ids(my.Items).SequenceEqual([hidden.id, forFriends.id, open.id]));

        var card = Snap(feed.Feed).First(m => m.id == open.id);
        Assert.Equal("hello", card.textContent);
        // mediaUrlsJson stores the media as a JSON array string, here holding the single uploaded
        // URL.
        Assert.Equal([up.originUrl!], JsonSerializer.Deserialize<List<string>>(card.mediaUrlsJson));
        using var http = new HttpClient();
        // Downloading the URL must return exactly the uploaded PNG bytes.
        Assert.Equal(png, await http.GetByteArrayAsync(up.originUrl));

        // The friend's friends feed shows the friends-only and public posts, newest first, but not
        // the private one.
        var seen = await friend.SendAsync(HttpMethod.Get, "plaza/moments/friends?size=20");
        Assert.Equal([forFriends.id, open.id], seen.EnumerateArray().Select(m => m.GetProperty("id").GetInt64()));
    }

    [Fact]
    public async Task Open_a_post_like_it_and_comment_on_it()
    {
        var me = await TestEnv.SignInNewUserAsync("plz");
        var author = await Peer.CreateAsync();
        var id = await PublishAsync(author, MomentVisibility.Public, "look");
        var feed = new PlazaFeedViewModel();
        var post = await OpenFeedAtAsync(feed, id);

        // MomentDetailDialog: load, tap the heart, send a comment.
        var detail = await MomentApi.GetMomentDetailAsync(ApiClient.Shared, post.id);
        Assert.Equal("look", detail.textContent);
        Assert.Equal(author.Name, detail.DisplayName);
        Assert.False(detail.IsLiked);
        // The first toggle returns true, meaning the post is now liked. The second toggle at the
        // end returns false.
        Assert.True(await MomentApi.ToggleMomentLikeAsync(ApiClient.Shared, post.id));
        var c = await MomentApi.PostMomentCommentAsync(ApiClient.Shared, new MomentCommentRequest { momentId = post.id, content = "nice" });
        Assert.Equal("nice", c.content);
        // The comment's display name must match the signed-in user's nickname on the server.
        Assert.Equal(TestEnv.Server.FindUser(me)!.nickName, c.DisplayName);

        // Closing the dialog refreshes the tab.
        await feed.RefreshCommand.ExecuteAsync(null);
        // After refresh the card shows the like, a like count of one and a comment count of one.
        await UntilAsync(() => Snap(feed.Feed).Any(m => m.id == id && m.liked && m.likeCount == 1 && m.commentCount == 1));
        Assert.False(await MomentApi.ToggleMomentLikeAsync(ApiClient.Shared, post.id));
    }

    [Fact]
    public async Task Ask_to_add_a_posts_author_as_a_friend()
    {
        var me = await TestEnv.SignInNewUserAsync("plz");
        var author = await Peer.CreateAsync();
        var friend = await Peer.CreateAsync();
        await friend.SendAsync(HttpMethod.Post, "friend/request/apply", new { source = 1, friendId = me });
        // The private message gives the chat list a chat with the friend. Starting that list syncs
        // the friend table the feed consults.
        await friend.SendAsync(HttpMethod.Post, "message/private/send", new { recvId = me, content = "hi", type = 0 });
        var id = await PublishAsync(author, MomentVisibility.Public);
        var mine = (await PublishAsMeAsync(MomentVisibility.Public)).id;
        // A fresh start: the shell opens the chat list first, never Contacts; the friend's chat there syncs the friend table.
        var list = new ChatListViewModel();
        await list.StartAsync();
        var feed = new PlazaFeedViewModel();
        var post = await OpenFeedAtAsync(feed, id);
        // CanAddFriend turning false for the friend shows the friend table has synced before the
        // checks below.
        await UntilAsync(() => Ids(feed.Feed).Contains(mine) && !feed.CanAddFriend(friend.Id));
        list.Stop();

        // Own posts cannot be befriended, while the stranger author can.
        Assert.False(feed.CanAddFriend(Snap(feed.Feed).First(m => m.id == mine).userId));
        Assert.True(feed.CanAddFriend(post.userId));
        await feed.ApplyAddFriendCommand.ExecuteAsync(post.userId);
        Assert.True(feed.HasApplied(post.userId));
        // Right after applying, the server already reports the user and the author as friends.
        Assert.True(TestEnv.Server.AreFriends(me, author.Id));
    }

    [Fact]
    public async Task Report_a_post_or_block_its_author()
    {
        var me = await TestEnv.SignInNewUserAsync("plz");
        var author = await Peer.CreateAsync();
        var id = await PublishAsync(author, MomentVisibility.Public, "spam");
        var feed = new PlazaFeedViewModel();
        var post = await OpenFeedAtAsync(feed, id);

        // ReportDialog as PlazaPage opens it for the post.
        await ComplaintApi.SubmitComplaintAsync(ApiClient.Shared, new ComplaintRequest
        {
            targetType = (int)ReportTargetType.Moment, targetId = post.id, targetName = post.nickName, type = 3,
            content = $"[{post.id}] spam",
        });
        // The server's complaint list is read under the Gate lock to find an entry from this user
        // for this post.
        var misc = (MiscState)TestEnv.Server.Items["misc"];
        lock (TestEnv.Server.Gate)
            Assert.Contains(misc.Complaints, c => c.userId == me && c.targetType == 3 && c.targetId == id);

        // Block, then the page refreshes the tab.
        await FriendApi.AddToBlacklistAsync(ApiClient.Shared, post.userId);
        await feed.RefreshCommand.ExecuteAsync(null);
        // Once the author is blacklisted, refreshing the feed must drop the post.
        await UntilAsync(() => !Ids(feed.Feed).Contains(id));
    }
}
