/*
 * Holds a contacts screen's state: the friend list grouped into letter sections, the number of
 * pending friend requests received, the current user id and a loading flag. Start subscribes to
 * the shared friend and request repositories, shows the locally stored friends and pending count,
 * then syncs friends and then requests. Repository events drive later reloads, and
 * FriendsShouldRefresh forces a friend sync. Property writes are posted through
 * PrisalinDispatcher, and Stop removes the handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Data;
using Prisalin.Core.Database;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 联系人视图模型: 只依赖本地数据库 (好友 / 申请表).
/// </summary>
public partial class ContactsViewModel : PrisalinViewModel
{
    [ObservableProperty]
    private ObservableCollection<ContactSection> _sections = new();

    [ObservableProperty]
    private int _pendingReceivedCount;

    [ObservableProperty]
    private long? _selfId;

    [ObservableProperty]
    private bool _isLoading = true;

    private readonly FriendRepository _friends = FriendRepository.Shared;
    private readonly FriendRequestRepository _requests = FriendRequestRepository.Shared;
    private bool _started;

    public ContactsViewModel() { }

    /// <summary>启动: 订阅仓库变化, 加载本地缓存, 拉一次最新列表.</summary>
    public void Start()
    {
        // The flag stops repeated Start calls from attaching handlers twice, and Stop clears it so
        // a later Start subscribes again.
        if (_started) return;
        _started = true;
        _friends.Changed += OnFriendsChanged;
        _requests.Changed += OnRequestsChanged;
        _requests.FriendsShouldRefresh += OnFriendsShouldRefresh;
        // StartAsync catches its own exceptions, so nothing faults the discarded task.
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            // The id is taken from TokenStore only while SelfId is unset; if both are null, the
            // friend reload just clears IsLoading and the count reload does nothing.
            SelfId = SelfId ?? TokenStore.Shared.UserId();
            await ReloadFriendsAsync().ConfigureAwait(false);
            ReloadRequestCount();
            // Syncing starts only after the cached list and count are shown; if the friend sync
            // throws, the request sync is skipped.
            await _friends.SyncAsync().ConfigureAwait(false);
            await _requests.SyncAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ContactsViewModel] start error: {ex}");
            // The flag is cleared even on failure so IsLoading does not stay true.
            PrisalinDispatcher.Post(() => IsLoading = false);
        }
    }

    /// <summary>停止: 取消订阅 (避免重复).</summary>
    public void Stop()
    {
        if (!_started) return;
        _started = false;
        _friends.Changed -= OnFriendsChanged;
        _requests.Changed -= OnRequestsChanged;
        _requests.FriendsShouldRefresh -= OnFriendsShouldRefresh;
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // No catch here, so a failing friend sync skips the request sync and the exception goes to
        // the command.
        await _friends.SyncAsync().ConfigureAwait(false);
        await _requests.SyncAsync().ConfigureAwait(false);
    }

    // ---------- 事件订阅 ----------

    private void OnFriendsChanged() => _ = ReloadFriendsAsync();

    private void OnRequestsChanged() => ReloadRequestCount();

    private void OnFriendsShouldRefresh() => _ = _friends.ForceSyncAsync();

    // ---------- 数据加载 ----------

    private async Task ReloadFriendsAsync()
    {
        // Reads TokenStore as a fallback but does not store the result in SelfId.
        var meVal = SelfId ?? TokenStore.Shared.UserId();
        if (meVal is null)
        {
            PrisalinDispatcher.Post(() => IsLoading = false);
            return;
        }
        long me = meVal.Value;
        try
        {
            var records = await _friends.LoadFriendsAsync(me).ConfigureAwait(false);
            var grouped = ContactGrouping.GroupFriendsByLetter(records);
            // Property updates go through PrisalinDispatcher because the work above continues off the
            // captured context after ConfigureAwait(false).
            PrisalinDispatcher.Post(() =>
            {
                // Replacing the collection rather than filling it raises the Sections change
                // notification.
                Sections = new ObservableCollection<ContactSection>(grouped);
                IsLoading = false;
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ContactsViewModel] reload friends error: {ex}");
            PrisalinDispatcher.Post(() => IsLoading = false);
        }
    }

    private void ReloadRequestCount()
    {
        var meVal = SelfId ?? TokenStore.Shared.UserId();
        if (meVal is null) return;
        long me = meVal.Value;
        // Counts from the repository's in-memory Current list.
        int count = CountPendingReceived(_requests.Current, me);
        PrisalinDispatcher.Post(() => PendingReceivedCount = count);
    }

    /// <summary>待处理的收到申请数量 (status == 1 且 recvId == me). 抽成 static 便于测试.</summary>
    public static int CountPendingReceived(IReadOnlyList<FriendRequestVo> list, long me)
    {
        int count = 0;
        // For example, three requests where two have recvId == me and only one of those is Pending
        // give a count of 1.
        foreach (var item in list)
            if (item.recvId == me && item.status == FriendRequestStatus.Pending)
                count++;
        return count;
    }
}
