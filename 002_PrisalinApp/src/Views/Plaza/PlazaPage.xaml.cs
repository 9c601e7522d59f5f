/*
 * Hosts a three-tab moments page (feed, friends, mine), with each tab backed by its own view model
 * and list. The constructor routes every view-model property change and collection change to
 * MarshalUpdate. MarshalUpdate moves the work to the UI thread and calls UpdateAllStates, which
 * shows one tab host and picks the loading, list or empty view for each tab. The view models are
 * started once, in sequence, on whichever of Loaded or OnNavigatedTo comes first. Card events from
 * realized list containers open detail, add-friend and report/block dialogs, after which the tab
 * chosen by _selectedTab is refreshed.
 */
using Prisalin.App.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Threading.Tasks;

namespace Prisalin.App.Views.Plaza;

public sealed partial class PlazaPage : Page
{
    /// <summary>
    /// Created with the page and getter-only, so the handlers subscribed in the constructor stay
    /// attached to the same instances for the page's life.
    /// </summary>
    public Core.ViewModels.PlazaFeedViewModel FeedVM { get; } = new();
    public Core.ViewModels.PlazaFriendsViewModel FriendsVM { get; } = new();
    public Core.ViewModels.PlazaMyViewModel MyVM { get; } = new();

    /// <summary>
    /// Guards EnsureStartedAsync so the view models start at most once, even though both Loaded and
    /// OnNavigatedTo call it.
    /// </summary>
    private bool _startedOnce;
    /// <summary>
    /// Set from the checked tab's Tag. Refresh and card setup treat any value other than 0 or 1 as
    /// the mine tab, while UpdateAllStates shows no host unless it is 0, 1 or 2.
    /// </summary>
    private int _selectedTab; // 0=动态 1=同好 2=我的

    public PlazaPage()
    {
        InitializeComponent();
        TitleText.Text = Loc.T("plaza.nav");
        TabFeed.Content = Loc.T("plaza.nav");
        TabFriends.Content = Loc.T("win.plaza.tab_friends");
        TabMy.Content = Loc.T("plaza.tab_mine");
        ToolTipService.SetToolTip(PublishButton, Loc.T("plaza.publish_button"));
        FeedEmptyText.Text = Loc.T("win.plaza.empty_feed");
        FriendsEmptyText.Text = Loc.T("win.plaza.empty_friends");
        MyEmptyText.Text = Loc.T("win.plaza.empty_mine");

        FeedVM.PropertyChanged += OnVmChanged;
        FriendsVM.PropertyChanged += OnVmChanged;
        MyVM.PropertyChanged += OnVmChanged;
        // Collection changes also trigger a state update, so the empty view gives way to the list
        // as soon as items arrive, even if no property change is raised.
        FeedVM.Feed.CollectionChanged += (_, _) => MarshalUpdate();
        FriendsVM.Feed.CollectionChanged += (_, _) => MarshalUpdate();
        MyVM.Items.CollectionChanged += (_, _) => MarshalUpdate();

        Loaded += OnLoaded;
    }

