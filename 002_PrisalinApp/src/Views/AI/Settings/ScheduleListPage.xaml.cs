/*
 * Shows a schedule list driven by ScheduleListViewModel. On first load it syncs the visible state,
 * then asks the view model to load. Property change notifications are moved onto the UI thread.
 * They either switch which of the loading, error, empty or list hosts is shown, or open a dialog
 * for a cancel error. Retry and cancel buttons call back into the view model, and Back either
 * raises BackRequested or navigates the frame.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Prisalin.Core.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Prisalin.App.Views.AI.Settings;

/// <summary>
/// 查看日程
///
/// 错误可观测性：取消失败弹 Dialog，不做 silent return。
/// </summary>
public sealed partial class ScheduleListPage : Page
{
    public event EventHandler? BackRequested;

    public ScheduleListViewModel ViewModel { get; } = new();
    private bool _loadedOnce;

    public ScheduleListPage()
    {
        InitializeComponent();
        ViewModel.PropertyChanged += OnVmPropertyChanged;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the page re-enters the visual tree, so this flag limits the
        // initial load to once.
        if (_loadedOnce) return;
        _loadedOnce = true;
        // Syncing before the await shows the current state right away instead of after loading
        // finishes.
        SyncState();
        await ViewModel.LoadAsync();
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            HandleVmChange(e.PropertyName);
        }
        else
        {
            // Notifications raised off the UI thread are queued, because control properties may
            // only be touched on the dispatcher thread.
            DispatcherQueue.TryEnqueue(() => HandleVmChange(e.PropertyName));
        }
    }

    private async void HandleVmChange(string? prop)
    {
        try
        {
            switch (prop)
            {
                case nameof(ScheduleListViewModel.State):
                case nameof(ScheduleListViewModel.IsEmpty):
                    SyncState();
                    break;
                case nameof(ScheduleListViewModel.CancelError):
                    // A null CancelError is ignored, which covers the notification raised when the
                    // dialog clears it.
                    if (ViewModel.CancelError is { } msg)
                    {
                        await ShowCancelErrorAsync(msg);
                    }
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScheduleListPage] vm change error: {ex}");
        }
    }

    private void SyncState()
    {
        var isLoading = ViewModel.State == AISettingsLoadState.Loading;
        var isError = ViewModel.State == AISettingsLoadState.Failed;
        var isLoaded = ViewModel.State == AISettingsLoadState.Loaded;

        LoadingRing.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
        ErrorHost.Visibility = isError ? Visibility.Visible : Visibility.Collapsed;
        if (isError)
        {
            ErrorDetail.Text = ViewModel.LoadError ?? "";
        }

        // Empty and list hosts appear only in Loaded. For example, Loaded with IsEmpty true shows
        // EmptyHost and collapses EventList.
        EmptyHost.Visibility = (isLoaded && ViewModel.IsEmpty) ? Visibility.Visible : Visibility.Collapsed;
        EventList.Visibility = (isLoaded && !ViewModel.IsEmpty) ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task ShowCancelErrorAsync(string message)
    {
        try
        {
            var dialog = new ContentDialog
            {
                Title = "取消失败",
                Content = message,
                CloseButtonText = "好",
                XamlRoot = this.XamlRoot,
            };
            // Clearing before awaiting means the resulting notification takes the null branch
            // rather than opening a second dialog.
            ViewModel.CancelError = null;
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ScheduleListPage] show cancel error failed: {ex}");
        }
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        // A subscriber takes over back handling; otherwise the frame goes back only when it can.
        if (BackRequested != null) BackRequested(this, EventArgs.Empty);
        else if (Frame?.CanGoBack == true) Frame.GoBack();
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadAsync();
    }

    private async void OnCancelClick(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is expected to be the row it belongs to; other senders
        // are ignored.
        if (sender is FrameworkElement fe && fe.DataContext is ScheduleEventRow row)
        {
            await ViewModel.CancelAsync(row.Id);
        }
    }
}
