/*
 * Shows the moments feed from MomentRepository's local store and pulls more pages through
 * SyncFeedAsync, while a cached set of friend ids decides where an add-friend action applies.
 * StartAsync subscribes to moment and friend changes once, loads the stored feed and friends when
 * a user id is known, and runs one refresh per instance. Stop drops the subscriptions; a later
 * StartAsync re-subscribes and reloads but does not refresh again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Data;
using Prisalin.Core.Database;

namespace Prisalin.Core.ViewModels;

public partial class PlazaFeedViewModel : PrisalinViewModel
{
    /// <summary>
    /// A sync returning fewer items than this is taken as the last page.
    /// </summary>
    private const int PageSize = 20;

    public System.Collections.ObjectModel.ObservableCollection<MomentRecord> Feed { get; } = new();
    private readonly MomentRepository _moments = MomentRepository.Shared;
    private readonly FriendRepository _friends = FriendRepository.Shared;
    private readonly FriendRequestRepository _friendRequests = FriendRequestRepository.Shared;

    [ObservableProperty] private bool _loading;
    [ObservableProperty] private bool _noMore;
    [ObservableProperty] private bool _loadedOnce;
    [ObservableProperty] private long _selfId;

    /// <summary>Cached friend IDs so &quot;can add&quot; is O(1).</summary>
    private readonly HashSet<long> _friendIds = new();

    /// <summary>
    /// Users the viewer has applied to friend (this session).
    /// </summary>
    private readonly HashSet<long> _appliedUserIds = new();

    /// <summary>
    /// Rejects self, non-positive ids and existing friends; the friend set is only as fresh as the
    /// last ReloadFriendsAsync.
    /// </summary>
    public bool CanAddFriend(long userId)
        => userId != SelfId && userId > 0 && !_friendIds.Contains(userId);

    public bool HasApplied(long userId)
        => _appliedUserIds.Contains(userId);

    [RelayCommand]
    private async Task ApplyAddFriendAsync(long userId)
    {
        // Applied ids are held in memory only and added just on success, so a failed request can
        // be retried, and a repeat tap after success is ignored.
        if (!CanAddFriend(userId) || _appliedUserIds.Contains(userId)) return;
        try
        {
            bool ok = await _friendRequests.ApplyAsync(userId, null, 1);
            if (ok) _appliedUserIds.Add(userId);
        }
        catch (Exception e) { Console.WriteLine($"[PlazaFeedViewModel] applyAddFriend error: {e}"); }
    }

    private bool _started;
    private bool _didInitialRefresh;

    public async Task StartAsync()
    {
        if (!_started)
        {
            _started = true;
            _moments.Changed += OnMomentsChanged;
            _friends.Changed += OnFriendsChanged;
            if (TokenStore.Shared.UserId() is { } uid && uid > 0)
            {
                SelfId = uid;
                await ReloadFeedAsync();
                await ReloadFriendsAsync();
            }
        }

        // Not reset by Stop, so returning to the page reuses the stored feed instead of syncing
        // again.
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
    /// The tasks are discarded; both reload methods catch and log their own errors.
    /// </summary>
    private void OnMomentsChanged() => _ = ReloadFeedAsync();
    private void OnFriendsChanged() => _ = ReloadFriendsAsync();

    private async Task ReloadFeedAsync()
    {
        if (SelfId <= 0) return;
        try
        {
            var list = await _moments.LoadFeedAsync(SelfId);
            ReplaceFeed(list);
        }
        catch (Exception e) { Console.WriteLine($"[PlazaFeedViewModel] reload feed error: {e}"); }
    }

    private async Task ReloadFriendsAsync()
    {
        if (SelfId <= 0) return;
        try
        {
            var list = await _friends.LoadFriendsAsync(SelfId);
            // Rebuilt from scratch so removed friends drop out of the set.
            _friendIds.Clear();
            foreach (var f in list) _friendIds.Add(f.friendId);
        }
        catch (Exception e) { Console.WriteLine($"[PlazaFeedViewModel] reload friends error: {e}"); }
    }

    private void ReplaceFeed(List<MomentRecord> list)
    {
        PrisalinDispatcher.Post(() =>
        {
            Feed.Clear();
            foreach (var m in list) Feed.Add(m);
        });
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (Loading) return;
        // Refresh clears NoMore first so paging can resume after an earlier last page.
        PrisalinDispatcher.Post(() => { Loading = true; NoMore = false; });
        try
        {
            int count = await _moments.SyncFeedAsync(refresh: true);
            // Example with PageSize 20: 20 items keeps paging open, 7 marks the end, and a
            // negative count leaves NoMore unchanged.
            if (count >= 0 && count < PageSize) PrisalinDispatcher.Post(() => NoMore = true);
        }
        catch (Exception e) { Console.WriteLine($"[PlazaFeedViewModel] refresh error: {e}"); }
        finally
        {
            // LoadedOnce is set even after a failed refresh, so the page can leave its first-load
            // state.
            PrisalinDispatcher.Post(() => { Loading = false; LoadedOnce = true; });
        }
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // Skips while any load is running or after the last page was reached.
        if (Loading || NoMore) return;
        PrisalinDispatcher.Post(() => Loading = true);
        try
        {
            int count = await _moments.SyncFeedAsync(refresh: false);
            if (count >= 0 && count < PageSize) PrisalinDispatcher.Post(() => NoMore = true);
        }
        catch (Exception e) { Console.WriteLine($"[PlazaFeedViewModel] loadMore error: {e}"); }
        finally { PrisalinDispatcher.Post(() => Loading = false); }
    }
}