    /// <summary>
    /// Subscribes the three lists' container events, then starts the view models.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        FeedList.ContainerContentChanging += OnContainerChanging;
        FriendsList.ContainerContentChanging += OnContainerChanging;
        MyList.ContainerContentChanging += OnContainerChanging;
        await EnsureStartedAsync();
    }

    private async Task EnsureStartedAsync()
    {
        // The flag is set before the first await, so a second caller arriving during startup
        // returns at once instead of starting the view models again.
        if (_startedOnce) return;
        _startedOnce = true;
        // Runs before the start calls so the hosts reflect the initial tab and view-model state
        // immediately.
        UpdateAllStates();
        try
        {
            // Sequential: if one StartAsync throws, the later ones are skipped and only the error
            // is logged; _startedOnce stays true, so they are not retried.
            await FeedVM.StartAsync();
            await FriendsVM.StartAsync();
            await MyVM.StartAsync();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[PlazaPage] start error: {ex}");
        }
    }

    /// <summary>
    /// Loaded and navigation can both arrive; whichever comes first starts the view models, and the
    /// guard makes the other call a no-op.
    /// </summary>
    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await EnsureStartedAsync();
    }

    // DataTemplate 回收时:设置 Tapped 回调,并根据 post.userId 动态判断 Add Friend 按钮显示
    private void OnContainerChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Realizing the last card pages in the next 20; the view model ignores it while loading or
        // after the last page.
        if (!args.InRecycleQueue && args.ItemIndex == ((System.Collections.ICollection)sender.ItemsSource).Count - 1)
            _ = (sender == FeedList ? FeedVM.LoadMoreCommand
                : sender == FriendsList ? FriendsVM.LoadMoreCommand : MyVM.LoadMoreCommand).ExecuteAsync(null);
        // Handlers are removed before being added because a recycled container keeps the same
        // card, and adding alone would stack duplicate subscriptions.
        if (args.ItemContainer is ListViewItem item && item.ContentTemplateRoot is PlazaPostCard card)
        {
            card.CardTapped -= OnCardTapped;
            card.AddFriendRequested -= OnAddFriendRequested;
            card.MoreRequested -= OnMoreRequested;

            card.CardTapped += OnCardTapped;
            card.AddFriendRequested += OnAddFriendRequested;
            card.MoreRequested += OnMoreRequested;

            var post = card.Post;
            if (post is null) return;
            // The add-friend state is chosen by the currently selected tab, not by the list
            // raising the event; the mine tab hides the button and leaves Applied untouched.
            switch (_selectedTab)
            {
                case 0:
                    card.ShowAddFriend = FeedVM.CanAddFriend(post.userId);
                    card.Applied = FeedVM.HasApplied(post.userId);
                    break;
                case 1:
                    card.ShowAddFriend = FriendsVM.CanAddFriend(post.userId);
                    card.Applied = FriendsVM.HasApplied(post.userId);
                    break;
                default:
                    card.ShowAddFriend = false;
                    break;
            }
        }
    }

    /// <summary>
    /// Opens the detail dialog by post id and, once it closes, refreshes whichever tab is selected
    /// at that moment.
    /// </summary>
    private async void OnCardTapped(object sender, Prisalin.Core.Database.MomentRecord post)
    {
        try
        {
            var dlg = new MomentDetailDialog(post.id)
            {
                XamlRoot = this.XamlRoot,
            };
            await dlg.ShowAsync();
            // 详情弹窗可能点了添加好友 / 拉黑,关闭后刷新当前 tab
            await RefreshCurrentAsync();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[PlazaPage] open detail error: {ex}");
        }
    }

    /// <summary>
    /// Only the feed and friends tabs send the request; the raising card is marked applied when the
    /// awaited code does not throw, without waiting for a refresh.
    /// </summary>
    private async void OnAddFriendRequested(object sender, long userId)
    {
        try
        {
            if (_selectedTab == 0) await FeedVM.ApplyAddFriendCommand.ExecuteAsync(userId);
            else if (_selectedTab == 1) await FriendsVM.ApplyAddFriendCommand.ExecuteAsync(userId);
            if (sender is PlazaPostCard card) card.Applied = true;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[PlazaPage] add friend error: {ex}");
        }
    }

    /// <summary>
    /// The primary button leads to a report dialog for this moment, and the secondary button blocks
    /// the post's author.
    /// </summary>
    private async void OnMoreRequested(object sender, Prisalin.Core.Database.MomentRecord post)
    {
        try
        {
            var dlg = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Title = string.IsNullOrEmpty(post.nickName) ? Loc.T("moments.actions") : post.nickName,
                Content = Loc.T("win.plaza.menu_select_action"),
                PrimaryButtonText = Loc.T("report.title"),
                SecondaryButtonText = Loc.T("plaza.block_user"),
                CloseButtonText = Loc.T("common.cancel"),
            };
            var result = await dlg.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                var dialog = new ReportDialog(
                    Prisalin.Core.Network.ReportTargetType.Moment,
                    post.id,
                    post.nickName,
                    Loc.TF("win.plaza.report_context_fmt", (object)post.id))
                {
                    XamlRoot = this.XamlRoot,
                };
                await dialog.ShowAsync();
                // The toast appears only when the report dialog reports a submission, so
                // cancelling it shows nothing.
                if (dialog.Submitted)
                    await ShowToastAsync(Loc.T("win.plaza.report_submitted_toast"));
            }
            else if (result == ContentDialogResult.Secondary)
            {
                await BlockUserAsync(post.userId);
            }
            // None = 取消,静默
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[PlazaPage] more menu error: {ex}");
        }
    }

    /// <summary>
    /// Errors are caught here, so a failed block shows its own failure toast and skips the refresh.
    /// </summary>
    private async Task BlockUserAsync(long userId)
    {
        try
        {
            await Prisalin.Core.Network.FriendApi.AddToBlacklistAsync(
                Prisalin.Core.Network.ApiClient.Shared, userId);
            await ShowToastAsync(Loc.T("win.plaza.blocked_toast"));
            await RefreshCurrentAsync();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[PlazaPage] block user error: {ex}");
            await ShowToastAsync(Loc.T("win.plaza.block_failed_toast"));
        }
    }

    /// <summary>
    /// Toasts are modal ContentDialogs, so each caller waits until the user dismisses it; a
    /// ShowAsync failure is logged and swallowed.
    /// </summary>
    private async Task ShowToastAsync(string message)
    {
        try
        {
            var dlg = new ContentDialog
            {
                XamlRoot = this.XamlRoot,
                Content = message,
                CloseButtonText = Loc.T("win.plaza.toast_ok"),
            };
            await dlg.ShowAsync();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[PlazaPage] toast error: {ex}");
        }
    }

    /// <summary>
    /// The Tag must parse as an int; otherwise the click is ignored and the previous tab stays
    /// selected.
    /// </summary>
    private void OnTabChecked(object sender, RoutedEventArgs e)
    {
        if (sender is RadioButton rb &&
            int.TryParse(rb.Tag?.ToString(), out var tab))
        {
            _selectedTab = tab;
            UpdateAllStates();
        }
    }

    private async void OnPublishClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new PlazaPublishDialog
            {
                XamlRoot = this.XamlRoot,
            };
            var result = await dlg.ShowAsync();
            // Both conditions must hold, so closing the publish dialog any other way triggers no
            // refresh.
            if (result == ContentDialogResult.Primary && dlg.Published)
            {
                // 发成功后刷新「动态」 tab,并把「我的」也刷新一下
                await FeedVM.RefreshCommand.ExecuteAsync(null);
                await MyVM.RefreshCommand.ExecuteAsync(null);
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[PlazaPage] publish error: {ex}");
        }
    }

    private async Task RefreshCurrentAsync()
    {
        try
        {
            // Any tab value other than 0 or 1 refreshes the mine view model.
            switch (_selectedTab)
            {
                case 0: await FeedVM.RefreshCommand.ExecuteAsync(null); break;
                case 1: await FriendsVM.RefreshCommand.ExecuteAsync(null); break;
                default: await MyVM.RefreshCommand.ExecuteAsync(null); break;
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[PlazaPage] refresh current error: {ex}");
        }
    }

    private void OnVmChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        MarshalUpdate();
    }

    /// <summary>
    /// Runs inline when already on the UI thread, otherwise queues the update; a failed TryEnqueue
    /// is ignored.
    /// </summary>
    private void MarshalUpdate()
    {
        // VM 状态可能不来自 UI 线程
        if (DispatcherQueue.HasThreadAccess) UpdateAllStates();
        else DispatcherQueue.TryEnqueue(UpdateAllStates);
    }

    /// <summary>
    /// Recomputes all three tabs on every change, not just the visible one, so a hidden tab is
    /// already correct when selected; exceptions are logged so they cannot escape event handlers.
    /// </summary>
    private void UpdateAllStates()
    {
        try
        {
            FeedHost.Visibility = _selectedTab == 0 ? Visibility.Visible : Visibility.Collapsed;
            FriendsHost.Visibility = _selectedTab == 1 ? Visibility.Visible : Visibility.Collapsed;
            MyHost.Visibility = _selectedTab == 2 ? Visibility.Visible : Visibility.Collapsed;

            ApplyState(FeedVM.Loading, FeedVM.LoadedOnce, FeedVM.Feed.Count, FeedLoading, FeedList, FeedEmpty);
            ApplyState(FriendsVM.Loading, FriendsVM.LoadedOnce, FriendsVM.Feed.Count, FriendsLoading, FriendsList, FriendsEmpty);
            ApplyState(MyVM.Loading, MyVM.LoadedOnce, MyVM.Items.Count, MyLoading, MyList, MyEmpty);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[PlazaPage] update state error: {ex}");
        }
    }

    /// <summary>
    /// The loading view appears only before the first load has completed; later reloads keep the
    /// current list. For example, loading=true, loadedOnce=false shows only loading whatever the
    /// count, while loading=true, loadedOnce=true, count=0 shows the empty view.
    /// </summary>
    private static void ApplyState(bool loading, bool loadedOnce, int count,
        UIElement loadingEl, UIElement listEl, UIElement emptyEl)
    {
        if (loading && !loadedOnce)
        {
            loadingEl.Visibility = Visibility.Visible;
            listEl.Visibility = Visibility.Collapsed;
            emptyEl.Visibility = Visibility.Collapsed;
        }
        else
        {
            loadingEl.Visibility = Visibility.Collapsed;
            if (count == 0)
            {
                listEl.Visibility = Visibility.Collapsed;
                emptyEl.Visibility = Visibility.Visible;
            }
            else
            {
                listEl.Visibility = Visibility.Visible;
                emptyEl.Visibility = Visibility.Collapsed;
            }
        }
    }
}
