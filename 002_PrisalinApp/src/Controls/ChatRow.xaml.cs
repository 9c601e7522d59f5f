/*
 * Renders one chat-list row from the ChatListItem bound to Item, re-rendering on every change
 * through OnItemChanged and Render. Render fills the name, a preview of the last message, a
 * relative time, the unread badge, the mute icon and the pinned tint, then draws the avatar. With
 * no absolute avatar URL, a group session (type 1) shows a cached grid image at once and starts an
 * async load. That load only applies if the row still shows the same group. Any exception during
 * rendering is logged and swallowed, so one bad item does not break the list.
 */
using System;
using Prisalin.App.Controls.GroupAvatar;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace Prisalin.App.Controls;

/// <summary>
/// 消息列表每行的可视化控件。把昨天 / 今天的时间显示、未读徽章、不打扰静音、
/// 置顶浅色背景都集中在这里，外部只负责绑定 Item 属性即可。
/// </summary>
public sealed partial class ChatRow : UserControl
{
    // Soft avatar palette.
    private static readonly Color[] AvatarPalette =
    {
        Color.FromArgb(0xFF, 0x12, 0x8C, 0x7E),
        Color.FromArgb(0xFF, 0x07, 0x5E, 0x54),
        Color.FromArgb(0xFF, 0x25, 0xD3, 0x66),
        Color.FromArgb(0xFF, 0x34, 0xB7, 0xF1),
        Color.FromArgb(0xFF, 0xFF, 0x6F, 0x61),
        Color.FromArgb(0xFF, 0xBF, 0x55, 0xEC),
        Color.FromArgb(0xFF, 0xF5, 0x9E, 0x0B),
        Color.FromArgb(0xFF, 0x63, 0x66, 0xF1),
    };

    /// <summary>
    /// The OnItemChanged callback makes every new Item value re-render the row, including being set
    /// back to null.
    /// </summary>
    public static readonly DependencyProperty ItemProperty =
        DependencyProperty.Register(
            nameof(Item),
            typeof(ChatListItem),
            typeof(ChatRow),
            new PropertyMetadata(null, OnItemChanged));

    public ChatListItem? Item
    {
        get => (ChatListItem?)GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }

    public ChatRow()
    {
        InitializeComponent();
    }

