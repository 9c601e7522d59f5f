/*
 * Builds an about screen entirely in code. The constructor sets the header and version text, then
 * BuildUi appends one card of five clickable rows to Root. Those rows open a legal page, show a
 * contact dialog, check for updates or launch the website. The update row shows an inline status
 * text held in _updateStatus, which CheckUpdateAsync rewrites while the _checking flag rejects
 * overlapping clicks. The contact dialog's copy buttons and SendMailAsync's fallback share
 * CopyToClipboard, and the async handlers are started fire-and-forget from click lambdas and log
 * their caught errors to the console.
 */
using System;
using System.Threading.Tasks;
using Prisalin.App.Platform;
using Prisalin.Core.Network;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Windows.System;

namespace Prisalin.App.Views.Settings;

/// <summary>
/// 关于页：用户协议 / 隐私政策 / 联系我们 / 检查更新 / 访问官网 +
/// 底部 <c>v{version} ({build})</c> 版本号。
/// </summary>
public sealed partial class AboutPage : UserControl
{
    /// <summary>
    /// Fixed contact targets: WebsiteUrl is launched by OpenWebsiteAsync, ContactEmail is shown,
    /// copied and used for the mailto URI, and ContactWechat is only shown and copied.
    /// </summary>
    private const string WebsiteUrl = "https://vendor.example/";
    private const string ContactEmail = "support@vendor.example";
    private const string ContactWechat = "vendor_official";

    /// <summary>检查更新请求中，防止重复点击。</summary>
    private bool _checking;

    /// <summary>
    /// Created in BuildUi and rewritten by CheckUpdateAsync; it stays null until BuildUi runs,
    /// which is why CheckUpdateAsync returns early on null.
    /// </summary>
    private TextBlock? _updateStatus;

    public AboutPage()
    {
        // Must run first so HeaderTitle, VersionText and Root exist before they are set or
        // appended to.
        InitializeComponent();
        HeaderTitle.Text = Loc.T("about.nav");
        VersionText.Text = "v1.0.1 (101)";
        BuildUi();
    }

    /// <summary>
    /// Navigates back by building a fresh GeneralPage instead of reusing an earlier instance.
    /// </summary>
    private void OnBack(object sender, RoutedEventArgs e) => SettingsNav.Go(new GeneralPage());

