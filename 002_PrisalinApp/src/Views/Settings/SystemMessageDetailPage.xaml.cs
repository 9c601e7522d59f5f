/*
 * Shows one system message by id. When the control loads, it fetches the content through
 * SystemMessageApi with the shared client and renders it in a WebView2, either by navigating to an
 * external link or by showing rich text wrapped in an HTML page. Show switches between the
 * loading, error and content views. The _loading flag stops Loaded and Retry from starting
 * overlapping loads.
 */
using System;
using System.Threading.Tasks;
using Prisalin.Core.Network;
using Prisalin.App.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Prisalin.App.Views.Settings;

public sealed partial class SystemMessageDetailPage : UserControl
{
    /// <summary>
    /// Fixed at construction and reused by every load, including retries.
    /// </summary>
    private readonly long _id;
    private bool _loading;

    public SystemMessageDetailPage(long id, string title)
    {
        InitializeComponent();
        _id = id;

        LoadingText.Text = Loc.T("common.loading");
        RetryButton.Content = Loc.T("common.retry");
        // A null or empty title falls back to the localized navigation label.
        HeaderTitle.Text = string.IsNullOrEmpty(title) ? Loc.T("sysmsg.nav") : title;

        // Loaded can fire again if the control re-enters the visual tree, and each time starts a
        // reload unless one is running. The task is discarded because LoadAsync catches its own
        // fetch and render errors.
        Loaded += (_, _) => _ = LoadAsync();
    }

    private void OnBack(object sender, RoutedEventArgs e) => SettingsNav.Go(new SystemMessagePage());

    private async void OnRetry(object sender, RoutedEventArgs e) => await LoadAsync();

    private async Task LoadAsync()
    {
        // A Retry click while a load is in flight is silently ignored.
        if (_loading)
        {
            return;
        }

        _loading = true;
        Show(LoadingState);
        try
        {
            var content = await SystemMessageApi.GetSystemMessageContentAsync(ApiClient.Shared, _id);
            await RenderAsync(content);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SystemMessageDetailPage] load error: {ex}");
            // An ApiException's message is shown to the user. Any other exception gets generic
            // localized text, and its details go only to the console.
            ErrorText.Text = ex is Prisalin.Core.Network.ApiException ? ex.Message : Loc.T("win.sysmsg.load_failed");
            Show(ErrorState);
        }
        finally
        {
            // Cleared even after a failure so that Retry can start a new load.
            _loading = false;
        }
    }

    private async Task RenderAsync(Prisalin.Core.Network.Models.SystemMessageContentVo content)
    {
        try
        {
            // CoreWebView2 must be initialized here before the NavigateToString call below can use
            // it.
            await ContentWeb.EnsureCoreWebView2Async();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SystemMessageDetailPage] EnsureCoreWebView2 failed: {ex}");
            ErrorText.Text = Loc.T("win.sysmsg.webview_init_failed");
            Show(ErrorState);
            return;
        }

        // externLink takes precedence over richText. A link that does not parse as an absolute
        // URI, such as one without a scheme, is logged and falls through to the rich text.
        if (!string.IsNullOrEmpty(content.externLink))
        {
            if (Uri.TryCreate(content.externLink, UriKind.Absolute, out var uri))
            {
                ContentWeb.Source = uri;
                Show(ContentWeb);
                return;
            }

            Console.WriteLine($"[SystemMessageDetailPage] invalid externLink: {content.externLink}");
        }

        // Null richText renders an empty styled page.
        ContentWeb.CoreWebView2.NavigateToString(WrapHtml(content.richText ?? ""));
        Show(ContentWeb);
    }

    /// <summary>
    /// The body is inserted without escaping, so richText is rendered as HTML markup inside fixed
    /// styling that scales images to the page width.
    /// </summary>
    private static string WrapHtml(string body) =>
        "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1\"><style>body{margin:16px;font-family:'Segoe UI','Microsoft YaHei',sans-serif;font-size:15px;line-height:1.7;color:#111;word-wrap:break-word;}img{max-width:100%;height:auto;}a{color:#2f80ed;}</style></head><body>" +
        body +
        "</body></html>";

    /// <summary>
    /// Collapses all three views and then reveals one. Passing any other element would leave all
    /// three collapsed.
    /// </summary>
    private void Show(FrameworkElement visible)
    {
        LoadingState.Visibility = Visibility.Collapsed;
        ErrorState.Visibility = Visibility.Collapsed;
        ContentWeb.Visibility = Visibility.Collapsed;
        visible.Visibility = Visibility.Visible;
    }
}
