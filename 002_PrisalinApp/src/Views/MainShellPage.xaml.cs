/*
 * Hosts the main shell after login: a sidebar rail picks a tab, and a two-column grid shows a list
 * page beside a detail host, or switches to one column below 700 pixels. Navigating in starts the
 * socket and call services, shows Chats, loads the avatar, reports the language and checks the
 * version once. Chats, contacts, group info, invites, new groups, assistant pages and settings
 * subpages all work by replacing DetailHost.Content, and many flows put back a remembered element
 * on back. Each change ends in UpdateLayout, which reads the selected tab, the window width and
 * _detailOpen to set the column widths.
 */
using Prisalin.App.Controls;
using Prisalin.App.Views.Call;
using Prisalin.App.Views.Chat;
using Prisalin.App.Views.Contacts;
using Prisalin.App.Views.Settings;
using Prisalin.App.Views.Plaza;
using Prisalin.App.Views.Apps;
using Prisalin.App.Views.AI;
using Prisalin.App.Views.AI.Settings;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace Prisalin.App.Views;

/// <summary>主壳：SidebarRail + 双栏（列表 / 详情）。OnNavigatedTo 中启动 WS + 预拉清单，
/// 与 Mac MainLayoutView + MainView.swift 对齐。</summary>
public sealed partial class MainShellPage : Page
{
    /// <summary>主列表栏阈值：窗口够宽时列表 + 详情并排，窗口变窄时改为列表 / 详情单列切换，
    /// 避免窄窗口下两栏把内容都挤没。</summary>
    private const double ListPanelThreshold = 700;

    /// <summary>
    /// List and tab pages are created lazily by the Get… methods and then cached, so their event
    /// handlers are wired once and their state survives tab switches.
    /// </summary>
    private ChatListPage _chatListPage;
    /// <summary>
    /// The current ChatPage, or null when no chat is open; ShowTab and RestoreChatDetail put it
    /// back into the detail host, and UpdateLayout toggles its back button.
    /// </summary>
    private UIElement _chatDetail;
    /// <summary>当前正在查看的会话路由（未打开会话时为 null）：用于系统通知的「不重复提醒」判断
    /// —— 只看自己是否正开着这段会话。</summary>
    private (long PeerId, int Type)? _openChatRoute;
    /// <summary>是否已组装了右侧详情（窗口变窄后为单列模式）。</summary>
    private bool _detailOpen;
    /// <summary>正在按程序代码打开详情，Rail 事件不应把状态重置回列表页。</summary>
    private bool _openingDetail;
    /// <summary>
    /// Contacts, Plaza, AI and Apps pages are kept after first use, so switching away and back
    /// keeps their scroll and load state.
    /// </summary>
    private ContactsPage _contactsPage;
    private PlazaPage _plazaPage;
    private AiHubPage _aiPage;
    private AppsPage _appsPage;
    /// <summary>
    /// The last contacts-side detail page, which ShowTab restores on return to the Contacts tab;
    /// CloseContactDetail clears it only when it is still the page being closed.
    /// </summary>
    private UIElement _contactDetail;
    private SettingsPage _settingsPage;
    /// <summary>是否已做过登录后的版本检查（与 Mac `hasCheckedPrisalinVersion` 一致）。</summary>
    private bool _versionChecked;

