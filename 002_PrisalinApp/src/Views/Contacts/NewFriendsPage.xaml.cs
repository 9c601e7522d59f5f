/*
 * Shows a list of friend requests from a NewFriendsViewModel, split into ones the user received
 * and ones the user sent. The row UI is rebuilt in code whenever the view model reports a change
 * to its items, processing id or error message. The view model is started on the first Loaded
 * event only and stopped on every Unloaded event. Rebuild switches between the loading, error,
 * empty and list states by changing visibility. Each row's action buttons store the request id in
 * Tag, and the click handlers pass that id to the view model's async commands.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Prisalin.App.Controls;
using Prisalin.App.Platform;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;

namespace Prisalin.App.Views.Contacts;

public sealed partial class NewFriendsPage : Page
{
    /// <summary>
    /// Raised only by the close button. The page does not remove itself, so the host decides what
    /// closing means.
    /// </summary>
    public event EventHandler? CloseRequested;

    public NewFriendsViewModel ViewModel { get; } = new NewFriendsViewModel();

    /// <summary>
    /// Keeps Start from running more than once per page instance, even if Loaded fires again. It is
    /// never reset, so later Loaded events do nothing.
    /// </summary>
    private bool _startedOnce;
    /// <summary>
    /// Stays false until the first Items notification arrives, and OnRetryClick sets it back to
    /// false. While it is false, Rebuild shows the loading state unless there is an error to show.
    /// </summary>
    private bool _firstLoadDone;

    public NewFriendsPage()
    {
        InitializeComponent();
        TitleText.Text = Loc.T("contacts.new_friends");
        CloseButton.Content = Loc.T("common.close");
        EmptyStateText.Text = Loc.T("contacts.no_requests");
        RetryButton.Content = Loc.T("common.retry");

        // Subscribed in the constructor, before OnLoaded calls Start, so no Items or error
        // notification raised during Start is missed.
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_startedOnce)
        {
            return;
        }
        _startedOnce = true;
        // The loading state is shown before Start. If Start raises Items synchronously, Rebuild
        // replaces the loading state straight away.
        SetLoading();
        try
        {
            ViewModel.Start();
        }
        catch (Exception ex)
        {
            // A failed Start is only logged, so the page stays in its loading state until a later
            // notification calls Rebuild.
            Console.WriteLine($"[NewFriendsPage] start error: {ex}");
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        try
        {
            ViewModel.Stop();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewFriendsPage] stop error: {ex}");
        }
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        try
        {
            // Any other property name is ignored. Only an Items change sets _firstLoadDone. For
            // example, if ProcessingId changes before any Items notification, Rebuild keeps the
            // spinner.
            switch (e.PropertyName)
            {
                case nameof(NewFriendsViewModel.Items):
                    _firstLoadDone = true;
                    Rebuild();
                    break;
                case nameof(NewFriendsViewModel.ProcessingId):
                    Rebuild();
                    break;
                case nameof(NewFriendsViewModel.ErrorMessage):
                    Rebuild();
                    break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewFriendsPage] vm change error: {ex}");
        }
    }

    private void SetLoading()
    {
        LoadingState.IsActive = true;
        LoadingState.Visibility = Visibility.Visible;
        ListScroll.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Collapsed;
        ErrorState.Visibility = Visibility.Collapsed;
    }

    private void Rebuild()
    {
        var items = ViewModel.Items;
        // The error state is chosen only when there is an error and no items. If items are already
        // present, the error is not shown and the list stays visible.
        if (!string.IsNullOrEmpty(ViewModel.ErrorMessage) && (items == null || items.Count == 0))
        {
            ErrorText.Text = ViewModel.ErrorMessage ?? Loc.T("common.load_failed");
            ErrorState.Visibility = Visibility.Visible;
            LoadingState.IsActive = false;
            LoadingState.Visibility = Visibility.Collapsed;
            ListScroll.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            return;
        }

        ErrorState.Visibility = Visibility.Collapsed;

        // Any change that arrives before the first Items notification, with no error to show,
        // leaves the spinner in place.
        if (!_firstLoadDone)
        {
            SetLoading();
            return;
        }

        LoadingState.IsActive = false;
        LoadingState.Visibility = Visibility.Collapsed;

        // With no items, the old rows are cleared so no stale rows remain behind the empty-state
        // message.
        if (items == null || items.Count == 0)
        {
            EmptyState.Visibility = Visibility.Visible;
            ListScroll.Visibility = Visibility.Collapsed;
            RowsPanel.Children.Clear();
            return;
        }

        EmptyState.Visibility = Visibility.Collapsed;
        ListScroll.Visibility = Visibility.Visible;

        // Every change clears and recreates all rows, so a ProcessingId change rebuilds the whole
        // list. Each item is followed by a divider, including the last one.
        RowsPanel.Children.Clear();
        foreach (var item in items)
        {
            RowsPanel.Children.Add(BuildRow(item));
            RowsPanel.Children.Add(BuildDivider());
        }
    }

    private FrameworkElement BuildRow(NewFriendsItem item)
    {
        var req = item.Request;
        // A received request shows the sender's name and avatar; a sent request shows the
        // recipient's. An empty name falls back to a localized placeholder.
        string displayName = item.IsReceived ? req.sendNickName : req.recvNickName;
        if (string.IsNullOrEmpty(displayName))
        {
            displayName = Loc.T("win.contacts.user_fallback");
        }
        string? headImage = item.IsReceived ? req.sendHeadImage : req.recvHeadImage;

        var row = new Grid
        {
            Padding = new Thickness(14, 10, 14, 10),
            ColumnSpacing = 10,
        };
        // The columns are avatar (auto width), text (takes the remaining width) and trailing
        // control (auto width). The star column is what lets long names and remarks trim with an
        // ellipsis.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var avatar = new AvatarView
        {
            Url = headImage,
            Size = 40,
        };
        avatar.SetValue(AvatarView.NameProperty, displayName);
        Grid.SetColumn(avatar, 0);
        avatar.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(avatar);

        var info = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var nameText = new TextBlock
        {
            Text = displayName,
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            Foreground = ThemeBrush("TextPrimaryBrush"),
        };
        info.Children.Add(nameText);

        // When the request has no remark, a direction label is shown instead, either "received" or
        // "sent".
        string remark = !string.IsNullOrEmpty(req.remark)
            ? req.remark
            : (item.IsReceived ? Loc.T("contacts.received_request") : Loc.T("contacts.sent_request"));
        var remarkText = new TextBlock
        {
            Text = remark,
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            Foreground = ThemeBrush("TextSecondaryBrush"),
        };
        info.Children.Add(remarkText);

        Grid.SetColumn(info, 1);
        row.Children.Add(info);

        var trailing = BuildTrailing(item);
        Grid.SetColumn(trailing, 2);
        trailing.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(trailing);

        return row;
    }

    private FrameworkElement BuildTrailing(NewFriendsItem item)
    {
        // A missing id becomes 0. Such a row shows the spinner whenever ProcessingId equals 0, and
        // its buttons carry 0 as their id.
        long id = item.Request.id ?? 0;
        // While the view model is processing this request, the spinner replaces both the status
        // text and the buttons.
        if (ViewModel.ProcessingId == id)
        {
            return new ProgressRing
            {
                IsActive = true,
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        // Approved and rejected requests show only status text. Any other status goes on to the
        // action buttons.
        if (item.Request.status == FriendRequestStatus.Approved)
        {
            return StatusText(Loc.T("contacts.approved"));
        }
        if (item.Request.status == FriendRequestStatus.Rejected)
        {
            return StatusText(Loc.T("contacts.rejected"));
        }

        if (item.IsReceived)
        {
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var approveButton = new Button
            {
                Content = Loc.T("contacts.approve"),
            };
            approveButton.Background = ThemeBrush("BrandBrush");
            approveButton.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
            approveButton.BorderThickness = new Thickness(0);
            approveButton.Padding = new Thickness(12, 4, 12, 4);
            // The id is stored as a boxed long, which the click handlers recover with an "is long"
            // pattern.
            approveButton.Tag = id;
            approveButton.Click += OnApproveClick;
            actions.Children.Add(approveButton);

            var rejectButton = new Button
            {
                Content = Loc.T("contacts.reject"),
            };
            rejectButton.Padding = new Thickness(12, 4, 12, 4);
            rejectButton.Tag = id;
            rejectButton.Click += OnRejectClick;
            actions.Children.Add(rejectButton);

            return actions;
        }

        // A sent request that is neither approved nor rejected gets a recall button instead of
        // approve and reject.
        var recallButton = new Button
        {
            Content = Loc.T("contacts.recall_request"),
        };
        recallButton.Padding = new Thickness(12, 4, 12, 4);
        recallButton.Tag = id;
        recallButton.VerticalAlignment = VerticalAlignment.Center;
        recallButton.Click += OnRecallClick;
        return recallButton;
    }

    private TextBlock StatusText(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = ThemeBrush("TextSecondaryBrush"),
        };
    }

    private Border BuildDivider()
    {
        // A one-pixel line indented 60 units from the left, drawn between rows.
        return new Border
        {
            Height = 1,
            Margin = new Thickness(60, 0, 0, 0),
            Background = ThemeBrush("DividerBrush"),
        };
    }

    /// <summary>
    /// This is async void, so the catch block is what stops a failed command from escaping to the
    /// dispatcher. If the sender's Tag is not a long, the click does nothing.
    /// </summary>
    private async void OnApproveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is FrameworkElement el && el.Tag is long id)
            {
                await ViewModel.ApproveCommand.ExecuteAsync(id);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewFriendsPage] approve error: {ex}");
        }
    }

    private async void OnRejectClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is FrameworkElement el && el.Tag is long id)
            {
                await ViewModel.RejectCommand.ExecuteAsync(id);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewFriendsPage] reject error: {ex}");
        }
    }

    private async void OnRecallClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is FrameworkElement el && el.Tag is long id)
            {
                await ViewModel.RecallCommand.ExecuteAsync(id);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewFriendsPage] recall error: {ex}");
        }
    }

    private void OnRetryClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The error is cleared first so Rebuild will not pick the error state again.
            // _firstLoadDone is reset so the spinner stays up until fresh Items arrive. Stop is
            // called before Start to restart loading from scratch.
            ViewModel.ConsumeError();
            _firstLoadDone = false;
            SetLoading();
            ViewModel.Stop();
            ViewModel.Start();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewFriendsPage] retry error: {ex}");
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    private Brush ThemeBrush(string key)
    {
        try
        {
            // The Dark or Light theme dictionary is chosen from the page's ActualTheme and
            // searched first, then the app-level resources, and gray is used if neither has a
            // brush. Brushes are looked up while rows are built, so a theme change only reaches
            // existing rows at the next Rebuild.
            string themeKey = ActualTheme == ElementTheme.Dark ? "Dark" : "Light";
            if (Application.Current.Resources.ThemeDictionaries != null &&
                Application.Current.Resources.ThemeDictionaries.TryGetValue(themeKey, out var d) &&
                d is ResourceDictionary themeDict &&
                themeDict.TryGetValue(key, out var v) &&
                v is Brush b)
            {
                return b;
            }
            if (Application.Current.Resources.TryGetValue(key, out var fallback) &&
                fallback is Brush fb)
            {
                return fb;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[NewFriendsPage] ThemeBrush({key}) {ex}");
        }
        return new SolidColorBrush(Microsoft.UI.Colors.Gray);
    }
}
