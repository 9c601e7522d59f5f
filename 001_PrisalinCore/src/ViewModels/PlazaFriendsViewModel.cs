/*
 * Mirrors the current user's friends' moments from local storage into an observable Feed and pages
 * newer data in from the server. Change events from the moment and friend repositories trigger
 * reloads, and those reloads rebuild Feed and the friend-id set. StartAsync subscribes to those
 * events and loads the cached feed and friend list. It then makes one forced first-page refresh
 * per instance. Stop only unsubscribes. UI-bound state is always changed through
 * PrisalinDispatcher.Post.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Data;
using Prisalin.Core.Database;

namespace Prisalin.Core.ViewModels;

// 广场「好友动态」列表（有序 A）：动态同时只有「自己」或「好友」可见 → 好友 feed 就是“好友的动态”。
// 进入页面先拉第 1 页（force 覆盖本地）；上拉/按钮加载更多拉下一页并追加。
public partial class PlazaFriendsViewModel : PrisalinViewModel
{
    public ObservableCollection<MomentRecord> Feed { get; } = new();

    private readonly MomentRepository _moments = MomentRepository.Shared;
    private readonly FriendRepository _friends = FriendRepository.Shared;
    private readonly FriendRequestRepository _friendRequests = FriendRequestRepository.Shared;

    [ObservableProperty] private bool _loading;
    [ObservableProperty] private bool _noMore;
    [ObservableProperty] private bool _loadedOnce;   // 是否刷新过（横幅用）
    [ObservableProperty] private long _selfId;

    // 动态作者是否可添加（非自己 + 不在本地好友表）
    private readonly HashSet<long> _friendIds = new();
    // 内存记住本会话已发申请（避免按钮永远可点 + 重复 toast）
    private readonly HashSet<long> _appliedUserIds = new();

    /// <summary>
    /// The check depends on _friendIds, which only ReloadFriendsAsync fills. Until that load
    /// finishes, every positive id other than SelfId counts as addable.
    /// </summary>
    public bool CanAddFriend(long userId) => userId != SelfId && userId > 0 && !_friendIds.Contains(userId);

    public bool HasApplied(long userId) => _appliedUserIds.Contains(userId);

    private bool _started;
    private bool _didInitialRefresh;

    // 一行「添加好友」：发申请 + 按钮变「已申请」
    [RelayCommand]
    private async Task ApplyAddFriendAsync(long userId)
    {
        // An id is recorded only when ApplyAsync returns true. A false result or a thrown
        // exception leaves the button usable for a retry.
        if (!CanAddFriend(userId) || _appliedUserIds.Contains(userId)) return;
        try
        {
            if (await _friendRequests.ApplyAsync(userId, null, 1))
                _appliedUserIds.Add(userId);
        }
        catch (System.Exception e)
        {
            System.Console.WriteLine($"[PlazaFriendsViewModel] applyAddFriend error: {e}");
        }
    }

    public async Task StartAsync()
    {
        // The _started flag prevents a second StartAsync from subscribing the handlers twice.
        if (!_started)
        {
            _started = true;
            _moments.Changed += OnMomentsChanged;
            _friends.Changed += OnFriendsChanged;
            var uid = TokenStore.Shared.UserId();
            // Without a positive user id, SelfId stays 0 and both reloads return early, but the
            // refresh below still runs.
            if (uid is { } id && id > 0)
            {
                SelfId = id;
                await ReloadFeedAsync();
                await ReloadFriendsAsync();
            }
        }

        // Stop never resets _didInitialRefresh. A later StartAsync therefore resubscribes and
        // reloads local data without calling the server again.
        if (!_didInitialRefresh)
        {
            _didInitialRefresh = true;
            await RefreshAsync();
        }
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        _moments.Changed -= OnMomentsChanged;
        _friends.Changed -= OnFriendsChanged;
    }

    /// <summary>
    /// These are fire-and-forget calls. Each reload catches and logs its own exceptions, so none
    /// escape the event handler.
    /// </summary>
    private void OnMomentsChanged() => _ = ReloadFeedAsync();
    private void OnFriendsChanged() => _ = ReloadFriendsAsync();

    private async Task ReloadFeedAsync()
    {
        if (SelfId <= 0) return;
        try { ReplaceFeed(await _moments.LoadFriendsFeedAsync(SelfId)); }
        catch (System.Exception e) { System.Console.WriteLine($"[PlazaFriendsViewModel] reload feed error: {e}"); }
    }

    private async Task ReloadFriendsAsync()
    {
        if (SelfId <= 0) return;
        try
        {
            var friends = await _friends.LoadFriendsAsync(SelfId);
            // The set is cleared only after LoadFriendsAsync succeeds. On failure the previous set
            // is kept.
            _friendIds.Clear();
            foreach (var f in friends) _friendIds.Add(f.friendId);
        }
        catch (System.Exception e) { System.Console.WriteLine($"[PlazaFriendsViewModel] reload friends error: {e}"); }
    }

    /// <summary>
    /// The whole list is replaced rather than merged, so Feed always matches the latest local
    /// query.
    /// </summary>
    private void ReplaceFeed(List<MomentRecord> list) => PrisalinDispatcher.Post(() =>
    {
        Feed.Clear();
        foreach (var m in list) Feed.Add(m);
    });

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (Loading) return;
        // NoMore is cleared here so that LoadMore works again after a refresh.
        PrisalinDispatcher.Post(() => { Loading = true; NoMore = false; });
        try
        {
            var fetched = await _moments.SyncFriendsFeedAsync(refresh: true);
            // A short page marks the end. For example, 12 fetched is less than 20, so NoMore is
            // set; exactly 20 leaves more pages possible. A negative result leaves NoMore
            // unchanged.
            if (fetched >= 0 && fetched < PageSize)
            {
                PrisalinDispatcher.Post(() => NoMore = true);
            }
        }
        catch (System.Exception e) { System.Console.WriteLine($"[PlazaFriendsViewModel] refresh error: {e}"); }
        finally { PrisalinDispatcher.Post(() => { Loading = false; LoadedOnce = true; }); }
    }

    /// <summary>
    /// Both the refresh and the load-more end-of-list checks compare against this page size.
    /// </summary>
    private const int PageSize = 20;

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // Returning here while Loading is set keeps a load-more from overlapping a refresh.
        if (Loading || NoMore) return;
        PrisalinDispatcher.Post(() => Loading = true);
        try
        {
            // refresh: false asks the repository for the next page; it is reached only after a
            // refresh has cleared NoMore.
            var fetched = await _moments.SyncFriendsFeedAsync(refresh: false);
            if (fetched >= 0 && fetched < PageSize) PrisalinDispatcher.Post(() => NoMore = true);
        }
        catch (System.Exception e) { System.Console.WriteLine($"[PlazaFriendsViewModel] loadMore error: {e}"); }
        finally { PrisalinDispatcher.Post(() => Loading = false); }
    }
}
