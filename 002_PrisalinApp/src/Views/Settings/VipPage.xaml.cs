/*
 * Builds the membership page entirely in code: on load it fetches VIP status through the shared
 * API client, then rebuilds a status card, an optional auto-renew card and three tier cards inside
 * ContentRoot. ShowState switches between the loading, error and content panels, and the _loading
 * flag drops overlapping loads. Clicking a tier card opens a confirmation dialog whose primary
 * button is enabled only when the wallet balance covers the price. Confirming calls the upgrade
 * API, reloads and shows a two-second toast. The auto-renew switch calls enable or cancel, then
 * reloads so the rebuilt switch shows the server's state, and any failure reloads before an error
 * dialog appears.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Prisalin.App.Platform;
using Microsoft.UI.Xaml.Media;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.App.Views.Settings;

/// <summary>会员中心 —— 对齐手机 Settings/VipScreen.kt：当前会员卡（gradient）+ 自动续费 +
/// 3 档订阅卡（销售价取自服务端 configs，余额足可购买）。</summary>
public sealed partial class VipPage : UserControl
{
    /// <summary>
    /// Gradient holds 0xRRGGBB values that become evenly spaced gradient stops, Border is the
    /// accent used for badges and card borders, and FallbackPrice is used when the server sends no
    /// config for that level.
    /// </summary>
    private sealed record LevelMeta(string Title, string Icon, string Subtitle,
        decimal FallbackPrice, uint[] Gradient, Windows.UI.Color Border);

    /// <summary>
    /// Set before the first await and cleared in finally, so a failed load still allows a later
    /// retry.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Created lazily by ShowToast and reused for every later toast.
    /// </summary>
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _toastTimer;

    public VipPage()
    {
        InitializeComponent();
        TitleText.Text = Loc.T("vip.nav");
        LoadingText.Text = Loc.T("common.loading");
        ErrorTitle.Text = Loc.T("vip.load_failed");
        RetryButton.Content = Loc.T("common.retry");
        // Loaded can fire again whenever the control re-enters the visual tree, so each time it
        // triggers a fresh load; the task is discarded because LoadAsync catches and reports its
        // own errors.
        Loaded += (_, _) => { _ = LoadAsync(); };
    }

    private async void OnRetry(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        // A call made while another load is in flight returns at once instead of waiting for it.
        if (_loading) return;
        _loading = true;
        ShowState(LoadingState);
        try
        {
            // Render runs before the content panel is shown, so if Render throws, the catch shows
            // the error panel instead of half-built content.
            Render(await VipApi.GetVipStatusAsync(ApiClient.Shared));
            ShowState(ContentRoot);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[VipPage] load error: {ex}");
            // Messages from ApiException are shown as they are; any other exception gets the
            // generic localized text.
            ErrorText.Text = ex is ApiException a ? a.Message : Loc.T("win.vip.load_error");
            ShowState(ErrorState);
        }
        finally { _loading = false; }
    }

    private void Render(VipStatusVo vo)
    {
        // The page is rebuilt from scratch on each successful load; old cards and the handlers
        // attached to them go away with the old elements.
        ContentRoot.Children.Clear();
        // A null level counts as 0, the non-member tier.
        int level = vo.level ?? 0;
        ContentRoot.Children.Add(StatusCard(vo, level));
        // Shown for any paid level, and also for level 0 while autoRenew is still true, so renewal
        // can be turned off even when no tier is active.
        if (vo.autoRenew == true || level > 0) ContentRoot.Children.Add(AutoRenewCard(vo.autoRenew == true));
        ContentRoot.Children.Add(SettingsUi.GroupHeader(Loc.T("vip.subscribe")));
        // Tiers are fixed at 1 to 3; each card works out its own price from vo.configs.
        foreach (int tier in new[] { 1, 2, 3 }) ContentRoot.Children.Add(TierCard(tier, vo));
    }

    // 当前会员卡（gradient 背景）
    private Border StatusCard(VipStatusVo vo, int level)
    {
        // Levels outside 1 to 3 fall through to Meta's default, non-member metadata.
        LevelMeta m = Meta(level);
        var g = new Grid { Padding = new Thickness(20), RowSpacing = 10 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var left = new StackPanel { Spacing = 4 };
        left.Children.Add(new TextBlock { Text = m.Icon, FontSize = 32 });
        left.Children.Add(new TextBlock { Text = m.Title, FontSize = 18, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Colors.White) }); // gradient 之上恒白
        Grid.SetRow(left, 0); Grid.SetColumn(left, 0);
        g.Children.Add(left);

        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Spacing = 2 };
        right.Children.Add(new TextBlock { Text = Loc.T("vip.balance"), FontSize = 12, TextAlignment = TextAlignment.Right,
            // 对齐线上 white 0.8
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(204, 255, 255, 255)) });
        // A null balance is shown as ¥0.00 by Money.
        right.Children.Add(new TextBlock { Text = "¥" + Money(vo.walletBalance), FontSize = 18, FontWeight = FontWeights.SemiBold,
            TextAlignment = TextAlignment.Right, Foreground = new SolidColorBrush(Colors.White) });
        Grid.SetRow(right, 0); Grid.SetColumn(right, 1);
        g.Children.Add(right);

        // The expiry line appears only for a paid level with a non-empty expiry string, and spans
        // both columns of the second row.
        if (level > 0 && !string.IsNullOrEmpty(vo.vipExpireTime))
        {
            var exp = new TextBlock
            {
                Text = Loc.TF("win.vip.expiry", FormatExpiry(vo.vipExpireTime)),
                FontSize = 12,
                // 对齐线上 white 0.85
                Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(217, 255, 255, 255)) // gradient 之上恒白
            };
            Grid.SetRow(exp, 1); Grid.SetColumn(exp, 0); Grid.SetColumnSpan(exp, 2);
            g.Children.Add(exp);
        }
        // The gradient runs diagonally from top-left to bottom-right; see GradientBrush.
        return new Border { CornerRadius = new CornerRadius(16), Background = GradientBrush(m.Gradient), Child = g };
    }

    // 自动续费卡（白底卡片 + ToggleSwitch）
    private Border AutoRenewCard(bool autoRenew)
    {
        var g = new Grid { Padding = new Thickness(16, 11, 16, 11), ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        texts.Children.Add(SettingsUi.Themed(new TextBlock { Text = Loc.T("vip.auto_renew"), FontSize = 14, FontWeight = FontWeights.Medium }, TextBlock.ForegroundProperty, "TextPrimaryBrush"));
        texts.Children.Add(SettingsUi.Themed(new TextBlock { Text = Loc.T("vip.auto_renew_desc"), FontSize = 12 }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
        Grid.SetColumn(texts, 0);
        g.Children.Add(texts);

        // Clearing OnContent and OffContent removes the On/Off label beside the switch.
        var toggle = new ToggleSwitch
        {
            IsOn = autoRenew,
            OnContent = null, OffContent = null,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The handler uses autoRenew as captured at render time rather than t.IsOn; every outcome
        // reloads and rebuilds this card, so the captured value matches the state the card was
        // built from.
        toggle.Toggled += async (s, _) =>
        {
            if (s is ToggleSwitch t) await ToggleAutoRenewAsync(autoRenew, t);
        };
        Grid.SetColumn(toggle, 1);
        g.Children.Add(toggle);

        return SettingsUi.GroupCard(g);
    }

    // 订阅档位卡 —— OnClick => ConfirmPurchase（由当前态决定下一态：购买 / 升级 / 不可降级）
    private Button TierCard(int tier, VipStatusVo vo)
    {
        LevelMeta m = Meta(tier);
        // The price comes from the server configs when present, else from Meta; for example, tier
        // 2 with no matching config gives 68.
        decimal price = PriceDecimal(tier, vo.configs);
        decimal balance = vo.walletBalance ?? 0;
        int current = vo.level ?? 0;
        bool isCurrent = current == tier;
        bool isDowngrade = tier < current; // 买低档无意义（服务端：档位必须高于当前等级）
        // Example: with a balance of 50, tier 1 at 30 can be bought, while tier 2 at 68 cannot;
        // that card is drawn at 0.75 opacity but stays clickable, so the dialog can explain the
        // shortfall.
        bool canBuy = balance >= price;

        var g = new Grid { ColumnSpacing = 16 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var icon = new TextBlock { Text = m.Icon, FontSize = 28, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(icon, 0);
        g.Children.Add(icon);

        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 2 };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        titleRow.Children.Add(SettingsUi.Themed(new TextBlock
        {
            Text = m.Title, FontSize = 15, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center
        }, TextBlock.ForegroundProperty, "TextPrimaryBrush"));
        // 徽章(当前亮/不可降级暗)留深色
        if (isCurrent) titleRow.Children.Add(Badge(Loc.T("vip.current"), Colors.White, m.Border));
        else if (isDowngrade) titleRow.Children.Add(Badge(Loc.T("vip.cannot_downgrade"),
            Windows.UI.Color.FromArgb(255, 134, 150, 160), Windows.UI.Color.FromArgb(51, 134, 150, 160)));
        texts.Children.Add(titleRow);
        texts.Children.Add(SettingsUi.Themed(new TextBlock { Text = m.Subtitle, FontSize = 12, MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
        Grid.SetColumn(texts, 1);
        g.Children.Add(texts);

        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Spacing = 0 };
        right.Children.Add(SettingsUi.Themed(new TextBlock
        {
            Text = "¥" + price.ToString("0.##", CultureInfo.InvariantCulture),
            FontSize = 18,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Right
        }, TextBlock.ForegroundProperty, "TextPrimaryBrush"));
        right.Children.Add(SettingsUi.Themed(new TextBlock { Text = Loc.T("vip.per_month"), FontSize = 12, TextAlignment = TextAlignment.Right }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
        Grid.SetColumn(right, 2);
        g.Children.Add(right);

        // Border alpha is 255 for the current tier, 51 for a downgrade and 128 otherwise; the
        // current tier also gets a thicker border.
        var btn = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(16),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(isCurrent ? 2 : 1.5),
            // 对齐线上：accent 对比边框（深浅双主题共用）
            BorderBrush = new SolidColorBrush(WithAlpha(m.Border, isCurrent ? (byte)255 : isDowngrade ? (byte)51 : (byte)128)),
            IsEnabled = !isDowngrade,
            Opacity = isDowngrade ? 0.5 : canBuy ? 1 : 0.75,
            Content = g
        };
        // 白卡片主题化（深浅双主题）
        SettingsUi.Themed(btn, Button.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        // vo is the snapshot from the last load, so the dialog's balance and price are not fetched
        // again. Disabled downgrade cards raise no Click, so only the current tier or a higher one
        // reaches the dialog.
        btn.Click += (_, _) => _ = ConfirmPurchaseAsync(tier, vo);
        return btn;
    }

    private static Border Badge(string text, Windows.UI.Color fg, Windows.UI.Color bg) => new()
    {
        Background = new SolidColorBrush(bg),
        CornerRadius = new CornerRadius(8),
        Padding = new Thickness(6, 2, 6, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 10, FontWeight = FontWeights.Medium, Foreground = new SolidColorBrush(fg) }
    };

    // 对齐手机 VipScreen.VipTierCard onConfirm：弹窗确认 → 调用对应 API（同档续期/升级）→ 成功提示 + 刷新
    private async Task ConfirmPurchaseAsync(int tier, VipStatusVo vo)
    {
        LevelMeta m = Meta(tier);
        // Computed the same way as in TierCard, so the dialog and the card agree.
        decimal price = PriceDecimal(tier, vo.configs);
        decimal balance = vo.walletBalance ?? 0;
        bool canBuy = balance >= price;

        var content = new StackPanel { Spacing = 10, MinWidth = 280 };
        content.Children.Add(DetailRow(Loc.T("vip.subscribe_price"), "¥" + Money(price)));
        // The balance turns red only when it is too low to pay.
        content.Children.Add(DetailRow(Loc.T("vip.current_balance"), "¥" + Money(balance), canBuy ? null : Windows.UI.Color.FromArgb(255, 239, 68, 68)));
        // Shown only when the balance covers the price, so the remainder is never negative; for
        // example, 100 − 68 shows ¥32.00.
        if (canBuy) content.Children.Add(DetailRow(Loc.T("vip.balance_after"), "¥" + Money(balance - price)));
        content.Children.Add(SettingsUi.Themed(new Border { Height = 1, Margin = new Thickness(0, 2, 0, 2) }, Border.BackgroundProperty, "DividerBrush"));
        content.Children.Add(new TextBlock
        {
            Text = canBuy
                ? Loc.T("vip.subscribe_hint")
                : Loc.T("vip.insufficient_balance"),
            FontSize = 12, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(canBuy ? Windows.UI.Color.FromArgb(255, 134, 150, 160) : Windows.UI.Color.FromArgb(255, 239, 68, 68))
        });

        // WinUI 3 needs XamlRoot set before ShowAsync. When canBuy is false the primary button is
        // disabled, so only Cancel can close the dialog.
        var dlg = new ContentDialog
        {
            Title = Loc.TF("win.vip.subscribe_tier", m.Title),
            Content = content,
            PrimaryButtonText = Loc.T("vip.confirm_subscribe"),
            CloseButtonText = Loc.T("common.cancel"),
            DefaultButton = ContentDialogButton.Primary,
            IsPrimaryButtonEnabled = canBuy,
            XamlRoot = XamlRoot
        };
        // Cancel or dismissal returns without any API call.
        if (await dlg.ShowAsync() != ContentDialogResult.Primary) return;
        // The same upgrade call is used to renew the current tier and to move to a higher one.
        await UpgradeAsync(tier);
    }

    private async Task UpgradeAsync(int level)
    {
        // The loading panel covers the page during the API call; the reload that follows replaces
        // it.
        ShowState(LoadingState);
        try { await VipApi.UpgradeVipAsync(ApiClient.Shared, level); }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[VipPage] upgrade error: {ex}");
            // Reloading first moves the page off the loading panel to the real state before the
            // error dialog opens over it.
            await LoadAsync();
            await ShowErrorAsync(ex is ApiException a ? a.Message : Loc.T("win.vip.upgrade_failed"));
            return;
        }
        await LoadAsync();
        // LoadAsync swallows its own errors, so the toast appears even if the reload ends on the
        // error panel.
        ShowToast(Loc.T("vip.subscribe_success"));
    }

    // 自动续费开关：开 → 开启续费；关 → 取消续费
    private async Task ToggleAutoRenewAsync(bool current, ToggleSwitch toggle)
    {
        // Disabling blocks repeated toggles during the request; the reload that follows builds a
        // new, enabled switch in place of this one.
        toggle.IsEnabled = false;
        try
        {
            // The direction comes from the state captured at render: true cancels renewal, false
            // enables it.
            if (current) await VipApi.CancelVipAutoRenewAsync(ApiClient.Shared);
            else await VipApi.EnableVipAutoRenewAsync(ApiClient.Shared);
            await LoadAsync();
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[VipPage] toggle auto-renew error: {ex}");
            await LoadAsync(); // 回滚开关真实态
            await ShowErrorAsync(ex is ApiException a ? a.Message : Loc.T("win.vip.op_failed"));
        }
    }

    private async Task ShowErrorAsync(string message)
    {
        // Errors from showing this dialog are logged, not rethrown, so reporting a failure never
        // breaks the caller.
        try
        {
            var d = new ContentDialog { Title = Loc.T("win.vip.op_failed_title"), Content = message, CloseButtonText = Loc.T("common.ok"), XamlRoot = XamlRoot };
            await d.ShowAsync();
        }
        catch (Exception ex) { System.Console.WriteLine($"[VipPage] show error dialog failed: {ex}"); }
    }

    private void ShowToast(string message)
    {
        ToastText.Text = message;
        ToastHost.Visibility = Visibility.Visible;
        // Created once on this control's dispatcher queue so that Tick runs on the UI thread.
        _toastTimer ??= DispatcherQueue.CreateTimer();
        // Stopping first restarts the two-second countdown when a new toast comes while one is
        // still visible.
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(2);
        _toastTimer.IsRepeating = false;
        // Tick hides the toast and stops the timer, which is one-shot anyway.
        _toastTimer.Tick += (_, __) => { ToastHost.Visibility = Visibility.Collapsed; _toastTimer?.Stop(); };
        _toastTimer.Start();
    }

    private Grid DetailRow(string label, string value, Windows.UI.Color? valueColor = null)
    {
        var g = new Grid { ColumnSpacing = 10 };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var l = SettingsUi.Themed(new TextBlock { Text = label, FontSize = 14 }, TextBlock.ForegroundProperty, "TextSecondaryBrush");
        Grid.SetColumn(l, 0);
        g.Children.Add(l);
        var v = new TextBlock { Text = value, FontSize = 14, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Right };
        // An explicit colour overrides the themed text brush.
        if (valueColor.HasValue) v.Foreground = new SolidColorBrush(valueColor.Value); // 余额不足红（功能警示，保留）
        else SettingsUi.Themed(v, TextBlock.ForegroundProperty, "TextPrimaryBrush");
        Grid.SetColumn(v, 1);
        g.Children.Add(v);
        return g;
    }

    /// <summary>
    /// Collapses all three panels and then shows only the one passed in.
    /// </summary>
    private void ShowState(FrameworkElement visible)
    {
        LoadingState.Visibility = Visibility.Collapsed;
        ErrorState.Visibility = Visibility.Collapsed;
        ContentRoot.Visibility = Visibility.Collapsed;
        visible.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The default branch covers 0 and any unknown level; its gradient has two stops, while the
    /// paid tiers have three.
    /// </summary>
    private static LevelMeta Meta(int level) => level switch
    {
        1 => new LevelMeta(Loc.T("vip.level_gold"), "🏅", Loc.T("vip.desc_gold"), 30m, new uint[] { 0xBF8830u, 0xF5D080u, 0xC9932Au }, ColorHex(0xF5D080u)),
        2 => new LevelMeta(Loc.T("vip.level_platinum"), "🥈", Loc.T("vip.desc_platinum"), 68m, new uint[] { 0x6B7FA8u, 0xA8C0E8u, 0x5A6E96u }, ColorHex(0xA8C0E8u)),
        3 => new LevelMeta(Loc.T("vip.level_diamond"), "💎", Loc.T("vip.desc_diamond"), 128m, new uint[] { 0x4B3D8Fu, 0x8B6FD4u, 0x3A2D7Au }, ColorHex(0x8B6FD4u)),
        _ => new LevelMeta(Loc.T("vip.level_normal"), "👤", Loc.T("vip.desc_normal"), 0m, new uint[] { 0x9CA3AFu, 0x6B7280u }, ColorHex(0x9CA3AFu))
    };

    // 销售价优先取服务端 configs；否则用 level→price 映射（与线上 VipScreen 一致）
    private static decimal PriceDecimal(int level, System.Collections.Generic.List<VipConfigVo>? configs)
    {
        // The first config whose level matches wins; a missing list, no matching entry or a null
        // priceMonthly all fall back to FallbackPrice.
        decimal? p = configs?.FirstOrDefault(c => c.level == level)?.priceMonthly;
        return p ?? Meta(level).FallbackPrice;
    }

    /// <summary>
    /// Null becomes 0, and the invariant culture always uses a dot; for example, 12.5 gives
    /// "12.50".
    /// </summary>
    private static string Money(decimal? v) => (v ?? 0).ToString("0.00", CultureInfo.InvariantCulture);

    private static string FormatExpiry(string raw)
    {
        // 兼容 epoch 毫秒 / ISO 时间 / 任意形态：
        // 纯数字 → 毫秒时间戳格式化为 yyyy-MM-dd；可解析日期 → 取日期段；否则取前 10 位。
        if (long.TryParse(raw, out long ms))
        {
            // The value is read as epoch milliseconds and shown as a local date; values out of
            // range throw, and LoadAsync then shows the error panel.
            DateTimeOffset dt = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
            return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }
        // Text that parses as a date is formatted in its own offset, not converted to local time.
        if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.None, out var dto))
            return dto.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Any other text is cut to its first 10 characters; shorter strings are kept whole.
        return raw.Length >= 10 ? raw[..10] : raw;
    }

    /// <summary>
    /// For example, 0xF5D080 gives R 245, G 208 and B 128 at full alpha; bits above the low 24 are
    /// ignored.
    /// </summary>
    private static Windows.UI.Color ColorHex(uint rgb) => Windows.UI.Color.FromArgb(255,
        (byte)((rgb >> 16) & 0xFF), (byte)((rgb >> 8) & 0xFF), (byte)(rgb & 0xFF));

    /// <summary>
    /// Keeps the RGB channels and replaces only the alpha.
    /// </summary>
    private static Windows.UI.Color WithAlpha(Windows.UI.Color c, byte a) => Windows.UI.Color.FromArgb(a, c.R, c.G, c.B);

    private static LinearGradientBrush GradientBrush(uint[] colors)
    {
        var b = new LinearGradientBrush { StartPoint = new Windows.Foundation.Point(0, 0), EndPoint = new Windows.Foundation.Point(1, 1) };
        for (int i = 0; i < colors.Length; i++)
        {
            // Offsets are evenly spaced: three colours give 0, 0.5 and 1, two give 0 and 1, and a
            // single colour sits at 0, which avoids dividing by zero.
            double off = colors.Length == 1 ? 0 : (double)i / (colors.Length - 1);
            b.GradientStops.Add(new GradientStop { Color = ColorHex(colors[i]), Offset = off });
        }
        return b;
    }
}
