/*
 * Shows the chat session list with a search box that swaps the list for a search results panel,
 * plus loading, empty and error cards. The page creates its own ChatListViewModel and
 * ChatSearchViewModel, and their change notifications are moved onto the UI thread and fed into
 * ApplyFilter, UpdateStateVisibility and UpdateSearchVisibility, which only toggle visibility. The
 * trimmed search text in _searchText decides which side is active: when it is non-empty, every
 * list card is collapsed and SearchHost is shown. The list view model is started once, by
 * whichever of Loaded or OnNavigatedTo runs first. Clicks are not acted on here; they are raised
 * as ChatSelected, SearchChatRequested and NewGroupRequested for the hosting page.
 */
using System;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.App.Controls.GroupAvatar;
using Prisalin.App.Platform;
using Prisalin.Core.ViewModels;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Prisalin.App.Views.Chat;

/// <summary>
/// 聊天列表页
/// WinUI 原生 ListView 绑定 ChatListViewModel + 顶部搜索框过滤 + 空/错误卡片.
/// </summary>
public sealed partial class ChatListPage : Page
{
    public ChatListViewModel ViewModel { get; } = new();
    public ChatSearchViewModel SearchVM { get; } = new();
    public event EventHandler<ChatListItem>? ChatSelected;
    /// <summary>用户在搜索结果中点击一条记录 → 跳到对应会话</summary>
    public event EventHandler<ChatRouteKey>? SearchChatRequested;
    /// <summary>新建群聊事件 (+ 按钮触发)</summary>
    public event EventHandler? NewGroupRequested;

    /// <summary>
    /// Set before the first await, so the second of Loaded and OnNavigatedTo returns at once
    /// instead of starting the view model twice. It is never reset, so later restarts go through
    /// OnRetryClick.
    /// </summary>
    private bool _startedOnce;
    /// <summary>
    /// Trimmed search box text, where empty means not searching. Typing only spaces trims to "" and
    /// keeps the normal list.
    /// </summary>
    private string _searchText = "";

    public ChatListPage()
    {
        InitializeComponent();
        ApplyLocalizedText();
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        ViewModel.Items.CollectionChanged += OnItemsChanged;
        SearchVM.PropertyChanged += OnSearchVmChanged;
        SearchVM.Rows.CollectionChanged += (_, _) => UpdateSearchVisibility();
        Loaded += OnLoaded;
    }

    private void ApplyLocalizedText()
    {
        TitleText.Text = Loc.T("chat.title");
        SearchBox.PlaceholderText = Loc.T("common.search");
        ToolTipService.SetToolTip(NewGroupButton, Loc.T("group.create_nav"));
        EmptyText.Text = Loc.T("chat.mac_no_sessions");
        RetryButton.Content = Loc.T("common.retry");
    }