    public MainShellPage()
    {
        InitializeComponent();
        // A user tab click clears _detailOpen so a narrow window falls back to the list; when
        // OpenChatWith selects Chats itself, _openingDetail stops that reset and the chat stays
        // visible.
        Rail.TabSelected += (_, tab) =>
        {
            if (!_openingDetail) _detailOpen = false;
            ShowTab(tab);
        };
        // Tapping the avatar goes through Rail.Select, so it follows the same TabSelected path as
        // a click on the Settings tab.
        Rail.AvatarTapped += (_, _) => Rail.Select(SidebarTab.Settings);
        // 首次进入主壳按产品基准放大窗口：1150×760。
        Loaded += (_, _) => App.SetWindowSize(1150, 760, true);
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // 与 Mac MainLayoutView.onAppear { ws.start(); callMgr.start() } 一致：
        // 进入主壳才启动 WS（同 uid+did 保活；换账号则重连并清会话单例）。
        WsClient.Shared.Start();
        // Both services start before anything else, so incoming messages and calls are handled
        // even while the profile and version requests below are still pending.
        CallManager.Shared.Start();
        // 来电浮层显隐：监听 CallManager.Phase
        CallManager.Shared.PropertyChanged += OnCallPhaseChanged;
        // Shows the chat list right away, so the shell is usable before the awaited network calls
        // return.
        ShowTab(SidebarTab.Chats);
        // 拉一次当前账号自身信息，刷新侧栏头像（与 Mac fetchSelf 一致）。
        try
        {
            // A failure here is only logged; the avatar keeps its previous value and the version
            // check still runs.
            var self = await FriendApi.FetchSelfAsync(ApiClient.Shared);
            // The nickname falls back to the user name, and the thumbnail falls back to the
            // full-size image, when either is null.
            Rail.SetAvatar(self.nickName ?? self.userName, self.headImageThumb ?? self.headImage);
        }
        catch (System.Exception ex) { System.Console.WriteLine($"[MainShell] fetchSelf 失败: {ex}"); }
        // 把「最近登录语言」上报给账号（quant LanguagePreference.reportToBackendIfAuthenticated）。
        Platform.LanguagePreference.ReportToBackendAsync();
        await MaybeCheckVersionAsync();
    }

    /// <summary>登录后检查 App 更新，非最新版本时弹窗提醒。每个进程仅检查一次。</summary>
    private async System.Threading.Tasks.Task MaybeCheckVersionAsync()
    {
        // The flag is set before the first await, so a second navigation during a pending check
        // starts no new request, and a failed check is not retried.
        if (_versionChecked) return;
        _versionChecked = true;
        try
        {
            var ver = await SystemApi.CheckVersionAsync(ApiClient.Shared);
            // Only an explicit true skips the prompt; a null field counts as outdated and shows
            // the dialog.
            if (ver.isLatestVersion == true) return;
            await AppUpdatePrompt.ShowAsync(XamlRoot, ver);
        }
        catch (System.Exception ex) { System.Console.WriteLine($"[MainShell] checkVersion 失败: {ex}"); }
    }

    /// <summary>收到来电 / 通话结束时显隐来电浮层。</summary>
    private void OnCallPhaseChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Other CallManager property changes are ignored, so the overlay changes only when the
        // phase changes.
        if (e.PropertyName != nameof(CallManager.Phase)) return;
        // Any phase other than Idle, such as ringing or in-call, keeps the overlay visible.
        CallOverlayHost.Visibility = CallManager.Shared.Phase != CallPhase.Idle
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>窗口尺寸变化时重排双栏。</summary>
    private void OnSizeChanged(object sender, SizeChangedEventArgs e) => UpdateLayout();

    /// <summary>该标签是否使用左侧列表栏（聊天 / 通讯录 / 设置）。</summary>
    private static bool TabUsesList(SidebarTab tab)
        => tab is SidebarTab.Chats or SidebarTab.Contacts or SidebarTab.Settings;