    private static void OnItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var row = (ChatRow)d;
        row.Render(e.NewValue as ChatListItem);
    }

    private void Render(ChatListItem? item)
    {
        try
        {
            // A null item blanks the text, badge, mute icon and tint, then returns before the
            // avatar code runs.
            if (item is null)
            {
                NameText.Text = "";
                PreviewText.Text = "";
                TimeText.Text = "";
                UnreadBadge.Visibility = Visibility.Collapsed;
                DndIcon.Visibility = Visibility.Collapsed;
                RootBorder.Background = new SolidColorBrush(Colors.Transparent);
                return;
            }

            NameText.Text = item.DisplayName;
            PreviewText.Text = PreviewTextFor(item.Session);
            TimeText.Text = TimeTextFor(item.Session.lastSendTime);
            DndIcon.Visibility = item.IsDnd ? Visibility.Visible : Visibility.Collapsed;

            // Unread badge + time colour shifts.
            var unread = item.Session.unreadCount;
            // Counts above 99 are capped, so 150 shows "99+" and 5 shows "5". The time text also
            // switches to the brand colour while there are unread messages.
            if (unread > 0)
            {
                UnreadText.Text = unread > 99 ? "99+" : unread.ToString();
                UnreadBadge.Visibility = Visibility.Visible;
                TimeText.Foreground = (Brush)Application.Current.Resources["BrandBrush"];
            }
            else
            {
                UnreadBadge.Visibility = Visibility.Collapsed;
                TimeText.Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"];
            }

            // Background: top-pinned rows get a soft grey tint.
            RootBorder.Background = item.IsTop
                ? new SolidColorBrush(Color.FromArgb(0x0A, 0x00, 0x00, 0x00))
                : new SolidColorBrush(Colors.Transparent);

            RenderAvatar(item);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatRow] render error: {ex}");
        }
    }

    private void RenderAvatar(ChatListItem item)
    {
        var url = item.AvatarUrl;
        var name = item.DisplayName;
        // The initial and palette colour are set on every render, whatever happens with the image
        // below.
        AvatarInitial.Text = InitialFor(name);
        AvatarFallback.Background = new SolidColorBrush(AvatarColorFor(name));

        // A relative or malformed URL counts as missing and falls to the else branch. There the
        // image is cleared first, so a row reused for another chat cannot keep the previous
        // picture.
        if (!string.IsNullOrEmpty(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            AvatarImageBrush.ImageSource = new BitmapImage(uri);
        }
        else
        {
            AvatarImageBrush.ImageSource = null;
            // Even on a cache hit, the async load still runs and may replace the peeked image once
            // it completes.
            if (item.Session.type == 1)
            {
                var gid = item.Session.peerId;
                // Fast path: synchronous cache peek.
                var sync = GroupAvatarService.Shared.Peek(gid);
                if (sync is not null) AvatarImageBrush.ImageSource = sync;
                _ = LoadGroupGridAsync(gid);
            }
        }
    }

    /// <summary>
    /// 异步加载群头像，
    /// 落地后只有当 Item 还指向同一 groupId 时才刷。
    /// </summary>
    private async System.Threading.Tasks.Task LoadGroupGridAsync(long groupId)
    {
        var img = await GroupAvatarService.Shared.LoadAsync(groupId);
        if (img is null) return;
        // Item can change while LoadAsync is awaited. These checks stop a late result from
        // painting another chat's avatar, or from overriding a server-provided URL.
        if (Item?.Session.peerId != groupId) return;
        if (Item?.Session.type != 1) return;
        if (!string.IsNullOrEmpty(Item?.AvatarUrl)) return; // 服务端给了 avatar url，跳过合成

        AvatarImageBrush.ImageSource = img;
    }

    private static string PreviewTextFor(ChatSessionRecord s)
    {
        switch (s.lastMessageType)
        {
            case MessageType.Image: return "[图片]";
            case MessageType.File: return "[文件]";
            case MessageType.Voice: return "[语音]";
            case MessageType.Video: return "[视频]";
            case MessageType.UserCard: return "[名片]";
            case MessageType.Sticker: return "[表情]";
            case MessageType.ForwardMerged: return "[聊天记录]";
            case MessageType.UserAppCard: return "[应用]";
            case MessageType.UserTransferCard: return "[转账]";
            case MessageType.ActRtVoice: return "[语音通话]";
            case MessageType.ActRtVideo: return "[视频通话]";
            default:
                // A null lastContent becomes an empty preview. A body wrapped in braces is shown
                // as a generic tag instead of raw JSON.
                var body = s.lastContent ?? "";
                // AppMessage JSON edge-case
                if (body.StartsWith("{") && body.EndsWith("}")) return "[消息]";
                return body;
        }
    }

    private static string TimeTextFor(long lastSendTimeMillis)
    {
        // A zero or negative timestamp means no time is shown.
        if (lastSendTimeMillis <= 0) return "";

        var d = DateTimeOffset.FromUnixTimeMilliseconds(lastSendTimeMillis).LocalDateTime;
        var now = DateTime.Now;

        // 今天 -> HH:mm
        if (d.Date == now.Date) return d.ToString("HH:mm");
        // 昨天 -> 昨天
        if (d.Date == now.Date.AddDays(-1)) return "昨天";
        // 本周 -> 周几
        if (IsSameWeek(d, now)) return WeekdayCn(d.DayOfWeek);
        // 更早 -> MM/dd
        return d.ToString("MM/dd");
    }

    private static bool IsSameWeek(DateTime a, DateTime b)
    {
        var startOfWeekA = StartOfWeek(a);
        var startOfWeekB = StartOfWeek(b);
        return startOfWeekA == startOfWeekB;
    }

    /// <summary>
    /// Weeks start on Monday. DayOfWeek has Sunday = 0, so a Sunday gives (7 + (0 - 1)) % 7 = 6 and
    /// steps back to the previous Monday. A Wednesday gives 2. Two dates share a week when these
    /// Mondays match.
    /// </summary>
    private static DateTime StartOfWeek(DateTime d)
    {
        // 周一为周的开始
        int diff = (7 + (d.DayOfWeek - DayOfWeek.Monday)) % 7;
        return d.Date.AddDays(-diff);
    }

    private static string WeekdayCn(DayOfWeek d) => d switch
    {
        DayOfWeek.Monday => "周一",
        DayOfWeek.Tuesday => "周二",
        DayOfWeek.Wednesday => "周三",
        DayOfWeek.Thursday => "周四",
        DayOfWeek.Friday => "周五",
        DayOfWeek.Saturday => "周六",
        DayOfWeek.Sunday => "周日",
        _ => "",
    };

    private static string InitialFor(string name)
    {
        // A null or whitespace-only name yields an empty initial. Otherwise the first character is
        // upper-cased with invariant culture.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0) return "";
        return trimmed.Substring(0, 1).ToUpperInvariant();
    }

    private static Color AvatarColorFor(string name)
    {
        // The colour depends only on the trimmed name, so the same name always gets the same
        // colour. For example, "Ab" sums to 65 + 98 = 163, and 163 % 8 = 3 picks the fourth entry.
        // An empty name uses the first entry.
        var trimmed = (name ?? "").Trim();
        if (trimmed.Length == 0) return AvatarPalette[0];
        long sum = 0;
        foreach (var ch in trimmed) sum += ch;
        int index = (int)(Math.Abs(sum) % AvatarPalette.Length);
        return AvatarPalette[index];
    }
}