    private void OnSearchVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(ChatSearchViewModel.IsSearching)
            or nameof(ChatSearchViewModel.IsEmpty))
        {
            // The search view model may raise changes off the UI thread, so the visibility update
            // is queued to the dispatcher in that case.
            if (DispatcherQueue.HasThreadAccess) UpdateSearchVisibility();
            else DispatcherQueue.TryEnqueue(UpdateSearchVisibility);
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await EnsureStartedAsync();
    }

    private async System.Threading.Tasks.Task EnsureStartedAsync()
    {
        if (_startedOnce) return;
        _startedOnce = true;
        // Runs before StartAsync so the cards match the view model's state from the start. Later
        // changes arrive through IsLoading and ErrorMessage notifications.
        UpdateStateVisibility();
        // A start failure is only logged, and the page keeps whatever card the view model's state
        // selects.
        try { await ViewModel.StartAsync(); }
        catch (Exception ex) { Console.WriteLine($"[ChatListPage] start error: {ex}"); }
    }

    private void OnItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Each change to the items re-evaluates the empty card versus the list, on the UI thread.
        if (DispatcherQueue.HasThreadAccess) ApplyFilter();
        else DispatcherQueue.TryEnqueue(ApplyFilter);
        // Runs on every collection change, with whatever items are present at that moment.
        PrefetchGroupAvatars();
    }

    // 群会话没有头像 → 把这些群组的 peerId 交给 GroupAvatarService 预取.
    private void PrefetchGroupAvatars()
    {
        // Sessions with type 1 and no AvatarUrl are selected lazily, and the query is passed to
        // Prefetch unevaluated.
        var ids = ViewModel.Items
            .Where(i => i.Session.type == 1 && string.IsNullOrEmpty(i.AvatarUrl))
            .Select(i => i.Session.peerId);
        GroupAvatarService.Shared.Prefetch(ids);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        await EnsureStartedAsync();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (DispatcherQueue.HasThreadAccess)
            HandleVmChange(e.PropertyName);
        else
            DispatcherQueue.TryEnqueue(() => HandleVmChange(e.PropertyName));
    }

    private void HandleVmChange(string? propertyName)
    {
        try
        {
            if (propertyName is nameof(ChatListViewModel.IsLoading)
                               or nameof(ChatListViewModel.ErrorMessage))
            {
                UpdateStateVisibility();
            }
        }
        catch (Exception ex) { Console.WriteLine($"[ChatListPage] vm change error: {ex}"); }
    }

    // 这里只切可见态
    private void UpdateStateVisibility()
    {
        // In search mode the results panel owns the space, so every list card is collapsed.
        bool isSearching = _searchText.Length > 0;
        if (isSearching)
        {
            LoadingState.Visibility = Visibility.Collapsed;
            ChatList.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            ErrorState.Visibility = Visibility.Collapsed;
            return;
        }

        // An error shows only when there are no items. With 5 cached items and an ErrorMessage,
        // the list stays visible and the error card stays hidden.
        bool hasError = !string.IsNullOrEmpty(ViewModel.ErrorMessage)
                        && ViewModel.Items.Count == 0;
        // An error takes priority over the loading card.
        bool showLoading = ViewModel.IsLoading && !hasError;

        if (hasError)
        {
            ErrorText.Text = ViewModel.ErrorMessage ?? Loc.T("common.load_failed");
            ErrorState.Visibility = Visibility.Visible;
            LoadingState.Visibility = Visibility.Collapsed;
            ChatList.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            return;
        }
        ErrorState.Visibility = Visibility.Collapsed;

        if (showLoading && !isSearching)
        {
            LoadingState.Visibility = Visibility.Visible;
            ChatList.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            return;
        }
        LoadingState.Visibility = Visibility.Collapsed;

        // If ItemsSource is not an IEnumerable of ChatListItem, such as when it is null, the empty
        // check falls back to ViewModel.Items.Count.
        var filteredList = ChatList.ItemsSource as System.Collections.Generic.IEnumerable<ChatListItem>;
        if ((filteredList != null ? !filteredList.Any() : ViewModel.Items.Count == 0) && !isSearching)
        {
            EmptyState.Visibility = Visibility.Visible;
            ChatList.Visibility = Visibility.Collapsed;
            return;
        }
        EmptyState.Visibility = Visibility.Collapsed;
        ChatList.Visibility = Visibility.Visible;
    }

    private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        _searchText = (SearchBox.Text ?? "").Trim();
        ClearSearchButton.Visibility = _searchText.Length > 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        // Empty text clears the search results. Otherwise each edit starts a new search with the
        // trimmed text.
        if (_searchText.Length == 0) SearchVM.Clear();
        else SearchVM.Search(_searchText);
        ApplyFilter();
    }

    private void OnClearSearchClick(object sender, RoutedEventArgs e)
    {
        // The field, the button and the search state are reset directly, so the page switches back
        // to the list right away.
        SearchBox.Text = "";
        _searchText = "";
        ClearSearchButton.Visibility = Visibility.Collapsed;
        SearchVM.Clear();
        ApplyFilter();
    }

    private void ApplyFilter()
    {
        try
        {
            bool isSearching = _searchText.Length > 0;
            // UpdateSearchVisibility runs only while searching. UpdateStateVisibility always runs,
            // so it collapses the list cards in search mode or restores them when the search ends.
            SearchHost.Visibility = isSearching ? Visibility.Visible : Visibility.Collapsed;
            if (isSearching) UpdateSearchVisibility();
            UpdateStateVisibility();
        }
        catch (Exception ex) { Console.WriteLine($"[ChatListPage] filter error: {ex}"); }
    }

    private void UpdateSearchVisibility()
    {
        if (_searchText.Length == 0)
        {
            SearchHost.Visibility = Visibility.Collapsed;
            return;
        }
        bool loading = SearchVM.IsSearching;
        bool hasRows = SearchVM.Rows.Count > 0;
        // The spinner shows only while a search is running and no rows exist yet. Rows that have
        // already arrived are shown even while the search continues.
        SearchLoading.Visibility = loading && !hasRows
            ? Visibility.Visible : Visibility.Collapsed;
        SearchList.Visibility = hasRows ? Visibility.Visible : Visibility.Collapsed;
        // The empty message needs all three conditions: the search has finished, there are no
        // rows, and IsEmpty is set. For "abc", the localized format is filled with "abc".
        var showEmpty = !loading && !hasRows && SearchVM.IsEmpty;
        SearchEmpty.Visibility = showEmpty ? Visibility.Visible : Visibility.Collapsed;
        if (showEmpty)
        {
            SearchEmptyText.Text = Loc.TF("win.chat.search_no_result", _searchText);
        }
    }

    private void OnSearchResultClick(object sender, ItemClickEventArgs e)
    {
        try
        {
            // Only rows marked IsResult raise navigation. Clicks on other rows are ignored.
            if (e.ClickedItem is ChatSearchRow row && row.IsResult)
                SearchChatRequested?.Invoke(this, row.RouteKey);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatListPage] search result click error: {ex}");
        }
    }

    private void OnItemClick(object sender, ItemClickEventArgs e)
    {
        try
        {
            if (e.ClickedItem is ChatListItem item)
            {
                // 保持该项的选中高亮.
                ChatList.SelectedItem = item;
                ChatSelected?.Invoke(this, item);
            }
        }
        catch (Exception ex) { Console.WriteLine($"[ChatListPage] item click error: {ex}"); }
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Stop runs before StartAsync so the retry begins from a stopped view model. The
            // resulting IsLoading and ErrorMessage changes update the cards.
            ViewModel.Stop();
            await ViewModel.StartAsync();
        }
        catch (Exception ex) { Console.WriteLine($"[ChatListPage] retry error: {ex}"); }
    }

    private void OnNewGroupClick(object sender, RoutedEventArgs e)
    {
        NewGroupRequested?.Invoke(this, EventArgs.Empty);
    }
}