    /// <summary>布局模式：宽窗口 = 列表 + 详情并排；窄窗口 = 列表 / 详情互斥显示。
    /// 退出详情（用户主动退出或切换标签时）通过 _detailOpen 复位回列表模式。</summary>
    private void UpdateLayout()
    {
        // Example: at a width of 650 on the Contacts tab, wide is false, so only one of list or
        // detail is shown.
        bool wide = ActualWidth >= ListPanelThreshold;
        bool listTab = TabUsesList(Rail.SelectedTab);
        var star = new GridLength(1, GridUnitType.Star);
        var none = new GridLength(0);

        // Four cases: tabs without a list show only the detail; a wide window shows both; a narrow
        // window shows the detail while _detailOpen is set and otherwise the list.
        bool listVisible;
        bool detailVisible;
        if (!listTab)
        {
            listVisible = false; detailVisible = true;            // AI / 广场 / 应用
        }
        else if (wide)
        {
            listVisible = true; detailVisible = true;              // 宽窗口并排
        }
        else if (_detailOpen)
        {
            listVisible = false; detailVisible = true;            // 窄窗口进入详情
        }
        else
        {
            listVisible = true; detailVisible = false;            // 窄窗口停留列表
        }

        // A wide window pins the list at 280 pixels and gives the rest to the detail; a narrow
        // window lets whichever column is visible take all the width.
        ListCol.Width = !listVisible ? none : (wide ? new GridLength(280) : star);
        DetailCol.Width = detailVisible ? star : none;
        ListPanel.Visibility = listVisible ? Visibility.Visible : Visibility.Collapsed;
        DetailHost.Visibility = detailVisible ? Visibility.Visible : Visibility.Collapsed;

        // 聊天详情的返回按钮：只在「窄窗口且正在聊天」时显示（宽窗口两栏并排，有左侧列表）。
        if (_chatDetail is Chat.ChatPage cp)
            cp.ShowBackButton = !wide && listTab;
    }

    /// <summary>
    /// Swaps the list page and restores the tab's remembered detail or a placeholder; layout and
    /// the open-chat notice are updated last, because both depend on the selected tab.
    /// </summary>
    private void ShowTab(SidebarTab tab)
    {
        // 切标签：列表栏换成对应列表页，详情区恢复该标签的详情或占位。
        switch (tab)
        {
            case SidebarTab.Chats:
                ListHost.Content = GetChatListPage();
                DetailHost.Content = _chatDetail ?? Placeholder("选择一个会话开始聊天");
                break;
            case SidebarTab.Contacts:
                ListHost.Content = GetContactsPage();
                DetailHost.Content = _contactDetail ?? Placeholder("选择一个联系人");
                break;
            case SidebarTab.Settings:
                ListHost.Content = GetSettingsPage();
                // Settings keeps no remembered detail, so returning to this tab always shows the
                // placeholder, even if a settings subpage was open before.
                DetailHost.Content = Placeholder("设置");
                break;
            case SidebarTab.Plaza:
                ListHost.Content = null;
                // Plaza and Apps are created on first visit with ??= and reused afterwards; tabs
                // without a list set ListHost to null.
                DetailHost.Content = _plazaPage ??= new PlazaPage();
                break;
            case SidebarTab.AI:
                ListHost.Content = null;
                DetailHost.Content = GetAiPage();
                break;
            case SidebarTab.Apps:
                ListHost.Content = null;
                DetailHost.Content = _appsPage ??= new AppsPage();
                break;
        }
        UpdateLayout();
        UpdateOpenChatNotice();
    }

    /// <summary>聊天详情关闭（返回）时：清内存会话、收起详情回到空占位。</summary>
    private void OnChatDetailClosed()
    {
        // Clearing the route and _detailOpen together means notifications for this chat resume and
        // a narrow window returns to the list.
        _chatDetail = null;
        _openChatRoute = null;
        _detailOpen = false;
        // The placeholder replaces the content only on the Chats tab, so closing from group info
        // under another tab does not overwrite that tab's detail.
        if (Rail.SelectedTab == SidebarTab.Chats)
        {
            DetailHost.Content = Placeholder("选择一个会话开始聊天");
        }
        UpdateLayout();
        UpdateOpenChatNotice();
    }

    private ChatListPage GetChatListPage()
    {
        if (_chatListPage is null)
        {
            _chatListPage = new ChatListPage();
            _chatListPage.ChatSelected += OnChatSelected;
            // 「通过用户名搜索 → 发起聊天」→ 直接打开该会话。
            _chatListPage.SearchChatRequested += (_, key)
                => OpenChatWith(key.PeerId, key.Type, key.InitialName ?? "", key.InitialAvatar);
            _chatListPage.NewGroupRequested += (_, _) => OpenNewGroup();
        }
        return _chatListPage;
    }

