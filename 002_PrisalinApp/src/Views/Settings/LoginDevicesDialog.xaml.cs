/*
 * Fetches the signed-in user's login devices from the shared API client and shows them as a list
 * where every device except the current one can be logged out remotely. The control switches
 * between four states (loading, error, empty, list) by setting visibility so that exactly one of
 * them is visible. Each device becomes a grid row built in code, with an icon, a title, an
 * optional badge, a subtitle and either a log-out button or a current-device label. A log-out is
 * confirmed in a dialog, sent to the kick endpoint, and then followed by a reload through the same
 * LoadAsync path. The _loading flag lets only one load run at a time across the Loaded event, the
 * retry button and the reload after a kick.
 */
using Prisalin.Core.Network;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI;

namespace Prisalin.App.Views.Settings;

/// <summary>
/// 多端登录设备管理：展示设备列表，可踢出非当前设备。
/// </summary>
public sealed partial class LoginDevicesPage : UserControl
{
    /// <summary>
    /// Named elements exist only after InitializeComponent, so the localized texts are assigned
    /// after it. Loading starts on each Loaded event, not in the constructor, and the returned task
    /// is discarded.
    /// </summary>
    public LoginDevicesPage()
    {
        InitializeComponent();
        HeaderTitle.Text = Platform.Loc.T("devices.nav");
        HeaderSubtitle.Text = Platform.Loc.T("win.devices.subtitle");
        LoadingText.Text = Platform.Loc.T("common.loading");
        RetryButton.Content = Platform.Loc.T("common.retry");
        EmptyState.Text = Platform.Loc.T("win.devices.empty");
        Loaded += (_, _) => _ = LoadAsync();
    }

    /// <summary>
    /// True while a LoadAsync call is awaiting. A call made during that time returns at once and is
    /// not queued, so for example a retry clicked during a fetch is dropped.
    /// </summary>
    private bool _loading;

