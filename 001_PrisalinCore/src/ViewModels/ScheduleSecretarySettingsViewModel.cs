/*
 * Loads and saves the schedule assistant's "schedule" business setting through AiAssistantApi and
 * exposes each field as a bindable property. The server sends times as strings, and tone and push
 * frequency as names. These are turned into TimeSpan values and array indexes on load, and turned
 * back on save. Every property write is posted through PrisalinDispatcher, so state changes after
 * an await never happen directly on the resumed thread. LoadAsync moves State from Loading to
 * Loaded or Failed. SaveAsync raises Saving and ends with either SavedToast or SaveError.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 日程助理设置 view model。
/// </summary>
public sealed partial class ScheduleSecretarySettingsViewModel : PrisalinViewModel
{
    /// <summary>
    /// The position in each array is what ReplyToneIndex and PushFrequencyIndex hold, so reordering
    /// an array changes which name an existing index saves as. Index 0 is also the fallback for
    /// unknown names.
    /// </summary>
    private static readonly string[] Tones = { "concise", "detailed" };
    private static readonly string[] Freqs = { "standard", "lite", "off" };

    [ObservableProperty]
    private AISettingsLoadState _state = AISettingsLoadState.Loading;

    [ObservableProperty]
    private string? _loadError;
    [ObservableProperty]
    private TimeSpan _workStart = new(hours: 9, minutes: 0, seconds: 0);
    [ObservableProperty]
    private TimeSpan _workEnd = new(hours: 18, minutes: 0, seconds: 0);
    [ObservableProperty]
    private bool _dailyReminder = true;
    [ObservableProperty]
    private TimeSpan _reminderTime = new(hours: 8, minutes: 30, seconds: 0);
    [ObservableProperty]
    private bool _proactivePrioritize = true;
    [ObservableProperty]
    private int _replyToneIndex;
    [ObservableProperty]
    private int _pushFrequencyIndex;
    [ObservableProperty]
    private bool _saving;
    [ObservableProperty]
    private string? _saveError;
    [ObservableProperty]
    private bool _savedToast;

    public async Task LoadAsync()
{
    PrisalinDispatcher.Post(() =>
    {
        State = AISettingsLoadState.Loading;
        LoadError = null;
    });

    try
    {
        // A null result is not an error: the defaults stay in place and State still becomes
        // Loaded.
        var cfg = await AiAssistantApi.FetchAIBusinessSettingAsync<ScheduleSecretaryConfig>(
            ApiClient.Shared, "schedule");
        PrisalinDispatcher.Post(() =>
        {
            if (cfg != null)
            {
                WorkStart = AITimeString.Parse(cfg.workStart, WorkStart);
                WorkEnd = AITimeString.Parse(cfg.workEnd, WorkEnd);
                // The nullable flags overwrite the current value only when the server sent one, so
                // a missing field keeps the default true.
                if (cfg.dailyReminder is { } d) DailyReminder = d;
                ReminderTime = AITimeString.Parse(cfg.dailyReminderTime, ReminderTime);
                if (cfg.proactivePrioritize is { } p) ProactivePrioritize = p;
                // Array.IndexOf gives -1 for a null or unknown name, and Math.Max turns that into
                // 0. For example, replyTone "casual" gives -1, then 0, which is "concise".
                ReplyToneIndex = Math.Max(0, Array.IndexOf(Tones, cfg.replyTone));
                PushFrequencyIndex = Math.Max(0, Array.IndexOf(Freqs, cfg.pushFrequency));
            }
            State = AISettingsLoadState.Loaded;
        });
    }
    catch (Exception ex)
    {
        // The full exception goes to the console, while only its Message is shown to the user
        // through LoadError.
        Console.WriteLine($"[ScheduleSettings] load error: {ex}");
        PrisalinDispatcher.Post(() =>
        {
            LoadError = ex.Message;
            State = AISettingsLoadState.Failed;
        });
    }
}

    public async Task SaveAsync()
{
    PrisalinDispatcher.Post(() =>
    {
        Saving = true;
        SaveError = null;
    });

    // The config is built from the properties as they are when this line runs. Math.Clamp keeps a
    // bad index from throwing: PushFrequencyIndex 5 becomes 2 ("off"), and -1 becomes 0
    // ("standard").
    var cfg = new ScheduleSecretaryConfig
    {
        workStart = AITimeString.Format(WorkStart),
        workEnd = AITimeString.Format(WorkEnd),
        dailyReminder = DailyReminder,
        dailyReminderTime = AITimeString.Format(ReminderTime),
        proactivePrioritize = ProactivePrioritize,
        replyTone = Tones[Math.Clamp(ReplyToneIndex, 0, Tones.Length - 1)],
        pushFrequency = Freqs[Math.Clamp(PushFrequencyIndex, 0, Freqs.Length - 1)],
    };

    try
    {
        await AiAssistantApi.SaveAIBusinessSettingAsync(
            ApiClient.Shared, "schedule", cfg);
        // SavedToast is only ever set to true in this class.
        PrisalinDispatcher.Post(() =>
        {
            Saving = false;
            SavedToast = true;
        });
    }
    catch (Exception ex)
    {
        Console.WriteLine($"[ScheduleSettings] save error: {ex}");
        PrisalinDispatcher.Post(() =>
        {
            Saving = false;
            SaveError = ex.Message;
        });
    }
}
}