    private void OnChatSelected(object sender, ChatListItem item)
    {
        // Chat list selections pass the session's peer id and type along with the display name and
        // avatar shown in the list.
        OpenChatWith(item.Session.peerId, item.Session.type, item.DisplayName, item.AvatarUrl);
    }

    /// <summary>打开指定会话（聊天列表点选 + 其他入口跳转共用）。</summary>
    private void OpenChatWith(long peerId, int type, string name, string avatar)
    {
        // 关闭按钮 → OnChatDetailClosed：清掉会话并回到占位页。
        _chatDetail = new ChatPage(new ChatRouteKey(peerId, type, name, avatar))
        {
            OnClose = OnChatDetailClosed,
            // 对方头像 → 好友详情（与 quant ChatView 头部头像 → UserDetailView 一致）。
            OnShowUserDetail = OpenContactDetail,
            // 群聊 → 群信息（与 quant Show 群详情一致），需 groupId>0。
            OnShowGroupDetail = OpenGroupInfo,
            // quant ChatView.showAssistantSettingsPage(assistedSetting:)：助手设置页。
            OnShowAssistantSettings = OpenAssistantSettings,
            // quant AssistantSettingView「定时任务」→ ScheduleListPage（复用聊天窗）。
            OnShowAssistantSchedule = OpenAssistantSchedule,
        };
        // Each call builds a new ChatPage, which replaces any open chat; the route is saved for
        // UpdateOpenChatNotice.
        _openChatRoute = (peerId, type);
        _detailOpen = true;

        // 切到聊天列表 tab：Select 会触发 TabSelected → ShowTab(Chats)，
        // ShowTab 里 DetailHost.Content = _chatDetail 一气呵成。
        _openingDetail = true;
        // _openingDetail is true only for the length of this synchronous Select, so the
        // TabSelected handler keeps _detailOpen true instead of returning a narrow window to the
        // list.
        Rail.Select(SidebarTab.Chats);
        _openingDetail = false;
        // Layout and the notice are refreshed again here, so the new chat's back button and
        // notification route are current whether or not Select ran ShowTab.
        UpdateLayout();
        UpdateOpenChatNotice();
    }

    /// <summary>外部发起的会话跳转：直接打开指定 peer 的对话。
    /// quant `MainViewModel.handlePendingChatWithJumpIfAny` → `activeNav = .chat(
    /// peerId:type:)` 的等价移植（无昵称 / 头像，用空初始值）。</summary>
    public void OpenChatFromExternal(long peerId, int type) => OpenChatWith(peerId, type, "", null);

    /// <summary>打开群信息页（详情区）：成员列表 + 成员卡片。
    /// 群卡片「添加成员」→ 选人复用 NewGroupPage 邀请模式，邀请后回群信息。</summary>
    private void OpenGroupInfo(long groupId)
    {
        // Ids of zero or below are ignored and the detail stays as it is.
        if (groupId <= 0) return;
        var info = new GroupInfoPage(groupId);
        info.BackRequested += (_, _) =>
        {
            // When no chat is open, Back leaves the group info page in place and only refreshes
            // the layout.
            if (_chatDetail is not null) DetailHost.Content = _chatDetail;
            UpdateLayout();
        };
        // quant GroupInfoView.quitGroup 成功后 identityManager.navigationPath = NavigationPath()：
        // 群聊已不存在，直接收起聊天详情。
        info.LeftGroup += (_, _) => OnChatDetailClosed();
        // 群成员头像 → 好友详情（覆盖）。
        info.MemberSelected += (_, uid) => OpenContactDetailOver(uid, info);
        // 群卡片「添加成员」→ 复用 NewGroupPage 邀请模式；
        // 邀请成功刷新群信息，返回 / 邀请后恢复群信息（详情区覆盖式，同 quant 弹 sheet）。
        info.AddMemberRequested += (_, _) => OpenGroupInviteOver(groupId, info);
        // The group info page is not saved in _chatDetail, so switching tabs and coming back shows
        // the chat again, not this page.
        DetailHost.Content = info;
        UpdateLayout();
    }

