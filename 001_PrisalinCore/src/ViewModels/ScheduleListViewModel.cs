/*
 * Fetches upcoming schedule events, flattens each DTO into a ScheduleEventRow and keeps the rows
 * in a bindable collection. It also tracks load state, emptiness and errors. LoadAsync replaces
 * the whole list, and CancelAsync cancels one event on the server before removing its row locally.
 * After each await, all bound state is changed through PrisalinDispatcher. Load and cancel
 * failures go to separate properties, so a failed cancel leaves the loaded list on screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

/// 一行待办日程（展示 VM，已拍平成可绑定属性）。
public sealed class ScheduleEventRow
{
    public long Id { get; init; }
    public string Title { get; init; } = "";
    public string TimeText { get; init; } = "";
    public string Location { get; init; } = "";
    /// <summary>
    /// ToRow turns a null location into "", so this is false for events without a location.
    /// </summary>
    public bool HasLocation => !string.IsNullOrEmpty(Location);
}

/// <summary>
/// 待办日程列表 VM（头部日历菜单「📅 查看日程」）。
/// </summary>
public sealed partial class ScheduleListViewModel : PrisalinViewModel
{
    /// 加载阶段：Loading 显示转圈；Failed 显示错误 + Retry。
    [ObservableProperty]
    private AISettingsLoadState _state;

    [ObservableProperty]
    private string? _loadError;

    [ObservableProperty]
    private bool _isEmpty;

    /// <summary>
    /// This is kept apart from LoadError, so a failed cancel never moves State to Failed or hides
    /// the rows.
    /// </summary>
    [ObservableProperty]
    private string? _cancelError;

    public ObservableCollection<ScheduleEventRow> Events { get; } = new();

    /// 拉取待办日程。
    public async Task LoadAsync()
    {
        // State changes are posted through PrisalinDispatcher because the awaited call may resume off
        // the UI thread, and the bound collection and properties are set there.
        PrisalinDispatcher.Post(() =>
        {
            State = AISettingsLoadState.Loading;
            LoadError = null;
        });
        try
        {
            var list = await AiAssistantApi.FetchScheduleUpcomingAsync(ApiClient.Shared);
            PrisalinDispatcher.Post(() =>
            {
                // Clearing first makes a reload replace the rows rather than append to them;
                // IsEmpty is computed only after the fill.
                Events.Clear();
                foreach (var e in list) Events.Add(ToRow(e));
                IsEmpty = Events.Count == 0;
                State = AISettingsLoadState.Loaded;
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScheduleList] load error: {ex}");
            PrisalinDispatcher.Post(() =>
            {
                LoadError = ex.Message;
                State = AISettingsLoadState.Failed;
            });
        }
    }

    /// 取消日程后从列表移除。
    public async Task CancelAsync(long id)
    {
        try
        {
            await AiAssistantApi.CancelScheduleEventAsync(ApiClient.Shared, id);
            PrisalinDispatcher.Post(() =>
            {
                // The row is removed only after the server call succeeds. If no row has this id,
                // nothing is removed, but IsEmpty is still recomputed.
                var row = Events.FirstOrDefault(r => r.Id == id);
                if (row is not null) Events.Remove(row);
                IsEmpty = Events.Count == 0;
            });
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScheduleList] cancel error: {ex}");
            PrisalinDispatcher.Post(() => CancelError = ex.Message);
        }
    }

    /// <summary>
    /// A null title becomes "", and a missing startTime gives an empty TimeText.
    /// </summary>
    private static ScheduleEventRow ToRow(ScheduleEventDto e) => new()
    {
        Id = e.id,
        Title = e.title ?? "",
        TimeText = Formatted(e.startTime),
        Location = e.location ?? "",
    };

    /// 毫秒时间戳 → "6月18日 周三 15:00"（zh-CN）。
    private static string Formatted(long? ms)
    {
        // The pattern unwraps the nullable, so a null timestamp returns "" before any conversion.
        if (ms is not { } v) return "";
        // LocalDateTime converts the instant to the device's time zone, so the same timestamp can
        // show a different hour on another machine; passing zh-CN fixes the day-name text whatever
        // the current culture is.
        var d = DateTimeOffset.FromUnixTimeMilliseconds(v).LocalDateTime;
        return d.ToString("M月d日 ddd HH:mm",
            System.Globalization.CultureInfo.GetCultureInfo("zh-CN"));
    }
}
