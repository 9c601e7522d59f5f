/*
 * Renders one legal document as a settings detail page. The constructor chooses agreement or
 * privacy content by kind, and Build appends a header, a bold title, a date line for privacy only,
 * and one heading/body block per section to Root. Going back replaces the page with AboutPage.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Prisalin.App.Views.Settings;

/// <summary>
/// 用户协议 / 隐私政策 —— 设置页内的详情页。
/// (User agreement / privacy policy — a settings detail page.)
/// </summary>
public sealed partial class LegalPage : UserControl
{
    public enum LegalKind
    {
        Tos,
        Privacy
    }

    public LegalPage(LegalKind kind)
    {
        // This call must come before Build, because HeaderTitle and Root are created by the XAML
        // initialization.
        InitializeComponent();
        Build(kind);
    }

    private void Build(LegalKind kind)
    {
        // Any kind other than Privacy, including an undefined enum value, falls through to the
        // agreement content.
        bool priv = kind == LegalKind.Privacy;
        HeaderTitle.Text = priv ? Prisalin.App.Platform.Loc.T("about.privacy_policy") : Prisalin.App.Platform.Loc.T("about.user_agreement");

        Root.Children.Add(SettingsUi.Themed(new TextBlock
        {
            Text = priv ? LegalContent.PrivacyTitle : LegalContent.TosTitle,
            FontSize = Prisalin.App.Platform.FontSizePreference.Scaled(20),
            FontWeight = FontWeights.Bold
        }, TextBlock.ForegroundProperty, "TextPrimaryBrush"));

        if (priv)
        {
            Root.Children.Add(SettingsUi.Themed(new TextBlock
            {
                Text = LegalContent.PrivacySubtitle,
                FontSize = Prisalin.App.Platform.FontSizePreference.Scaled(12),
                Margin = new Thickness(0, -10, 0, 0)
            }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
        }

        var sections = priv ? LegalContent.Privacy : LegalContent.Tos;
        foreach (var (head, body) in sections)
        {
            // Each heading and body share their own panel, so the 6-unit spacing applies only
            // within a section.
            var sec = new StackPanel { Spacing = 6 };
            sec.Children.Add(SettingsUi.Themed(new TextBlock
            {
                Text = head,
                FontSize = Prisalin.App.Platform.FontSizePreference.Scaled(15),
                FontWeight = FontWeights.SemiBold
            }, TextBlock.ForegroundProperty, "TextPrimaryBrush"));
            sec.Children.Add(SettingsUi.Themed(new TextBlock
            {
                Text = body,
                FontSize = Prisalin.App.Platform.FontSizePreference.Scaled(13),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = Prisalin.App.Platform.FontSizePreference.Scaled(21)
            }, TextBlock.ForegroundProperty, "TextSecondaryBrush"));
            Root.Children.Add(sec);
        }
    }

    /// <summary>
    /// Creates a new AboutPage on each back press instead of returning to an existing instance.
    /// </summary>
    private void OnBack(object s, RoutedEventArgs e) => SettingsNav.Go(new AboutPage());
}