    /// <summary>在当前详情区之上打开好友详情页；返回 / 关闭时恢复 <paramref name="restore"/>
    /// （从群信息成员头像进入时即群信息页）。</summary>
    private void OpenContactDetailOver(long userId, UIElement restore)
    {
        try
        {
            // The contact page opens without an initial record and with its back button shown; it
            // is not saved as _contactDetail, so it does not outlast a tab switch.
            var page = new ContactDetailPage(userId, null) { ShowBackButton = true };
            // Type 0 is passed for one-to-one chats here; group chats elsewhere open with type 1.
            page.SendMessageRequested += (_, t) => OpenChatWith(t.PeerId, 0, t.DisplayName, t.AvatarUrl);
            page.VoiceCallRequested += (_, t) => StartCallWith(t, "voice");
            page.VideoCallRequested += (_, t) => StartCallWith(t, "video");
            // Back and dismiss both put back the element that was passed in, which is the group
            // info page when opened from a member avatar.
            page.BackRequested += (_, _) => { DetailHost.Content = restore; UpdateLayout(); };
            page.Dismissed += (_, _) => { DetailHost.Content = restore; UpdateLayout(); };
            DetailHost.Content = page;
            UpdateLayout();
        }
        catch (System.Exception ex)
        {
            // If building the page throws, the error is logged and the detail host keeps its
            // current content.
            System.Console.WriteLine($"[MainShell] open contact over group error: {ex}");
        }
    }

    /// <summary>群卡片「添加成员」：在详情区打开 NewGroupPage 邀请模式（传入已在群成员），
    /// 邀请成功刷新群信息回 <paramref name="restore"/>，返回亦然。</summary>
    private void OpenGroupInviteOver(long groupId, GroupInfoPage restore)
    {
        try
        {
            // Invite mode gets the group's current member ids from the info page's view model.
            var invite = new NewGroupPage(NewGroupMode.Invite(groupId, restore.ViewModel.ExistingMemberIds));
            invite.Invited += (_, _) =>
            {
                // 邀请成功后回群信息并刷新成员。
                restore.ViewModel.RefreshFromServerAsync();
                DetailHost.Content = restore;
                UpdateLayout();
            };
            invite.Cancelled += (_, _) => { DetailHost.Content = restore; UpdateLayout(); };
            DetailHost.Content = invite;
            UpdateLayout();
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[MainShell] open group invite error: {ex}");
        }
    }

    /// <summary>「+」发起群聊：在详情区打开 NewGroupPage 创建模式，建成后打开该群聊，取消则恢复原详情。</summary>
    private void OpenNewGroup()
    {
        try
        {
            // The previous content and _detailOpen are saved together, so a cancel brings back
            // both the page and the single-column state.
            var (restore, wasOpen) = (DetailHost.Content, _detailOpen);
            var page = new NewGroupPage(NewGroupMode.Create());
            // A created group opens as a type 1 chat with an empty name, which replaces this page
            // through OpenChatWith.
            page.Created += (_, gid) => OpenChatWith(gid, 1, "", null);
            page.Cancelled += (_, _) => { DetailHost.Content = restore; _detailOpen = wasOpen; UpdateLayout(); };
            DetailHost.Content = page;
            // Setting _detailOpen lets the create page replace the list in a narrow window.
            _detailOpen = true;
            UpdateLayout();
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[MainShell] open new group error: {ex}");
        }
    }

