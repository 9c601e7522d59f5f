/*
 * Settings page for the schedule secretary. It fills its static text with localized strings, then
 * shows the loading ring, the error panel or the form according to the view model's load and save
 * state. The constructor subscribes to the view model's PropertyChanged before the page loads, and
 * the first Loaded event starts the single initial load. Property changes are moved onto the UI
 * thread and lead to a visibility refresh, an error dialog or a timed saved toast. The handlers
 * for the dialog and the toast clear their view model flag afterwards. The back and schedule-list
 * buttons use subscribed event handlers first and fall back to Frame navigation.
 */
namespace Prisalin.App.Views.AI.Settings
{
public sealed partial class ScheduleSecretarySettingsPage : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// Stops a repeated Loaded event, such as one fired when the page is added to the visual tree
    /// again, from running the initial load a second time.
    /// </summary>
    private bool _loadedOnce;

    public Prisalin.Core.ViewModels.ScheduleSecretarySettingsViewModel ViewModel { get; } = new();

    public event System.EventHandler? BackRequested;

    public event System.EventHandler? OpenScheduleListRequested;

    public ScheduleSecretarySettingsPage()
    {
        this.InitializeComponent();
        // Runs after InitializeComponent because it writes to named XAML elements, which are only
        // assigned by that call.
        ApplyLocalizedText();
        ViewModel.PropertyChanged += OnVmPropertyChanged;
        Loaded += OnLoaded;
    }

    private void ApplyLocalizedText()
    {
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(BackButton, Prisalin.App.Platform.Loc.T("common.back"));
        TitleText.Text = Prisalin.App.Platform.Loc.T("ai.cap_schedule");
        SaveButton.Content = Prisalin.App.Platform.Loc.T("ai.settings_save");
        ErrorTitle.Text = Prisalin.App.Platform.Loc.T("win.ai.settings_load_failed");
        RetryButton.Content = Prisalin.App.Platform.Loc.T("ai.settings_retry");
        WorkHoursSection.Text = Prisalin.App.Platform.Loc.T("win.ai.work_hours");
        StartTimeLabel.Text = Prisalin.App.Platform.Loc.T("win.ai.start_time");
        EndTimeLabel.Text = Prisalin.App.Platform.Loc.T("win.ai.end_time");
        ReminderSection.Text = Prisalin.App.Platform.Loc.T("win.ai.reminder_section");
        DailyReminderTitle.Text = Prisalin.App.Platform.Loc.T("ai.sched_daily_reminder");
        DailyReminderHint.Text = Prisalin.App.Platform.Loc.T("win.ai.daily_plan_hint");
        ReminderTimeLabel.Text = Prisalin.App.Platform.Loc.T("ai.sched_reminder_time");
        ProactiveTitle.Text = Prisalin.App.Platform.Loc.T("ai.sched_proactive");
        ProactiveHint.Text = Prisalin.App.Platform.Loc.T("win.ai.proactive_hint");
        ToneSection.Text = Prisalin.App.Platform.Loc.T("ai.sched_section_tone");
        PushFreqSection.Text = Prisalin.App.Platform.Loc.T("win.ai.push_freq_section");
        PushFreqHint.Text = Prisalin.App.Platform.Loc.T("win.ai.push_freq_hint");
        ScheduleOverviewLabel.Text = Prisalin.App.Platform.Loc.T("win.ai.schedule_overview");
        SavedToastText.Text = Prisalin.App.Platform.Loc.T("ai.settings_saved");

        // 按当前语言重建 Radio 文案，并保留用户选择（SelectedIndex 先取出、重建后还原）。
        int toneIndex = ViewModel.ReplyToneIndex;
        ToneRadios.Items.Clear();
        // Item order sets the index mapping shared with ReplyToneIndex: 0 is concise and 1 is
        // detailed.
        ToneRadios.Items.Add(Prisalin.App.Platform.Loc.T("ai.sched_tone_concise"));
        ToneRadios.Items.Add(Prisalin.App.Platform.Loc.T("ai.sched_tone_detailed"));
        ToneRadios.SelectedIndex = toneIndex;

        int freqIndex = ViewModel.PushFrequencyIndex;
        PushFreqRadios.Items.Clear();
        // Item order sets the index mapping for PushFrequencyIndex: 0 is standard, 1 is lite and 2
        // is off.
        PushFreqRadios.Items.Add(Prisalin.App.Platform.Loc.T("ai.sched_freq_standard"));
        PushFreqRadios.Items.Add(Prisalin.App.Platform.Loc.T("ai.sched_freq_lite"));
        PushFreqRadios.Items.Add(Prisalin.App.Platform.Loc.T("ai.sched_freq_off"));
        PushFreqRadios.SelectedIndex = freqIndex;
    }

