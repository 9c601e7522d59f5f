/*
 * Keeps a list of friend requests in step with FriendRequestRepository: Start subscribes to its
 * Changed event, shows cached requests, then syncs, and every change rebuilds Items newest first,
 * marking a request received when recvId equals the signed-in user. Approve, reject and recall run
 * through RunAsync, which allows one action at a time via ProcessingId. Stop detaches from the
 * repository.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Data;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

/// Row for the new-friends list; isReceived is computed in the ViewModel.
public sealed class NewFriendsItem {
    public FriendRequestVo Request { get; }
    public bool IsReceived { get; }

    /// <summary>
    /// Falls back to 0 when the request has no id.
    /// </summary>
    public long Id => Request.id ?? 0;

    public NewFriendsItem(FriendRequestVo request, bool isReceived) {
        Request = request;
        IsReceived = isReceived;
    }
}

public partial class NewFriendsViewModel : PrisalinViewModel {
    private readonly FriendRequestRepository _requests = FriendRequestRepository.Shared;

    [ObservableProperty]
    private ObservableCollection<NewFriendsItem> _items = new();

    [ObservableProperty]
    private long? _processingId;

    [ObservableProperty]
    private string? _errorMessage;

    private long? _selfId;
    private bool _started;

    public void Start() {
        if (_started) {
            return;
        }
        // The guard makes repeated Start calls subscribe only once.
        _started = true;
        _requests.Changed += OnRequestsChanged;
        _ = StartAsync();
    }

    private async Task StartAsync() {
        _selfId = TokenStore.Shared.UserId();
        // Reload shows cached requests before the network sync finishes.
        Reload();
        await _requests.SyncAsync().ConfigureAwait(false);
    }

    public void Stop() {
        if (!_started) {
            return;
        }
        _started = false;
        _requests.Changed -= OnRequestsChanged;
    }

    [RelayCommand]
    private async Task RefreshAsync() {
        await _requests.SyncAsync().ConfigureAwait(false);
    }

    [RelayCommand]
    private Task ApproveAsync(long id) => RunAsync(id, () => _requests.ApproveAsync(id));

    [RelayCommand]
    private Task RejectAsync(long id) => RunAsync(id, () => _requests.RejectAsync(id));

    [RelayCommand]
    private Task RecallAsync(long id) => RunAsync(id, () => _requests.RecallAsync(id));

    private async Task RunAsync(long id, Func<Task<bool>> action) {
        // A second tap while ProcessingId is set is dropped, not queued.
        if (ProcessingId != null) {
            return;
        }
        ProcessingId = id;
        try {
            var ok = await action().ConfigureAwait(true);
            ProcessingId = null;
            // A false result sets a fixed message; exceptions below show their own message
            // instead.
            if (!ok) {
                ErrorMessage = "操作失败";
            }
        }
        catch (Exception ex) {
            Console.WriteLine($"[NewFriendsViewModel] action error: {ex}");
            ProcessingId = null;
            ErrorMessage = ex.Message;
        }
    }

    public void ConsumeError() {
        ErrorMessage = null;
    }

    private void OnRequestsChanged() {
        Reload();
    }

    private void Reload() {
        // Without a user id nothing is shown; once found, the id is cached for later reloads.
        if ((_selfId ?? TokenStore.Shared.UserId()) is not { } me) {
            return;
        }
        _selfId = me;
        // A missing applyTime sorts as 0, so times 9, null, 5 come out as 9, 5, null.
        var mapped = _requests.Current
            .OrderByDescending(r => r.applyTime ?? 0L)
            .Select(r => new NewFriendsItem(r, r.recvId == me))
            .ToList();
        PrisalinDispatcher.Post(() => {
            // The collection is replaced whole on the UI thread rather than edited in place.
            Items = new ObservableCollection<NewFriendsItem>(mapped);
        });
    }
}
