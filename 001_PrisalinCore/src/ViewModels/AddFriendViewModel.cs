/*
 * Drives an add-friend screen in two stages: searching users by name, then sending a friend
 * request to one of them. A change to Query cancels any pending search and starts a 300 ms
 * debounced one, while SearchNowAsync cancels and searches at once. Both paths end in
 * RunSearchAsync, which posts results or errors back through PrisalinDispatcher. ApplyAsync sends
 * one request at a time, guarded by ApplyingId, and records successes in AppliedIds. Toast and
 * ErrorMessage are one-shot messages that the view clears with ConsumeToast and ConsumeError.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Data;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels
{
    /// <summary>
    /// 单个 VM 管"搜索 + 发请求"两阶段
    /// 防抖用 CancellationTokenSource 重启
    /// </summary>
    public partial class AddFriendViewModel : PrisalinViewModel
    {
        [ObservableProperty] private string _query = "";
        [ObservableProperty] private bool _isSearching;
        [ObservableProperty] private ObservableCollection<UserVo> _results = new();
        [ObservableProperty] private string? _errorMessage;
        [ObservableProperty] private string? _toast;
        /// <summary>
        /// Own user id, set by Start. RunSearchAsync falls back to TokenStore.CachedUserId() while
        /// it is still null.
        /// </summary>
        [ObservableProperty] private long? _selfId;
        /// <summary>
        /// Id of the user whose request is in flight. While it is non-null, further ApplyAsync
        /// calls return at once.
        /// </summary>
        [ObservableProperty] private long? _applyingId;

        /// <summary>
        /// Ids that received a successful request. Because it is a HashSet, applying twice to the
        /// same id keeps one entry.
        /// </summary>
        public HashSet<long> AppliedIds { get; } = new();

        private readonly FriendRequestRepository _requests = FriendRequestRepository.Shared;
        /// <summary>
        /// Token source of the latest search. Each new query cancels it and replaces it.
        /// </summary>
        private CancellationTokenSource? _searchCts;

        public void Start()
        {
            SelfId = TokenStore.Shared.UserId();
        }

        partial void OnQueryChanged(string value) => OnQueryChangedInternal();

        private void OnQueryChangedInternal()
        {
            // Cancel first so that a pending delay from the old text stops before the new search
            // starts. An empty or whitespace-only query only clears the results.
            _searchCts?.Cancel();
            ErrorMessage = null;
            var name = (Query ?? "").Trim();
            if (name.Length == 0)
            {
                Results = new ObservableCollection<UserVo>();
                IsSearching = false;
                return;
            }
            var cts = new CancellationTokenSource();
            _searchCts = cts;
            _ = DebouncedSearchAsync(name, cts.Token);
        }

        private async Task DebouncedSearchAsync(string name, CancellationToken token)
        {
            // For example, typing "ab" and then "abc" within 300 ms cancels the first delay, so
            // only "abc" is searched.
            try { await Task.Delay(300, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
            if (token.IsCancellationRequested) return;
            await RunSearchAsync(name, token).ConfigureAwait(false);
        }

        [RelayCommand]
        private async Task SearchNowAsync()
        {
            _searchCts?.Cancel();
            var name = (Query ?? "").Trim();
            if (name.Length == 0) return;
            var cts = new CancellationTokenSource();
            _searchCts = cts;
            await RunSearchAsync(name, cts.Token).ConfigureAwait(false);
        }

        private async Task RunSearchAsync(string name, CancellationToken token)
        {
            PrisalinDispatcher.Post(() =>
            {
                IsSearching = true;
                ErrorMessage = null;
            });
            try
            {
                var list = await FriendApi.SearchUsersAsync(ApiClient.Shared, name).ConfigureAwait(false);
                // The API call is not given the token, so a superseded search is dropped here
                // after it returns, and stale results never overwrite newer ones.
                if (token.IsCancellationRequested) return;
                var me = SelfId ?? TokenStore.CachedUserId();
                // Removes the current user from the results. With no known id, the list is shown
                // unfiltered.
                var filtered = me == null ? list : list.Where(u => u.id != me.Value).ToList();
                PrisalinDispatcher.Post(() =>
                {
                    Results = new ObservableCollection<UserVo>(filtered);
                    IsSearching = false;
                });
            }
            catch (OperationCanceledException)
            {
                System.Console.WriteLine("[AddFriend] search cancelled (debounce), ignored");
            }
            catch (Exception e)
            {
                // A failure that arrives after cancellation belongs to a superseded search, so it
                // is only logged.
                if (token.IsCancellationRequested)
                {
                    System.Console.WriteLine("[AddFriend] search cancelled (debounce), ignored");
                    return;
                }
                System.Console.WriteLine($"[AddFriend] search error: {e}");
                PrisalinDispatcher.Post(() =>
                {
                    Results = new ObservableCollection<UserVo>();
                    IsSearching = false;
                    ErrorMessage = e.Message;
                });
            }
        }

        public sealed record ApplyParams(
            long FriendId,
            string? Remark);

        [RelayCommand]
        private async Task ApplyAsync(ApplyParams param)
        {
            // A second call made while a request is in flight returns immediately.
            if (ApplyingId != null) return;
            var friendId = param.FriendId;
            ApplyingId = friendId;
            try
            {
                var remark = param.Remark?.Trim();
                var ok = await _requests.ApplyAsync(
                    friendId,
                    string.IsNullOrEmpty(remark) ? null : remark).ConfigureAwait(false);
                PrisalinDispatcher.Post(() =>
                {
                    ApplyingId = null;
                    if (ok)
                    {
                        AppliedIds.Add(friendId);
                        // HashSet.Add raises no change notification, so one is raised by hand for
                        // bindings on AppliedIds.
                        OnPropertyChanged(nameof(AppliedIds));
                        Toast = "申请已发送";
                    }
                    else
                    {
                        ErrorMessage = "发送申请失败";
                    }
                });
            }
            catch (Exception e)
            {
                System.Console.WriteLine($"[AddFriend] apply error: {e}");
                PrisalinDispatcher.Post(() =>
                {
                    ApplyingId = null;
                    ErrorMessage = e.Message;
                });
            }
        }

        public void ConsumeToast() => Toast = null;
        public void ConsumeError() => ErrorMessage = null;
    }
}
