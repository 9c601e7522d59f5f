/*
 * Runs an app-center page: a view model loads the app list, and selecting an app opens its
 * resolved URL in an embedded WebView2 beside the list. The page loads once, on whichever comes
 * first of Loaded or navigation, and afterwards redraws its list area whenever the view model
 * raises IsLoading or Error changes or the Visible collection changes. These events can come from
 * any thread, so they are moved onto the UI dispatcher before any control is touched. The
 * right-hand pane switches between a welcome placeholder, the web view and an error panel with a
 * reload button.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Web.WebView2.Core;
using Prisalin.App.Platform;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;

namespace Prisalin.App.Views.Apps;

/// <summary>
/// 应用中心页面：
/// 顶栏搜索，下方左「我的应用」列表 + 顶部详情标题栏 + 右侧「原地嵌入」WebView2。
/// </summary>
public sealed partial class AppsPage : Page
{
    /// <summary>
    /// The page creates and owns this view model, and the constructor subscribes to its
    /// PropertyChanged event and to its Visible collection.
    /// </summary>
    public AppsViewModel ViewModel { get; } = new();

    // 列表只在首次进入时加载一次；WebView2 就绪后复用，避免重复 EnsureCoreWebView2
    private bool _startedOnce;
    /// <summary>
    /// Becomes true only after EnsureCoreWebView2Async succeeds, so a failed initialization is
    /// tried again on the next selection.
    /// </summary>
    private bool _webReady;
    /// <summary>
    /// Holds the app whose page is shown, for the reload button; it is set to null when the chosen
    /// app has no resolvable URL.
    /// </summary>
    private AppVo? _selectedApp;
    /// <summary>
    /// Holds the most recently requested address, so a navigation that resumes after awaiting
    /// WebView2 setup uses the newest selection.
    /// </summary>
    private Uri? _pendingUri;

    public AppsPage()
    {
        InitializeComponent();
        this.ListTitle.Text = Loc.T("apps.nav");
        this.SearchBox.PlaceholderText = Loc.T("apps.search_placeholder");
        this.EmptyText.Text = Loc.T("win.shell.apps_empty");
        this.RetryButton.Content = Loc.T("common.retry");
        this.WelcomeTitle.Text = Loc.T("apps.nav");
        this.WelcomeHint.Text = Loc.T("win.shell.apps_select_hint");
        this.WebErrorText.Text = Loc.T("apps.webview_load_failed");
        this.ReloadWebButton.Content = Loc.T("apps.webview_reload");

        this.ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        this.ViewModel.Visible.CollectionChanged += OnVisibleChanged;
        this.Loaded += OnLoaded;
    }

    // 供 XAML x:Bind 调用
    public static Visibility OfficialBadge(int? type)
        => (type ?? 0) != 0 ? Visibility.Visible : Visibility.Collapsed;

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded and OnNavigatedTo both call this; the _startedOnce flag makes the later call
        // return at once.
        await EnsureStartedAsync();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await EnsureStartedAsync();
    }

    private async Task EnsureStartedAsync()
    {
        if (_startedOnce) return;
        _startedOnce = true;   // 必须先置位，避免重入
        // Draws the list area from the current view model state before the load starts, without
        // waiting for a change event.
        UpdateStateVisibility();
        try
        {
            // The catch only logs; what the list area shows comes from the view model's IsLoading
            // and Error values.
            await ViewModel.LoadAsync();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AppsPage] load error: {ex}");
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The handler may run on a worker thread, so it calls HandleVmChange directly only when it
        // already has UI-thread access.
        if (this.DispatcherQueue.HasThreadAccess)
        {
            HandleVmChange(e.PropertyName);
        }
        else
        {
            this.DispatcherQueue.TryEnqueue(() => HandleVmChange(e.PropertyName));
        }
    }

    private void HandleVmChange(string? propertyName)
    {
        try
        {
            // Only these two properties affect the state panels; any other property change is
            // ignored.
            if (propertyName == nameof(AppsViewModel.IsLoading) || propertyName == nameof(AppsViewModel.Error))
            {
                UpdateStateVisibility();
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AppsPage] vm change error: {ex}");
        }
    }

    private void OnVisibleChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (this.DispatcherQueue.HasThreadAccess)
        {
            // Adding or removing items can switch the list area between the empty state and the
            // list.
            UpdateStateVisibility();
        }
        else
        {
            this.DispatcherQueue.TryEnqueue(UpdateStateVisibility);
        }
    }

    /// <summary>按优先级选唯一一个可见：error > loading > list > empty</summary>
    private void UpdateStateVisibility()
    {
        try
        {
            // An error shows only when there are no items to display. For example, Error "timeout"
            // with 3 visible items gives hasError false, so the list stays visible.
            var hasError = !string.IsNullOrEmpty(ViewModel.Error) && ViewModel.Visible.Count == 0;
            var loading = ViewModel.IsLoading && !hasError;

            if (hasError)
            {
                ErrorText.Text = ViewModel.Error ?? Loc.T("common.load_failed");
                ErrorState.Visibility = Visibility.Visible;
                LoadingState.Visibility = Visibility.Collapsed;
                AppList.Visibility = Visibility.Collapsed;
                EmptyState.Visibility = Visibility.Collapsed;
            }
            else
            {
                ErrorState.Visibility = Visibility.Collapsed;
                if (loading)
                {
                    LoadingState.Visibility = Visibility.Visible;
                    AppList.Visibility = Visibility.Collapsed;
                    EmptyState.Visibility = Visibility.Collapsed;
                }
                else
                {
                    LoadingState.Visibility = Visibility.Collapsed;
                    var empty = ViewModel.Visible.Count == 0;
                    EmptyState.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
                    AppList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AppsPage] state visibility error: {ex}");
        }
    }

    // 选中应用 → 在右侧 WebView 区域嵌入
    private async void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // When the selection is cleared or the item is not an AppVo, the method returns and
            // the current web content stays as it is.
            if (AppList.SelectedItem is not AppVo app) return;
            var uri = app.ResolvedURL;
            if (uri is null)
            {
                // 无可解析的 URL —— 回欢迎占位，避免黑 WebView
                System.Console.WriteLine($"[AppsPage] app '{app.DisplayName}' has no resolvable url (appUrl={app.appUrl})");
                _selectedApp = null;
                ShowWelcome();
                return;
            }

            _selectedApp = app;
            DetailTitle.Text = app.DisplayName;
            DetailHeader.Visibility = Visibility.Visible;
            WelcomeState.Visibility = Visibility.Collapsed;
            WebErrorState.Visibility = Visibility.Collapsed;
            AppWebView.Visibility = Visibility.Visible;

            await NavigateAsync(uri);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AppsPage] selection error: {ex}");
            ShowWebError();
        }
    }

    private async Task NavigateAsync(Uri uri)
    {
        _pendingUri = uri;
        if (!_webReady)
        {
            try
            {
                await AppWebView.EnsureCoreWebView2Async();
                _webReady = true;
            }
            catch (Exception ex)
            {
                System.Console.WriteLine($"[AppsPage] EnsureCoreWebView2 failed: {ex}");
                ShowWebError();
                // Returns without setting _webReady, so the next selection tries the setup again.
                return;
            }
        }
        // Reads the field again after the await, because a newer selection during setup may have
        // replaced it and both calls should load that newer address.
        var pending = _pendingUri;
        if (pending is null) return;
        WebProgress.IsActive = true;
        // Setting Source starts the navigation; the NavigationStarting and NavigationCompleted
        // handlers then switch the progress ring on and off.
        AppWebView.Source = pending;
    }

    private void OnWebNavigationStarting(WebView2 sender, CoreWebView2NavigationStartingEventArgs args)
    {
        WebProgress.IsActive = true;
    }

    private void OnWebNavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        WebProgress.IsActive = false;
        if (!args.IsSuccess)
        {
            System.Console.WriteLine($"[AppsPage] navigation failed: {args.WebErrorStatus}");
            // Hides the web view and shows the error panel, whose reload button reloads the
            // selected app.
            ShowWebError();
        }
    }

    private void OnReloadWebClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Sets Source directly using the selected app's URL, without going through
            // NavigateAsync or checking _webReady.
            var uri = _selectedApp?.ResolvedURL;
            if (uri is null) return;
            WebErrorState.Visibility = Visibility.Collapsed;
            AppWebView.Visibility = Visibility.Visible;
            WebProgress.IsActive = true;
            AppWebView.Source = uri;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AppsPage] reload error: {ex}");
            ShowWebError();
        }
    }

    private void ShowWelcome()
    {
        this.DetailHeader.Visibility = Visibility.Collapsed;
        this.AppWebView.Visibility = Visibility.Collapsed;
        this.WebErrorState.Visibility = Visibility.Collapsed;
        this.WelcomeState.Visibility = Visibility.Visible;
        this.WebProgress.IsActive = false;
    }

    private void ShowWebError()
    {
        // Unlike ShowWelcome, this leaves DetailHeader visible, so the app's title stays above the
        // error panel.
        this.WebProgress.IsActive = false;
        this.AppWebView.Visibility = Visibility.Collapsed;
        this.WelcomeState.Visibility = Visibility.Collapsed;
        this.WebErrorState.Visibility = Visibility.Visible;
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Unlike EnsureStartedAsync, this has no once-only guard, so the list reloads on every
            // click; the panels update through the view model's change events.
            await ViewModel.LoadAsync();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AppsPage] retry error: {ex}");
        }
    }
}