    private async void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_loadedOnce) return;
        _loadedOnce = true;
        // Syncs visibility before awaiting the load so the panels match the current state at once.
        // The state changes made during LoadAsync then reach SyncState through PropertyChanged.
        SyncState();
        await ViewModel.LoadAsync();
    }

    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The view model may raise PropertyChanged off the UI thread, for example after an await.
        // UI elements must only be touched on the dispatcher thread, so those events are queued to
        // it and not handled inline.
        if (DispatcherQueue.HasThreadAccess)
        {
            HandleVmChange(e.PropertyName);
            return;
        }
        DispatcherQueue.TryEnqueue(() => HandleVmChange(e.PropertyName));
    }

    /// <summary>
    /// The handler is async void, so the catch keeps failures from the dialog or toast from
    /// escaping and only logs them.
    /// </summary>
    private async void HandleVmChange(string? prop)
    {
        try
        {
            switch (prop)
            {
                case nameof(Prisalin.Core.ViewModels.ScheduleSecretarySettingsViewModel.State):
                case nameof(Prisalin.Core.ViewModels.ScheduleSecretarySettingsViewModel.Saving):
                    SyncState();
                    break;
                case nameof(Prisalin.Core.ViewModels.ScheduleSecretarySettingsViewModel.SaveError):
                    // ShowSaveErrorAsync sets SaveError back to null, which can come back here as
                    // another change. The pattern skips that null round.
                    if (ViewModel.SaveError is { } msg)
                    {
                        await ShowSaveErrorAsync(msg);
                    }
                    break;
                case nameof(Prisalin.Core.ViewModels.ScheduleSecretarySettingsViewModel.SavedToast):
                    if (ViewModel.SavedToast)
                    {
                        await FlashSavedToastAsync();
                    }
                    break;
            }
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[ScheduleSettingsPage] vm change error: {ex}");
        }
    }

    private void SyncState()
    {
        // Only these three states are mapped. Any other state leaves the loading ring, the error
        // panel and the form all collapsed.
        bool isLoading = ViewModel.State == Prisalin.Core.ViewModels.AISettingsLoadState.Loading;
        bool isError = ViewModel.State == Prisalin.Core.ViewModels.AISettingsLoadState.Failed;
        bool isLoaded = ViewModel.State == Prisalin.Core.ViewModels.AISettingsLoadState.Loaded;

        LoadingRing.Visibility = isLoading ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        ErrorHost.Visibility = isError ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        FormHost.Visibility = isLoaded ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // The error detail is refreshed only while the load has failed. A null LoadError is shown
        // as empty text.
        if (isError) ErrorDetail.Text = ViewModel.LoadError ?? "";

        SavingRing.Visibility = ViewModel.Saving ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // While a save runs, SavingRing takes the place of the save button, so the button cannot
        // be clicked again until Saving turns false.
        SaveButton.Visibility = isLoaded && !ViewModel.Saving ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    private async System.Threading.Tasks.Task ShowSaveErrorAsync(string message)
    {
        try
        {
            var d = new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                Title = Prisalin.App.Platform.Loc.T("ai.settings_save_failed"),
                Content = message,
                CloseButtonText = Prisalin.App.Platform.Loc.T("common.ok"),
                XamlRoot = XamlRoot,
            };
            // The flag is cleared before the dialog opens, so a later error with the same message
            // still registers as a change. If ShowAsync throws, for example because another dialog
            // is already open on this XamlRoot, the catch logs the failure.
            ViewModel.SaveError = null;
            await d.ShowAsync();
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[ScheduleSettingsPage] show save error failed: {ex}");
        }
    }

    private async System.Threading.Tasks.Task FlashSavedToastAsync()
    {
        SavedToast.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        // The toast stays visible for 1500 ms before it is hidden.
        await System.Threading.Tasks.Task.Delay(1500);
        SavedToast.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        // Resetting the flag means the next save that sets SavedToast to true is seen as a change
        // and flashes the toast again.
        ViewModel.SavedToast = false;
    }

    private void OnBackClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // When a host has subscribed, it alone handles the request and the Frame is left alone.
        // Otherwise the page goes back only if the Frame has history.
        if (BackRequested is { } handler)
        {
            handler(this, System.EventArgs.Empty);
            return;
        }
        if (Frame?.CanGoBack == true) Frame.GoBack();
    }

    private async void OnSaveClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        await ViewModel.SaveAsync();
    }

    private async void OnRetryClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Retry calls LoadAsync directly and does not go through the _loadedOnce guard, so it can
        // run any number of times.
        await ViewModel.LoadAsync();
    }

    private void OnOpenScheduleListClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            // 有外部处理方时交由其打开日程列表；否则回退为本地直接导航。
            if (OpenScheduleListRequested is { } handler)
            {
                handler(this, System.EventArgs.Empty);
            }
            else
            {
                Frame?.Navigate(typeof(ScheduleListPage));
            }
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[ScheduleSettingsPage] open list error: {ex}");
        }
    }
}
}