    private async Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        ShowLoading();
        try
        {
            // A null response is treated as an empty list, so Render shows the empty state.
            var devices = await DeviceApi.ListDevicesAsync(ApiClient.Shared) ?? new List<UserDeviceVo>();
            Render(devices);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LoginDevicesDialog] load error: {ex}");
            // An ApiException's own message is shown as is. Any other exception falls back to the
            // generic localized failure text.
            ShowError((ex as ApiException)?.Message ?? Platform.Loc.T("win.devices.load_failed"));
        }
        finally { _loading = false; }
    }

    private void ShowLoading()
    {
        LoadingState.Visibility = Visibility.Visible;
        ErrorState.Visibility = Visibility.Collapsed;
        ListScroll.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Collapsed;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        LoadingState.Visibility = Visibility.Collapsed;
        ErrorState.Visibility = Visibility.Visible;
        ListScroll.Visibility = Visibility.Collapsed;
        EmptyState.Visibility = Visibility.Collapsed;
    }

    private void Render(List<UserDeviceVo> devices)
    {
        LoadingState.Visibility = Visibility.Collapsed;
        ErrorState.Visibility = Visibility.Collapsed;
        // An empty list shows only the empty-state text and leaves the scroll area hidden.
        if (devices.Count == 0)
        {
            ListScroll.Visibility = Visibility.Collapsed;
            EmptyState.Visibility = Visibility.Visible;
            return;
        }
        EmptyState.Visibility = Visibility.Collapsed;
        ListScroll.Visibility = Visibility.Visible;
        // The panel is cleared first, so a reload after a kick replaces the previous card instead
        // of adding a second one below it.
        RowsPanel.Children.Clear();
        var rows = new List<FrameworkElement>();
        foreach (var d in devices) rows.Add(BuildRow(d));
        RowsPanel.Children.Add(SettingsUi.GroupCard(rows.ToArray()));
    }

    private FrameworkElement BuildRow(UserDeviceVo d)
    {
        var grid = new Grid
        {
            Padding = new Thickness(14, 12, 14, 12),
            ColumnSpacing = 12,
        };
        // The columns are auto for the icon, star for the info text, and auto for the action. The
        // star column takes the remaining width, so a long subtitle is trimmed with an ellipsis.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // icon
        var iconBorder = new Border
        {
            Width = 40, Height = 40,
            CornerRadius = new CornerRadius(10),
            Background = (Brush)Application.Current.Resources["ControlFillColorSecondaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
            Child = new FontIcon
            {
                Glyph = ((char)PlatformGlyph(d)).ToString(),
                FontSize = 18,
                Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            },
        };
        Grid.SetColumn(iconBorder, 0);
        grid.Children.Add(iconBorder);

        // info
        var infoPanel = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        titleRow.Children.Add(new TextBlock
        {
            Text = DeviceTitle(d),
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The flags are nullable, so null counts as false. The current flag takes precedence: a
        // device that is both current and online gets only the this-device badge.
        if (d.current == true)
            titleRow.Children.Add(Badge(Platform.Loc.T("devices.this_device"), 0xFF07C160));
        else if (d.online == true)
            titleRow.Children.Add(Badge(Platform.Loc.T("common.online"), 0xFF2F80ED));
        infoPanel.Children.Add(titleRow);
        infoPanel.Children.Add(new TextBlock
        {
            Text = Subtitle(d),
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(infoPanel, 1);
        grid.Children.Add(infoPanel);

        // kick button or "current device"
        if (d.current != true)
        {
            // The device is stored in Tag so that OnKickClick can recover it from the sender.
            var kickBtn = new Button
            {
                Content = Platform.Loc.T("devices.btn_logout"),
                FontSize = 12,
                Padding = new Thickness(12, 4, 12, 4),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = d,
            };
            kickBtn.Click += OnKickClick;
            Grid.SetColumn(kickBtn, 2);
            grid.Children.Add(kickBtn);
        }
        else
        {
            var cur = new TextBlock
            {
                Text = Platform.Loc.T("win.devices.current_device"),
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            };
            Grid.SetColumn(cur, 2);
            grid.Children.Add(cur);
        }

        return grid;
    }

    private static FrameworkElement Badge(string text, uint argb)
    {
        // The packed value is split into bytes from the top down, for example 0xFF2F80ED gives
        // alpha 0xFF, red 0x2F, green 0x80 and blue 0xED.
        var color = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        return new Border
        {
            Background = new SolidColorBrush(color),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(5, 1, 5, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = text,
                FontSize = 10,
                Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            },
        };
    }

    private async void OnKickClick(object sender, RoutedEventArgs e)
    {
        // Clicks whose sender is not a button carrying a device are ignored.
        if (sender is not Button b || b.Tag is not UserDeviceVo device) return;
        var dialog = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = Platform.Loc.T("win.devices.kick_confirm_title"),
            Content = Platform.Loc.TF("win.devices.kick_confirm_msg", DeviceTitle(device)),
            PrimaryButtonText = Platform.Loc.T("devices.btn_logout"),
            CloseButtonText = Platform.Loc.T("common.cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        // This handler is async void, so every failure from the dialog, the kick call or the
        // reload is caught here and shown in the error state.
        try
        {
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
            await DeviceApi.KickDeviceAsync(ApiClient.Shared, device.deviceId);
            // The list is refetched so the removed device disappears. If a load is already
            // running, the _loading guard makes this call return without refreshing.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[LoginDevicesDialog] kick error: {ex}");
            ShowError((ex as ApiException)?.Message ?? Platform.Loc.T("win.devices.op_failed"));
        }
    }

    private async void OnRetryClick(object sender, RoutedEventArgs e) => await LoadAsync();

    // MARK: - Helpers

    private static string DeviceTitle(UserDeviceVo d)
    {
        // The title falls back from model to platform to terminal name. For example, with the
        // model null, the platform empty and terminal 4, the title is "Windows".
        if (!string.IsNullOrEmpty(d.deviceModel)) return d.deviceModel!;
        if (!string.IsNullOrEmpty(d.platform)) return d.platform!;
        return TerminalName(d.terminal);
    }

    private static string Subtitle(UserDeviceVo d)
    {
        // Only the non-empty parts are joined with " · ". For example, terminal 2 with appVersion
        // "3.1" and no login time or IP gives "Mac · v3.1". A dash is shown only when every part
        // is empty.
        var parts = new List<string>();
        var terminal = TerminalName(d.terminal);
        if (!string.IsNullOrEmpty(terminal)) parts.Add(terminal);
        if (!string.IsNullOrEmpty(d.appVersion)) parts.Add($"v{d.appVersion}");
        if (!string.IsNullOrEmpty(d.lastLoginTime)) parts.Add(d.lastLoginTime!);
        if (!string.IsNullOrEmpty(d.lastLoginIp)) parts.Add(d.lastLoginIp!);
        return parts.Count > 0 ? string.Join(" · ", parts) : "—";
    }

    /// <summary>
    /// Null and any value outside 0–6 map to the localized unknown text. Only 0 and 6 are
    /// localized, and the other names are fixed strings.
    /// </summary>
    private static string TerminalName(int? terminal) => terminal switch
    {
        0 => Platform.Loc.T("win.devices.term_web"),
        1 => "iPhone",
        2 => "Mac",
        3 => "Android",
        4 => "Windows",
        5 => "Linux",
        6 => Platform.Loc.T("win.devices.term_harmony"),
        _ => Platform.Loc.T("devices.unknown"),
    };

    /// <summary>
    /// A null or unlisted terminal gets the default system glyph. BuildRow casts the result to a
    /// single char, so every value here must fit in one UTF-16 unit.
    /// </summary>
    private static uint PlatformGlyph(UserDeviceVo d) => d.terminal switch
    {
        0 => 0xE774, // Globe
        1 or 3 => 0xE8EA, // CellPhone
        2 or 4 or 5 => 0xE7F8, // Laptop
        _ => 0xE770, // System
    };
}
