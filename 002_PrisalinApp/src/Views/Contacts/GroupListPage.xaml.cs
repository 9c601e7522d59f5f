/*
 * Shows the signed-in user's active groups as a list and switches between loading, error, empty
 * and list states. The first Loaded or OnNavigatedTo subscribes to the shared ChatRepository's
 * Changed event and loads once. Unloaded unsubscribes and clears the started flag, so the next
 * Loaded starts again. ReloadAsync fetches the groups, drops those that were quit or dissolved,
 * and posts the collection and state updates to the dispatcher. The retry button and repository
 * changes also go through ReloadAsync, while card selection and the + button only raise events for
 * the host page.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Prisalin.App.Controls;
using Prisalin.App.Controls.GroupAvatar;
using Prisalin.App.Platform;
using Prisalin.Core;
using Prisalin.Core.Data;
using Prisalin.Core.Database;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Prisalin.App.Views.Contacts;

/// <summary>群聊列表：标题「群聊」 + 群卡片。
/// 数据：ChatRepository.LoadGroupsAsync(selfId)，仓库变更时自动重新加载。</summary>
public sealed partial class GroupListPage : Page
{
    public System.Collections.ObjectModel.ObservableCollection<Prisalin.Core.Database.GroupRecord> Groups { get; }
        = new System.Collections.ObjectModel.ObservableCollection<Prisalin.Core.Database.GroupRecord>();
    /// <summary>
    /// Starts true so the first UpdateStateVisibility shows the loading ring. Every completion path
    /// of ReloadAsync sets it to false.
    /// </summary>
    private bool _isLoading = true;

    /// <summary>用户点击某个群卡片时触发。</summary>
    public event System.EventHandler<Prisalin.Core.Database.GroupRecord>? GroupSelected;
    /// <summary>点击右上角+（创建群聊入口）时触发。</summary>
    public event System.EventHandler? NewGroupRequested;

    private readonly Prisalin.Core.Data.ChatRepository _chat = Prisalin.Core.Data.ChatRepository.Shared;
    /// <summary>
    /// Stops a second start when both Loaded and OnNavigatedTo fire for the same showing.
    /// </summary>
    private bool _startedOnce;
    private bool _subscribed;
    /// <summary>
    /// Set only by a failed reload; cleared on a successful reload or on retry.
    /// </summary>
    private string? _errorMessage;

    public GroupListPage()
    {
        this.InitializeComponent();
        TitleText.Text = Loc.T("contacts.group_chat");
        ToolTipService.SetToolTip(NewGroupButton, Loc.T("win.group.start_group"));
        EmptyStateText.Text = Loc.T("win.group.no_groups");
        RetryButton.Content = Loc.T("common.retry");
        // Bound once. ReloadAsync changes this collection in place, so the list follows it without
        // reassigning ItemsSource.
        GroupList.ItemsSource = Groups;
        this.Loaded += OnLoaded;
        this.Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await EnsureStartedAsync();
    }

    protected override async void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await EnsureStartedAsync();
    }

    private async System.Threading.Tasks.Task EnsureStartedAsync()
    {
        if (_startedOnce) return;
        _startedOnce = true;

        if (!_subscribed)
        {
            // The subscription is made before the first reload, so a repository change during that
            // load triggers another reload.
            _chat.Changed += OnRepoChanged;
            _subscribed = true;
        }

        UpdateStateVisibility();
        await ReloadAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_subscribed)
        {
            _chat.Changed -= OnRepoChanged;
            _subscribed = false;
        }
        // Cleared so that a later Loaded subscribes and loads again.
        _startedOnce = false;
    }

    /// <summary>
    /// This is an async void handler, so its exceptions are caught and logged here; nothing awaits
    /// it to see them.
    /// </summary>
    private async void OnRepoChanged()
    {
        try
        {
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[GroupListPage] reload on change error: {ex}");
        }
    }

    private async System.Threading.Tasks.Task ReloadAsync()
    {
        try
        {
            _chat.Start();
            var selfId = _chat.CurrentSelfId();
            // With no current user, loading ends and Groups is left as it was, which is empty on
            // first load and so shows the empty state.
            if (selfId == null)
            {
                PrisalinDispatcher.Post(() => { _isLoading = false; UpdateStateVisibility(); });
                return;
            }
            var groups = await _chat.LoadGroupsAsync(selfId.Value);
            // 隐藏已退出/已解散的群。
            var active = groups.Where(g => !g.quit && !g.dissolved).ToList();
            // Every change to the bound collection and to the state fields is made inside
            // callbacks posted through PrisalinDispatcher.
            PrisalinDispatcher.Post(() =>
            {
                Groups.Clear();
                foreach (var g in active) Groups.Add(g);
                _isLoading = false;
                _errorMessage = null;
                UpdateStateVisibility();
                // 没有头像 URL 的群：预取合成头像。
                GroupAvatarService.Shared.Prefetch(active
                    .Where(g => string.IsNullOrEmpty(g.avatarURL))
                    .Select(g => g.groupId));
            });
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[GroupListPage] reload error: {ex}");
            // The existing Groups are kept on failure, so an earlier list stays visible.
            PrisalinDispatcher.Post(() =>
            {
                _isLoading = false;
                _errorMessage = ex.Message;
                UpdateStateVisibility();
            });
        }
    }

    private void UpdateStateVisibility()
    {
        // An error only takes over the page when nothing is listed. For example, a failed reload
        // with 3 groups already shown keeps the list and hides the error.
        if (!string.IsNullOrEmpty(_errorMessage) && Groups.Count == 0)
        {
            ErrorText.Text = _errorMessage ?? Prisalin.App.Platform.Loc.T("common.load_failed");
            ErrorState.Visibility = Visibility.Visible;
            LoadingRing.Visibility = Visibility.Collapsed;
            LoadingRing.IsActive = false;
            GroupList.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            return;
        }

        ErrorState.Visibility = Visibility.Collapsed;

        // Loading wins over the empty and list states, so an empty collection during loading does
        // not flash the empty text.
        if (_isLoading)
        {
            LoadingRing.Visibility = Visibility.Visible;
            LoadingRing.IsActive = true;
            GroupList.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            return;
        }

        LoadingRing.Visibility = Visibility.Collapsed;
        LoadingRing.IsActive = false;

        // The empty state appears only after loading has finished and no group remains after
        // filtering.
        if (Groups.Count == 0)
        {
            EmptyState.Visibility = Visibility.Visible;
            GroupList.Visibility = Visibility.Collapsed;
        }
        else
        {
            EmptyState.Visibility = Visibility.Collapsed;
            GroupList.Visibility = Visibility.Visible;
        }
    }

    /// <summary>选中群卡片时触发 GroupSelected。</summary>
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // SelectedItem is null when the selection is cleared; the type test skips raising
            // GroupSelected then.
            if (GroupList.SelectedItem is GroupRecord g)
                GroupSelected?.Invoke(this, g);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[GroupListPage] selection error: {ex}");
        }
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Resetting both fields first makes UpdateStateVisibility show the loading ring right
            // away instead of the error.
            _isLoading = true;
            _errorMessage = null;
            UpdateStateVisibility();
            await ReloadAsync();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[GroupListPage] retry error: {ex}");
        }
    }

    /// <summary>点击右上角+时向上层发出 NewGroupRequested。</summary>
    private void OnNewGroupClick(object sender, RoutedEventArgs e)
        => NewGroupRequested?.Invoke(this, EventArgs.Empty);
}
