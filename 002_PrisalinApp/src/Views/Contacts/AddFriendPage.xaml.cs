/*
 * Code-behind for a page that searches for users, sends friend applications and opens a chat from
 * a picked QR-code image. The view model drives the page: each relevant property change calls
 * UpdateState, which picks one visual state and rebuilds the result rows from scratch. Each row is
 * built in code, and its trailing element comes from the view model's applied set and applying id.
 * Tapping a row raises SendMessageRequested, while its Add button runs ApplyCommand. The page only
 * raises CloseRequested and SendMessageRequested for its host, and handler errors are logged to
 * the console and swallowed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.App.Controls;
using Prisalin.App.Platform;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Microsoft.UI;
using WinRT.Interop;

namespace Prisalin.App.Views.Contacts;

/// <summary>
/// 添加好友页面。
///
/// 边界：
///  · 搜索 query 进入后只搜索，不申请好友
///  · 点击列表中的"添加"按钮：在该用户头上发起申请
/// </summary>
public sealed partial class AddFriendPage : Page
{
    public AddFriendViewModel ViewModel { get; } = new();

    /// <summary>
    /// Guards Start so the view model starts only on the first Loaded, since Loaded fires again
    /// whenever the page re-enters the visual tree.
    /// </summary>
    private bool _startedOnce;

    public AddFriendPage()
    {
        this.InitializeComponent();
        this.TitleText.Text = Loc.T("contacts.add_nav");
        ToolTipService.SetToolTip(this.ScanImageButton, Loc.T("win.contacts.pick_qr_image"));
        this.SearchBox.PlaceholderText = Loc.T("win.contacts.search_user_placeholder");
        this.SearchButton.Content = Loc.T("common.search");
        this.SearchingText.Text = Loc.T("chat.searching");
        this.EmptyState.Text = Loc.T("contacts.user_not_found");
        this.RetryButton.Content = Loc.T("common.retry");
        // Subscribing here, before Loaded, means property changes raised by Start already reach
        // UpdateState.
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        this.Loaded += OnLoaded;
    }

    public event EventHandler? CloseRequested;

    /// <summary>请求与该用户发起会话。</summary>
    public event EventHandler<ContactChatTarget>? SendMessageRequested;

    // ---------------- 生命周期 ----------------

    private void OnLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_startedOnce) return;
        _startedOnce = true;
        try { ViewModel.Start(); }
        catch (Exception ex) { Console.WriteLine($"[{nameof(AddFriendPage)}] start error: {ex}"); }
        // Called explicitly so the initial state is applied even when Start raises no property
        // change.
        UpdateState();
    }

    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        try
        {
            switch (e.PropertyName)
            {
                case nameof(AddFriendViewModel.Results):
                case nameof(AddFriendViewModel.IsSearching):
                case nameof(AddFriendViewModel.ErrorMessage):
                case nameof(AddFriendViewModel.ApplyingId):
                case nameof(AddFriendViewModel.AppliedIds):
                case nameof(AddFriendViewModel.Query):
                    UpdateState();
                    break;
                case nameof(AddFriendViewModel.Toast):
                    ShowToastIfAny();
                    break;
            }
            // Runs for every property name, listed or not, because the button depends on both
            // Query and IsSearching.
            RefreshSearchButton();
        }
        catch (Exception ex) { Console.WriteLine($"[{nameof(AddFriendPage)}] vm change error: {ex}"); }
    }

    private void RefreshSearchButton()
    {
        var q = (ViewModel.Query ?? "").Trim();
        // A query of only spaces trims to empty, so the button is disabled; it is also disabled
        // while a search is running.
        this.SearchButton.IsEnabled = !string.IsNullOrEmpty(q) && !ViewModel.IsSearching;
    }

    // ---------------- 状态切换 ----------------

    private void UpdateState()
    {
        var hasError = !string.IsNullOrEmpty(ViewModel.ErrorMessage);
        var queryEmpty = string.IsNullOrEmpty((ViewModel.Query ?? "").Trim());
        var results = ViewModel.Results;
        var hasResults = results != null && results.Count > 0;

        // The states have a fixed priority: error, then searching, then results, then not found
        // for a non-empty query, then idle. Each branch sets every panel it shows or hides, so no
        // earlier state leaks through.
        if (hasError)
        {
            ErrorText.Text = ViewModel.ErrorMessage ?? Loc.T("win.contacts.search_failed");
            ErrorState.Visibility = Visibility.Visible;
            SearchingState.Visibility = Visibility.Collapsed;
            ListScroll.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            return;
        }
        ErrorState.Visibility = Visibility.Collapsed;

        if (ViewModel.IsSearching)
        {
            SearchingState.Visibility = Visibility.Visible;
            ListScroll.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Collapsed;
            return;
        }
        SearchingState.Visibility = Visibility.Collapsed;

        if (hasResults)
        {
            EmptyState.Visibility = Visibility.Collapsed;
            ListScroll.Visibility = Visibility.Visible;
            // Rows are rebuilt on every qualifying change, so a new ApplyingId or AppliedIds value
            // redraws each row's trailing element.
            RebuildRows();
            return;
        }

        if (!queryEmpty)
        {
            EmptyState.Visibility = Visibility.Visible;
            ListScroll.Visibility = Visibility.Collapsed;
            // The rows are cleared so the panel keeps nothing from an earlier search.
            RowsPanel.Children.Clear();
            return;
        }

        // Idle state with an empty query: no list and no not-found message.
        EmptyState.Visibility = Visibility.Collapsed;
        ListScroll.Visibility = Visibility.Collapsed;
        RowsPanel.Children.Clear();
    }

    // ---------------- 行构造 ----------------

    private void RebuildRows()
    {
        RowsPanel.Children.Clear();
        var list = ViewModel.Results;
        if (list is null) return;
        foreach (var u in list)
        {
            RowsPanel.Children.Add(BuildRow(u));
            // A divider follows every row, the last included, so N users give 2N children.
            RowsPanel.Children.Add(BuildDivider());
        }
    }

    private FrameworkElement BuildRow(UserVo user)
    {
        // The name falls back from nickName to userName to "?". For example, an empty nickName
        // with userName "li" gives "li".
        var name = !string.IsNullOrEmpty(user.nickName) ? user.nickName : user.userName;
        if (string.IsNullOrEmpty(name)) name = "?";
        // The thumbnail is preferred over the full head image. The same name and avatar go into
        // the chat target on tap.
        var avatar = !string.IsNullOrEmpty(user.headImageThumb) ? user.headImageThumb : user.headImage;

        var grid = new Grid
        {
            Padding = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 8),
            ColumnSpacing = 10,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // 头像
        var avatarView = new AvatarView
        {
            Url = avatar,
            Size = 40,
            VerticalAlignment = VerticalAlignment.Center,
        };
        avatarView.SetValue(AvatarView.NameProperty, name);
        Grid.SetColumn(avatarView, 0);
        grid.Children.Add(avatarView);

        // 名字 + @用户名
        var textStack = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };
        textStack.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
            Foreground = ThemeBrush("TextPrimaryBrush"),
        });
        // The "@" handle line is added only when userName is non-empty.
        if (!string.IsNullOrEmpty(user.userName))
        {
            textStack.Children.Add(new TextBlock
            {
                Text = "@" + user.userName,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
                Foreground = ThemeBrush("TextSecondaryBrush"),
            });
        }
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        // 右侧：状态 / "添加"
        FrameworkElement trailing = BuildTrailing(user);
        Grid.SetColumn(trailing, 2);
        trailing.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(trailing);

        // A transparent brush, unlike a null background, makes the whole row hit-testable, gaps
        // included, so taps anywhere raise Tapped.
        grid.Background = new SolidColorBrush(Colors.Transparent);
        grid.Tapped += (_, e) =>
        {
            // Marking the tap handled stops it from bubbling to parent elements.
            e.Handled = true;
            SendMessageRequested?.Invoke(this, new ContactChatTarget(user.id, name, avatar));
        };
        return grid;
    }

    private FrameworkElement BuildTrailing(UserVo user)
    {
        // Applied takes precedence over applying: an applied user shows text, the user being
        // applied shows a ring, and anyone else gets the Add button.
        if (ViewModel.AppliedIds.Contains(user.id))
        {
            return new TextBlock
            {
                Text = Loc.T("contacts.applied"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = ThemeBrush("TextSecondaryBrush"),
            };
        }
        if (ViewModel.ApplyingId == user.id)
        {
            return new ProgressRing
            {
                IsActive = true,
                Width = 18,
                Height = 18,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
        // The user id travels in Tag. OnAddClick acts only when the Tag unboxes as a long.
        var b = new Button
        {
            Content = Loc.T("common.add"),
            Background = ThemeBrush("BrandBrush"),
            Foreground = new SolidColorBrush(Colors.White),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            Padding = new Microsoft.UI.Xaml.Thickness(14, 4, 14, 4),
            Tag = user.id,
            VerticalAlignment = VerticalAlignment.Center,
        };
        b.Click += OnAddClick;
        return b;
    }

    private Border BuildDivider()
    {
        return new Border
        {
            Height = 1,
            Background = ThemeBrush("DividerBrush"),
        };
    }

    // ---------------- 扫码 ----------------

    private bool _scanning;

    private async void OnScanImageClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // Blocks a second picker while one is open. The finally block resets the flag on every
        // exit, early returns included.
        if (_scanning) return;
        _scanning = true;
        try
        {
            var picker = new FileOpenPicker
            {
                ViewMode = PickerViewMode.Thumbnail,
                SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            };
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");
            // 选择器需绑定主窗口句柄
            var wnd = App.MainWindow;
            // When MainWindow is null the handle binding is skipped and the picker is shown as is.
            if (wnd != null) InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(wnd));
            var file = await picker.PickSingleFileAsync();
            // A cancelled picker returns null and the method ends without a message.
            if (file == null) return;
            var content = await QrImageDecoder.DecodeAsync(file);
            var target = QrImageDecoder.ParseTarget(content);
            // An unparsable code and a group code each get their own dialog. This page handles
            // only user targets.
            if (target == null)
            {
                await ShowInfoAsync(Loc.T("win.contacts.qr_invalid"));
                return;
            }
            if (target.Value.IsGroup)
            {
                await ShowInfoAsync(Loc.T("win.contacts.qr_is_group"));
                return;
            }
            // 按二维码中的 ID 查询用户
            var user = await FriendApi.FindUserAsync(ApiClient.Shared, target.Value.Id);
            var nickName = !string.IsNullOrEmpty(user.nickName) ? user.nickName : user.userName;
            var avatar = string.IsNullOrEmpty(user.headImageThumb) ? user.headImage : user.headImageThumb;
            // The scan goes straight to a chat target instead of a friend application. Unlike
            // BuildRow there is no "?" fallback: a null name becomes an empty string.
            SendMessageRequested?.Invoke(this, new ContactChatTarget(user.id, nickName ?? "", avatar));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[{nameof(AddFriendPage)}] scan image error: {ex}");
            // Any failure in decoding, parsing or the user lookup ends here. ShowInfoAsync catches
            // its own errors, so this catch does not throw again.
            await ShowInfoAsync(Loc.T("win.contacts.scan_failed_retry"));
        }
        finally { _scanning = false; }
    }

    private async Task ShowInfoAsync(string message)
    {
        try
        {
            // A ContentDialog needs the page's XamlRoot to display. If showing it fails, for
            // example because another dialog is open, the error is only logged.
            var d = new ContentDialog { XamlRoot = this.XamlRoot, Content = message, CloseButtonText = Loc.T("win.contacts.dialog_ok") };
            await d.ShowAsync();
        }
        catch (Exception ex) { Console.WriteLine($"[{nameof(AddFriendPage)}] info dialog error: {ex}"); }
    }

    // ---------------- 事件 ----------------

    private async void OnAddClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            if (sender is FrameworkElement fe && fe.Tag is long id)
            {
                // Exceptions from the command are caught here because an async void handler would
                // otherwise crash the app.
                await ViewModel.ApplyCommand.ExecuteAsync(new AddFriendViewModel.ApplyParams(id, null));
            }
        }
        catch (Exception ex) { Console.WriteLine($"[{nameof(AddFriendPage)}] add error: {ex}"); }
    }

    private async void OnSearchClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            await ViewModel.SearchNowCommand.ExecuteAsync(null);
        }
        catch (Exception ex) { Console.WriteLine($"[{nameof(AddFriendPage)}] search error: {ex}"); }
    }

    private async void OnSearchKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Enter) return;
        // Handled is set before awaiting so the Enter key does not propagate further.
        e.Handled = true;
        try
        {
            await ViewModel.SearchNowCommand.ExecuteAsync(null);
        }
        catch (Exception ex) { Console.WriteLine($"[{nameof(AddFriendPage)}] search(enter) error: {ex}"); }
    }

    private async void OnRetryClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        try
        {
            // The error is cleared and the state refreshed first, so the error panel hides before
            // the search starts instead of waiting for the view model to raise a change.
            ViewModel.ConsumeError();
            UpdateState();
            await ViewModel.SearchNowCommand.ExecuteAsync(null);
        }
        catch (Exception ex) { Console.WriteLine($"[{nameof(AddFriendPage)}] retry error: {ex}"); }
    }

    private void ShowToastIfAny()
    {
        var t = ViewModel.Toast;
        if (string.IsNullOrEmpty(t)) return;
        Console.WriteLine($"[{nameof(AddFriendPage)}] toast: {t}");
        // The toast is only written to the console. It is consumed so the same text is not
        // reported again.
        ViewModel.ConsumeToast();
    }

    // ---------------- 取消 ----------------

    private void OnCancelClick(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        // The page does not close itself; its host decides what to do.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    // ---------------- 工具：跨资源字典取 Brush ----------------

    private Microsoft.UI.Xaml.Media.Brush ThemeBrush(string key)
    {
        try
        {
            // ActualTheme resolves to Light or Dark, which selects the matching theme dictionary.
            var theme = ActualTheme == Microsoft.UI.Xaml.ElementTheme.Dark ? "Dark" : "Light";
            // The lookup order is the app's theme dictionary for the current theme, then top-level
            // application resources, then a gray fallback. Brushes are read once per build, so
            // rows keep their colors until they are rebuilt.
            if (Microsoft.UI.Xaml.Application.Current.Resources.ThemeDictionaries is { } dict
                && dict.TryGetValue(theme, out var t)
                && t is Microsoft.UI.Xaml.ResourceDictionary rd
                && rd.TryGetValue(key, out var b)
                && b is Microsoft.UI.Xaml.Media.Brush br)
            {
                return br;
            }
            if (Microsoft.UI.Xaml.Application.Current.Resources.TryGetValue(key, out var b2)
                && b2 is Microsoft.UI.Xaml.Media.Brush br2)
            {
                return br2;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[{nameof(AddFriendPage)}] ThemeBrush({key}) {ex}");
        }
        // Reached when the key is missing, is not a Brush, or the lookup throws. The row is still
        // built, in gray.
        return new SolidColorBrush(Microsoft.UI.Colors.Gray);
    }

}