    private void BuildUi()
    {
        // Starts empty, so the update row shows only its chevron until a check runs.
        _updateStatus = SettingsUi.ValueText("");
        var updateTrailing = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        updateTrailing.Children.Add(_updateStatus);
        updateTrailing.Children.Add(Chevron());

        // Each NavIconRow gets icon path data, an accent colour, a title, a trailing element and a
        // click action. The update row takes updateTrailing so its status text sits beside the
        // chevron, and the lambdas discard their tasks with "_ =", so each async method must
        // handle its own errors.
        Root.Children.Add(SettingsUi.GroupCard(
            /* 用户协议 */
            NavIconRow(
                "M14,2L6,2c-1.1,0 -1.99,0.9 -1.99,2L4,20c0,1.1 0.89,2 1.99,2L18,22c1.1,0 2,-0.9 2,-2L20,8l-6,-6zM16,18L8,18v-2h8v2zM16,14L8,14v-2h8v2zM13,9L13,3.5L18.5,9L13,9z",
                "#3B82F6", Loc.T("about.user_agreement"), Chevron(),
                () => SettingsNav.Go(new LegalPage(LegalPage.LegalKind.Tos))),
            /* 隐私政策 */
            NavIconRow(
                "M18,8h-1V6c0,-2.76 -2.24,-5 -5,-5S7,3.24 7,6v2H6c-1.1,0 -2,0.9 -2,2v10c0,1.1 0.9,2 2,2h12c1.1,0 2,-0.9 2,-2V10c0,-1.1 -0.9,-2 -2,-2zM9,6c0,-1.66 1.34,-3 3,-3s3,1.34 3,3v2H9V6zM18,20H6V10h12v10zM12,17c1.1,0 2,-0.9 2,-2s-0.9,-2 -2,-2 -2,0.9 -2,2 0.9,2 2,2z",
                "#34C759", Loc.T("about.privacy_policy"), Chevron(),
                () => SettingsNav.Go(new LegalPage(LegalPage.LegalKind.Privacy))),
            /* 联系我们 */
            NavIconRow(
                "M20,4H4C2.9,4 2.01,4.9 2.01,6L2,18c0,1.1 0.9,2 2,2h16c1.1,0 2,-0.9 2,-2V6c0,-1.1 -0.9,-2 -2,-2zM20,8l-8,5 -8,-5V6l8,5 8,-5v2z",
                "#F59E0B", Loc.T("about.contact"), Chevron(), () => _ = ShowContactAsync()),
            /* 检查更新 */
            NavIconRow(
                "M17.65,6.35C16.2,4.9 14.21,4 12,4c-4.42,0 -7.99,3.58 -7.99,8s3.57,8 7.99,8c3.73,0 6.84,-2.55 7.73,-6h-2.08c-0.82,2.33 -3.04,4 -5.65,4 -3.31,0 -6,-2.69 -6,-6s2.69,-6 6,-6c1.66,0 3.14,0.69 4.22,1.78L13,11h7V4l-2.35,2.35z",
                "#7C4DFF", Loc.T("about.check_update"), updateTrailing,
                () => _ = CheckUpdateAsync()),
            /* 访问官网 */
            NavIconRow(
                "M11.99,2C6.47,2 2,6.48 2,12s4.47,10 9.99,10C17.52,22 22,17.52 22,12S17.52,2 11.99,2zM18.92,8h-2.95c-0.32,-1.25 -0.78,-2.45 -1.38,-3.56C16.46,5.07 17.96,6.38 18.92,8zM12,4.04c0.83,1.2 1.48,2.53 1.91,3.96h-3.82C10.52,6.57 11.17,5.24 12,4.04zM4.26,14C4.1,13.36 4,12.69 4,12s0.1,-1.36 0.26,-2h3.38c-0.08,0.66 -0.14,1.32 -0.14,2s0.06,1.34 0.14,2H4.26zM5.08,16h2.95c0.32,1.25 0.78,2.45 1.38,3.56C7.54,18.93 6.04,17.62 5.08,16zM8.03,8H5.08C6.04,6.38 7.54,5.07 9.41,4.44C8.81,5.55 8.35,6.75 8.03,8zM12,19.96c-0.83,-1.2 -1.48,-2.53 -1.91,-3.96h3.82C13.48,17.43 12.83,18.76 12,19.96zM14.34,14H9.66c-0.09,-0.66 -0.16,-1.32 -0.16,-2s0.07,-1.35 0.16,-2h4.68c0.09,0.65 0.16,1.32 0.16,2S14.43,13.34 14.34,14zM14.59,19.56c0.6,-1.11 1.06,-2.31 1.38,-3.56h2.95C17.96,17.62 16.46,18.93 14.59,19.56zM16.36,14c0.08,-0.66 0.14,-1.32 0.14,-2s-0.06,-1.34 -0.14,-2h3.38C19.9,10.64 20,11.31 20,12s-0.1,1.36 -0.26,2H16.36z",
                "#5AC8FA", Loc.T("about.visit_website"), Chevron(),
                () => _ = OpenWebsiteAsync())));
    }

    // 联系我们弹窗，两段"标签 + 一行（值 + 按钮）"。
    private async Task ShowContactAsync()
    {
        // The fixed width of 320 keeps both contact sections the same width inside the dialog.
        var content = new StackPanel { Spacing = 16, Width = 320 };
        // 邮箱：标签 + 值 + 复制邮箱 / 发送邮件
        content.Children.Add(ContactBlock(
            Loc.T("about.contact_email_section"), ContactEmail,
            Loc.T("win.about.email_copied"),
            (Loc.T("about.contact_send_email"), () => _ = SendMailAsync())));
        // 微信：标签 + 值 + 复制微信
        content.Children.Add(ContactBlock(
            Loc.T("about.contact_wechat_section"), ContactWechat,
            Loc.T("win.about.wechat_copied"), null));
        // In WinUI, a ContentDialog needs XamlRoot taken from a control already in the tree, or it
        // cannot be shown.
        var dialog = new ContentDialog
        {
            Title = Loc.T("about.contact"),
            Content = content,
            CloseButtonText = Loc.T("common.close"),
            XamlRoot = XamlRoot
        };
        // ShowAsync can throw, for example when another ContentDialog is already open. The error
        // is logged and the click ends quietly.
        try { await dialog.ShowAsync(); }
        catch (Exception ex) { System.Console.WriteLine($"[AboutPage] contact dialog error: {ex}"); }
    }

