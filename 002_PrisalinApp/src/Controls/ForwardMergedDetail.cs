/*
 * Builds a read-only view of a merged-forward chat record from already-parsed content.
 * BuildContent shows a message-count header above a height-capped scroll list with one card per
 * message. MessageCard lays out the sender and time row, and MessageBody picks a body builder by
 * message type. Most media types parse their JSON payload themselves and fall back to a grey text
 * placeholder when the payload or its URL is unusable. Every colour except the video play icon's
 * white comes from the application's resource dictionary through Res.
 */
using System;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.App.Controls;

/// <summary>
/// 合并转发详情的纯 UI 构建器：把一段合并消息拼成一个 FrameworkElement。
/// </summary>
public static class ForwardMergedDetail
{
    public static FrameworkElement BuildContent(ForwardMergedContent data)
    {
        // A null message list is treated as empty, so the header reads a count of 0 and the scroll
        // list has no cards.
        var messages = data.messages ?? new System.Collections.Generic.List<ForwardMergedContent.ForwardMessage>();

        var root = new StackPanel { Spacing = 0, MinWidth = 360 };

        root.Children.Add(new TextBlock
        {
            Text = $"共{messages.Count}条消息",
            FontSize = 12,
            Foreground = Res("TextSecondaryBrush"),
            Margin = new Thickness(0, 0, 0, 8),
        });

        var list = new StackPanel { Spacing = 10 };
        foreach (var m in messages)
            list.Children.Add(MessageCard(m));

        // MaxHeight 480 caps the card list so a long record scrolls instead of growing the dialog.
        // Horizontal scrolling is disabled, which gives the cards a finite width so text can wrap.
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = 480,
            Content = list,
        };
        root.Children.Add(scroller);

