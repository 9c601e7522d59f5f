/*
 * Shows a settings page whose loading ring, error panel and form are switched by a view model's
 * load state, while the save and retry buttons call the view model's async save and load. View
 * model property changes are moved onto the page's dispatcher queue. From there they are routed by
 * property name to the state sync, an error dialog or a short "saved" toast. Back navigation goes
 * to the BackRequested subscriber when there is one, otherwise to the hosting Frame.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Prisalin.Core.ViewModels;

namespace Prisalin.App.Views.AI.Settings;

/// <summary>
/// 助手设置页(业务嵌入)。卡片:
///   ① 经营数据接入(数据来源输入)
///   ② 数据建议节奏(单选)
///   ③ 关注指标(5 个开关)
///   ④ 行业对标(行业输入)
/// </summary>
public sealed partial class BizAssistantSettingsPage : Page
{
    public BizAssistantSettingsViewModel ViewModel { get; } = new();

    /// <summary>后退手势 / 返回按钮触发,由 Shell 消费。</summary>
    public event EventHandler? BackRequested;

    /// <summary>
    /// Set on the first Loaded event so that a repeated Loaded event does not start a second
    /// settings load.
    /// </summary>
    private bool _loadedOnce;

    public BizAssistantSettingsPage()
    {
        InitializeComponent();
        ViewModel.PropertyChanged += OnVmPropertyChanged;
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_loadedOnce)
        {
            return;
        }
        _loadedOnce = true;
        // Runs before the await so the panel visibility already matches the view model's current
        // state while the load is in progress.
        SyncState();
        await ViewModel.LoadAsync();
    }

    // VM 可能在后台线程触发 PropertyChanged,
    // UI 绑定只能在 dispatcher 上改。
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DispatcherQueue.HasThreadAccess)
        {
            HandleVmChange(e.PropertyName);
        }
        else
        {
            // The property name is captured from the event args so the queued callback handles
            // this specific change once it runs on the UI thread.
            DispatcherQueue.TryEnqueue(() => HandleVmChange(e.PropertyName));
        }
    }

    private async void HandleVmChange(string? prop)
    {
        try
        {
            switch (prop)
            {
                // State and Saving both lead to SyncState because the save button's visibility
                // depends on both values.
                case nameof(BizAssistantSettingsViewModel.State):
                case nameof(BizAssistantSettingsViewModel.Saving):
                    SyncState();
                    break;
                case nameof(BizAssistantSettingsViewModel.SaveError):
                    if (ViewModel.SaveError is { } msg)
                    {
                        await ShowSaveErrorAsync(msg);
                    }
                    break;
                case nameof(BizAssistantSettingsViewModel.SavedToast):
                    if (ViewModel.SavedToast)
                    {
                        await FlashSavedToastAsync();
                    }
                    break;
            }
        }
        catch (Exception ex)  // catch-audit-allow: fire-and-forget UI binding dispatch
        {
            // fire-and-forget 链路:VM 可能在后台线程触发,DispatcherQueue dispatch
            // 里若抛异常会污染 UncaughtException 弹框;统一吃掉 + log。
            Console.WriteLine($"[BizSettingsPage] vm change error: {ex}");
        }
    }

    private void SyncState()
    {
        // The three flags come from equality checks, so at most one panel is visible, and a state
        // outside these three collapses all of them.
        var loading = ViewModel.State == AISettingsLoadState.Loading;
        var error = ViewModel.State == AISettingsLoadState.Failed;
        var ready = ViewModel.State == AISettingsLoadState.Loaded;

        LoadingRing.Visibility = loading ? Visibility.Visible : Visibility.Collapsed;
        ErrorHost.Visibility = error ? Visibility.Visible : Visibility.Collapsed;
        FormHost.Visibility = ready ? Visibility.Visible : Visibility.Collapsed;

        if (error)
        {
            ErrorDetail.Text = ViewModel.LoadError ?? "";
        }

        SavingRing.Visibility = ViewModel.Saving ? Visibility.Visible : Visibility.Collapsed;
        // The button is shown only when the form is loaded and no save is running. For example,
        // with State Loaded and Saving true, the saving ring shows and the button is hidden, so a
        // second save cannot be started.
        SaveButton.Visibility = ready && !ViewModel.Saving ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task ShowSaveErrorAsync(string message)
    {
        try
        {
            var dlg = new ContentDialog
            {
                Title = "保存失败",
                Content = message,
                CloseButtonText = "好",
            };
            dlg.XamlRoot = XamlRoot;
            // Cleared before the dialog is awaited. If this assignment raises a change, the null
            // value fails the pattern check in HandleVmChange and no second dialog is opened.
            ViewModel.SaveError = null;
            await dlg.ShowAsync();
        }
        catch (Exception ex)  // catch-audit-allow: ContentDialog.ShowAsync UI 路径
        {
            Console.WriteLine($"[BizSettingsPage] show save error failed: {ex}");
        }
    }

    private async Task FlashSavedToastAsync()
    {
        SavedToast.Visibility = Visibility.Visible;
        await Task.Delay(1500);
        SavedToast.Visibility = Visibility.Collapsed;
        // Resetting the flag lets a later true value show the toast again, and HandleVmChange
        // ignores this false value.
        ViewModel.SavedToast = false;
    }

    private void OnBackClick(object sender, RoutedEventArgs e)
    {
        if (BackRequested is { } cb)
        {
            // A subscriber takes over back handling completely; Frame navigation is used only when
            // there is no subscriber.
            cb(this, EventArgs.Empty);
            return;
        }
        if (Frame?.CanGoBack == true)
        {
            Frame.GoBack();
        }
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        await ViewModel.SaveAsync();
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e)
    {
        await ViewModel.LoadAsync();
    }

}