    // 联系我们弹窗中的一段：大标签 + 一行（值 + 复制 + 可选操作）
    private FrameworkElement ContactBlock(string section, string value, string copyToast,
                                          (string Label, Action Run)? extraButton)
    {
        // The layout is a label above one horizontal row holding the value, a Copy button and an
        // optional extra button.
        var block = new StackPanel { Spacing = 6 };
        // 标签：字号 12 半粗，使用 TextSecondaryBrush
        block.Children.Add(SettingsUi.Themed(new TextBlock
        {
            Text = section,
            FontSize = FontSizePreference.Scaled(12),
            FontWeight = FontWeights.SemiBold
        }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        // 值：字号 14 + TextPrimaryBrush，可选中复制
        row.Children.Add(SettingsUi.Themed(new TextBlock
        {
            Text = value,
            FontSize = FontSizePreference.Scaled(14),
            VerticalAlignment = VerticalAlignment.Center,
            IsTextSelectionEnabled = true
        }, TextBlock.ForegroundProperty, "TextPrimaryBrush"));

        var copy = new Button
        {
            Content = Loc.T("common.copy"),
            FontSize = FontSizePreference.Scaled(12),
            Padding = new Thickness(10, 2, 10, 2)
        };
        // The closure captures value and copyToast, and CopyToClipboard includes the copyToast
        // text in its log line.
        copy.Click += (_, _) => CopyToClipboard(value, copyToast);
        row.Children.Add(copy);

        // A null extraButton adds no second button. The WeChat section passes null, so it gets
        // only Copy, while the email section adds the send-mail action.
        if (extraButton is { } eb)
        {
            var extra = new Button
            {
                Content = eb.Label,
                FontSize = FontSizePreference.Scaled(12),
                Padding = new Thickness(10, 2, 10, 2)
            };
            extra.Click += (_, _) => eb.Run();
            row.Children.Add(extra);
        }

        block.Children.Add(row);
        return block;
    }

    private void CopyToClipboard(string text, string toast)
    {
        try
        {
            // The text is wrapped in a DataPackage and set as clipboard content. Any exception is
            // logged and swallowed, so callers never see a failure.
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            System.Console.WriteLine($"[AboutPage] copied ({toast}): {text}");
        }
        catch (Exception ex) { System.Console.WriteLine($"[AboutPage] copy error: {ex}"); }
    }

    private async Task SendMailAsync()
    {
        try
        {
            // LaunchUriAsync returns false when no handler opened the mailto URI. In that case,
            // and also on an exception, the address is copied instead, so the user can still get
            // it.
            var ok = await Launcher.LaunchUriAsync(new Uri("mailto:" + ContactEmail));
            if (!ok) CopyToClipboard(ContactEmail, Loc.T("win.about.email_copied"));
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AboutPage] send mail error: {ex}");
            CopyToClipboard(ContactEmail, Loc.T("win.about.email_copied"));
        }
    }

    // 检查更新：结果在行内提示（已是最新版本 / 新版本号 / 检查失败）
    private async Task CheckUpdateAsync()
    {
        // Rejects a second click while a request is pending; for example, a double click returns
        // here while the first call is still awaiting CheckVersionAsync.
        if (_checking || _updateStatus is null) return;
        _checking = true;
        _updateStatus.Text = Loc.T("win.about.checking");
        try
        {
            var latest = await SystemApi.CheckVersionAsync(ApiClient.Shared);
            // If isLatestVersion is false and latestVersionName is "2.0", the row shows the
            // new-version text with "2.0". If the name is empty, it shows up-to-date whatever the
            // flag says.
            _updateStatus.Text = latest.isLatestVersion == true || string.IsNullOrEmpty(latest.latestVersionName)
                ? Loc.T("win.about.up_to_date")
                : Loc.TF("win.about.new_version", latest.latestVersionName);
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AboutPage] check version error: {ex}");
            _updateStatus.Text = Loc.T("about.update_title_failed");
        }
        finally
        {
            // Runs even after an exception, so a failed check does not lock the row against later
            // clicks.
            _checking = false;
        }
    }

    private async Task OpenWebsiteAsync()
    {
        try
        {
            // The boolean result is not checked; only exceptions are logged.
            await Launcher.LaunchUriAsync(new Uri(WebsiteUrl));
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[AboutPage] open website error: {ex}");
        }
    }

    private static Button NavIconRow(string pathData, string colorHex, string title,
                                     FrameworkElement? trailing, Action onClick)
    {
        // Builds a 22-unit icon from the path data, tinted with colorHex.
        FrameworkElement icon = AndroidVectorIcons.Make(pathData, colorHex, 22);
        // A transparent, borderless, unpadded button stretched to full width makes the whole row
        // clickable while it looks like a plain row.
        var button = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = new SolidColorBrush(Colors.Transparent),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Content = SettingsUi.IconRow(icon, title, trailing)
        };
        // onClick runs on every click with no guard here, so repeat protection lives in the
        // handler, as in CheckUpdateAsync.
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Returns a new FontIcon on each call, because a XAML element can have only one parent and
    /// every row needs its own chevron.
    /// </summary>
    private FontIcon Chevron() => SettingsUi.Themed(new FontIcon
    {
        Glyph = "\uE76C",
        FontSize = 11
    }, IconElement.ForegroundProperty, "TextSecondaryBrush");
}
