/*
 * Settings view that fetches the current user's wallet and shows one of three panels: loading,
 * error or content. LoadAsync runs when the control loads or on retry, and switches panels through
 * ShowState. On success, Render rebuilds the content panel with the balance and, when positive,
 * the frozen amount, both formatted by Yuan.
 */
using Prisalin.App.Platform;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Linq;
namespace Prisalin.App.Views.Settings;

/// <summary>
/// 钱包页：只读展示余额、冻结金额。
/// </summary>
public sealed partial class WalletPage : UserControl
{
    /// <summary>
    /// Set for the length of a request so a Loaded event and a retry click cannot start overlapping
    /// loads; cleared in finally even when the request fails.
    /// </summary>
    private bool _loading;

    public WalletPage()
    {
        InitializeComponent();
        TitleText.Text = Loc.T("wallet.nav");
        LoadingText.Text = Loc.T("common.loading");
        RetryButton.Content = Loc.T("common.retry");
        // Fires each time the control enters the tree, so the wallet is fetched again on every
        // load; errors are handled inside LoadAsync.
        Loaded += (_, _) => _ = LoadAsync();
    }

    private async void OnRetry(object sender, RoutedEventArgs e) => await LoadAsync();

    private async System.Threading.Tasks.Task LoadAsync()
    {
        if (_loading) return;
        _loading = true;
        ShowState(LoadingState);
        try
        {
            var wallet = await WalletApi.GetMyWalletAsync(ApiClient.Shared);
            Render(wallet);
            ShowState(ContentRoot);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[WalletPage] load error: {ex}");
            // An API error shows its own message; any other exception shows the generic localized
            // text.
            ErrorText.Text = ex is ApiException a ? a.Message : Loc.T("win.wallet.load_failed");
            ShowState(ErrorState);
        }
        finally { _loading = false; }
    }

    /// <summary>渲染钱包：余额与冻结金额。</summary>
    private void Render(WalletVo wallet)
    {
        // Clearing first keeps repeated loads from stacking duplicate groups.
        ContentRoot.Children.Clear();
        ContentRoot.Children.Add(SettingsUi.GroupHeader(Loc.T("win.wallet.balance_group")));

        var items = new List<FrameworkElement>
        {
            SettingsUi.Row(Loc.T("wallet.available_balance"),
                SettingsUi.Themed(new TextBlock
                {
                    Text = Yuan(wallet.balance),
                    FontSize = 14,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    TextAlignment = TextAlignment.Right,
                }, TextBlock.ForegroundProperty, "TextPrimaryBrush")),
        };
        // A null frozen amount counts as zero, so this row appears only for a positive value.
        if ((wallet.frozenBalance ?? 0) > 0)
            items.Add(SettingsUi.Row(Loc.T("win.wallet.frozen_amount"), SettingsUi.ValueText(Yuan(wallet.frozenBalance))));
        ContentRoot.Children.Add(SettingsUi.GroupCard(items.ToArray()));
    }

    private void ShowState(FrameworkElement visible)
    {
        // Collapses all three panels first, so only the passed one ends up visible.
        LoadingState.Visibility = ErrorState.Visibility = ContentRoot.Visibility = Visibility.Collapsed;
        visible.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Null becomes zero, and the invariant culture keeps a dot separator: 1234.5 becomes "¥
    /// 1234.50", with no thousands grouping.
    /// </summary>
    internal static string Yuan(decimal? v) => "¥ " + (v ?? 0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
}
