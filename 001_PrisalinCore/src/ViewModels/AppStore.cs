/*
 * Keeps one process-wide app list shared by several screens. The private constructor restores the
 * last list from JSON in settings. LoadAsync fetches once and persists the result, ReloadAsync
 * forces a new fetch, and Reset clears both memory and cache on logout. VisibleApps, IsSingleShop,
 * SingleApp, HasWallet and HasLevel are computed from Apps on every read, so ReplaceApps must
 * raise their change notifications after each replacement. A generation counter lets Reset cancel
 * the effect of a fetch that is already in flight.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 应用列表共享存储：多处读同一份数据，预拉一次复用，避免重复打网络。
/// </summary>
public sealed partial class AppStore : PrisalinViewModel
{
    public static readonly AppStore Shared = new();

    public ObservableCollection<AppVo> Apps { get; } = new();

    private const string CacheKey = "AppStore.cachedApps.v1";

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private bool _loaded;

    /// <summary>
    /// Only Reset increments this. LoadAsync captures it before awaiting. For example, if it
    /// captures 0 and a logout then makes it 1, the late response is dropped instead of refilling
    /// the list for the next account.
    /// </summary>
    private int _generation;

    private AppStore()
    {
        // 启动即从本地恢复上次的应用列表（等真请求回来再覆盖）。
        try
        {
            var json = PrisalinServices.Settings.GetString(CacheKey);
            if (!string.IsNullOrEmpty(json))
            {
                var cached = System.Text.Json.JsonSerializer.Deserialize<List<AppVo>>(json);
                // Restored data fills Apps but leaves Loaded false, so the first LoadAsync still
                // fetches and then overwrites it.
                if (cached != null) ReplaceApps(cached);
            }
        }
        catch (Exception e) { Console.WriteLine($"[AppStore] cache restore failed: {e}"); }
    }

    /// <summary>
    /// 可见应用恰好 1 个即"单店铺"。
    /// </summary>
    public bool IsSingleShop => VisibleApps.Count == 1;

    /// <summary>单店铺模式下的那个应用，否则 null。</summary>
    public AppVo? SingleApp => IsSingleShop ? VisibleApps[0] : null;

    /// <summary>可见列表：剔除 type==2 的应用。</summary>
    public IReadOnlyList<AppVo> VisibleApps =>
        Apps.Where(a => a.type != 2).ToList();

    /// <summary>是否含 type==2 的应用。</summary>
    public bool HasWallet => Apps.Any(a => a.type == 2);

    /// <summary>是否含 type==2 且 appUrl 为 "User Level" 的应用。</summary>
    public bool HasLevel => Apps.Any(a => a.type == 2 && a.appUrl == "User Level");

    /// <summary>冷启动/按需预拉。已有内容直接返回，进行中不重复发起。</summary>
    public async Task LoadAsync()
    {
        // A second call while a fetch is pending returns at once and does not wait for that fetch.
        if (Loaded || IsLoading) return;
        IsLoading = true;
        var gen = _generation;
        try
        {
            var list = await AppApi.ListAppsAsync(ApiClient.Shared);
            // Reset ran during the await, so this result belongs to the previous session and is
            // thrown away.
            if (gen != _generation) return;
            ReplaceApps(list);
            // 只在真拉到了之后才置 Loaded（失败不置位 → 下次还会重试）。
            Loaded = true;
            // The cache is written only after a successful fetch. A failed fetch leaves the old
            // cache in place.
            PersistCache();                // 落本地，下次冷启动 constructor 即可恢复
        }
        catch (Exception e)
        {
            Console.WriteLine($"[AppStore] load failed: {e}");
        }
        finally
        {
            // After a Reset the flag belongs to the new generation. A stale fetch must not clear
            // the flag of a load started since.
            if (gen == _generation) IsLoading = false;
        }
    }

    /// <summary>下拉刷新用。</summary>
    public async Task ReloadAsync()
    {
        // Clearing Loaded lets LoadAsync pass its guard. If a load is already running, the guard
        // still returns early and nothing new is fetched.
        Loaded = false;
        await LoadAsync();
    }

    /// <summary>退出登录时清空（避免下个账号复用上一个账号的应用列表）。</summary>
    public void Reset()
    {
        // The counter is incremented first, so any in-flight LoadAsync sees the change when it
        // resumes.
        _generation++;
        ReplaceApps(Array.Empty<AppVo>());
        Loaded = false;
        IsLoading = false;
        try { PrisalinServices.Settings.Remove(CacheKey); }                             // 清本地缓存
        catch (Exception e) { Console.WriteLine($"[AppStore] reset cache remove failed: {e}"); }
    }

    /// <summary>整体替换，并通知各派生属性。</summary>
    private void ReplaceApps(IReadOnlyList<AppVo> list)
    {
        Apps.Clear();
        foreach (var a in list) Apps.Add(a);
        OnPropertyChanged(nameof(VisibleApps));
        OnPropertyChanged(nameof(IsSingleShop));
        OnPropertyChanged(nameof(SingleApp));
        OnPropertyChanged(nameof(HasWallet));
        OnPropertyChanged(nameof(HasLevel));
    }

    /// <summary>应用列表 JSON 落本地（整份覆盖）。</summary>
    private void PersistCache()
    {
        try
        {
            // A copy of the current Apps is serialized, and it replaces the whole stored value.
            var json = System.Text.Json.JsonSerializer.Serialize(Apps.ToList());
            PrisalinServices.Settings.SetString(CacheKey, json);
        }
        catch (Exception e) { Console.WriteLine($"[AppStore] persist cache failed: {e}"); }
    }
}
