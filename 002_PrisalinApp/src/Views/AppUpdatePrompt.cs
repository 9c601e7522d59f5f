using System;
using System.Text;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Prisalin.App.Platform;
using Prisalin.Core.Network.Models;
using Windows.System;

namespace Prisalin.App.Views;

/// <summary>
/// 版本升级弹窗：展示 <c>AppVersionVo</c> 的版本号 / 更新内容；
/// 强制更新时只有「立即更新」按钮（打开 downloadUrl）且无法关闭。
/// </summary>
public static class AppUpdatePrompt
{
    /// <summary>
    /// Returns without showing anything when either argument is null, and otherwise shows the
    /// prompt in a loop that only exits when the update is not forced.
    /// </summary>
    public static async Task ShowAsync(XamlRoot? xamlRoot, AppVersionVo? vo)
    {
        if (xamlRoot == null || vo == null) return;
        bool force = vo.forceUpdate == true;

        // The content is built once: the version label with "%@" replaced by the version name,
        // then the update notes, then the force hint, with a blank line inserted only when
        // something precedes it.
        var sb = new StringBuilder();
        if (!string.IsNullOrEmpty(vo.latestVersionName))
            sb.Append(Loc.T("update.version_label").Replace("%@", vo.latestVersionName));
        if (!string.IsNullOrEmpty(vo.updateContent))
        {
            if (sb.Length > 0) sb.Append("\n\n");
            sb.Append(vo.updateContent);
        }
        if (force)
        {
            if (sb.Length > 0) sb.Append("\n\n");
            sb.Append(Loc.T("win.shell.force_update_hint"));
        }

        while (true)
        {
            var dialog = new ContentDialog
            {
                Title = force ? Loc.T("update.force_title") : Loc.T("update.available_title"),
                Content = sb.ToString(),
                PrimaryButtonText = Loc.T("update.go_update"),
                XamlRoot = xamlRoot,
                DefaultButton = ContentDialogButton.Primary
            };
            // Only non-forced prompts get a close button, so a forced prompt offers the update
            // button alone.
            if (!force) dialog.CloseButtonText = Loc.T("update.later");

            var result = await dialog.ShowAsync();
            if (result == ContentDialogResult.Primary)
            {
                // After the link opens, a forced prompt is shown again, while a non-forced one
                // falls through to the break.
                await OpenUpdateUrlAsync(vo.downloadUrl);
                if (force) continue; // 强制更新：弹窗不可关闭，回弹到弹窗
            }
            else if (force)
            {
                continue;
            }
            break;
        }
    }

    private static async Task OpenUpdateUrlAsync(string? url)
    {
        // A null or empty downloadUrl falls back to a fixed site address.
        var target = string.IsNullOrEmpty(url) ? "https://www.download-site.example" : url!;
        try
        {
            await Launcher.LaunchUriAsync(new Uri(target));
        }
        catch (Exception ex)
        {
            // Failures, including a malformed URI rejected by the Uri constructor, are only
            // logged, so the caller continues normally.
            Console.WriteLine($"[AppUpdatePrompt] open url failed: {ex}");
        }
    }
}