    /// <summary>quant ChatView.showAssistantSettingsPage(assistedSetting:)：<paramref name="kind"/>
    /// "schedule" → ScheduleSecretarySettingsPage，其余 → BizAssistantSettingsPage。
    /// 页面在聊天窗内（详情区替换，返回时恢复当前聊天）。</summary>
    private void OpenAssistantSettings(string kind)
    {
        // Only the exact string "schedule" selects the secretary page; any other kind, null
        // included, opens the business assistant page.
        if (kind == "schedule")
        {
            var page = new ScheduleSecretarySettingsPage();
            page.BackRequested += (_, __) => RestoreChatDetail();
            // 打开日程列表 → 原地切换到 ScheduleListPage（quant push ScheduleListView）。
            page.OpenScheduleListRequested += (_, __) => OpenScheduleListOver(page);
            DetailHost.Content = page;
        }
        else
        {
            var page = new BizAssistantSettingsPage();
            page.BackRequested += (_, __) => RestoreChatDetail();
            DetailHost.Content = page;
        }
        UpdateLayout();
    }

    /// <summary>聊天菜单「定时任务」→ 日程列表页，返回回聊天详情。</summary>
    private void OpenAssistantSchedule() => OpenScheduleListOver(null);

    /// <summary>
    /// With a null previous element, back from the schedule list restores the current chat;
    /// otherwise it restores that element.
    /// </summary>
    private void OpenScheduleListOver(UIElement previous)
    {
        var page = new ScheduleListPage();
        page.BackRequested += (_, __) =>
        {
            if (previous is not null) { DetailHost.Content = previous; UpdateLayout(); }
            else RestoreChatDetail();   // quant navigateToChat：返回聊天根
        };
        DetailHost.Content = page;
        UpdateLayout();
    }

    /// <summary>把详情区恢复成当前聊天；无聊天时保持详情区不变。</summary>
    private void RestoreChatDetail()
    {
        // With no open chat the current content stays, but the layout is still refreshed.
        if (_chatDetail is not null) DetailHost.Content = _chatDetail;
        UpdateLayout();
    }

    private void UpdateOpenChatNotice()
    {
        // A chat counts as open for notifications only while the Chats tab is showing; under any
        // other tab the route is cleared with null and 0, so that chat's messages notify again.
        if (Rail.SelectedTab == SidebarTab.Chats && _openChatRoute is { } route)
            Platform.NotificationService.SetOpenChat(route.PeerId, route.Type);
        else
            Platform.NotificationService.SetOpenChat(null, 0);
    }

    /// <summary>
    /// The AI hub opens assistant chats as type 0 with no name or avatar.
    /// </summary>
    private AiHubPage GetAiPage()
    {
        if (_aiPage is null)
        {
            _aiPage = new AiHubPage();
            // AI 页跳转入口：直接打开该助手会话。
            _aiPage.OpenAssistantChat += userId => OpenChatWith(userId, 0, "", null);
        }
        return _aiPage;
    }

    private ContactsPage GetContactsPage()
    {
        if (_contactsPage is null)
        {
            _contactsPage = new ContactsPage();
            // Picking a contact passes the friend record as initial data for the detail page.
            _contactsPage.ContactSelected += (_, rec) => OpenContactDetailCore(rec.friendId, rec);
            _contactsPage.GroupsRequested += (_, _) => OpenGroupList();
            _contactsPage.NewFriendsRequested += (_, _) =>
            {
                var page = new NewFriendsPage();
                // New Friends and Add Friend pages are created on each request, so each opening
                // starts fresh.
                page.CloseRequested += (_, _) => CloseContactDetail(page);
                SetContactDetail(page);
            };
            _contactsPage.AddFriendRequested += (_, _) =>
            {
                var page = new AddFriendPage();
                // 搜索结果 → 发消息。
                page.SendMessageRequested += (_, t) => OpenChatWith(t.PeerId, 0, t.DisplayName, t.AvatarUrl);
                page.CloseRequested += (_, _) => CloseContactDetail(page);
                SetContactDetail(page);
            };
        }
        return _contactsPage;
    }

