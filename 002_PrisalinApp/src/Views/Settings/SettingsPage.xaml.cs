/*
 * Drives the settings page: a profile card at the top that moves between loading, loaded and
 * failed states, a list of navigation rows built in code, and a logout button. The card is filled
 * in two passes, first from the local friend cache and then from the server, and the server pass
 * overwrites the cached one. The rows are rebuilt from scratch whenever the shared AppStore
 * reports a change to its wallet or level flags, which decide whether the wallet and membership
 * rows appear. The page does not navigate itself: each row, the card, the badge and a finished
 * logout raise an event for the host to handle.
 */
using System;
using Prisalin.App.Controls;
using Prisalin.App.Platform;
using Prisalin.Core.Data;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.UI;
using UI = Microsoft.UI.Xaml.Controls;

namespace Prisalin.App.Views.Settings;

/// <summary>设置页（当前账号 / 钱包 / 账号安全 / ...）。<br/>
/// 首项为独立卡片：先从本地好友缓存读 me 乐观填充，再拉服务器资料覆盖。</summary>
public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Set by whichever of OnLoaded, OnNavigatedTo or RefreshProfile runs first, so the automatic
    /// profile load happens once per page instance. The retry button ignores this flag.
    /// </summary>
    private bool _startedOnce;
    /// <summary>
    /// Stops OnLogoutClick from starting a second logout while one is still awaiting. It is cleared
    /// in finally, so a failed logout can be tried again.
    /// </summary>
    private bool _loggingOut;

    /// <summary>
    /// Raised when the profile card is clicked. The card only accepts clicks in the loaded state,
    /// so this fires only after a successful fill.
    /// </summary>
    public event System.EventHandler? EditProfileRequested;
    /// <summary>
    /// Raised only after LogoutAsync completes without throwing.
    /// </summary>
    public event System.EventHandler? LoggedOut;
    public event System.EventHandler? ShowLoginDevicesRequested;
    public event System.EventHandler? ShowAccountSecurityRequested;
    public event System.EventHandler? ShowMessageNotificationRequested;
    public event System.EventHandler? ShowGeneralRequested;
    public event System.EventHandler? ShowRealnameRequested;
    public event System.EventHandler? ShowWalletRequested;
    /// <summary>
    /// Raised both by the membership row and by the VIP badge on the card.
    /// </summary>
    public event System.EventHandler? ShowVipRequested;

    public SettingsPage()
    {
        InitializeComponent();

        // 右箭头
        CardChevron.Glyph = "\uE76C";

        // 错误图标
        CardErrorIcon.Glyph = "\uE7BA";

        // 绑定 i18n 静态文本
        SettingsTitleText.Text = Loc.T("group.settings_section");
        LogoutText.Text = Loc.T("devices.action_logout");
        CardRetryButton.Content = Loc.T("common.retry");

        // Builds the rows from whatever HasWallet and HasLevel hold at this moment. Any store
        // change after this point triggers a rebuild through OnAppStoreChanged.
        BuildSections();

        Loaded += OnLoaded;

        // AppStore 里 wallet/level 异步到达后 HasWallet / HasLevel 会改变，
        // 此处监听实时重建区段。
        AppStore.Shared.PropertyChanged += OnAppStoreChanged;
        // Detaching on Unloaded stops the shared store from holding this page through its event
        // list and from rebuilding rows on a page that is gone.
        Unloaded += (_, _) => AppStore.Shared.PropertyChanged -= OnAppStoreChanged;

        // Not awaited. Any flag changes that result reach the page through the PropertyChanged
        // subscription above.
        AppStore.Shared.LoadAsync();
    }

    private void OnAppStoreChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A null property name is the INotifyPropertyChanged signal that every property may have
        // changed, so it is handled like a wallet or level change. All other property names are
        // ignored.
        switch (e.PropertyName)
        {
            case null:
            case nameof(AppStore.HasWallet):
            case nameof(AppStore.HasLevel):
            {
                // Queued onto this page's dispatcher because the store may raise the event off the
                // UI thread, and BuildSections creates and attaches UI elements.
                DispatcherQueue.TryEnqueue(BuildSections);
                break;
            }
        }
    }

    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // OnLoaded and OnNavigatedTo both run on the UI thread, and the flag is set before the
        // await. Whichever of them comes first starts the load, and the other returns here.
        if (_startedOnce) return;
        _startedOnce = true;
        await LoadProfileAsync();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        if (_startedOnce) return;
        _startedOnce = true;
        await LoadProfileAsync();
    }

    // ================================================================
    // Profile card lifecycle
    // ================================================================

    // ---- UI state transitions (必须都派发到 UI 线程) ----

    private void ShowCardLoading()
    {
        CardLoadingRing.IsActive = true;
        CardLoadingRing.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        CardErrorIcon.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        CardAvatar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        CardPrimaryText.Text = L("common.loading");
        CardSecondaryText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        CardChevron.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        CardRetryButton.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        // With hit testing off, the card cannot raise EditProfileRequested while there is no
        // profile to edit.
        ProfileCardButton.IsHitTestVisible = false;
    }

    private void ShowCardLoaded(string nickName, string userName, string avatarUrl, int level = 0, string? signature = null)
    {
        CardLoadingRing.IsActive = false;
        CardLoadingRing.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        CardErrorIcon.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;

        // 头像
        CardAvatar.Url = avatarUrl;
        // When the nickname is empty, the avatar control gets a fixed fallback name, while the
        // primary text uses a localized placeholder.
        CardAvatar.Name = string.IsNullOrEmpty(nickName) ? "我" : nickName;
        CardAvatar.Visibility = Microsoft.UI.Xaml.Visibility.Visible;

        CardPrimaryText.Text = string.IsNullOrEmpty(nickName) ? L("win.profile.no_nick") : nickName;

        // VIP 徽章
        ApplyVipBadge(level);

        // 优先显示个性签名，否则显示账号
        if (!string.IsNullOrEmpty(signature))
        {
            CardSecondaryText.Text = signature;
            CardSecondaryText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
        else if (!string.IsNullOrEmpty(userName))
        {
            // Example: with no signature and a userName of u123, the line shows the localized
            // account prefix followed by u123. The local-cache pass passes an empty userName, so
            // it lands in the collapsed branch below.
            CardSecondaryText.Text = L("win.account.prefix") + userName;
            CardSecondaryText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
        else
        {
            CardSecondaryText.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }

        CardChevron.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        CardRetryButton.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        // Only the loaded state makes the card clickable.
        ProfileCardButton.IsHitTestVisible = true;
    }

    private void ApplyVipBadge(int level)
    {
        // Example: level 2 yields the platinum label. Level 0, a negative level or anything above
        // 3 falls to the default arm and hides the badge.
        var (label, color) = level switch
        {
            1 => (L("win.vip.badge_gold"),     Windows.UI.Color.FromArgb(255, 0xBF, 0x88, 0x30)), // 金
            2 => (L("win.vip.badge_platinum"), Windows.UI.Color.FromArgb(255, 0x6B, 0x7F, 0xA8)), // 铂金灰蓝
            3 => (L("win.vip.badge_diamond"),   Windows.UI.Color.FromArgb(255, 0x6D, 0x5A, 0xC9)), // 钻石紫
            _ => ("", Microsoft.UI.Colors.Transparent) // 0 或未知等级：不显示徽章
        };

        // An empty label collapses the badge and leaves its previous text and brush untouched.
        if (string.IsNullOrEmpty(label))
        {
            CardVipBadge.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }

        CardVipText.Text = label;
        // A new brush is created on each call because the colour depends on the level.
        CardVipBadge.Background = new SolidColorBrush(color);
        CardVipBadge.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    private void ShowCardFailed(string message)
    {
        CardLoadingRing.IsActive = false;
        CardLoadingRing.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            CardAvatar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        CardErrorIcon.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        CardPrimaryText.Text = L("win.profile.load_failed");
        // The second line under the failure title shows the raw exception message or the
        // not-logged-in text.
        CardSecondaryText.Text = message;
        CardSecondaryText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        CardChevron.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        CardRetryButton.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        // The card stays unclickable here. Recovery goes through the retry button, which reruns
        // LoadProfileAsync.
        ProfileCardButton.IsHitTestVisible = false;
    }

    private async System.Threading.Tasks.Task LoadProfileAsync()
    {
        // Resets the card first, so a retry or RefreshProfile hides the current profile until one
        // of the passes below fills it again.
        ShowCardLoading();

        // A null cached id ends the load in the failed state without touching the cache or the
        // network.
        long? selfUid = TokenStore.CachedUserId();
        if (selfUid == null)
        {
            ShowCardFailed(L("chat.not_logged_in"));
            return;
        }

        // ① 先从本地 friend cache 尝试乐观填充（昵称/头像）——
        // 服务器不可达时至少也能看到"我"，不会一直 loading。
        bool shownFromLocal = false;
        try
        {
            // The user's own id is passed as both arguments to find the self record in the local
            // friend store.
            var localSelf = await FriendRepository.Shared.FindOneAsync(selfUid.Value, selfUid.Value);
            if (localSelf != null)
            {
                // 账号/个性签名不在 FriendRecord 里，
                // 只把昵称/头像先填进去，API 回来再补。
                ShowCardLoaded(localSelf.displayName, "", localSelf.avatarURL);
                // Remembered so that a later server failure does not replace a usable card with
                // the failure state.
                shownFromLocal = true;
            }
        }
        catch (System.Exception ex) { System.Console.WriteLine($"[SettingsPage] local profile lookup failed: {ex}"); }

        // ② 再拉一次服务器 self 拿完整信息（账号/签名/VIP），覆盖本地值。
        try
        {
            // If this throws after the local pass succeeded, the card keeps the cached nickname
            // and avatar, with no account line and no badge.
            var me = await FriendApi.FetchSelfAsync(ApiClient.Shared);
            // Null nickname and username become empty strings and a null level becomes 0, so
            // missing fields fall into ShowCardLoaded's fallbacks. The thumbnail is preferred, and
            // the full image is used only when the thumbnail is null or empty.
            ShowCardLoaded(
                nickName: me.nickName ?? "",
                userName: me.userName ?? "",
                avatarUrl: string.IsNullOrEmpty(me.headImageThumb) ? me.headImage : me.headImageThumb,
                level: me.level ?? 0,
                signature: me.signature);
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[SettingsPage] loadProfile error: {ex}");
            // 本地已经显示成功了就不用再显示失败卡片
            if (!shownFromLocal)
            {
                // Reached only when the local pass showed nothing, either because no record
                // existed or because the lookup threw.
                ShowCardFailed(ex.Message);
            }
        }
    }

    // ================================================================
    // 分栏内容：钱包一项由 AppStore.HasWallet 决定是否显示
    // ================================================================

    private void BuildSections()
    {
        // Clearing first lets the method run again on every store change without appending a
        // second copy of every row.
        SectionsHost.Children.Clear();

        AddGroupHeader(L("settings.account_section"));

        // Rows appear in call order, so the wallet and membership rows, when present, sit between
        // the account header and the real-name row.
        if (AppStore.Shared.HasWallet)
        {
            AddSectionRow(L("settings.wallet"), L("win.sub.wallet"),
                Icon("M19,14V6c0,-1.1 -0.9,-2 -2,-2H3C1.9,4 1,4.9 1,6v8c0,1.1 0.9,2 2,2h14c1.1,0 2,-0.9 2,-2zM10,13c-1.66,0 -3,-1.34 -3,-3s1.34,-3 3,-3 3,1.34 3,3 -1.34,3 -3,3zM23,7v11c0,1.1 -0.9,2 -2,2H4v-2h17V7h2z"),
                Windows.UI.Color.FromArgb(255, 16, 185, 129),
                () => ShowWalletRequested?.Invoke(this, System.EventArgs.Empty));
        }

        // The membership row is the way in for a non-member, whose VIP badge is hidden.
        if (AppStore.Shared.HasLevel)
        {
            // Unlike the other rows, which use vector-path icons, this row uses the glyph-code
            // overload.
            AddSectionRow(L("vip.nav"), L("vip.subscribe"), 0xE734,
                Windows.UI.Color.FromArgb(255, 0xBF, 0x88, 0x30),
                () => ShowVipRequested?.Invoke(this, System.EventArgs.Empty));
        }

        AddSectionRow(L("realname.nav"), L("win.sub.realname"),
            Icon("M20,3H4C2.9,3 2,3.9 2,5v14c0,1.1 0.9,2 2,2h16c1.1,0 2,-0.9 2,-2V5C22,3.9 21.1,3 20,3zM9,8c1.1,0 2,0.9 2,2s-0.9,2 -2,2s-2,-0.9 -2,-2S7.9,8 9,8zM13,16H5v-0.57C5,14.1 7.01,13 9,13s4,1.1 4,2.43V16zM19,15h-4v-1h4V15zM19,12h-4v-1h4V12zM19,9h-4V8h4V9z"),
            Windows.UI.Color.FromArgb(255, 52, 124, 246),
            () => ShowRealnameRequested?.Invoke(this, System.EventArgs.Empty));

        // A blank gap separates the account group from the rows below, and no second header is
        // added.
        AddGroupSpacer();

        // 设置组
        AddSectionRow(L("accsec.nav"), L("win.sub.accsec"),
            Icon("M18,8h-1V6c0,-2.76 -2.24,-5 -5,-5S7,3.24 7,6v2H6c-1.1,0 -2,0.9 -2,2v10c0,1.1 0.9,2 2,2h12c1.1,0 2,-0.9 2,-2V10c0,-1.1 -0.9,-2 -2,-2zM9,6c0,-1.66 1.34,-3 3,-3s3,1.34 3,3v2H9V6zM18,20H6V10h12v10zM12,17c1.1,0 2,-0.9 2,-2s-0.9,-2 -2,-2 -2,0.9 -2,2 0.9,2 2,2z"),
            Windows.UI.Color.FromArgb(255, 124, 77, 255),
            () => ShowAccountSecurityRequested?.Invoke(this, System.EventArgs.Empty));

        AddSectionRow(L("settings.message_section"), L("win.sub.msg"),
            Icon("M12,22c1.1,0 2,-0.9 2,-2h-4c0,1.1 0.89,2 2,2zM18,16v-5c0,-3.07 -1.64,-5.64 -4.5,-6.32L13.5,4c0,-0.83 -0.67,-1.5 -1.5,-1.5s-1.5,0.67 -1.5,1.5v0.68C7.63,5.36 6,7.92 6,11v5l-2,2v1h16v-1l-2,-2z"),
            Windows.UI.Color.FromArgb(255, 34, 195, 230),
            () => ShowMessageNotificationRequested?.Invoke(this, System.EventArgs.Empty));

        AddSectionRow(L("settings.general_section"), L("win.sub.general"),
            Icon("M12,8a4,4 0,1 0,0 8a4,4 0,0 0,0 -8zM10,12a2,2 0,1 1,4 0a2,2 0,0 1,-4 0zM10.5,2a1,1 0,0 0,-0.98 0.8l-0.34,1.7a7.9,7.9 0,0 0,-1.4 0.81l-1.64,-0.56a1,1 0,0 0,-1.18 0.45l-1.5,2.6a1,1 0,0 0,0.2 1.25l1.3,1.13a8,8 0,0 0,0 1.62l-1.3,1.13a1,1 0,0 0,-0.2 1.25l1.5,2.6a1,1 0,0 0,1.18 0.45l1.64,-0.56c0.44,0.33 0.91,0.6 1.4,0.81l0.34,1.7a1,1 0,0 0,0.98 0.8h3a1,1 0,0 0,0.98 -0.8l0.34,-1.7c0.49,-0.21 0.96,-0.48 1.4,-0.81l1.64,0.56a1,1 0,0 0,1.18 -0.45l1.5,-2.6a1,1 0,0 0,-0.2 -1.25l-1.3,-1.13a8,8 0,0 0,0 -1.62l1.3,-1.13a1,1 0,0 0,0.2 -1.25l-1.5,-2.6a1,1 0,0 0,-1.18 -0.45l-1.64,0.56a7.9,7.9 0,0 0,-1.4 -0.81l-0.34,-1.7A1,1 0,0 0,13.5 2zM11.32,4h1.36l0.28,1.42a1,1 0,0 0,0.7 0.77c0.62,0.18 1.2,0.52 1.69,0.97a1,1 0,0 0,1.02 0.2l1.37,-0.47l0.68,1.18l-1.1,0.95a1,1 0,0 0,-0.33 0.98a6,6 0,0 1,0 2.2a1,1 0,0 0,0.33 0.98l1.1,0.95l-0.68,1.18l-1.37,-0.47a1,1 0,0 0,-1.02 0.2c-0.49,0.45 -1.07,0.79 -1.69,0.97a1,1 0,0 0,-0.7 0.77L12.68,20h-1.36l-0.28,-1.42a1,1 0,0 0,-0.7 -0.77a5.9,5.9 0,0 1,-1.69 -0.97a1,1 0,0 0,-1.02 -0.2l-1.37,0.47l-0.68,-1.18l1.1,-0.95a1,1 0,0 0,0.33 -0.98a6,6 0,0 1,0 -2.2a1,1 0,0 0,-0.33 -0.98l-1.1,-0.95l0.68,-1.18l1.37,0.47a1,1 0,0 0,1.02 -0.2c0.49,-0.45 1.07,-0.79 1.69,-0.97a1,1 0,0 0,0.7 -0.77z"),
            Windows.UI.Color.FromArgb(255, 142, 142, 147),
            () => ShowGeneralRequested?.Invoke(this, System.EventArgs.Empty));

        // 设备管理
        AddSectionRow(L("devices.nav"), L("win.sub.devices"),
            Icon("M6.62,10.79c1.44,2.83 3.76,5.14 6.59,6.59l2.2,-2.2c0.27,-0.27 0.67,-0.36 1.02,-0.24 1.12,0.37 2.33,0.57 3.57,0.57 0.55,0 1,0.45 1,1V20c0,0.55 -0.45,1 -1,1 -9.39,0 -17,-7.61 -17,-17 0,-0.55 0.45,-1 1,-1h3.5c0.55,0 1,0.45 1,1 0,1.25 0.2,2.45 0.57,3.57 0.11,0.35 0.03,0.74 -0.25,1.02l-2.2,2.2z"),
            Windows.UI.Color.FromArgb(255, 90, 200, 250),
            OpenLoginDevices);
    }

    private static string L(string key) => Loc.T(key);

    /// <summary>
    /// 把 Android 矢量路径转成白色、尺寸 18 的图标。</summary>
    private static FrameworkElement Icon(string pathData) =>
        AndroidVectorIcons.Make(pathData, "White", 18);


    private void AddGroupHeader(string title)
    {
        // The header's font size is scaled by FontSizePreference, whereas the row text in
        // AddSectionRow uses fixed sizes.
        SectionsHost.Children.Add(new UI.TextBlock
        {
            Text = title,
            FontSize = FontSizePreference.Scaled(12),
            FontWeight = FontWeights.SemiBold,
            Margin = new Microsoft.UI.Xaml.Thickness(20, 8, 12, 4),
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"],
        });
    }

    private void AddGroupSpacer()
    {
        // An empty border with a fixed height serves as the gap.
        SectionsHost.Children.Add(new Microsoft.UI.Xaml.Controls.Border { Height = 10 });
    }

    private void AddSectionRow(string title, string subtitle, uint glyphCode, Windows.UI.Color iconColor, System.Action? onClick = null)
    {
        // Casting to char keeps only the low 16 bits, so this overload handles glyph codes up to
        // 0xFFFF. Larger code points would be truncated to a different character.
        var icon = new UI.FontIcon { Glyph = ((char)glyphCode).ToString(), FontSize = 14 };
        icon.Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White);
        // Wraps the glyph in a white font icon and delegates to the element overload, which does
        // all the layout.
        AddSectionRow(title, subtitle, icon, iconColor, onClick);
    }

    private void AddSectionRow(string title, string subtitle, Microsoft.UI.Xaml.FrameworkElement icon, Windows.UI.Color iconColor, System.Action? onClick = null)
    {
        // 整行 Grid: [icon(28x28)] [文字] [chevron]
        var grid = new UI.Grid { Padding = new Microsoft.UI.Xaml.Thickness(12, 8, 12, 8), ColumnSpacing = 10 };
        // The columns are Auto, Star and Auto: the icon and chevron take their natural width, and
        // the text column absorbs the remaining space.
        grid.ColumnDefinitions.Add(new UI.ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new UI.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new UI.ColumnDefinition { Width = GridLength.Auto });

        var iconBox = new Microsoft.UI.Xaml.Controls.Border
        {
            Width = 28, Height = 28,
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(iconColor),
            VerticalAlignment = VerticalAlignment.Center,
            Child = icon,
        };
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(iconBox, 0);
        grid.Children.Add(iconBox);

        var textStack = new UI.StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        textStack.Children.Add(new UI.TextBlock
        {
            Text = title,
            FontSize = 13,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextPrimaryBrush"],
        });
        // The ellipsis trimming keeps a long subtitle inside the star column instead of pushing
        // the chevron out of the row.
        textStack.Children.Add(new UI.TextBlock
        {
            Text = subtitle,
            FontSize = 11,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"],
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        var chevron = new UI.FontIcon { Glyph = "\uE76C", FontSize = 11 };
        chevron.Foreground = (Microsoft.UI.Xaml.Media.Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"];
        chevron.VerticalAlignment = VerticalAlignment.Center;
        Microsoft.UI.Xaml.Controls.Grid.SetColumn(chevron, 2);
        grid.Children.Add(chevron);

        // Stretching both the button and its content lets the grid span the whole row, which
        // places the chevron at the right edge. The transparent, borderless style makes the row
        // look like a list item rather than a button.
        var btn = new UI.Button
        {
            Content = grid,
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(0),
            Padding = new Microsoft.UI.Xaml.Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Microsoft.UI.Xaml.Thickness(8, 0, 8, 0),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
        };
        // Every row built in BuildSections passes a handler, so the logging branch below runs only
        // for a caller that omits one.
        if (onClick != null)
        {
            btn.Click += (_, _) => onClick();
        }
        else
        {
            btn.Click += (_, _) => System.Console.WriteLine($"[SettingsPage] section tapped: {title} (详情页待接入)");
        }
        SectionsHost.Children.Add(btn);
    }

    /// <summary>
    /// Handler for the device row, passed to AddSectionRow as a method group.
    /// </summary>
    private void OpenLoginDevices()
    {
        ShowLoginDevicesRequested?.Invoke(this, System.EventArgs.Empty);
    }

    private void OnProfileCardClick(object sender, RoutedEventArgs e)
    {
        EditProfileRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnVipBadgeClick(object sender, RoutedEventArgs e)
    {
        // Raises the same ShowVipRequested event as the membership row, so the host handles both
        // in one place.
        ShowVipRequested?.Invoke(this, EventArgs.Empty);
    }

    private async void OnCardRetryClick(object sender, RoutedEventArgs e)
    {
        // Reruns both passes, including the local cache lookup, without checking _startedOnce.
        await LoadProfileAsync();
    }

    private async void OnLogoutClick(object sender, RoutedEventArgs e)
    {
        if (_loggingOut) return;
        _loggingOut = true;
        try
        {
            // LoggedOut is raised only if this call completes. A thrown exception is only logged,
            // and the page stays as it was with no message to the user.
            await AuthService.Shared.LogoutAsync();
            LoggedOut?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[SettingsPage] logout error: {ex}");
        }
        finally
        {
            _loggingOut = false;
        }
    }

    /// <summary>Account 编辑保存成功后外部调用刷新卡片头像/昵称。</summary>
    public async void RefreshProfile()
    {
        // Setting the flag matters when this runs before the page has loaded. A later Loaded or
        // OnNavigatedTo then skips its own load instead of fetching a second time.
        _startedOnce = true; // 避免再次 Loaded 回调时重复拉
        await LoadProfileAsync();
    }
}
