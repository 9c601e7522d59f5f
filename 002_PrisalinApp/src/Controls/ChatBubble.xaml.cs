/*
 * Renders one chat message as a user control. Every bindable input shares one change callback that
 * calls Rebuild. Rebuild first decides the time separator, then shows either a grey system line
 * (recall, tip or render failure) or a regular row. The row's avatar, alignment, sender name,
 * quote, translation and status ticks depend on the message and IsGroup. The bubble body comes
 * from BuildContent, which picks a builder by message type; each builder parses the JSON content
 * and creates XAML elements in code. Gestures are not acted on here but raised as events for the
 * hosting page, and voice bubbles keep their play icon so the shared voice player's notifications
 * can flip it while the control is loaded.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Prisalin.App.Platform;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;
using System;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI;

namespace Prisalin.App.Controls;

/// <summary>一条聊天消息气泡（文本 / 图片 / 语音 / 卡片 / 系统提示）。</summary>
public sealed partial class ChatBubble : UserControl
{
    /// <summary>
    /// Font-icon glyph strings handed to FontIcon.Glyph by the builders below.
    /// </summary>
    private const string GlyphPausePlayback = "\uE769";
    private const string GlyphPhone = "\uE717";
    private const string GlyphVideo = "\uE714";
    private const string GlyphPicture = "\uEB9F";
    private const string GlyphPlay = "\uE768";
    private const string GlyphMicrophone = "\uE720";
    private const string GlyphDocument = "\uE8A5";
    private const string GlyphContact = "\uE77B";
    private const string GlyphApp = "\uECAA";
    private const string GlyphMoney = "\uE1D7";
    private const string GlyphCheck = "\uE73E";

    /// <summary>
    /// Every rendering input registers the same OnMessageChanged callback, so a change to any one
    /// of them rebuilds the whole bubble from scratch; setting several inputs in a row rebuilds
    /// once per change.
    /// </summary>
    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(UiMessage), typeof(ChatBubble),
            new PropertyMetadata(null, OnMessageChanged));

    /// <summary>
    /// IsGroup switches on the sender-name line and the per-message read count, and makes the
    /// avatar name come from the sender instead of PeerName.
    /// </summary>
    public static readonly DependencyProperty IsGroupProperty =
        DependencyProperty.Register(nameof(IsGroup), typeof(bool), typeof(ChatBubble),
            new PropertyMetadata(false, OnMessageChanged));

    /// <summary>
    /// PeerName is used only as the avatar name in one-to-one chats; an empty value falls back to
    /// the sender's nickname.
    /// </summary>
    public static readonly DependencyProperty PeerNameProperty =
        DependencyProperty.Register(nameof(PeerName), typeof(string), typeof(ChatBubble),
            new PropertyMetadata(null, OnMessageChanged));

    /// <summary>
    /// PeerAvatar is the avatar URL shown for the other side's messages; an empty string is passed
    /// on as null.
    /// </summary>
    public static readonly DependencyProperty PeerAvatarProperty =
        DependencyProperty.Register(nameof(PeerAvatar), typeof(string), typeof(ChatBubble),
            new PropertyMetadata(null, OnMessageChanged));

    /// <summary>
    /// Send time of the message shown above this one, compared against Message.SendTime; the
    /// default 0 means no predecessor, and then a separator is always considered.
    /// </summary>
    public static readonly DependencyProperty PreviousSendTimeProperty =
        DependencyProperty.Register(nameof(PreviousSendTime), typeof(long), typeof(ChatBubble),
            new PropertyMetadata(0L, OnMessageChanged));

    /// <summary>
    /// Shared corner-radius instances that Tail hands to every bubble border, so no new
    /// CornerRadius is built per message.
    /// </summary>
    private static readonly CornerRadius SelfCorner = new(12, 12, 0, 12);
    private static readonly CornerRadius OtherCorner = new(0, 12, 12, 12);

    /// <summary>
    /// Gestures are attached to BubbleHost, so only a press on the bubble body opens the menu or
    /// copies. Loaded and Unloaded manage the subscription to the shared voice player.
    /// </summary>
    public ChatBubble()
    {
        InitializeComponent();
        BubbleHost.RightTapped += OnBubbleRightTapped;
        BubbleHost.Holding += OnBubbleHolding;
        BubbleHost.DoubleTapped += OnBubbleDoubleTapped;
        Loaded += OnBubbleLoaded;
        Unloaded += OnBubbleUnloaded;
    }

    public UiMessage? Message
    {
        get => (UiMessage?)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public bool IsGroup
    {
        get => (bool)GetValue(IsGroupProperty);
        set => SetValue(IsGroupProperty, value);
    }

    public string? PeerName
    {
        get => (string?)GetValue(PeerNameProperty);
        set => SetValue(PeerNameProperty, value);
    }

    public string? PeerAvatar
    {
        get => (string?)GetValue(PeerAvatarProperty);
        set => SetValue(PeerAvatarProperty, value);
    }

    public long PreviousSendTime
    {
        get => (long)GetValue(PreviousSendTimeProperty);
        set => SetValue(PreviousSendTimeProperty, value);
    }

    /// <summary>图片点击，抛原图 URL，交给页面弹查看器。</summary>
    public event EventHandler<string>? ImageTapped;
    /// <summary>语音点击，交给页面（全局播放器）播放远程语音。</summary>
    public event EventHandler<VoicePlayRequest>? VoiceTapped;
    /// <summary>
    /// Carries the bubble element and the pointer position relative to it, so the page can anchor a
    /// context flyout at the press point.
    /// </summary>
    public event EventHandler<MessageContextRequest>? MessageContextRequested;
    /// <summary>
    /// Raised only by a double-tap on a text message with non-empty content.
    /// </summary>
    public event EventHandler<Prisalin.Core.ViewModels.UiMessage>? MessageCopyRequested;
    /// <summary>
    /// The bool argument is true when the tapped call record is a video call and false for a voice
    /// call.
    /// </summary>
    public event EventHandler<bool>? CallbackRequested;

    /// <summary>
    /// Duration is the value parsed from the voice JSON, or 0 when the content did not parse.
    /// </summary>
    public sealed record VoicePlayRequest(long MessageId, string Url, int Duration);

    /// <summary>
    /// Built by both the right-tap and the holding handlers with BubbleHost as Target, so Position
    /// is always relative to the bubble body.
    /// </summary>
    public sealed record MessageContextRequest(UiMessage Message, FrameworkElement Target, Point Position);

    /// <summary>
    /// Skipped in selection mode and for recall or tip messages. Marking the event handled stops it
    /// from reaching parent elements after the page has been asked for a menu.
    /// </summary>
    private void OnBubbleRightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
        if (IsSelectionMode) return;
        if (!TryMenuMessage(out var msg)) return;
        e.Handled = true;
        MessageContextRequested?.Invoke(this, new MessageContextRequest(msg!,
            BubbleHost, e.GetPosition(BubbleHost)));
    }

    // 触屏 / 笔长按唤起菜单（右键菜单的触屏等价），只在长按开始时处理一次。
    private void OnBubbleHolding(object sender, Microsoft.UI.Xaml.Input.HoldingRoutedEventArgs e)
    {
        // Holding is reported in several states for one press, so filtering on Started raises at
        // most one menu request per long press.
        if (e.HoldingState != Microsoft.UI.Input.HoldingState.Started) return;
        if (IsSelectionMode) return;
        if (!TryMenuMessage(out var msg)) return;
        e.Handled = true;
        MessageContextRequested?.Invoke(this, new MessageContextRequest(msg!,
            BubbleHost, e.GetPosition(BubbleHost)));
    }

    // 双击气泡快速复制整条文字消息；仅文本消息。
    private void OnBubbleDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // Ignored in selection mode. Image, voice and other non-text types fall through without
        // marking the event handled.
        if (IsSelectionMode) return;
        var msg = Message;
        if (msg == null || msg.Type != MessageType.Text || string.IsNullOrEmpty(msg.Content)) return;
        e.Handled = true;
        MessageCopyRequested?.Invoke(this, msg);
    }

    /// <summary>
    /// Returns true only for a non-null message that is neither a recall nor a tip. Callers use
    /// msg! after a true result, which is valid because true implies msg is not null.
    /// </summary>
    private bool TryMenuMessage(out UiMessage? msg)
    {
        msg = Message;
        if (msg is null) return false;
        return msg.Type is not (MessageType.Recall or MessageType.TipText); // 撤回 / 系统提示不弹菜单
    }

    /// <summary>多选模式开关（显示 / 隐藏勾选框 + 点击整行触发选中）。</summary>
    public event EventHandler<UiMessage>? SelectionToggleRequested;

    public bool IsSelectionMode
    {
        get => (bool)GetValue(IsSelectionModeProperty);
        set => SetValue(IsSelectionModeProperty, value);
    }

    /// <summary>
    /// This property has its own callback instead of OnMessageChanged, so entering or leaving
    /// selection mode only shows or hides the check box and never rebuilds the bubble.
    /// </summary>
    public static readonly DependencyProperty IsSelectionModeProperty =
        DependencyProperty.Register(nameof(IsSelectionMode), typeof(bool), typeof(ChatBubble),
            new PropertyMetadata(false, OnSelectionModeChanged));

    private static void OnSelectionModeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var bubble = (ChatBubble)d;
        var on = (bool)e.NewValue;
        bubble.SelectCheck.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // Leaving selection mode clears the check, so the next time selection starts every row
        // begins unselected.
        if (!on) bubble.SelectCheck.IsChecked = false;
    }

    /// <summary>
    /// Reads and writes the check box directly. It is not a dependency property, so it cannot be
    /// bound and raises no change callback.
    /// </summary>
    public bool IsSelectedMessage
    {
        get => SelectCheck.IsChecked == true;
        set => SelectCheck.IsChecked = value;
    }

    /// <summary>
    /// A row tap matters only in selection mode. Recall and tip rows are excluded through
    /// TryMenuMessage, so they can never be toggled.
    /// </summary>
    private void OnRowTapped(object sender, Microsoft.UI.Xaml.Input.TappedRoutedEventArgs e)
    {
        if (!IsSelectionMode) return;
        if (!TryMenuMessage(out var msg)) return;
        e.Handled = true;
        SelectionToggleRequested?.Invoke(this, msg!);
    }

    /// <summary>
    /// Removing the handler before adding it means repeated Loaded events still leave exactly one
    /// subscription on the shared player.
    /// </summary>
    private void OnBubbleLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        Prisalin.App.Platform.VoiceMessagePlayer.Shared.PlayingChanged -= OnVoicePlayingChanged;
        Prisalin.App.Platform.VoiceMessagePlayer.Shared.PlayingChanged += OnVoicePlayingChanged;
    }

    /// <summary>
    /// Detaching here keeps the long-lived shared player from holding references to bubbles that
    /// have left the visual tree.
    /// </summary>
    private void OnBubbleUnloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        Prisalin.App.Platform.VoiceMessagePlayer.Shared.PlayingChanged -= OnVoicePlayingChanged;
    }

    // 语音气泡播放键随全局播放状态翻转：气泡不常驻状态，由播放器统一通报。
    private void OnVoicePlayingChanged(object? sender, (long MessageId, bool Playing) e)
    {
        // The field is copied to a local first, so the queued lambda updates the icon that matched
        // at event time even if a rebuild replaces the field meanwhile. Events for other message
        // ids are dropped, and the glyph change is posted through this control's DispatcherQueue;
        // if that queue is null, the update is silently skipped.
        var icon = _voicePlayIcon;
        if (icon is null || e.MessageId != _voicePlayMsgId) return;
        DispatcherQueue?.TryEnqueue(() =>
            icon.Glyph = e.Playing ? GlyphPausePlayback : GlyphPlay);
    }

    /// <summary>合并转发气泡点击，抛出 merged 内容交给页面弹 ForwardMergedViewer 详情弹窗。</summary>
    public event EventHandler<ForwardMergedContent>? ForwardMergedTapped;

    // 语音气泡「播放中」暂停键引用 + 当前气泡对应的 msgId（OnVoicePlayingChanged 按 msgId 命中更新）。
    private FontIcon? _voicePlayIcon;
    /// <summary>
    /// After a rebuild to a non-voice type, this keeps the old id. _voicePlayIcon is reset to null,
    /// though, so OnVoicePlayingChanged returns early and the stale id is never acted on.
    /// </summary>
    private long _voicePlayMsgId;

    // ====== 数据绑定：重建气泡 ======

    private static void OnMessageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ChatBubble)d).Rebuild();
    }

    /// <summary>
    /// Rebuilds everything from the current Message and inputs; all of the control's rendering goes
    /// through this method.
    /// </summary>
    private void Rebuild()
    {
        var msg = Message;
        // A null message collapses the row, the system line and the separator but leaves their old
        // text and content in place.
        if (msg == null)
        {
            RowHost.Visibility = Visibility.Collapsed;
            SystemHost.Visibility = Visibility.Collapsed;
            TimeSeparatorText.Visibility = Visibility.Collapsed;
            return;
        }

        // 间隔 >5 分钟才显示时间分隔条
        if (PreviousSendTime > 0 && msg.SendTime - PreviousSendTime < ChatTimeFormat.SeparatorGapMillis)
        {
            TimeSeparatorText.Visibility = Visibility.Collapsed;
        }
        else
        {
            // The formatter's result decides visibility: an empty string collapses the separator
            // even when the gap calls for one.
            var sep = ChatTimeFormat.Separator(msg.SendTime);
            TimeSeparatorText.Text = sep;
            TimeSeparatorText.Visibility = string.IsNullOrEmpty(sep) ? Visibility.Collapsed : Visibility.Visible;
        }

        // 单条渲染整体包一层 try，出错显示「消息无法显示」占位，杜绝坏条目冻结整屏。
        try
        {
            // Recall and tip messages render outside the bubble and never reach BuildContent.
            // Every other type, including unknown ones, goes through ShowRegular.
            switch (msg.Type)
            {
                case MessageType.Recall: // 撤回：气泡外灰字系统提示
                    ShowSystem(Loc.T("win.chat.msg_recalled"), null);
                    break;
                case MessageType.TipText: // 推送的系统通知：气泡外灰字系统提示
                    ShowSystem(msg.Content, null);
                    break;
                default:
                    ShowRegular(msg);
                    break;
            }
        }
        catch (System.Exception ex)
        {
            // Logs to the console only; ShowSystem then collapses RowHost, so a row that
            // ShowRegular had half-filled before throwing is hidden.
            System.Console.WriteLine($"[ChatBubble] rebuild failed type={msg.Type}: {ex}");
            ShowSystem(Loc.T("win.chat.render_failed"), null);
        }
    }

    /// <summary>
    /// Switches the control to the grey system-line layout. Every call in this control passes a
    /// null glyph, so the icon is collapsed on those paths.
    /// </summary>
    private void ShowSystem(string text, string? glyph)
    {
        RowHost.Visibility = Visibility.Collapsed;
        SystemHost.Visibility = Visibility.Visible;
        SystemText.Text = text;
        if (string.IsNullOrEmpty(glyph))
        {
            SystemIcon.Visibility = Visibility.Collapsed;
        }
        else
        {
            SystemIcon.Glyph = glyph;
            SystemIcon.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Each step sets both the visible and the collapsed state of its element, so nothing from the
    /// message previously shown in this control leaks into the new rendering.
    /// </summary>
    private void ShowRegular(UiMessage msg)
    {
        SystemHost.Visibility = Visibility.Collapsed;
        RowHost.Visibility = Visibility.Visible;

        var isSelf = msg.IsSelf;

        if (isSelf)
        {
            // 自己：头像隐藏，列靠右，左侧留 60px
            PeerAvatarView.Visibility = Visibility.Collapsed;
            ColumnHost.HorizontalAlignment = HorizontalAlignment.Right;
            ColumnHost.Margin = new Thickness(60, 0, 0, 0);
        }
        else
        {
            PeerAvatarView.Visibility = Visibility.Visible;
            PeerAvatarView.Url = string.IsNullOrEmpty(PeerAvatar) ? null : PeerAvatar;
            // The avatar's Name comes from AvatarName: the sender in groups, otherwise PeerName
            // and then the sender's nickname.
            PeerAvatarView.Name = AvatarName(msg);
            ColumnHost.HorizontalAlignment = HorizontalAlignment.Left;
            ColumnHost.Margin = new Thickness(0, 0, 60, 0);
        }

        // The sender-name line appears only for other people's messages in group chats.
        if (IsGroup && !isSelf)
        {
            SenderNameText.Text = SenderName(msg);
            SenderNameText.Visibility = Visibility.Visible;
            SenderNameText.HorizontalAlignment = HorizontalAlignment.Left;
        }
        else
        {
            SenderNameText.Visibility = Visibility.Collapsed;
        }

        // The bubble, quote and translation boxes all share the side alignment, so they line up on
        // the same edge of the column.
        var horizAlign = isSelf ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        BubbleHost.HorizontalAlignment = horizAlign;
        QuoteBorder.HorizontalAlignment = horizAlign;
        TranslationBorder.HorizontalAlignment = horizAlign;

        // 气泡内容（不同 type 自定义）
        _voicePlayIcon = null;
        // Assigning Content replaces the previous body element, so handlers attached by the old
        // builder go away with it.
        BubbleHost.Content = BuildContent(msg, isSelf);

        // 引用
        if (msg.HasQuote && !string.IsNullOrEmpty(msg.QuoteContent))
        {
            QuoteText.Text = msg.QuoteContent;
            QuoteBorder.Visibility = Visibility.Visible;
        }
        else
        {
            QuoteBorder.Visibility = Visibility.Collapsed;
        }

        // 翻译
        if (!string.IsNullOrEmpty(msg.TranslatedContent))
        {
            TranslationText.Text = msg.TranslatedContent;
            TranslationBorder.Visibility = Visibility.Visible;
        }
        else
        {
            TranslationBorder.Visibility = Visibility.Collapsed;
        }

        // 状态行
        TimeText.Text = ChatTimeFormat.BubbleTime(msg.SendTime);
        StatusRow.Visibility = Visibility.Visible;
        StatusRow.HorizontalAlignment = isSelf ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        // 自己的发送进度勾：灰 ✓ 已送达 / 蓝 ✓ 已读；转圈 = 发送中(-1)，红感叹 = 失败(-2)。对方无此行。
        if (isSelf) UpdateStatus(msg);
        else { StatusSpinner.Visibility = Visibility.Collapsed; StatusSpinner.IsActive = false; StatusFailedIcon.Visibility = Visibility.Collapsed; StatusTickIcon.Visibility = Visibility.Collapsed; ReadCountText.Visibility = Visibility.Collapsed; }
    }

    // 自己消息的发送状态行：发送中转圈 / 失败感叹 / 已送达灰勾 / 已读蓝勾；群聊有人已读时在旁显示「N人已读」
    // （Status >= 3 或 ReadedCount > 0 视为已读）。已读人数只在群聊显示。
    private void UpdateStatus(UiMessage msg)
    {
        // Every indicator is reset first, then Sending and Failed return early, so a spinner or a
        // failure mark is never shown together with the tick.
        StatusSpinner.Visibility = Visibility.Collapsed; StatusSpinner.IsActive = false;
        StatusFailedIcon.Visibility = Visibility.Collapsed;
        StatusTickIcon.Visibility = Visibility.Collapsed;
        ReadCountText.Visibility = Visibility.Collapsed;
        if (msg.Status == MessageStatus.Sending) { StatusSpinner.IsActive = true; StatusSpinner.Visibility = Visibility.Visible; return; }
        if (msg.Status == MessageStatus.Failed) { StatusFailedIcon.Visibility = Visibility.Visible; return; }
        // Example: a group message with ReadedCount 2 shows a blue tick plus the localized "2
        // read" text. A one-to-one message with Status Read and ReadedCount 0 shows a blue tick
        // and no count, and a delivered message with count 0 shows the grey tick.
        bool read = msg.Status >= MessageStatus.Read || msg.ReadedCount > 0;
        if (IsGroup && msg.ReadedCount > 0) { ReadCountText.Text = Loc.TF("win.chat.read_count", msg.ReadedCount); ReadCountText.Visibility = Visibility.Visible; }
        StatusTickIcon.Glyph = "\uE73E";
        // The read colour is stored as a Color resource and wrapped in a new brush here, while the
        // unread colour is already a Brush resource.
        StatusTickIcon.Foreground = read ? new SolidColorBrush((Windows.UI.Color)Application.Current.Resources["BlueTick"]) : (Brush)Application.Current.Resources["TextSecondaryBrush"];
        StatusTickIcon.Visibility = Visibility.Visible;
    }

    // ====== 分类型气泡内容 ======

    private FrameworkElement BuildContent(UiMessage msg, bool isSelf)
    {
        // Unknown types fall back to a text bubble of the raw content string. Call records split
        // into voice and video through the last argument.
        return msg.Type switch
        {
            MessageType.Text => TextBubble(msg.Content, isSelf),
            MessageType.Image => ImageBubble(msg),
            MessageType.File => FileBubble(msg, isSelf),
            MessageType.Voice => VoiceBubble(msg, isSelf),
            MessageType.Video => VideoBubble(msg),
            MessageType.UserCard => UserCardBubble(msg, isSelf),
            MessageType.Sticker => StickerBubble(msg),
            MessageType.ForwardMerged => ForwardMergedBubble(msg, isSelf),
            MessageType.UserAppCard => AppCardBubble(msg, isSelf),
            MessageType.UserTransferCard => TransferCardBubble(msg, isSelf),
            MessageType.AppTemplate => AppTemplateBubble(msg, isSelf),
            MessageType.ActRtVoice => CallBubble(msg, isSelf, false),
            MessageType.ActRtVideo => CallBubble(msg, isSelf, true),
            _ => TextBubble(msg.Content, isSelf)
        };
    }

    // 语音 / 视频通话记录：解析摘要决定结局——接听 + 通话时长 / 未接听 / 已拒绝 / 已取消；
    // 未接听用红色强调并描边，点击气泡回拨。
    private enum CallOutcome { Answered, Missed, Canceled, Rejected }

    /// <summary>
    /// Classifies by text in the content. Anything containing the duration marker is treated as
    /// answered, even if cancel or reject words also appear. Content without it is canceled if it
    /// contains the cancel word, then rejected if it contains the reject word, and otherwise
    /// missed. Null or empty content therefore counts as missed.
    /// </summary>
    private FrameworkElement CallBubble(UiMessage msg, bool isSelf, bool isVideo)
    {
        string content = msg.Content ?? "";
        CallOutcome outcome;
        string duration = "";
        int durIdx = content.IndexOf("通话时长", StringComparison.Ordinal);
        if (durIdx >= 0)
        {
            outcome = CallOutcome.Answered;
            // Example: content "通话时长 01:23" yields the duration "01:23". If nothing follows the
            // marker, the whole content is used, so the subtitle is never blank for answered
            // calls.
            duration = content.Substring(durIdx + "通话时长".Length).Trim();
            if (duration.Length == 0) duration = content;
        }
        else if (content.Contains("取消")) outcome = CallOutcome.Canceled;
        else if (content.Contains("拒绝")) outcome = CallOutcome.Rejected;
        else outcome = CallOutcome.Missed;
        // Only a missed call gets the alternate accent and a border; answered, canceled and
        // rejected calls share the other accent.
        bool bad = outcome == CallOutcome.Missed;
        uint accentArgb = bad ? 0xFFEF4444u : 0xFF07C160u;
        var accent = ColorFromArgb(accentArgb);

        string title, subtitle;
        switch (outcome)
        {
            case CallOutcome.Answered: title = isVideo ? Loc.T("call.record_video") : Loc.T("call.record_voice"); break;
            case CallOutcome.Missed: title = isVideo ? Loc.T("call.record_missed_video") : Loc.T("call.record_missed_voice"); break;
            case CallOutcome.Canceled: title = Loc.T("call.record_canceled"); break;
            case CallOutcome.Rejected: title = Loc.T("call.record_rejected"); break;
            default: title = isVideo ? Loc.T("call.record_video") : Loc.T("call.record_voice"); break;
        }
        // Only an answered call with a duration shows it; every other outcome shows the localized
        // tap-to-call-back prompt.
        subtitle = outcome == CallOutcome.Answered && duration.Length > 0 ? duration : Loc.T("call.record_tap_callback");
        var glyph = isVideo ? GlyphVideo : GlyphPhone;

        var icon = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18),
            Background = new SolidColorBrush(ColorFromArgb(accentArgb, 0x26)),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new FontIcon { Glyph = glyph, FontSize = 16, Foreground = new SolidColorBrush(accent) },
        };
        var txt = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        });
        txt.Children.Add(new TextBlock
        {
            Text = subtitle,
            FontSize = 12,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxLines = 1,
        });
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, MinWidth = 180 };
        row.Children.Add(icon);
        row.Children.Add(txt);

        var border = new Border
        {
            Background = BubbleBg(isSelf),
            CornerRadius = Tail(isSelf),
            Padding = new Thickness(12, 10, 12, 10),
            Child = row,
            HorizontalAlignment = isSelf ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            BorderThickness = new Thickness(bad ? 1 : 0),
            BorderBrush = bad ? new SolidColorBrush(ColorFromArgb(0xFFEF4444, 0x40)) : null,
        };
        // The tap handler is attached for every outcome, not just missed calls, and does nothing
        // in selection mode.
        border.Tapped += (_, e) =>
        {
            if (IsSelectionMode) return;
            e.Handled = true;
            CallbackRequested?.Invoke(this, isVideo);
        };
        return border;
    }

    /// <summary>
    /// Splits a packed 0xAARRGGBB value into bytes. Example: 0x80112233 gives A 0x80, R 0x11, G
    /// 0x22, B 0x33, and passing alpha 0x26 replaces only the 0x80.
    /// </summary>
    private static Color ColorFromArgb(uint argb, byte? alpha = null)
        => Color.FromArgb(alpha ?? (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    // 气泡底色：自己 / 对方（与文本气泡一致）。
    private Brush BubbleBg(bool isSelf)
        => (Brush)Application.Current.Resources[isSelf ? "BubbleSelfBrush" : "BubbleOtherBrush"];

    // 尾角方向：自己气泡右下角直角，对方气泡左上角直角。
    private static CornerRadius Tail(bool isSelf) => isSelf ? SelfCorner : OtherCorner;

    // 统一气泡外壳（行内 / 多行卡片内容）。
    private Border WrapBubble(UIElement child, bool isSelf, double padH = 12, double padV = 8)
        => new()
        {
            Background = BubbleBg(isSelf),
            CornerRadius = Tail(isSelf),
            Padding = new Thickness(padH, padV, padH, padV),
            Child = child,
            HorizontalAlignment = isSelf ? HorizontalAlignment.Right : HorizontalAlignment.Left,
        };

    /// <summary>
    /// The cast throws InvalidCastException if the key names a resource that is not a Brush; inside
    /// Rebuild that becomes the render-failed line.
    /// </summary>
    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    private static FontIcon MakeIcon(string glyph, double size, Brush brush) => new()
    {
        Glyph = glyph, FontSize = size, Foreground = brush, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Text that looks like a formula or markdown goes to the WebView2 renderer, still inside the
    /// normal bubble shell; all other text is a plain wrapping TextBlock capped at 420 pixels wide.
    /// </summary>
    private FrameworkElement TextBubble(string text, bool isSelf)
    {
        if (NeedsRichRender(text))
            return WrapBubble(FormulaBubble(text), isSelf);
        var tb = new TextBlock
        {
            Text = text,
            FontSize = 15,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 420,
            Foreground = Res("TextPrimaryBrush"),
        };
        return WrapBubble(tb, isSelf);
    }

    // 检测文本是否含公式 / markdown，决定走 WebView2 渲染还是原生 TextBlock。
    private static bool NeedsRichRender(string? s)
    {
        // Null or empty text is always rendered natively.
        if (string.IsNullOrEmpty(s)) return false;
        // Any single dollar sign triggers rich rendering, so "costs $5" takes the WebView2 path
        // too.
        if (s.Contains('$') || s.Contains("\\(") || s.Contains("\\[") || s.Contains("\\ce") || s.Contains("\\pu")) return true;
        if (s.Contains("**") || s.Contains('`')) return true;
        // Lines are split on newline and trimmed, so a trailing carriage return or leading indent
        // does not hide a list marker.
        foreach (var line in s.Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith("- ") || t.StartsWith("* ") || t.StartsWith("# ") || t.StartsWith("> ")) return true;
            // A line only needs a leading digit and a ". " anywhere, so "3 apples. 2 pears" also
            // counts as rich.
            if (t.Length > 0 && char.IsDigit(t[0]) && t.Contains(". ")) return true;
        }
        return false;
    }

    // 富文本气泡：本地公式页渲染，页面回报内容高度（"H:<px>"）后撑开 WebView2。
    private FrameworkElement FormulaBubble(string text)
    {
        // Starts 420 wide and 24 high; the page's height report later replaces the height.
        // Initialization runs without being awaited, so the element is returned before any content
        // exists.
        var web = new WebView2
        {
            Width = 420,
            Height = 24,
            DefaultBackgroundColor = Microsoft.UI.Colors.Transparent,
        };
        _ = InitFormulaAsync(web, text);
        return web;
    }

    private async Task InitFormulaAsync(WebView2 web, string text)
    {
        try
        {
            // CoreWebView2 is available only after this completes. Any failure during setup is
            // swallowed, leaving an empty 24-pixel-high box.
            await web.EnsureCoreWebView2Async();
            var core = web.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsZoomControlEnabled = false;
            core.WebMessageReceived += (_, e) =>
            {
                try
                {
                    var message = e.TryGetWebMessageAsString();
                    // Example: the message "H:57.5" sets the height to 57.5. The invariant culture
                    // keeps the decimal point valid in every locale, values under 1 are clamped to
                    // 1, and malformed messages are ignored.
                    if (message != null && message.StartsWith("H:") && double.TryParse(message.Substring(2), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var height))
                        web.Height = Math.Max(1, height);
                }
                catch (System.Exception)
                {
                }
            };
            core.NavigationCompleted += async (_, _) =>
            {
                // The text is sent as Base64 of its UTF-8 bytes, so quotes, backslashes and
                // newlines in the message cannot break the script's string literal. The dark text
                // colour and size 15 are passed to the page's render function.
                var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
                await core.ExecuteScriptAsync("render('" + encoded + "','#111111',15)");
            };
            // The virtual host maps to the app's bundled Assets/formula folder, so formula.html
            // and its resources load from disk under an https address. The mapping is set before
            // Navigate so the first request resolves.
            var folder = Path.Combine(AppContext.BaseDirectory, "Assets", "formula");
            core.SetVirtualHostNameToFolderMapping("formula.prisalin", folder, CoreWebView2HostResourceAccessKind.Allow);
            core.Navigate("https://formula.prisalin/formula.html");
        }
        catch (System.Exception)
        {
        }
    }

    private FrameworkElement ImageBubble(UiMessage msg)
    {
        var img = ContentJson.Parse<ImageContent>(msg.Content);
        if (img == null) return ImagePlaceholder();

        // Each URL falls back to the other. Example: if only originUrl is set, it serves as both
        // the thumbnail and the viewer image.
        var thumbU = !string.IsNullOrEmpty(img.thumbUrl) ? img.thumbUrl : img.originUrl;
        var originU = !string.IsNullOrEmpty(img.originUrl) ? img.originUrl : img.thumbUrl;
        // A missing or non-absolute thumbnail URL shows the placeholder. A load failure after
        // binding is only logged and leaves the image empty rather than switching to the
        // placeholder.
        if (string.IsNullOrEmpty(thumbU) || !Uri.TryCreate(thumbU, UriKind.Absolute, out var thumbUri))
            return ImagePlaceholder();

        var image = new Image
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            MaxWidth = 240,
            MaxHeight = 200,
        };
        try
        {
            var bitmap = new BitmapImage();
            bitmap.ImageFailed += (_, args) =>
                System.Console.WriteLine($"[ChatBubble] image load failed url={thumbU}: {args.ErrorMessage}");
            bitmap.UriSource = thumbUri;
            image.Source = bitmap;
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[ChatBubble] image bind failed: {ex}");
            return ImagePlaceholder();
        }

        var bubble = new Border
        {
            CornerRadius = new CornerRadius(12),
            Child = image,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // With no usable original URL, the image is shown but tapping it does nothing. The tap
        // does not mark the event handled.
        if (!string.IsNullOrEmpty(originU))
            bubble.Tapped += (_, _) => { if (!IsSelectionMode) ImageTapped?.Invoke(this, originU); };
        return bubble;
    }

    private Border ImagePlaceholder() => new()
    {
        Width = 160,
        Height = 120,
        CornerRadius = new CornerRadius(12),
        Background = Res("DividerBrush"),
        Child = MakeIcon(GlyphPicture, 24, Res("TextSecondaryBrush")),
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>
    /// A null parse still draws a bubble showing 0 but attaches no tap handler, since the request
    /// needs a URL.
    /// </summary>
    private FrameworkElement VoiceBubble(UiMessage msg, bool isSelf)
    {
        var voice = ContentJson.Parse<VoiceContent>(msg.Content);
        var duration = voice?.duration ?? 0;
        // 播放键随播放状态翻转（OnVoicePlayingChanged 按 _voicePlayMsgId 命中刷新）。
        var playGlyph = msg.Id != 0 &&
                         VoiceMessagePlayer.Shared.PlayingId == msg.Id
            ? GlyphPausePlayback
            : GlyphPlay;
        var play = MakeIcon(playGlyph, 12, Res("TextPrimaryBrush"));
        // These two fields are what OnVoicePlayingChanged matches against; they are set only by
        // this builder.
        _voicePlayIcon = play;
        _voicePlayMsgId = msg.Id;
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            MinWidth = 70,
        };
        row.Children.Add(play);
        row.Children.Add(MakeIcon(GlyphMicrophone, 13, Res("TextPrimaryBrush")));
        // The duration is printed as the number followed by a double-quote sign, for example 7
        // becomes 7".
        row.Children.Add(new TextBlock
        {
            Text = $"{duration}\"",
            FontSize = 13,
            Foreground = Res("TextPrimaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var bubble = WrapBubble(row, isSelf);
        // 点击交给页面播放远程语音。
        if (voice != null && !string.IsNullOrEmpty(voice.url))
        {
            var req = new VoicePlayRequest(msg.Id, voice.url, duration);
            bubble.Tapped += (_, _) => { if (!IsSelectionMode) VoiceTapped?.Invoke(this, req); };
        }
        return bubble;
    }

    // 视频（Type 4）：封面图（无封面则半透明黑底）+ 居中播放图标。
    private FrameworkElement VideoBubble(UiMessage msg)
    {
        var vc = ContentJson.Parse<VideoContent>(msg.Content);
        var grid = new Grid { Width = 200, Height = 140 };
        if (vc != null && !string.IsNullOrEmpty(vc.coverUrl) &&
            Uri.TryCreate(vc.coverUrl, UriKind.Absolute, out var coverUri))
        {
            var cover = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
            try
            {
                var bmp = new BitmapImage();
                bmp.ImageFailed += (_, args) =>
                    System.Console.WriteLine($"[ChatBubble] video cover failed url={vc.coverUrl}: {args.ErrorMessage}");
                bmp.UriSource = coverUri;
                cover.Source = bmp;
            }
            catch (System.Exception ex)
            {
                System.Console.WriteLine($"[ChatBubble] video cover bind failed: {ex}");
            }
            grid.Children.Add(cover);
        }
        else
        {
            // With no cover, or a cover URL that is not absolute, the grid gets a dark translucent
            // background instead of an image.
            grid.Background = new SolidColorBrush(Color.FromArgb(0xB3, 0x00, 0x00, 0x00)); // #000 @ 0.7
        }
        var play = new FontIcon
        {
            Glyph = GlyphPlay,
            FontSize = 40,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        grid.Children.Add(play);
        return new Border
        {
            CornerRadius = new CornerRadius(12),
            Child = grid,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    private FrameworkElement StickerBubble(UiMessage msg)
    {
        StickerContent? st = ContentJson.Parse<StickerContent>(msg.Content);
        // 内置贴图命中 → 本地动画资源直接渲染。
        var localAsset = Prisalin.Core.Network.Models.BuiltinStickers.LocalAssetPath(st?.id);
        if (!string.IsNullOrEmpty(localAsset))
        {
            var sticker = new LocalAnimatedWebP { Side = 80, AssetPath = localAsset };
            return new Border { Child = sticker, HorizontalAlignment = HorizontalAlignment.Left };
        }
        // 远程贴图有 imageUrl / thumbUrl 时用原生 Image 展示；都没有则显示占位表情。
        var remoteUrl = st?.imageUrl ?? st?.thumbUrl;
        if (!string.IsNullOrEmpty(remoteUrl) && Uri.TryCreate(remoteUrl, UriKind.Absolute, out var remoteUri))
        {
            var img = new Image { Width = 80, Height = 80, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
            try
            {
                var bmp = new BitmapImage();
                bmp.ImageFailed += (_, args) => System.Console.WriteLine($"[ChatBubble] sticker failed url={remoteUrl}: {args.ErrorMessage}");
                bmp.UriSource = remoteUri;
                img.Source = bmp;
            }
            catch (System.Exception ex) { System.Console.WriteLine($"[ChatBubble] sticker bind failed: {ex}"); }
            return new Border { Child = img, HorizontalAlignment = HorizontalAlignment.Left };
        }
        return new TextBlock
        {
            Text = "🎭",
            FontSize = 48,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
    }

    /// <summary>
    /// A null parse still renders with the default title and a count of 0, but attaches no tap
    /// handler, so nothing opens.
    /// </summary>
    private FrameworkElement ForwardMergedBubble(UiMessage msg, bool isSelf)
    {
        var data = ContentJson.Parse<ForwardMergedContent>(msg.Content);
        var panel = new StackPanel { Spacing = 6, MaxWidth = 240 };

        // 标题（缺省为「聊天记录」）
        var titleText = string.IsNullOrEmpty(data?.title) ? Loc.T("chat.chat_history") : data!.title!;
        panel.Children.Add(new TextBlock
        {
            Text = titleText,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Res("TextPrimaryBrush"),
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        panel.Children.Add(new Border { Height = 1, Background = Res("DividerBrush") });

        // 最多 3 条预览
        var items = data?.messages ?? new System.Collections.Generic.List<ForwardMergedContent.ForwardMessage>();
        // Only the first three messages are previewed, while the footer count uses the full list
        // length.
        foreach (var m in items.Take(3))
        {
            // Falls back to the numeric sender id when the forwarded entry carries no name.
            var senderName = !string.IsNullOrEmpty(m.sendName) ? m.sendName : m.sendId.ToString();
            panel.Children.Add(new TextBlock
            {
                Text = $"{senderName}: {ForwardPreviewText(m)}",
                FontSize = 12,
                MaxLines = 1,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Res("TextSecondaryBrush"),
            });
        }

        panel.Children.Add(new Border { Height = 1, Background = Res("DividerBrush") });
        panel.Children.Add(new TextBlock
        {
            Text = Loc.TF("win.chat.merged_msg_count", items.Count),
            FontSize = 11,
            Foreground = Res("TextSecondaryBrush"),
        });

        var bubble = WrapBubble(panel, isSelf, 10, 10);
        if (data != null)
        {
            bubble.Tapped += (_, e) =>
            {
                if (IsSelectionMode) return;
                e.Handled = true;
                ForwardMergedTapped?.Invoke(this, data);
            };
        }
        return bubble;
    }

    /// <summary>
    /// Text previews are cut to 20 characters; other known types show a localized label, and
    /// anything else shows the unsupported label.
    /// </summary>
    private static string ForwardPreviewText(ForwardMergedContent.ForwardMessage m) =>
        m.type switch
        {
            MessageType.Text => Truncate(m.content ?? "", 20),
            MessageType.Image => Loc.T("chat.preview_image"),
            MessageType.Video => Loc.T("chat.preview_video"),
            MessageType.Voice => Loc.T("chat.preview_voice"),
            MessageType.File => Loc.T("chat.preview_file"),
            MessageType.UserCard => Loc.T("chat.preview_card"),
            MessageType.Sticker => Loc.T("chat.preview_sticker"),
            MessageType.ForwardMerged => Loc.T("chat.preview_chat_record"),
            _ => Loc.T("win.chat.preview_unsupported")
        };

    /// <summary>
    /// Shows the name and formatted size when the content parses, otherwise a generic attachment
    /// label. No tap handler is attached.
    /// </summary>
    private FrameworkElement FileBubble(UiMessage msg, bool isSelf)
    {
        var file = ContentJson.Parse<FileContent>(msg.Content);

        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        if (file != null)
        {
            info.Children.Add(new TextBlock
            {
                Text = file.name,
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                MaxLines = 2,
                TextWrapping = TextWrapping.Wrap,
                Foreground = Res("TextPrimaryBrush"),
            });
            info.Children.Add(new TextBlock
            {
                Text = FileContent.FormatSize(file.size),
                FontSize = 11,
                Foreground = Res("TextSecondaryBrush"),
            });
        }
        else
        {
            info.Children.Add(new TextBlock
            {
                Text = Loc.T("chat.attach_file"),
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                Foreground = Res("TextPrimaryBrush"),
            });
        }

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, MaxWidth = 240 };
        row.Children.Add(MakeIcon(GlyphDocument, 28, Res("BrandBrush")));
        row.Children.Add(info);
        return WrapBubble(row, isSelf, 12, 12);
    }

    private FrameworkElement UserCardBubble(UiMessage msg, bool isSelf)
    {
        var card = ContentJson.Parse<UserCardContent>(msg.Content);
        var name = card?.nickName;
        // Without a nickname, the name falls back to the first 30 characters of the raw content;
        // Truncate returns shorter strings unchanged.
        if (string.IsNullOrEmpty(name)) name = Truncate(msg.Content, 30);

        var avatar = new AvatarView
        {
            Size = 52,
            Url = string.IsNullOrEmpty(card?.headImage) ? null : card!.headImage,
            Name = name,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var txt = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(new TextBlock
        {
            Text = name!,
            FontSize = 16,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Res("TextPrimaryBrush"),
        });
        txt.Children.Add(new TextBlock
        {
            Text = Loc.T("chat.card_title"),
            FontSize = 12,
            Foreground = Res("TextSecondaryBrush"),
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, MaxWidth = 260 };
        row.Children.Add(avatar);
        row.Children.Add(txt);
        return WrapBubble(row, isSelf, 14, 12);
    }

    private FrameworkElement AppCardBubble(UiMessage msg, bool isSelf)
    {
        var tileBrush = Res("BrandBrush");
        // The cast requires BrandBrush to be a SolidColorBrush. The tile background is a new brush
        // of that colour at 15 percent opacity, so the shared resource is not modified.
        var tileBg = new SolidColorBrush(((SolidColorBrush)tileBrush).Color) { Opacity = 0.15 };
        var tile = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(6),
            Background = tileBg,
            Child = MakeIcon(GlyphApp, 18, tileBrush),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var txt = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(new TextBlock
        {
            Text = Loc.T("chat.app_card_label"),
            FontSize = 11,
            Foreground = Res("TextSecondaryBrush"),
        });
        var payload = ContentJson.Parse<AppVo>(msg.Content);
        // Without an app name, the label falls back to the first 30 characters of the raw content.
        var appName = string.IsNullOrEmpty(payload?.appName) ? Truncate(msg.Content, 30) : payload.appName;
        txt.Children.Add(new TextBlock
        {
            Text = appName,
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            MaxLines = 1,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Res("TextPrimaryBrush"),
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, MaxWidth = 200 };
        row.Children.Add(tile);
        row.Children.Add(txt);
        return WrapBubble(row, isSelf, 10, 10);
    }

    private FrameworkElement AppTemplateBubble(UiMessage msg, bool isSelf)
    {
        var t = ContentJson.Parse<AppTemplateContent>(msg.Content);
        // Content without a title is shown as a plain text bubble of the raw string, which may
        // itself take the rich-render path.
        if (t == null || string.IsNullOrEmpty(t.title))
            return TextBubble(msg.Content, isSelf);

        var panel = new StackPanel { Spacing = 6, MaxWidth = 260 };
        panel.Children.Add(new TextBlock
        {
            Text = t.title!,
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Res("TextPrimaryBrush"),
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        if (!string.IsNullOrEmpty(t.subtitle))
        {
            panel.Children.Add(new TextBlock
            {
                Text = t.subtitle!,
                FontSize = 13,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                Foreground = Res("BrandBrush"),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        // Each item becomes a label and value row; null labels or values show as empty text.
        foreach (var item in t.items ?? new System.Collections.Generic.List<AppTemplateContent.Item>())
        {
            var r = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            r.Children.Add(new TextBlock { Text = item.label ?? "", FontSize = 12, Foreground = Res("TextSecondaryBrush") });
            r.Children.Add(new TextBlock { Text = item.value ?? "", FontSize = 12, Foreground = Res("TextPrimaryBrush"), MaxLines = 1, TextTrimming = TextTrimming.CharacterEllipsis });
            panel.Children.Add(r);
        }
        panel.Children.Add(new Border { Height = 1, Background = Res("DividerBrush") });
        panel.Children.Add(new TextBlock
        {
            Text = string.IsNullOrEmpty(t.action?.label) ? Loc.T("chat.card_view") : t.action!.label,
            FontSize = 12,
            Foreground = Res("BrandBrush"),
        });

        var bubble = WrapBubble(panel, isSelf, 12, 10);
        var actUrl = t.action?.url;
        if (!string.IsNullOrEmpty(actUrl))
        {
            // 只开 http(s) url，拒绝 javascript:/data: 等危险协议
            if (actUrl.StartsWith("http://") || actUrl.StartsWith("https://"))
            {
                bubble.Tapped += (_, e) =>
                {
                    if (IsSelectionMode) return;
                    e.Handled = true;
                    // The launch is not awaited, so only exceptions thrown synchronously, such as
                    // a malformed URI, reach the log.
                    try { _ = Windows.System.Launcher.LaunchUriAsync(new Uri(actUrl)); }
                    catch (System.Exception ex) { System.Console.WriteLine("[ChatBubble] open template url failed: " + ex.Message); }
                };
            }
        }
        return bubble;
    }

    private FrameworkElement TransferCardBubble(UiMessage msg, bool isSelf)
    {
        var t = ContentJson.Parse<TransferCardContent>(msg.Content);
        var icon = MakeIcon(GlyphMoney, 16, new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xF5, 0x9E, 0x0B)));

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        header.Children.Add(icon);
        header.Children.Add(new TextBlock
        {
            Text = Loc.T("transfer.title"),
            FontSize = 13,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = Res("TextPrimaryBrush"),
            VerticalAlignment = VerticalAlignment.Center,
        });

        // Example: a parsed card with remark "rent" shows the formatted amount, two spaces, then
        // "rent". Unparsed content shows at most 50 characters of the raw string.
        var amountText = t != null
            ? t.FormattedAmount + (string.IsNullOrEmpty(t.remark) ? "" : "  " + t.remark)
            : Truncate(msg.Content, 50);

        var inner = new StackPanel { Spacing = 4, MaxWidth = 200 };
        inner.Children.Add(header);
        inner.Children.Add(new TextBlock
        {
            Text = amountText,
            FontSize = 12,
            MaxLines = 2,
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Foreground = Res("TextSecondaryBrush"),
        });

        return WrapBubble(inner, isSelf, 10, 10);
    }

    /// <summary>
    /// Maps call text to fixed labels: the cancel wording is checked before the reject wording, and
    /// anything else gets the bare voice or video label.
    /// </summary>
    private static string CallLabel(string content, bool audio)
    {
        if (content.Contains("已取消")) return audio ? "语音通话（已取消）" : "视频通话（已取消）";
        if (content.Contains("已拒绝")) return audio ? "语音通话（已拒绝）" : "视频通话（已拒绝）";
        return audio ? "语音通话" : "视频通话";
    }

    /// <summary>
    /// Falls back to the localized unknown-sender text when the nickname is null or empty.
    /// </summary>
    private static string SenderName(UiMessage msg) =>
        !string.IsNullOrEmpty(msg.SendNickName) ? msg.SendNickName! : Loc.T("chat.unknown_sender");
    // 群聊取发送者昵称，1v1 优先用 peer 的名称，之后回落到发送者昵称。
    private string AvatarName(UiMessage msg)
    {
        if (IsGroup) return SenderName(msg);
        if (!string.IsNullOrEmpty(PeerName)) return PeerName!;
        return SenderName(msg);
    }
    /// <summary>
    /// Example: ("abcdef", 3) returns "abc". Strings at or under the limit are returned unchanged,
    /// and null stays null.
    /// </summary>
    private static string Truncate(string? s, int max) =>
        !string.IsNullOrEmpty(s) && s.Length > max ? s[..max] : s!;
}