    /// <summary>
    /// Records the element as the contacts detail so ShowTab brings it back, and marks the detail
    /// open for narrow windows.
    /// </summary>
    private void SetContactDetail(UIElement el)
    {
        _contactDetail = el;
        DetailHost.Content = el;
        _detailOpen = true;
        UpdateLayout();
    }

    /// <summary>通讯录详情区子页关闭：通讯录标签下回到占位，其他标签（聊天头像进入）回到聊天。</summary>
    private void CloseContactDetail(UIElement el)
    {
        // The comparison stops a late close event from an older page from discarding a newer page
        // opened since.
        if (_contactDetail == el) _contactDetail = null;
        // Off the Contacts tab, for example after a contact was opened from a chat avatar, the
        // chat is restored and _detailOpen is not changed.
        if (Rail.SelectedTab != SidebarTab.Contacts) { RestoreChatDetail(); return; }
        DetailHost.Content = Placeholder("选择一个联系人");
        _detailOpen = false;
        UpdateLayout();
    }

    /// <summary>
    /// Entry used by chat headers; it goes through the contacts path with no initial record.
    /// </summary>
    private void OpenContactDetail(long friendId) => OpenContactDetailCore(friendId, null);

    /// <summary>好友详情页组装 + 「发消息 / 音视频」(quant UserDetailView 头部按钮)：
    /// 发消息 → 打开与其的会话；
    /// 音视频 → <see cref="CallManager.StartCall"/>（AI 助手联系人除外）。</summary>
    private void OpenContactDetailCore(long friendId, Core.Database.FriendRecord initial)
    {
        // The initial record may be null, as when opened from a chat avatar.
        var page = new ContactDetailPage(friendId, initial);
        page.SendMessageRequested += (_, t) => OpenChatWith(t.PeerId, 0, t.DisplayName, t.AvatarUrl);
        page.VoiceCallRequested += (_, t) => StartCallWith(t, "voice");
        page.VideoCallRequested += (_, t) => StartCallWith(t, "video");
        page.BackRequested += (_, _) => CloseContactDetail(page);
        page.Dismissed += (_, _) => CloseContactDetail(page);
        SetContactDetail(page);
    }

    /// <summary>通讯录「音视频」：发起通话，浮层来电页随之接管；发起失败只记日志（对齐 Mac）。</summary>
    private void StartCallWith(ContactChatTarget t, string mode)
    {
        try
        {
            // Assistant contacts return with no call and nothing logged.
            if (Core.Ai.AiAssistantRegistry.IsAssistant(t.PeerId)) return; // 助手无电话
            // Mode is "voice" or "video" from the two page events; the call overlay appears
            // through the Phase handler once CallManager changes phase.
            CallManager.Shared.StartCall(t.PeerId, t.DisplayName, t.AvatarUrl, mode);
        }
        catch (System.Exception ex) { System.Console.WriteLine($"[MainShell] start call error: {ex}"); }
    }
    /// <summary>
    /// The group list is shown as a contacts detail page; picking a group opens it as a type 1 chat
    /// with its name and avatar.
    /// </summary>
    private void OpenGroupList()
    {
        var page = new GroupListPage();
        page.GroupSelected += (_, rec) => OpenChatWith(rec.groupId, 1, rec.name, rec.avatarURL);
        page.NewGroupRequested += (_, _) => OpenNewGroup();
        SetContactDetail(page);
    }

    /// <summary>
    /// Maps each tab to its label; any other value gives an empty string.
    /// </summary>
    private static string TabName(SidebarTab t) => t switch
    {
        SidebarTab.Chats => "聊天",
        SidebarTab.Contacts => "通讯录",
        SidebarTab.AI => "AI",
        SidebarTab.Plaza => "广场",
        SidebarTab.Apps => "应用",
        SidebarTab.Settings => "设置",
        _ => ""
    };

    /// <summary>
    /// Each call makes a new centered TextBlock at 13 or 16 points, colored with the app's
    /// TextSecondaryBrush resource.
    /// </summary>
    private UIElement Placeholder(string text, bool small = false) => new TextBlock
    {
        Text = text,
        FontSize = small ? 13 : 16,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextSecondaryBrush"]
    };