        return root;
    }

    private static FrameworkElement MessageCard(ForwardMergedContent.ForwardMessage m)
    {
        var grid = new Grid();
        // The star column gives the name all width the time leaves over, so a long name is trimmed
        // with an ellipsis instead of pushing the time off the card.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // Falls back to the numeric sender id when the display name is null or empty.
        var name = string.IsNullOrEmpty(m.sendName) ? m.sendId.ToString() : m.sendName;
        var nameText = new TextBlock
        {
            Text = name,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("BrandBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        };
        Grid.SetColumn(nameText, 0);
        grid.Children.Add(nameText);

        var timeText = new TextBlock
        {
            Text = FormatTime(m.sendTime),
            FontSize = 11,
            Foreground = Res("TextSecondaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(timeText, 1);
        grid.Children.Add(timeText);

        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(grid);
        stack.Children.Add(MessageBody(m));

        return new Border
        {
            Background = Res("BubbleOtherBrush"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12),
            Child = stack,
        };
    }

    private static FrameworkElement MessageBody(ForwardMergedContent.ForwardMessage m)
    {
        // Nested payloads are parsed here only for a one-line label. For example, a user card
        // whose JSON fails to parse yields a null nickname, and TrimEnd removes the space left
        // after the tag. A nested forward shows only its title and is not expanded. Types with no
        // case show their raw content, or a fixed notice when the content is empty.
        return m.type switch
        {
            MessageType.Text => BodyText(m.content ?? ""),
            MessageType.Image => ImageThumb(m.content),
            MessageType.Video => VideoThumb(m.content),
            MessageType.File => FileRow(m.content),
            MessageType.Voice => PlaceholderRow("[语音]"),
            MessageType.Sticker => StickerThumb(m.content),
            MessageType.UserCard =>
                PlaceholderRow(("[个人名片] " + ContentJson.Parse<UserCardContent>(m.content)?.nickName).TrimEnd()),
            MessageType.ForwardMerged =>
                PlaceholderRow(("[聊天记录] " + ContentJson.Parse<ForwardMergedContent>(m.content)?.title).TrimEnd()),
            _ => BodyText(string.IsNullOrEmpty(m.content) ? "[暂不支持该消息类型]" : m.content),
        };
    }

    private static FrameworkElement BodyText(string text)
        => new TextBlock
        {
            Text = text,
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Res("TextPrimaryBrush"),
        };

    private static FrameworkElement PlaceholderRow(string text)
        => new TextBlock
        {
            Text = text,
            FontSize = 14,
            Foreground = Res("TextSecondaryBrush"),
            TextWrapping = TextWrapping.Wrap,
        };

    // ── 图片 ──

    private static FrameworkElement ImageThumb(string? content)
    {
        var img = ContentJson.Parse<ImageContent>(content);
        // Prefers the thumbnail and uses the original URL only when the thumbnail is null or
        // empty. A relative or malformed URL falls through to the text placeholder.
        var url = !string.IsNullOrEmpty(img?.thumbUrl) ? img.thumbUrl : img?.originUrl;
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return PlaceholderRow("[图片]");

        var image = new Microsoft.UI.Xaml.Controls.Image
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            Width = 160,
            Height = 120,
        };
        try
        {
            var bitmap = new BitmapImage();
            // ImageFailed fires later, after the element is already returned, so it can only log.
            // The card then keeps an empty 160×120 frame.
            bitmap.ImageFailed += (_, args) =>
                Console.WriteLine($"[ForwardMergedDetail] image load failed url={url}: {args.ErrorMessage}");
            bitmap.UriSource = uri;
            image.Source = bitmap;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ForwardMergedDetail] image bind failed: {ex}");
            return PlaceholderRow("[图片]");
        }

        // Left alignment keeps the border sized to the fixed image instead of stretching across
        // the card.
        return new Border
        {
            CornerRadius = new CornerRadius(8),
            Child = image,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    // ── 视频 ──

    private static FrameworkElement VideoThumb(string? content)
    {
        var v = ContentJson.Parse<VideoContent>(content);
        // A cover URL is required here. Unlike images, there is no second URL to fall back to.
        if (v == null || string.IsNullOrEmpty(v.coverUrl) ||
            !Uri.TryCreate(v.coverUrl, UriKind.Absolute, out var uri))
            return PlaceholderRow("[视频]");

        var grid = new Grid { Width = 160, Height = 120 };

        var image = new Microsoft.UI.Xaml.Controls.Image
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
        };
        try
        {
            var bitmap = new BitmapImage();
            bitmap.ImageFailed += (_, args) =>
                Console.WriteLine($"[ForwardMergedDetail] video cover failed url={v.coverUrl}: {args.ErrorMessage}");
            bitmap.UriSource = uri;
            image.Source = bitmap;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ForwardMergedDetail] video cover bind failed: {ex}");
        }

        // Added before the icon, so the icon draws over the cover in the same grid cell.
        grid.Children.Add(image);
        // 播放按钮 overlay —— 仅视觉，不给交互（查看历史记录只读）。
        grid.Children.Add(new FontIcon
        {
            Glyph = "\uE768",
            FontSize = 32,
            Foreground = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        return new Border
        {
            CornerRadius = new CornerRadius(8),
            Child = grid,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    // ── 动画表情 ──

    private static FrameworkElement StickerThumb(string? content)
    {
        var s = ContentJson.Parse<StickerContent>(content);
        // Uses thumbUrl only when imageUrl is null. An empty imageUrl is not skipped by this test,
        // so the check below sends it to the placeholder.
        var url = s?.imageUrl ?? s?.thumbUrl;
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return PlaceholderRow("[动画表情]");

        var image = new Microsoft.UI.Xaml.Controls.Image
        {
            Width = 80,
            Height = 80,
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
        };
        try
        {
            var bitmap = new BitmapImage();
            bitmap.ImageFailed += (_, args) =>
                Console.WriteLine($"[ForwardMergedDetail] sticker failed url={url}: {args.ErrorMessage}");
            bitmap.UriSource = uri;
            image.Source = bitmap;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ForwardMergedDetail] sticker bind failed: {ex}");
            return PlaceholderRow("[动画表情]");
        }

        return new Border
        {
            Child = image,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    // ── 文件 ──

    private static FrameworkElement FileRow(string? content)
    {
        var f = ContentJson.Parse<FileContent>(content);

        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(f?.name) ? "文件" : f.name,
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            Foreground = Res("TextPrimaryBrush"),
        });
        // The size line appears only when the payload parsed. An unparsable payload shows just the
        // generic name.
        if (f != null)
        {
            info.Children.Add(new TextBlock
            {
                Text = FileContent.FormatSize(f.size),
                FontSize = 11,
                Foreground = Res("TextSecondaryBrush"),
            });
        }

        // MaxWidth 280 bounds the row so the file name wraps within two lines next to the icon.
        var row = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 10,
            MaxWidth = 280,
        };
        row.Children.Add(new FontIcon
        {
            Glyph = "\uE7C3",
            FontSize = 28,
            Foreground = Res("BrandBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(info);
        return row;
    }

    // ── 工具方法 ──

    private static string FormatTime(long ms)
    {
        // Zero or negative timestamps produce an empty string, so the time column collapses to no
        // text.
        if (ms <= 0) return "";
        // The value is Unix milliseconds, converted to the machine's local time zone. The format
        // has no year, only month, day, hour and minute.
        var dt = DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime;
        return dt.ToString("MM-dd HH:mm");
    }

    /// <summary>
    /// The lookup result is cast straight to Brush, so each key passed in must name a Brush
    /// resource in the application dictionary.
    /// </summary>
    private static Brush Res(string key)
        => (Brush)Microsoft.UI.Xaml.Application.Current.Resources[key];
}
