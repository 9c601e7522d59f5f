/*
 * Shows the user's real-name verification status inside the settings area. When the control loads,
 * or when Retry is pressed, LoadAsync fetches the info through RealnameApi using the shared
 * ApiClient. ShowState switches between the loading, error and content panels. Render rebuilds the
 * content panel as a card whose text and color depend on the status code. The _loading flag stops
 * a second load from starting while one is still pending.
 */
using Prisalin.App.Platform;
using Prisalin.Core.Network;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Prisalin.App.Views.Settings;

/// <summary>
/// 实名认证状态页：通过 RealnameApi 加载认证信息，
/// 状态映射（1 审核中 / 2 已认证 / 3 未通过 / 其余 未认证）。
/// </summary>
public sealed partial class RealnameAuthPage : UserControl
{
    /// <summary>
    /// Set only for the span of LoadAsync and cleared in its finally block, so a failed load still
    /// lets Retry start a new one.
    /// </summary>
    private bool _loading;

    public RealnameAuthPage()
    {
        InitializeComponent();
        PageTitle.Text = Loc.T("realname.nav");
        LoadingText.Text = Loc.T("common.loading");
        RetryButton.Content = Loc.T("common.retry");
        // The returned Task is discarded, but LoadAsync catches its own exceptions and turns them
        // into the error panel.
        Loaded += (_, _) => LoadAsync();
    }

    private async void OnRetry(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        // A Retry click during the initial load returns here immediately instead of issuing a
        // parallel request.
        if (_loading) return;
        _loading = true;
        ShowState(LoadingState);
        try
        {
            var info = await RealnameApi.GetRealnameInfoAsync(ApiClient.Shared);
            Render(info);
            ShowState(ContentRoot);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[RealnameAuthPage] load error: {ex}");
            // An ApiException's own message is shown to the user; any other exception falls back
            // to a generic localized message and is detailed only on the console.
            ErrorText.Text = ex is ApiException ae ? ae.Message : Loc.T("win.realname.load_failed");
            ShowState(ErrorState);
        }
        finally { _loading = false; }
    }

    private void Render(Prisalin.Core.Network.Models.RealnameAuthVo info)
    {
        // Clearing first means a successful retry replaces the previous card instead of stacking a
        // second one below it.
        ContentRoot.Children.Clear();
        // A null authStatus becomes 0 and falls to the default arm, so it is shown as not
        // verified.
        var status = info.authStatus.GetValueOrDefault();
        var (label, statusColor, desc) = status switch
        {
            1 => (Loc.T("realname.status_reviewing"), Color.FromArgb(255, 0xE8, 0x8A, 0x1A), Loc.T("win.realname.desc_reviewing")),
            2 => (Loc.T("realname.status_verified"), Color.FromArgb(255, 0x25, 0xA5, 0x6A), Loc.T("win.realname.desc_verified")),
            3 => (Loc.T("win.realname.status_rejected"), Color.FromArgb(255, 0xEF, 0x44, 0x44),
                  string.IsNullOrEmpty(info.failReason) ? Loc.T("win.realname.desc_rejected") : info.failReason!),
            _ => (Loc.T("win.realname.not_verified"), Color.FromArgb(255, 0x66, 0x77, 0x81), Loc.T("win.realname.desc_unsubmitted")),
        };

        var card = new StackPanel { Spacing = 8, Padding = new Thickness(18) };

        // 状态点 + 标签
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new Border
        {
            Width = 10, Height = 10, CornerRadius = new CornerRadius(5),
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(statusColor),
        });
        header.Children.Add(new TextBlock
        {
            Text = label, FontSize = FontSizePreference.Scaled(17), FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = new SolidColorBrush(statusColor),
        });
        card.Children.Add(header);

        card.Children.Add(SettingsUi.Themed(new TextBlock
        {
            Text = desc,
            FontSize = FontSizePreference.Scaled(13),
            TextWrapping = TextWrapping.Wrap,
        }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));

        // The masked name appears only for status 2, and only when the server returned a non-empty
        // name.
        if (status == 2 && !string.IsNullOrEmpty(info.realName))
        {
            card.Children.Add(SettingsUi.Themed(new TextBlock
            {
                Text = Loc.TF("win.realname.name_masked", MaskName(info.realName)),
                FontSize = FontSizePreference.Scaled(14),
                Margin = new Thickness(0, 4, 0, 0),
            }, TextBlock.ForegroundProperty, "TextPrimaryBrush"));
        }

        var container = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderThickness = new Thickness(1),
            Child = card,
        };
        SettingsUi.Themed(container, Border.BackgroundProperty, "CardBackgroundFillColorDefaultBrush");
        SettingsUi.Themed(container, Border.BorderBrushProperty, "CardStrokeColorDefaultBrush");
        ContentRoot.Children.Add(container);

        // The mobile-only hint is limited to 0 and 3. An unknown code such as 5 still gets the
        // not-verified card but no hint.
        if (status == 0 || status == 3)
        {
            ContentRoot.Children.Add(SettingsUi.Themed(new TextBlock
            {
                Text = Loc.T("win.realname.mobile_only"),
                FontSize = FontSizePreference.Scaled(12),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4, 8, 4, 0),
            }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
        }
    }

    /// <summary>
    /// Keeps the first character and stars the rest, so "Alice" becomes "A****". Names of length 0
    /// or 1 are returned unchanged.
    /// </summary>
    private static string MaskName(string name) =>
        name.Length <= 1 ? name : name[0] + new string('*', name.Length - 1);

    /// <summary>
    /// Collapses all three panels before showing the requested one, so exactly one is visible when
    /// one of them is passed.
    /// </summary>
    private void ShowState(FrameworkElement visible)
    {
        LoadingState.Visibility = Visibility.Collapsed;
        ErrorState.Visibility = Visibility.Collapsed;
        ContentRoot.Visibility = Visibility.Collapsed;
        visible.Visibility = Visibility.Visible;
    }
}