    private SettingsPage GetSettingsPage()
    {
        if (_settingsPage is null)
        {
            _settingsPage = new SettingsPage();
            _settingsPage.EditProfileRequested += OnEditProfileRequested;
            _settingsPage.LoggedOut += OnSettingsLoggedOut;
            // Each request makes a new subpage instance, so settings subpages do not keep state
            // between openings.
            _settingsPage.ShowLoginDevicesRequested += (_, _) => OpenSettingDetail(new LoginDevicesPage());
            _settingsPage.ShowAccountSecurityRequested += (_, _) => OpenSettingDetail(new AccountSecurityPage());
            _settingsPage.ShowMessageNotificationRequested += (_, _) => OpenSettingDetail(new MessageNotificationPage());
            _settingsPage.ShowRealnameRequested += (_, _) => OpenSettingDetail(new RealnameAuthPage());
            _settingsPage.ShowWalletRequested += (_, _) => OpenSettingDetail(new WalletPage());
            _settingsPage.ShowVipRequested += (_, _) => OpenSettingDetail(new VipPage());
            _settingsPage.ShowGeneralRequested += (_, _) => OpenSettingDetail(new GeneralPage());
            // 设置子页内的跳转统一放进详情区。
            SettingsNav.Open = OpenSettingDetail;
        }
        return _settingsPage;
    }

    /// <summary>把设置区子页放进详情区。</summary>
    private void OpenSettingDetail(UIElement page)
    {
        DetailHost.Content = page;
        _detailOpen = true;
        UpdateLayout();
    }

    /// <summary>打开个人资料编辑器（Mac 模态编辑器 → WinUI 内容对话框），并监听保存与删号结果。</summary>
    private async void OnEditProfileRequested(object sender, System.EventArgs e)
    {
        try
        {
            // 对话框关闭交给页内「取消/保存」回调（各自 Hide）。
            var editor = new ProfileEditView();
            var dialog = new ContentDialog
            {
                Content = editor,
                XamlRoot = XamlRoot
            };
            // Each editor outcome hides the dialog, which ends the pending ShowAsync below.
            editor.Cancelled += (_, _) => dialog.Hide();
            // 保存成功 → 关编辑器并刷新资料卡（quant invalidateDataCache + loadAccountData）。
            editor.SaveCompleted += (_, _) => { dialog.Hide(); _settingsPage?.RefreshProfile(); };
            // 注销账号成功 → 关编辑器并走退出登录流程。
            editor.AccountDeleted += (_, _) => { dialog.Hide(); OnSettingsLoggedOut(this, System.EventArgs.Empty); };
            // 注销账号 → 先关编辑器（同一时间只能开一个内容对话框），关闭后再弹二次确认。
            bool deleteAsked = false;
            editor.DeleteAccountRequested += (_, _) => { deleteAsked = true; dialog.Hide(); };
            // 对话框显示后再拉取资料。
            dialog.Opened += (_, _) => editor.BeginLoad();
            // Awaits until Hide is called from one of the editor events. A cancelled confirmation
            // or a failed deletion shows the editor again.
            do { deleteAsked = false; await dialog.ShowAsync(); }
            while (deleteAsked && !await editor.ConfirmDeleteAccountAsync(XamlRoot));
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[MainShell] open profile editor error: {ex}");
        }
    }

    private void OnSettingsLoggedOut(object sender, System.EventArgs e)
    {
        try
        {
            // 退出登录：停掉 WS 长连接并回到登录页。
            WsClient.Shared.Stop();
            // The socket is stopped before navigating, so the login page starts without the old
            // connection; any error is only logged.
            Frame.Navigate(typeof(LoginPage));
        }
        catch (System.Exception ex)
        {
            System.Console.WriteLine($"[MainShell] logout navigation error: {ex}");
        }
    }
}
