/*
 * Loads the app list directly from the API into a private list. Whenever the data or Keyword
 * changes, it rebuilds the bound Visible collection. Recompute filters on the calling thread and
 * posts only the collection rebuild and the HasKeyword notification to PrisalinDispatcher.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 《应用》VM：
/// 数源仅取 type 0/1 的应用 + 关键词过滤（name∪desc contains，大小写无关）。
/// </summary>
public partial class AppsViewModel : PrisalinViewModel
{
    public ObservableCollection<AppVo> Visible { get; } = new();
    private readonly List<AppVo> _apps = new();

    [ObservableProperty] private bool _isLoading;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private string _keyword = "";

    public bool HasKeyword => !string.IsNullOrWhiteSpace(Keyword);

    public async Task LoadAsync()
    {
        // An overlapping call is skipped rather than queued.
        if (IsLoading) return;
        IsLoading = true;
        Error = null;
        try
        {
            var list = await AppApi.ListAppsAsync(ApiClient.Shared);
            // _apps is replaced only after a successful fetch. On an error the previous contents
            // and Visible stay as they were.
            _apps.Clear();
            _apps.AddRange(list);
            Recompute();
        }
        catch (Exception e)
        {
            Console.WriteLine($"[AppsViewModel] load error: {e}");
            Error = e.Message;
        }
        finally
        {
            IsLoading = false;
        }
    }

    [RelayCommand]
    private void ClearKeyword() => Keyword = "";

    partial void OnKeywordChanged(string value) => Recompute();

    private void Recompute()
    {
        // The keyword is trimmed and lowercased, and so are the name and description below. " Map
        // " therefore matches an app named "Maps" or one whose description contains "map".
        var kw = Keyword.Trim().ToLowerInvariant();
        var snapshot = new List<AppVo>(_apps.Count);
        foreach (var a in _apps)
        {
            // A null type counts as 0, so such apps stay visible.
            var type = a.type.GetValueOrDefault();
            if (type != 0 && type != 1) continue;
            if (kw.Length == 0)
            {
                snapshot.Add(a);
            }
            else
            {
                var name = (a.appName ?? "").ToLowerInvariant();
                var desc = (a.appDesc ?? "").ToLowerInvariant();
                if (name.Contains(kw) || desc.Contains(kw)) snapshot.Add(a);
            }
        }
        PrisalinDispatcher.Post(() =>
        {
            Visible.Clear();
            foreach (var a in snapshot) Visible.Add(a);
            // HasKeyword is derived from Keyword, so it is refreshed together with the list it
            // goes with.
            OnPropertyChanged(nameof(HasKeyword));
        });
    }
}
