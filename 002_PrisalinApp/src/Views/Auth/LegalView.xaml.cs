/*
 * Builds the agreement or privacy text in code into the Root panel: a bold title, a subtitle for
 * privacy only, then one panel per heading-and-body pair from LegalContent. Every text block gets
 * its foreground through SettingsUi.Themed with a named brush, and its size through
 * FontSizePreference.Scaled. The size is read once here, so a font level change shows only in the
 * next view created. Back only raises BackRequested; removing the view is left to the host.
 */
using System;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Prisalin.App.Platform;
using Prisalin.App.Views.Settings;

namespace Prisalin.App.Views.Auth;

/// <summary>
/// 登录 / 注册界面上的用户协议 / 隐私政策，排版同设置里的 <see cref="LegalPage"/>；返回由宿主处理。
/// </summary>
public sealed partial class LegalView : UserControl
{
    public event EventHandler? BackRequested;

    public LegalView(LegalPage.LegalKind kind)
    {
        InitializeComponent();
        ToolTipService.SetToolTip(BackButton, Loc.T("common.back"));
        // Only Privacy selects the privacy text; any other kind shows the terms.
        Build(kind == LegalPage.LegalKind.Privacy);
    }

    private void Build(bool priv)
    {
        HeaderTitle.Text = priv ? Loc.T("about.privacy_policy") : Loc.T("about.user_agreement");

        Root.Children.Add(SettingsUi.Themed(new TextBlock
        {
            Text = priv ? LegalContent.PrivacyTitle : LegalContent.TosTitle,
            FontSize = FontSizePreference.Scaled(20),
            FontWeight = FontWeights.Bold
        }, TextBlock.ForegroundProperty, "TextPrimaryBrush"));

        if (priv)
        {
            // The negative top margin pulls the subtitle 10 pixels up toward the title.
            Root.Children.Add(SettingsUi.Themed(new TextBlock
            {
                Text = LegalContent.PrivacySubtitle,
                FontSize = FontSizePreference.Scaled(12),
                Margin = new Thickness(0, -10, 0, 0)
            }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
        }

        foreach (var (head, body) in priv ? LegalContent.Privacy : LegalContent.Tos)
        {
            var sec = new StackPanel { Spacing = 6 };
            sec.Children.Add(SettingsUi.Themed(new TextBlock
            {
                Text = head,
                FontSize = FontSizePreference.Scaled(15),
                FontWeight = FontWeights.SemiBold
            }, TextBlock.ForegroundProperty, "TextPrimaryBrush"));
            // Line height is scaled by the same factor as the font size, so 21 at standard becomes
            // 27.3 at xlarge.
            sec.Children.Add(SettingsUi.Themed(new TextBlock
            {
                Text = body,
                FontSize = FontSizePreference.Scaled(13),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = FontSizePreference.Scaled(21)
            }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
            Root.Children.Add(sec);
        }
    }

    private void OnBack(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);
}
