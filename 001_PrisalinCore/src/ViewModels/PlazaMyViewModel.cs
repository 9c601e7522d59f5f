/*
 * Shows the current user's own moments, refreshed from the server and paged. It follows the same
 * pattern as the friends feed with a single repository. StartAsync subscribes to Changed and loads
 * the cached list, then makes one forced first-page refresh per instance. Each Changed event
 * reloads Items from LoadMyAsync.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Data;
using Prisalin.Core.Database;

namespace Prisalin.Core.ViewModels;

// 广场「我的动态」列表（有序 A）。
// 进入页面先拉第 1 页（force 覆盖本地，保证服务器删除能同步）；上拉/按钮加载更多拉下一页并追加。
public partial class PlazaMyViewModel : PrisalinViewModel
{
    /// <summary>
    /// A fetch that returns fewer items than this is treated as the last page.
    /// </summary>
    private const int PageSize = 20;

    public ObservableCollection<MomentRecord> Items { get; } = new();

    private readonly MomentRepository _moments = MomentRepository.Shared;

    [ObservableProperty] private bool _loading;
    [ObservableProperty] private bool _noMore;
    // 是否已完成过远端拉取（区分「还没刷/空白待加载」与「确认没有数据」，决定显示“加载中…”还是“暂无动态”）
    [ObservableProperty] private bool _loadedOnce;
    [ObservableProperty] private long _selfId;

    private bool _started;
    private bool _didInitialRefresh;

    public async Task StartAsync()
    {
        if (!_started)
        {
            _started = true;
            _moments.Changed += OnMomentsChanged;
            var uid = TokenStore.Shared.UserId();
            // Without a positive id, no local load happens and ReloadAsync keeps returning early.
            if (uid is { } id && id > 0)
            {
                SelfId = id;
                await ReloadAsync();
            }
        }
        // 进入页面拉第 1 页（force 覆盖本地，保证服务器删除能同步）
        if (!_didInitialRefresh)
        {
            _didInitialRefresh = true;
            // Stop does not reset _didInitialRefresh, so this refresh runs once per instance.
            await RefreshAsync();
        }
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        _moments.Changed -= OnMomentsChanged;
    }

    /// <summary>
    /// This reload runs fire-and-forget because ReloadAsync catches and logs its own errors.
    /// </summary>
    private void OnMomentsChanged() => _ = ReloadAsync();

    private async Task ReloadAsync()
    {
        if (SelfId <= 0) return;
        try { ReplaceItems(await _moments.LoadMyAsync(SelfId)); }
        catch (System.Exception e) { System.Console.WriteLine($"[PlazaMyViewModel] reload error: {e}"); }
    }

    /// <summary>
    /// The collection changes are posted to the dispatcher, and Items is rebuilt wholesale.
    /// </summary>
    private void ReplaceItems(List<MomentRecord> list) => PrisalinDispatcher.Post(() =>
    {
        Items.Clear();
        foreach (var m in list) Items.Add(m);
    });

    [RelayCommand]
    private async Task RefreshAsync()
    {
        if (Loading) return;
        PrisalinDispatcher.Post(() => { Loading = true; NoMore = false; });
        try
        {
            var fetched = await _moments.SyncMyAsync(refresh: true);
            // For example, a first page of 5 sets NoMore and a page of 20 does not. LoadedOnce is
            // set in finally even when the refresh throws.
            if (fetched >= 0 && fetched < PageSize)
            {
                PrisalinDispatcher.Post(() => NoMore = true);
            }
        }
        catch (System.Exception e) { System.Console.WriteLine($"[PlazaMyViewModel] refresh error: {e}"); }
        finally { PrisalinDispatcher.Post(() => { Loading = false; LoadedOnce = true; }); }
    }

    [RelayCommand]
    private async Task LoadMoreAsync()
    {
        // These guards stop overlapping loads and any paging past the last page.
        if (Loading || NoMore) return;
        PrisalinDispatcher.Post(() => Loading = true);
        try
        {
            var fetched = await _moments.SyncMyAsync(refresh: false);
            if (fetched >= 0 && fetched < PageSize) PrisalinDispatcher.Post(() => NoMore = true);
        }
        catch (System.Exception e) { System.Console.WriteLine($"[PlazaMyViewModel] loadMore error: {e}"); }
        finally { PrisalinDispatcher.Post(() => Loading = false); }
    }
}
