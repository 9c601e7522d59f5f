/*
 * Hosts one chat conversation: Bind creates a ChatViewModel for a route key, subscribes to its
 * property, collection and selection events, and mirrors them into the loading/error/list states,
 * header, quote bar, selection bar and more menu. Input-bar events, bubble callbacks, menus, file
 * pickers and drag-drop become view-model calls, with confirmation, forward-target, app and
 * transfer dialogs built in code. Bind must come before the view model starts: OnLoaded starts it,
 * Bind starts it directly when the page is already loaded, and OnUnloaded unsubscribes and stops
 * it. Auto-scroll to the bottom is paused while older pages load at the top. Most handler
 * exceptions are caught and written to the console.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Prisalin.App.Controls;
using Prisalin.Core.Ai;
using Prisalin.App.Platform;
using Prisalin.Core.Data;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Prisalin.App.Views.Chat;

/// <summary>
/// 会话详情（对齐 Electron ChatPage）。三态 加载/错误/消息 + 输入栏 + 贴纸/附件 + 多选 + 切会话。
/// </summary>
public sealed partial class ChatPage : Page
{
    // ★ 图片/视频/文件判定（对齐 Electron _routeSend / sanitizeFileName 的扩展集）
    private static readonly string[] ImageExts = { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" };
    /// <summary>
    /// Used with ImageExts both as picker filters and by SendByKindAsync to route dropped files.
    /// The comparison is against a lowercased extension, so ".MP4" matches, while an extension in
    /// neither list is sent as a plain file message.
    /// </summary>
    private static readonly string[] VideoExts = { ".mp4", ".mov", ".m4v", ".avi", ".mkv" };

    // 视口距顶不超过该值时翻更早一页
    private const double AutoLoadOffsetThreshold = 8;

    /// <summary>
    /// True while this page's handlers are attached to the current ViewModel. Bind and OnUnloaded
    /// check it so the detach-and-Stop happens once, and OnLoaded uses it to spot a page that was
    /// unloaded and needs rebinding.
    /// </summary>
    private bool _wired;
    /// <summary>
    /// Set only after a ScrollViewer was actually found, so a Loaded that runs before the list
    /// template exists retries on the next Loaded; it is never reset, so the ViewChanged
    /// subscription is made at most once per page.
    /// </summary>
    private bool _scrollHooked;
    /// <summary>
    /// True only while LoadMoreAsync runs, so messages inserted at the top by paging do not trigger
    /// OnMessagesChanged's jump to the bottom.
    /// </summary>
    private bool _suppressAutoScroll;
    /// <summary>
    /// One-shot guard for the assistant registry load; it is not reset by Bind, so the load is
    /// attempted at most once per page instance.
    /// </summary>
    private bool _assistantEnsureTried;
    /// <summary>
    /// Kind string from AiAssistantRegistry for the current private peer, or null when the peer is
    /// a group or not an assistant; OnOpenAssistantSettings passes it to the host.
    /// </summary>
    private string? _assistantKind;
    /// <summary>
    /// Created on first use and reused for every later copy tip.
    /// </summary>
    private DispatcherTimer? _copiedTipTimer;
    /// <summary>
    /// Created on first ScrollToBottom and reused; its Tick re-scrolls until _scrollTries reaches
    /// 8.
    /// </summary>
    private DispatcherTimer? _scrollTimer;
    /// <summary>
    /// Ticks since the last ScrollToBottom call; reset to 0 on each call, so a new call restarts
    /// the full run of retries.
    /// </summary>
    private int _scrollTries;

    // 返回上一级（DetailHost 会话/用户/群/创建 → 列表）。由 MainWindow 注入（同 SettingsPage.OnClose 模式）。
    public Action? OnClose { get; set; }

    // 头像/标题点击 → 用户/群详情（MainWindow 注入），对齐 Electron ChatPage.handleHeaderClick
    public Action<long>? OnShowUserDetail { get; set; }
    /// <summary>
    /// Receives RouteKey.PeerId from OnHeaderTapped when the conversation is a group and the id is
    /// positive.
    /// </summary>
    public Action<long>? OnShowGroupDetail { get; set; }
    // AI 助手页右上入口的跳转（MainWindow 注入）：秘书/经济体 → 设置；秘书日历 → 日历页。
    public Action<string>? OnShowAssistantSettings { get; set; }  // kind = "schedule" / "biz"
    /// <summary>
    /// Invoked by ScheduleListBtn, which SyncHeaderInfo shows only for the "schedule" assistant
    /// kind.
    /// </summary>
    public Action? OnShowAssistantSchedule { get; set; }

    /// <summary>返回按钮显隐，由宿主（ChatWindow / DetailHost）设置。</summary>
    public bool ShowBackButton
    {
        // The getter reads the button's current Visibility, so it reflects any change made to
        // BackBtn elsewhere, not only values set through this property.
        get => BackBtn.Visibility == Microsoft.UI.Xaml.Visibility.Visible;
        set => BackBtn.Visibility = value ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
    }

    /// <summary>视图模型（逻辑在 ChatViewModel，对齐 Electron ChatPage）。</summary>
    public ChatViewModel ViewModel { get; private set; } = new(new ChatRouteKey(0, 0));

    /// <summary>
    /// The initial ViewModel has PeerId 0, so OnLoaded does nothing until Bind receives a real
    /// route key from OnNavigatedTo or the parameterized constructor.
    /// </summary>
    public ChatPage()
    {
        // Named XAML elements exist only after InitializeComponent, so localization and every
        // event hookup below must follow it.
        InitializeComponent();
        ApplyLocalizedText();   // ★ Tooltip/MenuFlyoutItem/TeachingTip/Content 用 Loc.T（语言随系统）
        // ★ 注册事件（代码绑定，InitializeComponent 之后）
        InputBar.SendText += OnInputSend;
        InputBar.StickerSelected += OnStickerSelected;
        InputBar.AttachClicked += OnAttach;
        // Bubble callbacks are wired per container in OnContainerContentChanging rather than here,
        // because ListView recycles containers and each one must be re-bound to its current item.
        MessageList.ContainerContentChanging += OnContainerContentChanging;
        // Loaded and Unloaded form the start/stop pair for the view model; see OnLoaded and
        // OnUnloaded.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>语言随系统：所有按 Loc 取值的可见文字。</summary>
    private void ApplyLocalizedText()
    {
        // These texts are set once at construction; labels that depend on view-model state (pin,
        // mute, leave) are set by SyncMoreMenu instead.
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(BackBtn, Loc.T("common.back"));
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(VoiceBtn, Loc.T("call.mode_voice"));
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(VideoBtn, Loc.T("call.mode_video"));
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(ScheduleListBtn, Loc.T("win.chat.schedule_overview"));
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(AssistantSettingsBtn, Loc.T("win.chat.settings"));
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(MoreBtn, Loc.T("common.more"));
        ClearMenuItem.Text = Loc.T("group.clear_history");
        QuoteLabel.Text = Loc.T("chat.menu_quote");
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(ClearQuoteBtn, Loc.T("win.chat.cancel_quote"));
        SelCancelBtn.Content = Loc.T("common.cancel");
        SelForwardText.Text = Loc.T("common.forward");
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(SelForwardBtn, Loc.T("common.forward"));
        SelDeleteText.Text = Loc.T("common.delete");
        Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(SelDeleteBtn, Loc.T("common.delete"));
        RetryButton.Content = Loc.T("common.retry");
        CopiedTip.Title = Loc.T("chat.toast_copied");
    }

    /// <summary>参数化构造（直接给 routeKey）。</summary>
    public ChatPage(ChatRouteKey routeKey) : this()
    {
        // Bind runs before the page is in the visual tree, so IsLoaded is false here and the view
        // model is started later by OnLoaded.
        Bind(routeKey);
    }

    /// <summary>导航参数（ChatWindow 传入 ChatRouteKey）。</summary>
    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Any other parameter type is ignored and the previously bound view model stays in place.
        if (e.Parameter is ChatRouteKey route)
        {
            Bind(route);
        }
    }

    /// <summary>把当前 ViewModel 绑到会话键，并绑视图事件/属性。
    /// 切会话必须先拿掉旧绑定/订阅 + 停掉旧 ViewModel，否则旧 StartAsync 中途返回会二次注入面板。</summary>
    private void Bind(ChatRouteKey routeKey)
    {
        // Handlers are removed before Stop so the old view model can no longer drive this page's
        // controls once it is replaced.
        if (_wired)
        {
            ViewModel.PropertyChanged -= OnVmPropertyChanged;
            ViewModel.Messages.CollectionChanged -= OnMessagesChanged;
            ViewModel.SelectionChanged -= OnSelectionChanged;
            ViewModel.Stop();    // 停掉旧 ViewModel，让旧 StartAsync 任何时点返回都检查到失效
            _wired = false;
        }
        // A fresh view model is created on every Bind, including when OnLoaded rebinds the same
        // route key after an unload.
        ViewModel = new ChatViewModel(routeKey);
        // The view model's copy actions reach the system clipboard through this page method.
        ViewModel.CopyToClipboard = CopyToClipboard;
        ViewModel.PropertyChanged += OnVmPropertyChanged;
        ViewModel.Messages.CollectionChanged += OnMessagesChanged;
        ViewModel.SelectionChanged += OnSelectionChanged;
        _wired = true;
        // Bars are re-synced to the new view model so selection state from the previous
        // conversation is not left showing.
        SyncSelectionBar();
        // Type 1 is treated as a group here and in every other IsGroup check; SyncHeaderInfo right
        // below then sets these same avatar properties from the view model's values.
        HeaderAvatar.IsGroup = routeKey.Type == 1;
        HeaderAvatar.GroupId = routeKey.Type == 1 ? routeKey.PeerId : 0;
        HeaderAvatar.Name = routeKey.InitialName ?? "";
        HeaderAvatar.Url = routeKey.InitialAvatar;
        SyncHeaderInfo();   // 含按 type 显隐音视频按钮 + 助手入口
        SyncTriState();
        SyncMoreMenu();
        // ViewModel is reassigned in this method, so compiled x:Bind expressions have to be
        // re-evaluated against the new instance.
        Bindings.Update();
        // ★ Loaded 已触发过的（切会话：页面仍在视觉树）不会再有 Loaded 事件，
        //   这里直接启动 VM，否则面板永远 loading。
        if (IsLoaded)
        {
            // Fire-and-forget is acceptable because StartVmAsync catches and reports its own
            // exceptions.
            _ = StartVmAsync();
        }
    }

    /// <summary>页面 Loaded：启动 ViewModel（幂等）。</summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Hooking happens here because the list's ScrollViewer exists only once the ListView
        // template is applied.
        HookScrollViewer();
        // Back on screen after Unloaded (the shell keeps this page across tabs): bind the same
        // conversation again, so it is live once more.
        if (!_wired && ViewModel.RouteKey.PeerId != 0) Bind(ViewModel.RouteKey);
        // Starts only when bound to a real peer; with the placeholder key (PeerId 0) the page
        // stays idle.
        if (!(_wired && ViewModel.RouteKey.PeerId != 0))
        {
            return;
        }
        // Reached both on first load and after a rebind, so the view model's StartAsync may run
        // for each new instance created by Bind.
        await StartVmAsync();
    }

    /// <summary>附上消息列表的 ScrollViewer 监听（视口到顶时翻更早一页）。</summary>
    private void HookScrollViewer()
    {
        // Makes repeated Loaded events harmless; a missing ScrollViewer leaves the flag false for
        // a later retry.
        if (_scrollHooked) return;
        var sv = FindScrollViewer();
        if (sv is null) return;
        sv.ViewChanged += OnScrollViewChanged;
        _scrollHooked = true;
    }

    /// <summary>
    /// Any exception from StartAsync becomes the error state, which ShowError only displays when no
    /// messages are loaded.
    /// </summary>
    private async Task StartVmAsync()
    {
        try
        {
            await ViewModel.StartAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] StartVm error: {ex}");
            ShowError(ex.Message);
        }
    }

    /// <summary>
    /// Mirrors Bind's teardown but keeps the ViewModel instance, so its RouteKey lets OnLoaded
    /// rebind the same conversation when the page returns.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_wired) return;
        ViewModel.PropertyChanged -= OnVmPropertyChanged;
        ViewModel.Messages.CollectionChanged -= OnMessagesChanged;
        ViewModel.SelectionChanged -= OnSelectionChanged;
        ViewModel.Stop();
        _wired = false;
    }

    // ------------------------------------------------ 消息列表自动滚底
    // 翻更早/前缀插入期间（_suppressAutoScroll）不自动滚底，避免页面跳动
    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Paging older messages sets this flag, so those insertions keep the current viewport.
        if (_suppressAutoScroll) return;
        // Only Add and Reset scroll; removals, replacements and moves, such as deleting a message,
        // keep the current position.
        if (e.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Reset)
        {
            ScrollToBottom();
        }
    }

    /// <summary>ViewModel 属性变化 → 同步三态/顶栏/输入栏/引用条/更多菜单。</summary>
    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Property names are matched as strings, so renaming one of these view-model properties
        // silently stops its sync.
        switch (e.PropertyName)
        {
            case "IsLoading":
            case "ErrorMessage":
                SyncTriState();
                break;
            case "PeerName":
            case "PeerAvatar":
            case "IsGroup":
                SyncHeaderInfo();
                break;
            case "IsSending":
                InputBar.IsSending = ViewModel.IsSending;
                break;
            case "InputText":
                // Writes only when the texts differ, so a value that just came from the input bar
                // is not assigned back to it.
                if (InputBar.Text != ViewModel.InputText)
                {
                    InputBar.Text = ViewModel.InputText;
                }
                break;
            case "Quoting":
                SyncQuoteBar();
                break;
            case "IsTop":
            case "IsDnd":
                SyncMoreMenu();
                SyncHeaderInfo();
                break;
        }
    }

    /// <summary>顶栏：头像/名称/副标题 + 通话按钮（群聊与 AI 助手隐藏）+ 助手设置/日程入口。</summary>
    private void SyncHeaderInfo()
    {
        // An empty or null peer name falls back to the localized unknown-sender text.
        var name = string.IsNullOrEmpty(ViewModel.PeerName) ? Loc.T("chat.unknown_sender") : ViewModel.PeerName;
        HeaderAvatar.IsGroup = ViewModel.IsGroup;
        HeaderAvatar.GroupId = ViewModel.IsGroup ? ViewModel.RouteKey.PeerId : 0;
        HeaderAvatar.Name = name;
        HeaderAvatar.Url = ViewModel.PeerAvatar;
        HeaderSubtitle.Text = ViewModel.IsGroup ? Loc.T("chat.group_label") : "";
        HeaderSubtitle.Visibility = ViewModel.IsGroup ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

        // Only private peers are checked against the assistant registry; groups never count as
        // assistants.
        bool isAssistant = !ViewModel.IsGroup && AiAssistantRegistry.IsAssistant(ViewModel.RouteKey.PeerId);
        bool canCall = !ViewModel.IsGroup && !isAssistant;
        VoiceBtn.Visibility = canCall ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        VideoBtn.Visibility = canCall ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

        _assistantKind = isAssistant ? AiAssistantRegistry.KindOf(ViewModel.RouteKey.PeerId) : null;
        // Only the "schedule" and "biz" kinds get a settings button, and only "schedule" gets the
        // calendar button; any other kind shows neither.
        bool hasSettings = _assistantKind is "schedule" or "biz";
        bool hasSchedule = _assistantKind == "schedule";
        AssistantSettingsBtn.Visibility = hasSettings ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        ScheduleListBtn.Visibility = hasSchedule ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;

        // 助手名单尚未加载：只尝试一次，加载完再刷一遍顶栏
        if (!ViewModel.IsGroup && !_assistantEnsureTried && !AiAssistantRegistry.HasData)
        {
            // The flag is set before the load starts, so syncs that arrive while it is in flight
            // do not start another; a failed load is not retried for this page.
            _assistantEnsureTried = true;
            _ = EnsureAssistantThenRefreshAsync();
        }
    }

    private async Task EnsureAssistantThenRefreshAsync()
    {
        try
        {
            await AiAssistantRegistry.EnsureLoadedAsync();
            // Refreshes inline when already on the UI thread and otherwise queues the refresh onto
            // it; the refresh cannot loop because _assistantEnsureTried is already true.
            if (DispatcherQueue.HasThreadAccess)
            {
                SyncHeaderInfo();
                return;
            }
            DispatcherQueue.TryEnqueue(SyncHeaderInfo);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] ensure assistant flag error: {ex}");
        }
    }

    /// <summary>三态：加载中 / 错误（仅列表为空时）/ 消息列表。</summary>
    private void SyncTriState()
    {
        bool loading = ViewModel.IsLoading;
        // The error state is chosen only when no messages are loaded; with messages present the
        // list stays visible and the error is ignored here.
        bool hasError = !string.IsNullOrEmpty(ViewModel.ErrorMessage) && ViewModel.Messages.Count == 0;
        // Loading takes priority over both error and list.
        if (loading)
        {
            LoadingHost.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            ErrorHost.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            MessageList.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }
        if (hasError)
        {
            ShowError(ViewModel.ErrorMessage);
            return;
        }
        LoadingHost.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ErrorHost.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        MessageList.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        // Scrolls after the list becomes visible so a freshly loaded conversation opens at its
        // newest message.
        ScrollToBottom();
    }

    /// <summary>显示错误态；列表已有内容时只记日志、保留内容。</summary>
    private void ShowError(string? message)
    {
        // Existing messages are kept visible; the error is only logged.
        if (ViewModel.Messages.Count > 0)
        {
            Console.WriteLine("[ChatPage] error (列表非空，保留内容): " + message);
            return;
        }
        LoadingHost.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        MessageList.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        ErrorHost.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        // An empty message is replaced by the generic load-failed text.
        ErrorText.Text = string.IsNullOrEmpty(message) ? Loc.T("win.chat.load_failed_retry") : message;
    }

    /// <summary>
    /// Clears the error and sets loading before restarting so the spinner shows immediately;
    /// leaving the loading state depends on the view model resetting IsLoading.
    /// </summary>
    private async void OnRetry(object sender, RoutedEventArgs e)
    {
        ViewModel.ErrorMessage = null;
        ViewModel.IsLoading = true;
        SyncTriState();
        await StartVmAsync();
    }

    /// <summary>容器即将显示时给 ChatBubble 绑定事件回调（回收队列中的跳过）。</summary>
    private void OnContainerContentChanging(ListViewBase sender, ContainerContentChangingEventArgs args)
    {
        // Containers waiting in the recycle queue show nothing, so their binding is skipped.
        if (args.InRecycleQueue) return;
        if (args.ItemContainer?.ContentTemplateRoot is ChatBubble bubble)
        {
            // Removing before adding keeps exactly one subscription per handler even though the
            // same bubble is reused for many items.
            bubble.ImageTapped -= OnBubbleImageTapped;
            bubble.ImageTapped += OnBubbleImageTapped;
            bubble.VoiceTapped -= OnBubbleVoiceTapped;
            bubble.VoiceTapped += OnBubbleVoiceTapped;
            bubble.MessageContextRequested -= OnBubbleContextRequested;
            bubble.MessageContextRequested += OnBubbleContextRequested;
            bubble.MessageCopyRequested -= OnBubbleCopyRequested;
            bubble.MessageCopyRequested += OnBubbleCopyRequested;
            bubble.CallbackRequested -= OnBubbleCallbackRequested;
            bubble.CallbackRequested += OnBubbleCallbackRequested;
            bubble.ForwardMergedTapped -= OnBubbleForwardMergedTapped;
            bubble.ForwardMergedTapped += OnBubbleForwardMergedTapped;
            bubble.SelectionToggleRequested -= OnBubbleSelectionToggle;
            bubble.SelectionToggleRequested += OnBubbleSelectionToggle;

            // ★ 上一条消息的 sendTime（ListView 容器回收复用需每次重绑）
            var items = ViewModel.Messages;
            // The previous item's send time is looked up by index; for example item 5 gets
            // items[4].SendTime, while the first item, or an index past the list, gets 0.
            int i = args.ItemIndex;
            bubble.PreviousSendTime = i > 0 && i - 1 < items.Count ? items[i - 1].SendTime : 0;
            // Group bubbles show the sender's name and read count; private ones the peer's avatar.
            bubble.IsGroup = ViewModel.IsGroup;
            bubble.PeerName = ViewModel.PeerName;
            bubble.PeerAvatar = ViewModel.PeerAvatar;

            // ★ 多选视觉同步：新出现的 bubble 根据当前 SelectionMode + Selected 集合算 IsSelectedMessage
            if (args.Item is UiMessage uiMsg)
            {
                // Computed from the view model's state each time because a reused bubble may still
                // carry another message's selection look.
                bubble.IsSelectionMode = ViewModel.IsSelectionMode;
                bubble.IsSelectedMessage = ViewModel.IsSelectionMode && ViewModel.IsSelected(uiMsg.Id);
            }
        }
    }

    /// <summary>通话记录气泡回拨：发起语音/视频呼叫。</summary>
    private void OnBubbleCallbackRequested(object? sender, bool isVideo)
    {
        // The call-record bubble only states video or voice; StartCall applies the group and
        // assistant rules.
        StartCall(isVideo ? "video" : "voice");
    }

    /// <summary>
    /// Gathers image URLs in message order, preferring originUrl over thumbUrl and skipping
    /// unparsable or URL-less images. The index is where the tapped URL was found: with images A,
    /// B, C and B tapped, idx is 1. If nothing matches, the gallery opens at 0; if several match,
    /// the last one wins.
    /// </summary>
    private void OnBubbleImageTapped(object? sender, string originUrl)
    {
        // ★ 收集会话里全部图片 message（按时间）+ 定位被点的那张
        var urls = new List<string>();
        int idx = 0;
        foreach (var m in ViewModel.Messages)
        {
            if (m.Type != MessageType.Image) continue;
            var c = ContentJson.Parse<ImageContent>(m.Content);
            if (c is null) continue;
            var u = !string.IsNullOrEmpty(c.originUrl) ? c.originUrl : c.thumbUrl;
            if (string.IsNullOrEmpty(u)) continue;
            if (u == originUrl) idx = urls.Count;
            urls.Add(u);
        }
        if (urls.Count == 0)
        {
            Console.WriteLine($"[ChatPage] image tapped but no gallery url collected (tapped={originUrl})");
            return;
        }
        ImageGallery.Show(urls, idx);
    }

    private void OnBubbleVoiceTapped(object? sender, ChatBubble.VoicePlayRequest req)
    {
        try
        {
            // Playback is toggled by message id, so tapping the same voice message again goes to
            // the shared player with the same id.
            VoiceMessagePlayer.Shared.Toggle(req.MessageId, req.Url);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] voice play error: {ex}");
        }
    }

    /// <summary>双击气泡 = 复制（走 ViewModel.CopyMessage）并提示「已复制」。</summary>
    private void OnBubbleCopyRequested(object? sender, UiMessage msg)
    {
        // The tip is shown only when CopyMessage returns without throwing.
        try { ViewModel.CopyMessage(msg); ShowCopiedTip(); }
        catch (Exception ex) { Console.WriteLine($"[ChatPage] copy on double-tap error: {ex}"); }
    }

    /// <summary>复制成功的「已复制」提示（TeachingTip，~1.2s 自隐）。</summary>
    private void ShowCopiedTip()
    {
        try
        {
            // Stop then Start restarts the countdown, so after several quick copies the tip closes
            // 1.2 seconds after the last one.
            CopiedTip.IsOpen = true;
            _copiedTipTimer ??= CreateCopiedTipTimer();
            _copiedTipTimer.Stop();
            _copiedTipTimer.Start();
        }
        catch (Exception ex) { Console.WriteLine($"[ChatPage] show copied tip error: {ex}"); }
    }

    private DispatcherTimer CreateCopiedTipTimer()
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.2) };
        timer.Tick += (_, _) =>
        {
            // Stopping inside Tick makes the timer fire once per Start.
            timer.Stop();
            CopiedTip.IsOpen = false;
        };
        return timer;
    }

    /// <summary>
    /// Builds a new menu per request, adding each entry only when the view model allows it for this
    /// message; entries appear in the order added below.
    /// </summary>
    private void OnBubbleContextRequested(object? sender, ChatBubble.MessageContextRequest req)
    {
        try
        {
            var msg = req.Message;
            var flyout = new MenuFlyout();

            if (ViewModel.CanCopy(msg))
                flyout.Items.Add(MakeMessageMenuItem(Loc.T("common.copy"),
                    () => ViewModel.CopyMessage(msg)));
            // The CanForward check gates three entries: quote, forward and multi-select.
            if (ViewModel.CanForward(msg))
                flyout.Items.Add(MakeMessageMenuItem(Loc.T("chat.menu_quote"),
                    () => ViewModel.SetQuote(msg)));
            if (ViewModel.CanForward(msg))
                flyout.Items.Add(MakeMessageMenuItem(Loc.T("common.forward"), () => _ = ShowForwardPickerAsync(msg)));
            if (ViewModel.CanTranslate(msg))
            {
                // A non-empty TranslatedContent means a translation is showing, so the same entry
                // switches to hide it.
                bool showing = !string.IsNullOrEmpty(msg.TranslatedContent);
                flyout.Items.Add(MakeMessageMenuItem(showing ? Loc.T("win.chat.menu_untranslate") : Loc.T("chat.menu_translate"),
                    () => _ = ViewModel.ToggleTranslateAsync(msg)));
            }
            if (ViewModel.CanTranscribe(msg))
                flyout.Items.Add(MakeMessageMenuItem(Loc.T("chat.menu_transcribe"),
                    () => _ = ViewModel.TranscribeVoiceAsync(msg)));
            if (ViewModel.CanForward(msg))
                flyout.Items.Add(MakeMessageMenuItem(Loc.T("chat.menu_multi_select"), () => ViewModel.EnterSelectionMode(msg)));
            if (ViewModel.CanRecall(msg))
                flyout.Items.Add(MakeMessageMenuItem(Loc.T("common.recall"), () => _ = ViewModel.RecallAsync(msg)));
            // Local delete is added for every message without a capability check.
            flyout.Items.Add(MakeMessageMenuItem(Loc.T("common.delete"), () => _ = ViewModel.DeleteLocalAsync(msg)));

            if (flyout.Items.Count == 0) return;
            flyout.ShowAt(req.Target,
                new FlyoutShowOptions { Position = req.Position });
        }
        catch (Exception ex) { Console.WriteLine($"[ChatPage] context menu error: {ex}"); }
    }

    /// <summary>
    /// Wraps the click so an exception thrown while the action runs is logged with the item's text;
    /// async actions passed in are started and discarded, so only their synchronous part runs
    /// inside this catch.
    /// </summary>
    private static MenuFlyoutItem MakeMessageMenuItem(string text, System.Action onClick)
    {
        var item = new MenuFlyoutItem { Text = text };
        item.Click += (_, _) => { try { onClick(); } catch (Exception ex) { Console.WriteLine($"[ChatPage] menu action '{text}' error: {ex}"); } };
        return item;
    }

    // ------------------------------------------------ 单条转发
    // ★ 选目标会话，再调 VM 转发单条消息。
    private async Task ShowForwardPickerAsync(UiMessage msg)
    {
        // A null pick means the user cancelled, was not logged in or had no targets; the picker
        // has already shown any message.
        if (await PickForwardTargetAsync() is not { } picked) return;
        try
        {
            // The success dialog is shown only after ForwardAsync completes; any exception goes to
            // the failure dialog with its message.
            await ViewModel.ForwardAsync(msg, picked.peerId, picked.type);
            await ShowInfoAsync(Loc.T("common.forward"), Loc.T("win.chat.forwarded"));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] forward error: {ex}");
            await ShowInfoAsync(Loc.T("win.chat.forward_failed"), ex.Message);
        }
    }

    // ------------------------------------------------ 多选模式（multi-select）
    // 对齐 Electron use-session-chat.toggleMessageSelection + bottom-action-bar 选择态
    private void OnBubbleSelectionToggle(object? sender, UiMessage msg)
    {
        // The view model raises SelectionChanged, which refreshes the bubbles and bar through
        // OnSelectionChanged.
        ViewModel.ToggleSelection(msg);
    }

    /// <summary>ViewModel.SelectionChanged 事件回调——多选相关状态变化时刷新：
    ///   1. SelectionBar 的 Visibility / 计数 / 按钮 enabled
    ///   2. 各可见 bubble 的 IsSelectedMessage</summary>
    private void OnSelectionChanged()
    {
        // SelectionChanged may be raised off the UI thread, so the handler re-queues itself on the
        // dispatcher before touching controls.
        if (!DispatcherQueue.HasThreadAccess)
        {
            DispatcherQueue.TryEnqueue(new Microsoft.UI.Dispatching.DispatcherQueueHandler(OnSelectionChanged));
            return;
        }
        RefreshSelectionVisuals();
        SyncSelectionBar();
    }

    /// <summary>遍历可见 ListViewItem 容器的 ChatBubble，把 IsSelectedMessage 同步成 ViewModel.IsSelected。
    /// 不可见（滚出视图）的 bubble 在 ContainerContentChanging 重新进入视图时会被新计算一次。</summary>
    private void RefreshSelectionVisuals()
    {
        // ContainerFromItem gives no container for items that are not realized, so only on-screen
        // bubbles are updated here.
        foreach (var m in ViewModel.Messages)
        {
            if (MessageList.ContainerFromItem(m) is not ListViewItem item) continue;
            if (item.ContentTemplateRoot is not ChatBubble bubble) continue;
            bubble.IsSelectionMode = ViewModel.IsSelectionMode;
            bubble.IsSelectedMessage = ViewModel.IsSelectionMode && ViewModel.IsSelected(m.Id);
        }
    }

    /// <summary>SelectionBar 可见性 + 计数 + 按钮 enabled（转发/删除 仅 selectedCount&gt;0 启用）。</summary>
    private void SyncSelectionBar()
    {
        bool show = ViewModel.IsSelectionMode;
        SelectionBar.Visibility = show ? Microsoft.UI.Xaml.Visibility.Visible : Microsoft.UI.Xaml.Visibility.Collapsed;
        // The selection bar replaces the input bar while selecting, and the input bar comes back
        // when selection mode ends.
        InputBar.Visibility = show ? Microsoft.UI.Xaml.Visibility.Collapsed : Microsoft.UI.Xaml.Visibility.Visible;
        // 进入多选时同步折叠引用条
        if (show) QuoteBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        int count = ViewModel.SelectedCount;
        SelectionCountText.Text = Loc.TF("win.chat.selected_count", count);
        // With zero selected messages, forward and delete stay disabled, and their handlers also
        // return early on a count of 0.
        SelForwardBtn.IsEnabled = count > 0;
        SelDeleteBtn.IsEnabled = count > 0;
    }

    private void OnSelCancel(object sender, RoutedEventArgs e)
    {
        ViewModel.ExitSelectionMode();
    }

    /// <summary>selectionBar 转发：选目标 → 转发所选消息。</summary>
    private async void OnSelForward(object sender, RoutedEventArgs e)
    {
        // Repeats the bar's enabled rule in case the handler runs with nothing selected.
        if (ViewModel.SelectedCount == 0) return;
        if (await PickForwardTargetAsync() is not { } picked) return;
        try
        {
            await ViewModel.ForwardSelectedAsync(picked.peerId, picked.type);
            await ShowInfoAsync(Loc.T("common.forward"), Loc.T("win.chat.forwarded"));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] batch forward error: {ex}");
            await ShowInfoAsync(Loc.T("win.chat.forward_failed"), ex.Message);
        }
    }

    /// <summary>selectionBar 删除（本地删）：确认 → 删除所选消息（对齐 Electron handleBatchDelete）。</summary>
    private async void OnSelDelete(object sender, RoutedEventArgs e)
    {
        if (ViewModel.SelectedCount == 0) return;
        // Deletion runs only when the user picks the delete button; closing or an error in the
        // dialog counts as cancel.
        if (!await ConfirmAsync(Loc.T("win.chat.delete_selected_title"),
                Loc.T("win.chat.delete_local_body"),
                Loc.T("common.delete"))) return;
        // Delete errors are only logged; no dialog is shown.
        try { await ViewModel.DeleteSelectedAsync(); }
        catch (Exception ex) { Console.WriteLine($"[ChatPage] batch delete error: {ex}"); }
    }

    // ------------------------------------------------ 合并转发详情
    // ★ 点气泡 → ContentDialog 展示合并的聊天记录（ForwardMergedDetail.BuildContent）。
    private async void OnBubbleForwardMergedTapped(object? sender, ForwardMergedContent content)
    {
        try
        {
            // An empty record title falls back to the generic chat-history title.
            var title = string.IsNullOrEmpty(content.title) ? Loc.T("chat.chat_history") : content.title;
            var dialog = new ContentDialog
            {
                Title = title,
                Content = ForwardMergedDetail.BuildContent(content),
                CloseButtonText = Loc.T("common.close"),
                XamlRoot = XamlRoot
            };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] forwardMerged detail error: {ex}");
            await ShowInfoAsync(Loc.T("win.chat.open_failed"), Loc.T("win.chat.open_record_failed"));
        }
    }

    /// <summary>滚到顶时加载更早消息。</summary>
    private void OnScrollViewChanged(object? sender, ScrollViewerViewChangedEventArgs e)
    {
        // Intermediate events during a scroll or inertia are ignored; only the settled position
        // can trigger paging.
        if (e.IsIntermediate) return;
        var scrollViewer = FindScrollViewer();
        if (scrollViewer is null) return;
        // Pages when the settled offset is within 8 pixels of the top and the view model reports
        // more history; for example an offset of 5 loads, an offset of 20 does not.
        if (scrollViewer.VerticalOffset <= AutoLoadOffsetThreshold && ViewModel.HasMore)
        {
            _ = LoadMoreAsync();
        }
    }

    private async Task LoadMoreAsync()
    {
        // ★ 翻更早/前缀插入期间不自动滚底，见 OnMessagesChanged 的 _suppressAutoScroll
        _suppressAutoScroll = true;
        try
        {
            await ViewModel.LoadMoreAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] loadMore error: {ex}");
        }
        finally
        {
            // Reset in finally so a failed page load does not leave auto-scroll disabled.
            _suppressAutoScroll = false;
        }
    }

    /// <summary>滚动到底并补滚几次：立即滚一次，之后每 80ms 再滚一次，最多 8 次——
    /// 图片/视频/语音消息异步撑开高度，ScrollableHeight 事后长高，只滚一次会停在底上方。</summary>
    private void ScrollToBottom()
    {
        // Resetting the count means each call gets a full run: one immediate scroll plus up to 8
        // timer scrolls at 80 ms, the last about 640 ms later.
        _scrollTries = 0;
        if (_scrollTimer is null)
        {
            _scrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
            _scrollTimer.Tick += (_, _) =>
            {
                DoScrollToBottom();
                // The count grows after each tick's scroll, so the eighth tick scrolls and then
                // stops the timer.
                if (++_scrollTries >= 8) _scrollTimer.Stop();
            };
        }
        DoScrollToBottom();
        // Stop before Start restarts the interval, so a call in the middle of a run begins a new
        // 80 ms wait.
        _scrollTimer.Stop();
        _scrollTimer.Start();
    }

    /// <summary>滚到 ScrollableHeight（= 内容底）；找不到 ScrollViewer 时退回 ScrollIntoView 最后一条。</summary>
    private void DoScrollToBottom()
    {
        try
        {
            var scrollViewer = FindScrollViewer();
            if (scrollViewer is not null)
            {
                // Scrolls straight to the current ScrollableHeight without animation, which is why
                // later height growth needs the timer's re-scrolls.
                scrollViewer.ChangeView(null, scrollViewer.ScrollableHeight, null, true);
                return;
            }
            // 兜底：FindScrollViewer 理应总能找到（ListView 视觉树），极端 late-binding 时退回 ScrollIntoView。
            if (ViewModel.Messages.LastOrDefault() is { } last)
            {
                // Fallback when no ScrollViewer is found: brings the last message into view
                // instead.
                MessageList.ScrollIntoView(last, ScrollIntoViewAlignment.Leading);
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] scrollToBottom error: {ex}");
        }
    }

    /// <summary>
    /// Takes the first ScrollViewer inside the ListView's visual tree; null before the template is
    /// applied.
    /// </summary>
    private ScrollViewer? FindScrollViewer() =>
        FindDescendant<ScrollViewer>(MessageList);

    /// <summary>
    /// Depth-first search: each child is tested, then its subtree is searched before the next
    /// sibling, and the first match is returned; returns null when the tree has no T.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root) where T : DependencyObject
    {
        var count = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(root, i);
            if (child is T found) return found;
            var deeper = FindDescendant<T>(child);
            if (deeper is not null) return deeper;
        }
        return null;
    }

    /// <summary>
    /// Null text is put on the clipboard as an empty string; failures are only logged.
    /// </summary>
    private void CopyToClipboard(string text)
    {
        try
        {
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(text ?? "");
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] copyToClipboard error: {ex}");
        }
    }

    // ------------------------------------------------ 引用条（对齐 Electron quoteBarEl）
    private void SyncQuoteBar()
    {
        // The preview text is built by the view model from the quoted message.
        if (ViewModel.Quoting is { } quoting)
        {
            QuotePreviewText.Text = ViewModel.QuotePreviewText(quoting);
            QuoteBar.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }
        else
        {
            QuoteBar.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        }
    }

    private void OnClearQuote(object sender, RoutedEventArgs e)
    {
        // Clearing Quoting in the view model raises the property change that hides the bar through
        // SyncQuoteBar.
        ViewModel.ClearQuote();
    }

    private void OnInputSend(object? sender, string text)
    {
        // The text is copied into the view model and the input bar cleared before the command
        // runs; if CanExecute is false, the text stays in InputText but the input bar is already
        // empty.
        ViewModel.InputText = text;
        InputBar.Clear();
        if (ViewModel.SendTextCommand.CanExecute(null))
        {
            ViewModel.SendTextCommand.Execute(null);
        }
    }

    private async void OnStickerSelected(object? sender, StickerContent sticker)
    {
        try
        {
            // Sticker send failures are only logged.
            await ViewModel.SendStickerAsync(sticker);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] send sticker error: {ex}");
        }
    }

    /// <summary>返回上一级：本页所在 Frame 能后退就后退，否则交给 OnClose。</summary>
    private void OnBack(object sender, RoutedEventArgs e)
    {
        // Back navigation is preferred; OnClose is used when there is no Frame or no back history.
        var frame = Frame;   // 本页当前所在的 Frame
        if (frame is not null && frame.CanGoBack) frame.GoBack();
        else OnClose?.Invoke();
    }

    // 点对方头像/标题 → 用户/群详情（对齐 Electron handleHeaderClick）
    private void OnHeaderTapped(object sender, TappedRoutedEventArgs e)
    {
        var peerId = ViewModel.RouteKey.PeerId;
        // Placeholder or invalid ids (0 or below) open nothing.
        if (peerId <= 0) return;
        if (ViewModel.IsGroup) OnShowGroupDetail?.Invoke(peerId);
        else OnShowUserDetail?.Invoke(peerId);
    }

    private void OnOpenAssistantSettings(object sender, RoutedEventArgs e)
    {
        // Does nothing when the peer is not an assistant with a known kind.
        if (_assistantKind is { } kind) OnShowAssistantSettings?.Invoke(kind);
    }

    private void OnOpenAssistantSchedule(object sender, RoutedEventArgs e) => OnShowAssistantSchedule?.Invoke();

    // ------------------------------------------------ 音视频通话（对齐 Electron call_signaling.startCall）
    private void OnVoiceCall(object sender, RoutedEventArgs e) => StartCall("voice");
    private void OnVideoCall(object sender, RoutedEventArgs e) => StartCall("video");

    /// <summary>发起 1v1 通话（对齐 Electron call_signaling.startCall）。
    /// 群聊提示不支持；AI 助手不支持通话。</summary>
    private void StartCall(string mode)
    {
        // Groups get an explanatory dialog; assistants are ignored silently below.
        if (ViewModel.IsGroup)
        {
            _ = ShowInfoAsync(Loc.T("win.chat.call_feature"), Loc.T("win.chat.group_call_unsupported"));
            return;
        }
        if (AiAssistantRegistry.IsAssistant(ViewModel.RouteKey.PeerId)) return;
        try
        {
            // Mode is the string "voice" or "video", passed with the peer's id, name and avatar.
            Prisalin.Core.ViewModels.CallManager.Shared.StartCall(
                ViewModel.RouteKey.PeerId,
                ViewModel.PeerName,
                ViewModel.PeerAvatar,
                mode);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] start call error: {ex}");
        }
    }

    // ------------------------------------------------ 更多菜单

    private void SyncMoreMenu()
    {
        // Each label shows the opposite action of the current state; for example a pinned
        // conversation shows unpin.
        TopMenuItem.Text = ViewModel.IsTop ? Loc.T("chat.unpin") : Loc.T("chat.pin");
        DndMenuItem.Text = ViewModel.IsDnd ? Loc.T("chat.mac_unmute") : Loc.T("group.mute_notifications");
        LeaveMenuItem.Text = ViewModel.IsGroup ? Loc.T("group.leave") : Loc.T("chat.delete_session");
    }

    private void OnToggleTop(object sender, RoutedEventArgs e)
    {
        // Runs only when the command allows it.
        if (ViewModel.ToggleTopCommand.CanExecute(null)) ViewModel.ToggleTopCommand.Execute(null);
    }

    private void OnToggleDnd(object sender, RoutedEventArgs e)
    {
        if (ViewModel.ToggleDndCommand.CanExecute(null)) ViewModel.ToggleDndCommand.Execute(null);
    }

    private async void OnClearMessages(object sender, RoutedEventArgs e)
    {
        // Clearing history requires confirmation first.
        if (!await ConfirmAsync(Loc.T("win.chat.clear_history_title"), Loc.T("win.chat.clear_history_body"), Loc.T("win.chat.clear"))) return;
        if (ViewModel.ClearMessagesCommand.CanExecute(null)) ViewModel.ClearMessagesCommand.Execute(null);
    }

    private async void OnLeave(object sender, RoutedEventArgs e)
    {
        // The group flag is read once so title, body and button text match.
        bool isGroup = ViewModel.IsGroup;
        var title = isGroup ? Loc.T("win.chat.leave_group_title") : Loc.T("win.chat.delete_session_title");
        var body = isGroup
            ? Loc.T("win.chat.leave_group_body")
            : Loc.T("win.chat.delete_session_body");
        var okText = isGroup ? Loc.T("group.leave") : Loc.T("chat.delete_session");
        if (!await ConfirmAsync(title, body, okText)) return;
        try
        {
            // 群聊：退群（与群信息页同一调用）；私聊：清空消息并删除会话。然后关闭/返回列表
            if (isGroup)
            {
                // A false result from QuitGroupAsync shows a failure dialog with the action name
                // as its body and keeps the page open.
                if (!await ChatRepository.Shared.QuitGroupAsync(ViewModel.RouteKey.PeerId))
                {
                    await ShowInfoAsync(Loc.T("common.operation_failed"), okText);
                    return;
                }
            }
            else
            {
                // Private chats clear messages through the same command as the menu, awaited
                // before the session record is deleted.
                await ViewModel.ClearMessagesCommand.ExecuteAsync(null);
                await ChatRepository.Shared.DeleteSessionAsync(ViewModel.RouteKey.PeerId, 0);
            }
            // The page closes only after the leave or delete succeeded; exceptions show a failure
            // dialog instead.
            OnClose?.Invoke();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] leave error: {ex}");
            await ShowInfoAsync(Loc.T("common.operation_failed"), ex.Message);
        }
    }

    // ------------------------------------------------ 附件（图片/视频/文件 + 应用 + 转钱）
    /// <summary>附件按钮 → Flyout：图片/视频/文件三入口，有可发应用时加「应用」，私聊且有钱包时加「转钱」。</summary>
    private void OnAttach(object? sender, EventArgs e)
    {
        // Fire-and-forget; ShowAttachMenuAsync catches its own errors.
        _ = ShowAttachMenuAsync();
    }

    private async Task ShowAttachMenuAsync()
    {
        try
        {
            // 确保应用列表已加载（有应用才显示「应用」入口）
            if (!AppStore.Shared.Apps.Any())
            {
                // Loads apps only when none are cached; a load failure is logged and the menu
                // still opens without the apps entry.
                try { await AppStore.Shared.LoadAsync(); }
                catch (Exception ex) { Console.WriteLine($"[ChatPage] appstore load error: {ex}"); }
            }
            // Opens above the attach button.
            var flyout = new MenuFlyout { Placement = FlyoutPlacementMode.Top };
            flyout.Items.Add(MakeAttachItem(Loc.T("plaza.media_image"), "\uEB9F", OnPickImage));
            flyout.Items.Add(MakeAttachItem(Loc.T("chat.attach_video"), "\uE714", OnPickVideo));
            flyout.Items.Add(MakeAttachItem(Loc.T("chat.attach_file"), "\uE7C3", OnPickFile));
            // The apps entry depends on VisibleApps, not on all loaded apps.
            if (AppStore.Shared.VisibleApps.Any())
            {
                flyout.Items.Add(MakeAttachItem(Loc.T("chat.attach_apps"), "\uE71D", OnPickApp));
            }
            // ★ 转钱入口：仅私聊且已登录钱包
            if (!ViewModel.IsGroup && AppStore.Shared.HasWallet)
            {
                // The transfer entry is offered only in private chats when a wallet is available.
                flyout.Items.Add(MakeAttachItem(Loc.T("chat.attach_transfer"), "\uE825", OnTransfer));
            }
            flyout.ShowAt(InputBar.AttachButton);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] show attach menu error: {ex}");
        }
    }

    /// <summary>
    /// The handler is attached directly, so each click runs the picker method for that entry.
    /// </summary>
    private static MenuFlyoutItem MakeAttachItem(string text, string glyph, RoutedEventHandler onClick)
    {
        var item = new MenuFlyoutItem { Text = text, Icon = new FontIcon { Glyph = glyph } };
        item.Click += onClick;
        return item;
    }

    /// <summary>系统文件选择器绑定到主窗口句柄；没有主窗口时放弃。</summary>
    private static bool InitPicker(object picker)
    {
        // Desktop WinUI pickers must be tied to a window handle; without a main window the pick is
        // skipped.
        var window = App.MainWindow;
        if (window is null)
        {
            Console.WriteLine("[ChatPage] no MainWindow for picker");
            return false;
        }
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(window));
        return true;
    }

    /// <summary>选图 → 逐张发图片消息（按 ImageExts 过滤）。</summary>
    private async void OnPickImage(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker { ViewMode = PickerViewMode.Thumbnail, SuggestedStartLocation = PickerLocationId.PicturesLibrary };
            foreach (var ext in ImageExts) picker.FileTypeFilter.Add(ext);
            if (!InitPicker(picker)) return;
            // A cancelled pick returns an empty or null list, which ends the handler quietly.
            var files = await picker.PickMultipleFilesAsync();
            if (files is null || files.Count == 0) return;
            foreach (var file in files)
            {
                // Each image is sent in its own try, so one failure does not stop the rest.
                try { await SendImageFileAsync(file); }
                catch (Exception ex) { Console.WriteLine($"[ChatPage] send image '{file.Name}' error: {ex}"); }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] pick image error: {ex}");
        }
    }

    /// <summary>选视频 → 逐段发视频消息。视频文件体积大，只交 Path，免读 bytes。</summary>
    private async void OnPickVideo(object sender, RoutedEventArgs e)
    {
        try
        {
            // Same flow as images, filtered by VideoExts and opened in the videos library.
            var picker = new FileOpenPicker { ViewMode = PickerViewMode.Thumbnail, SuggestedStartLocation = PickerLocationId.VideosLibrary };
            foreach (var ext in VideoExts) picker.FileTypeFilter.Add(ext);
            if (!InitPicker(picker)) return;
            var files = await picker.PickMultipleFilesAsync();
            if (files is null || files.Count == 0) return;
            foreach (var file in files)
            {
                try { await SendVideoFileAsync(file); }
                catch (Exception ex) { Console.WriteLine($"[ChatPage] send video '{file.Name}' error: {ex}"); }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] pick video error: {ex}");
        }
    }

    /// <summary>选文件 → 逐文件发文件消息。先读 Size，再交 Path。</summary>
    private async void OnPickFile(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.DocumentsLibrary };
            // The "*" filter accepts any file type.
            picker.FileTypeFilter.Add("*");
            if (!InitPicker(picker)) return;
            var files = await picker.PickMultipleFilesAsync();
            if (files is null || files.Count == 0) return;
            foreach (var file in files)
            {
                try { await SendDocumentFileAsync(file); }
                catch (Exception ex) { Console.WriteLine($"[ChatPage] send file '{file.Name}' error: {ex}"); }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] pick file error: {ex}");
        }
    }

    // ------------------------------------------------ 拖拽文件（对齐 Electron ChatInput handleDrop）
    /// <summary>拖入文件时接受复制操作。</summary>
    private void OnChatDragEnter(object sender, DragEventArgs e)
    {
        try
        {
            // Only storage items are accepted; text or other dragged data is left unhandled.
            if (e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            {
                e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
                e.Handled = true;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] drag enter error: {ex}");
        }
    }

    /// <summary>拖过时显示「发送」提示（让用户知道落下后会发出去）。</summary>
    private void OnChatDragOver(object sender, DragEventArgs e)
    {
        try
        {
            // Non-file data is rejected without changing the accepted operation.
            if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
                return;
            e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
            try
            {
                // The caption is set in its own try so a failure here still accepts the drag.
                e.DragUIOverride.Caption = Loc.T("common.send");
                e.DragUIOverride.IsCaptionVisible = true;
                e.DragUIOverride.IsGlyphVisible = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ChatPage] dragUIOverride error: {ex}");
            }
            e.Handled = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] drag over error: {ex}");
        }
    }

    /// <summary>松手落下文件 → 逐个按扩展名路由发送：图片 → 图片消息；视频 → 视频消息；其余 → 文件消息
    /// （对齐 Electron ChatInput 按扩展名路由）。</summary>
    private async void OnChatDrop(object sender, DragEventArgs e)
    {
        // Marked handled before the data check, so no parent receives the drop even for
        // unsupported data.
        e.Handled = true;
        if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
            return;
        // The deferral keeps the drop data usable across the awaits below; it is completed in
        // finally on every path.
        var deferral = e.GetDeferral();
        try
        {
            var items = await e.DataView.GetStorageItemsAsync();
            foreach (var item in items)
            {
                // Folders and other non-file items are skipped.
                if (item is not StorageFile file) continue;
                try
                {
                    await SendByKindAsync(file);
                }
                catch (Exception ex) { Console.WriteLine($"[ChatPage] drop send '{file.Name}' error: {ex}"); }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] drop error: {ex}");
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>按扩展名路由发送单文件（对齐 Electron ChatInput _routeSend 扩展集）。</summary>
    private async Task SendByKindAsync(StorageFile file)
    {
        // The extension is lowercased before matching; for example "Photo.JPG" becomes ".jpg" and
        // is sent as an image, while a name without an extension gives "" and is sent as a file.
        var ext = Path.GetExtension(file.Name).ToLowerInvariant();
        if (ImageExts.Contains(ext)) await SendImageFileAsync(file);
        else if (VideoExts.Contains(ext)) await SendVideoFileAsync(file);
        else await SendDocumentFileAsync(file);
    }

    private async Task SendImageFileAsync(StorageFile file)
    {
        // ★ 读 bytes + 解码宽高后交 SendImageAsync；解码失败时宽高按 0 发送。
        var bytes = (await Windows.Storage.FileIO.ReadBufferAsync(file)).ToArray();
        // Empty files are logged and not sent.
        if (bytes.Length == 0)
        {
            Console.WriteLine($"[ChatPage] picked image empty: {file.Name}");
            return;
        }
        // Width and height stay 0 if decoding fails, and the image is still sent.
        var (width, height) = (0, 0);
        try
        {
            // A second read stream is opened only to decode dimensions and is disposed when this
            // block ends.
            using var stream = await file.OpenReadAsync();
            var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
            width = (int)decoder.PixelWidth;
            height = (int)decoder.PixelHeight;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] image dim decode failed: {ex}");
        }
        // Both the path and the bytes already read are passed, with the decoded or zero
        // dimensions.
        await ViewModel.SendImageAsync(file.Path, bytes, width, height);
    }

    /// <summary>
    /// Only the path is passed; the file is not read here.
    /// </summary>
    private async Task SendVideoFileAsync(StorageFile file)
    {
        // 视频体积大（可能上百 MB），读 bytes 易 OOM；只交 Path
        await ViewModel.SendVideoAsync(file.Path);
    }

    private async Task SendDocumentFileAsync(StorageFile file)
    {
        // Size comes from file properties, so the file content is not read here.
        var props = await file.GetBasicPropertiesAsync();
        // A file with no content type is sent as application/octet-stream.
        var mimeType = string.IsNullOrEmpty(file.ContentType)
            ? "application/octet-stream"
            : file.ContentType;
        await ViewModel.SendFileAsync(localFilePath: file.Path, displayName: file.Name, fileSize: (long)props.Size, mime: mimeType);
    }

    /// <summary>选转发的目标会话。</summary>
    private async Task<ChatSessionRecord?> PickForwardTargetAsync()
    {
        try
        {
            // A self id of 0 is treated as not logged in and ends the pick with a dialog.
            var selfId = ViewModel.SelfId;
            if (selfId == 0)
            {
                await ShowInfoAsync(Loc.T("common.forward"), Loc.T("chat.not_logged_in"));
                return null;
            }
            // Sessions with peerId 0 are dropped before building the list.
            var sessions = (await ChatRepository.Shared.LoadSessionsAsync(selfId))
                .Where(s => s.peerId != 0)
                .ToList();
            if (sessions.Count == 0)
            {
                await ShowInfoAsync(Loc.T("common.forward"), Loc.T("win.chat.no_forward_targets"));
                return null;
            }

            var picker = new ListView
            {
                SelectionMode = ListViewSelectionMode.Single,
                MaxHeight = 380
            };
            foreach (var s in sessions)
            {
                // A session without a name is labelled by type: the group label for type 1,
                // otherwise a generic session label.
                var label = string.IsNullOrEmpty(s.peerName) ? (s.type == 1 ? Loc.T("chat.group_label") : Loc.T("win.chat.session")) : s.peerName;
                picker.Items.Add(new ListViewItem { Content = label, Tag = s });
            }

            var dialog = new ContentDialog
            {
                Title = Loc.T("chat.mac_forward_to"),
                Content = picker,
                PrimaryButtonText = Loc.T("common.forward"),
                CloseButtonText = Loc.T("common.cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return null;
            // Pressing forward with nothing selected returns null, so the caller stops without a
            // message.
            return (picker.SelectedItem as ListViewItem)?.Tag as ChatSessionRecord;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] forward picker error: {ex}");
            await ShowInfoAsync(Loc.T("win.chat.forward_failed"), ex.Message);
            return null;
        }
    }

    /// <summary>应用选择器：选一个可见应用，发应用卡片。</summary>
    private async void OnPickApp(object sender, RoutedEventArgs e)
    {
        try
        {
            // A snapshot of visible apps is taken so the list shown matches what can be chosen.
            var list = AppStore.Shared.VisibleApps.ToList();
            if (list.Count == 0)
            {
                await ShowInfoAsync(Loc.T("chat.attach_apps"), Loc.T("win.chat.no_sendable_apps"));
                return;
            }
            var picker = new ListView { SelectionMode = ListViewSelectionMode.Single, MaxHeight = 380 };
            foreach (var a in list)
            {
                picker.Items.Add(new ListViewItem
                {
                    Content = a.appName ?? Loc.T("chat.attach_apps"),
                    Tag = a
                });
            }
            var dialog = new ContentDialog
            {
                Title = Loc.T("win.chat.pick_app_title"),
                Content = picker,
                PrimaryButtonText = Loc.T("common.send"),
                CloseButtonText = Loc.T("common.cancel"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = XamlRoot
            };
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
            // Sending needs both the primary button and a selected app; otherwise nothing is sent.
            if ((picker.SelectedItem as ListViewItem)?.Tag is not AppVo chosen) return;
            await ViewModel.SendAppCardAsync(chosen);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] pick app error: {ex}");
        }
    }

    /// <summary>会话内转钱：输入金额 + 可选备注 → 发转账卡片。</summary>
    private async void OnTransfer(object sender, RoutedEventArgs e)
    {
        try
        {
            // ★ 规则：金额必填且大于 0 / 备注选填。
            var amount = new NumberBox
            {
                Header = Loc.T("transfer.amount_label"), PlaceholderText = "0.00",
                Minimum = 0, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden
            };
            // The remark is optional; only the amount is validated after the dialog closes.
            var remark = new TextBox { Header = Loc.T("win.chat.transfer_remark_header"), PlaceholderText = Loc.T("win.chat.transfer_remark_placeholder") };
            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(amount);
            panel.Children.Add(remark);
            var dialog = new ContentDialog
            {
                Title = Loc.T("transfer.title"), Content = panel,
                PrimaryButtonText = Loc.T("transfer.confirm"), CloseButtonText = Loc.T("common.cancel"),
                DefaultButton = ContentDialogButton.Primary, XamlRoot = XamlRoot
            };
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
            // An empty NumberBox gives NaN, and Minimum 0 still allows 0, so both are rejected
            // explicitly; for example entering 0 shows the invalid-amount dialog.
            var amt = amount.Value;
            if (double.IsNaN(amt) || amt <= 0)
            {
                await ShowInfoAsync(Loc.T("transfer.title"), Loc.T("wallet.pay_amount_invalid"));
                return;
            }
            // The amount is converted to decimal and the remark trimmed; a null remark stays null.
            await ViewModel.SendTransferAsync((decimal)amt, remark.Text?.Trim());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] transfer error: {ex}");
        }
    }

    /// <summary>ContentDialog 二次确认（Primary 接受 / Cancel 拒绝；错误按拒绝处理）。</summary>
    private async Task<bool> ConfirmAsync(string title, string body, string okText)
    {
        // Close is the default button, so pressing Enter cancels; any dialog error also counts as
        // cancel.
        try
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = body,
                PrimaryButtonText = okText,
                CloseButtonText = Loc.T("common.cancel"),
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };
            var result = await dialog.ShowAsync();
            return result == ContentDialogResult.Primary;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] confirm dialog error: {ex}");
            return false;
        }
    }

    /// <summary>信息提示弹窗。</summary>
    private async Task ShowInfoAsync(string title, string body)
    {
        // Display errors are only logged, so callers continue as if the dialog was seen.
        try
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = body,
                CloseButtonText = Loc.T("win.chat.got_it"),
                XamlRoot = XamlRoot
            };
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ChatPage] info dialog error: {ex}");
        }
    }
}
