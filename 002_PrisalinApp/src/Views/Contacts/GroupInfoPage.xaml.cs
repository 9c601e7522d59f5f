// 群信息页(WinUI)—— 布局见 Views/Contacts/GroupInfoPage.xaml。
// 壳 + 绑定:数据/动作下沉 Core 的 Prisalin.Core.ViewModels.GroupInfoViewModel(群基础数据/成员/群设置/
// 编辑名称与公告/头像上传/踢人/退群/解散)。本文件只做 UI 绑定、状态展示(加载/错误/重试),
// 以及把返回/成员点击/加成员/退群成功几个跨页导航事件回传给壳页面。
//
// 成员面板:ItemsRepeater + UniformGridLayout,9 个/行,「＋」「−」入口跟随成员末尾。
// 成员 Tile 绑定 UserId(Tag)+ DisplayName + AvatarUrl(AvatarView.Url)+ 移除角标可见性。
// 跨页导航:返回 -> BackRequested;成员点击(移除模式下忽略/自己不可点)-> MemberSelected(UserId);
//   加成员瓦片点击 -> AddMemberRequested;退群/解散成功 -> LeftGroup。
// 护栏:Loaded 可能再次触发 -> 只启动一次;任何回调异常被吞(只 Console.WriteLine),
// 避免托管异常传播到 COM/WinUI 边界致崩溃。
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.ViewModels;
using Prisalin.App.Views.Plaza;

namespace Prisalin.App.Views.Contacts;

/// <summary>
/// 群信息页:顶栏(返回+标题)+ 群头像/群名/群主/群公告/成员网格/群设置/退群或解散(群主)。
/// 成员:点击 -> MemberSelected;「＋」-> AddMemberRequested;「−」切换移除模式(群主/群管理),
/// 移除模式下点角标 -> 确认 -> 踢人。退出/解散 = 二次确认后执行。
/// </summary>
public sealed partial class GroupInfoPage : Page
{
    /// <summary>群信息 ViewModel(XAML 绑定入口)。</summary>
    public GroupInfoViewModel ViewModel { get; }

    /// <summary>"退出/解散成功 → 回最近列表"事件。</summary>
    public event EventHandler? LeftGroup;

    /// <summary>"返回"事件。</summary>
    public event EventHandler? BackRequested;

    /// <summary>成员点击(非移除模式、非自己):交给壳跳转用户资料。</summary>
    public event EventHandler<long>? MemberSelected;

    /// <summary>「＋」点击(移除模式已退出):壳推送加成员页。</summary>
    public event EventHandler? AddMemberRequested;

    /// <summary>
    /// Backing list for MembersRepeater. RebuildGridItems clears and refills it on every call, in
    /// this order: member tiles, then the "＋" tile, then the "−" tile.
    /// </summary>
    private readonly ObservableCollection<MemberGridItem> _gridItems = new();

    /// <summary>
    /// Guards ViewModel.Start so it runs once per load. It is set before Start is called, so a
    /// throwing Start is not retried on the next Loaded. OnUnloaded resets it so that a later load
    /// starts again.
    /// </summary>
    private bool _startedOnce;
    /// <summary>
    /// Re-entrancy flag for HandlePendingActionAsync. While a dialog is on screen, further
    /// PendingAction notifications return at once, so only one ContentDialog is open at a time;
    /// WinUI throws if a second one is shown.
    /// </summary>
    private bool _dialogOpen;

    public GroupInfoPage(long groupId)
    {
        // The ViewModel is assigned before InitializeComponent, so it is already non-null while
        // the XAML tree is built.
        ViewModel = new GroupInfoViewModel(groupId);
        InitializeComponent();
        HeaderTitle.Text = Prisalin.App.Platform.Loc.T("win.group.chat_info");
        ToolTipService.SetToolTip(BackButton, Prisalin.App.Platform.Loc.T("common.back"));
        ToolTipService.SetToolTip(EditNameButton, Prisalin.App.Platform.Loc.T("win.group.edit_name"));
        ToolTipService.SetToolTip(EditNoticeButton, Prisalin.App.Platform.Loc.T("win.group.edit_notice"));
        ChangeAvatarButton.Content = Prisalin.App.Platform.Loc.T("win.group.change_avatar");
        NoticeHeader.Text = Prisalin.App.Platform.Loc.T("group.announcement_label");
        MuteLabel.Text = Prisalin.App.Platform.Loc.T("group.mute_notifications");
        PinLabel.Text = Prisalin.App.Platform.Loc.T("win.contacts.pin_chat");
        ClearHistoryLabel.Text = Prisalin.App.Platform.Loc.T("group.clear_history");
        ComplaintLabel.Text = Prisalin.App.Platform.Loc.T("group.report");
        QuitButton.Content = Prisalin.App.Platform.Loc.T("group.leave");
        DissolveButton.Content = Prisalin.App.Platform.Loc.T("group.dismiss");
        RetryButton.Content = Prisalin.App.Platform.Loc.T("common.retry");

        // The source is set once. Later updates change this same collection instead of replacing
        // ItemsSource.
        MembersRepeater.ItemsSource = _gridItems;
        // Every ViewModel property change, from any thread, enters the page through
        // OnViewModelPropertyChanged.
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded 在标签来回切换时可能再次触发 —— 只启动一次,
        // 且本页被前置时不重复拉取。
        if (_startedOnce) return;
        _startedOnce = true;
        try
        {
            // UpdateAll runs before Start, so the page first shows the ViewModel's current state
            // (for example the loading ring). It then reacts to the change notifications that
            // Start may raise.
            UpdateAll();
            ViewModel.Start();
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] start error: {ex}"); }
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        // 兜底 Loaded 重复触发的顺序不确定,Frame 导航总会触发这里。
        base.OnNavigatedTo(e);
        // Frame navigation always reaches this method, while Loaded may fire again or in a
        // different order. _startedOnce makes the second call a no-op, so Start runs once per load.
        OnLoaded(this, new RoutedEventArgs());
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // 停止 ViewModel(兜底,防订阅悬挂)。
        _startedOnce = false;
        // Stop pairs with the Start in OnLoaded. Because _startedOnce was cleared above, the next
        // Loaded or OnNavigatedTo calls Start again.
        try { ViewModel.Stop(); }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] stop error: {ex}"); }
    }

    // ---- ViewModel 变更 → UI(回调线程不定,统一切 UI 线程)----

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // On the UI thread the change is applied at once. Otherwise the property name is captured
        // and replayed on the page's dispatcher, because every handler below touches XAML
        // elements.
        if (DispatcherQueue.HasThreadAccess) HandleVmChange(e.PropertyName);
        else DispatcherQueue.TryEnqueue(() => HandleVmChange(e.PropertyName));
    }

    private void HandleVmChange(string? propertyName)
    {
        try
        {
            // Four properties refresh only their own part of the UI. Any other name falls through
            // to UpdateAll; this includes null or empty, which by INotifyPropertyChanged
            // convention means "all properties". For example, a change to IsSyncing or Group
            // redraws everything.
            switch (propertyName)
            {
                case nameof(GroupInfoViewModel.PendingAction):
                    // Fire-and-forget. HandlePendingActionAsync catches its own exceptions, and
                    // _dialogOpen drops notifications that arrive while a dialog is open.
                    _ = HandlePendingActionAsync();
                    break;
                case nameof(GroupInfoViewModel.RemoveMode):
                    // RemoveMode changes only which member tiles get a remove badge, so only the
                    // grid is rebuilt.
                    RebuildGridItems();
                    break;
                case nameof(GroupInfoViewModel.ErrorMessage):
                    // UpdateError also calls UpdateStateVisibility. This lets the page switch
                    // between the inline InfoBar and the full-page error state.
                    UpdateError();
                    break;
                case nameof(GroupInfoViewModel.UploadingAvatar):
                    UpdateAvatarUploading();
                    break;
                default:
                    UpdateAll();
                    break;
            }
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] vm change error: {ex}"); }
    }

    private void UpdateAll()
    {
        // Visibility is settled first. UpdateContent then fills the fields; it does nothing until
        // Group is non-null.
        UpdateStateVisibility();
        UpdateContent();
        UpdateError();
        UpdateAvatarUploading();
        RebuildGridItems();
    }

    /// <summary>
    /// 重建网格项(成员 + 「＋」入口 + 「−」切换方片)。成员为 0 时只要群存在仍给出「＋」入口。
    /// </summary>
    private void RebuildGridItems()
    {
        try
        {
            // The grid is rebuilt from scratch instead of being diffed. Each call is therefore
            // independent of earlier state, and a throw part-way leaves a partly filled grid.
            _gridItems.Clear();
            var vm = ViewModel;

            foreach (var member in vm.Members)
            {
                // A badge needs both conditions. Outside remove mode no member is removable,
                // whatever IsMemberRemovable would return.
                bool removable = vm.RemoveMode && vm.IsMemberRemovable(member.userId);
                _gridItems.Add(MemberGridItem.ForMember(member, removable));
            }

            // The "＋" tile depends only on the group being loaded. A loaded group with 0 members
            // still yields one tile.
            if (vm.Group is not null)
                _gridItems.Add(MemberGridItem.Add());

            // Tile counts: a plain member in a 3-member group sees 3 + 1 = 4 tiles, while an owner
            // or admin sees 5 with the "−" toggle.
            if (vm.IsOwnerOrAdmin)
                _gridItems.Add(MemberGridItem.RemoveToggle());
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] rebuild grid error: {ex}"); }
    }

    // ---- 状态展示(加载 / 错误)----

    private void UpdateStateVisibility()
    {
        bool hasContent = ViewModel.Group is not null;
        // Loaded content outranks an error, and an error outranks loading. If Group is set and
        // ErrorMessage is non-empty, hasError is false here and UpdateError shows the InfoBar
        // instead.
        bool hasError = !string.IsNullOrEmpty(ViewModel.ErrorMessage) && !hasContent;
        // When Group is null, there is no error and IsSyncing is false, the branch below shows the
        // (empty) content scroll instead of the ring.
        bool loading = ViewModel.IsSyncing && !hasContent && !hasError;

        if (hasError)
        {
            ErrorStateText.Text = ViewModel.ErrorMessage ?? Prisalin.App.Platform.Loc.T("common.load_failed");
            ErrorState.Visibility = Visibility.Visible;
            ContentScroll.Visibility = Visibility.Collapsed;
            LoadingRing.Visibility = Visibility.Collapsed;
            LoadingRing.IsActive = false;
            return;
        }

        ErrorState.Visibility = Visibility.Collapsed;
        if (loading)
        {
            LoadingRing.Visibility = Visibility.Visible;
            LoadingRing.IsActive = true;
            ContentScroll.Visibility = Visibility.Collapsed;
        }
        else
        {
            LoadingRing.Visibility = Visibility.Collapsed;
            LoadingRing.IsActive = false;
            ContentScroll.Visibility = Visibility.Visible;
        }
    }

    private void UpdateContent()
    {
        var group = ViewModel.Group;
        // Returning early leaves whatever was last shown in place. Fields are only overwritten
        // once a group is available.
        if (group is null) return;

        GroupAvatar.IsGroup = true;
        GroupAvatar.GroupId = group.groupId;
        GroupAvatar.Url = group.avatarURL;
        GroupAvatar.Name = string.IsNullOrEmpty(group.name) ? Prisalin.App.Platform.Loc.T("chat.group_default_name") : group.name;
        // An empty name falls back to the default group name both on the avatar placeholder and in
        // the title.
        GroupNameText.Text = string.IsNullOrEmpty(group.name) ? Prisalin.App.Platform.Loc.T("chat.group_default_name") : group.name;
        // The notice uses IsNullOrWhiteSpace, so a notice of only spaces counts as absent. The
        // name check above uses IsNullOrEmpty.
        NoticeText.Text = string.IsNullOrWhiteSpace(group.notice) ? Prisalin.App.Platform.Loc.T("win.group.no_notice") : group.notice;
        // Both labels use ViewModel.MemberCount rather than counting Members. They can differ from
        // the number of tiles in the grid.
        MemberHeader.Text = Prisalin.App.Platform.Loc.TF("win.group.members_header_count", ViewModel.MemberCount);
        MemberCountText.Text = Prisalin.App.Platform.Loc.TF("win.group.member_count_suffix", ViewModel.MemberCount);

        // 群主行:从成员列表查 ownerId 对应名字(没命中则隐藏整行)。
        string? ownerName = null;
        // The first member whose userId equals ownerId supplies the name. If the owner is not in
        // the loaded list, or has an empty displayName, the owner card is hidden.
        foreach (var member in ViewModel.Members)
        {
            if (member.userId == group.ownerId) { ownerName = member.displayName; break; }
        }
        if (string.IsNullOrEmpty(ownerName))
            OwnerCard.Visibility = Visibility.Collapsed;
        else
        {
            OwnerText.Text = Prisalin.App.Platform.Loc.TF("win.group.owner_prefix", ownerName);
            OwnerCard.Visibility = Visibility.Visible;
        }

        bool isOwner = ViewModel.IsOwner;
        bool canAdmin = ViewModel.IsOwnerOrAdmin;
        EditNameButton.Visibility = canAdmin ? Visibility.Visible : Visibility.Collapsed;
        EditNoticeButton.Visibility = canAdmin ? Visibility.Visible : Visibility.Collapsed;
        ChangeAvatarButton.Visibility = canAdmin ? Visibility.Visible : Visibility.Collapsed;

        // The owner sees only Dissolve, and other members see only Quit. Once StillInGroup is
        // false, both buttons and the whole danger card are hidden.
        QuitButton.Visibility = (!isOwner && ViewModel.StillInGroup) ? Visibility.Visible : Visibility.Collapsed;
        DissolveButton.Visibility = (isOwner && ViewModel.StillInGroup) ? Visibility.Visible : Visibility.Collapsed;
        DangerCard.Visibility = ViewModel.StillInGroup ? Visibility.Visible : Visibility.Collapsed;

        // 群设置:仅在值不同时回写开关,Toggled 回调里同值会被忽略。
        if (DndToggle.IsOn != ViewModel.IsDnd) DndToggle.IsOn = ViewModel.IsDnd;
        // As with DndToggle, the switch is written only on a real difference. OnTopToggled then
        // sees IsOn equal to IsTop and skips SetTopAsync.
        if (TopToggle.IsOn != ViewModel.IsTop) TopToggle.IsOn = ViewModel.IsTop;
    }

    /// <summary>错误显示:已有群数据时用 InfoBar 提示,否则由整页错误态承载。</summary>
    private void UpdateError()
    {
        var msg = ViewModel.ErrorMessage;
        // This only opens the InfoBar and never closes it. It closes when the user dismisses it,
        // which calls ConsumeError through OnErrorBarClosed.
        if (!string.IsNullOrEmpty(msg) && ViewModel.Group is not null)
        {
            ErrorBar.Message = msg;
            ErrorBar.IsOpen = true;
        }
        // Re-evaluated here because an error without a group must replace the content with the
        // full-page error state.
        UpdateStateVisibility();
    }

    private void UpdateAvatarUploading()
    {
        bool uploading = ViewModel.UploadingAvatar;
        AvatarUploadRing.Visibility = uploading ? Visibility.Visible : Visibility.Collapsed;
        AvatarUploadRing.IsActive = uploading;
    }

    /// <summary>
    /// Dismissing the bar clears the error in the ViewModel, so the same message is not shown
    /// again.
    /// </summary>
    private void OnErrorBarClosed(InfoBar sender, InfoBarClosedEventArgs args) => ViewModel.ConsumeError();

    private void OnBack(object sender, RoutedEventArgs e) => BackRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// No dialog opens here. The rename, notice, quit and dissolve dialogs are shown only from
    /// HandlePendingActionAsync when PendingAction changes.
    /// </summary>
    private void OnEditNameClick(object sender, RoutedEventArgs e) => ViewModel.RequestRename();

    private void OnEditNoticeClick(object sender, RoutedEventArgs e) => ViewModel.RequestEditNotice();

    private void OnQuitClick(object sender, RoutedEventArgs e) => ViewModel.RequestQuit();

    private void OnDissolveClick(object sender, RoutedEventArgs e) => ViewModel.RequestDissolve();

    // ---- 成员网格:UniformGridLayout MaximumRowsOrColumns=9 ----

    private void OnMemberTapped(object sender, TappedRoutedEventArgs e)
    {
        try
        {
            // The tile's Tag must be a boxed long. Anything else, including tiles with no Tag,
            // ends the tap silently.
            if (sender is not FrameworkElement fe || fe.Tag is not long userId) return;
            if (ViewModel.RemoveMode) return;             // 移除模式下忽略头像点击(防误触)
            if (userId == ViewModel.SelfId) return;       // 自己不跳自己(防御)
            MemberSelected?.Invoke(this, userId);
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] member tap error: {ex}"); }
    }

    /// <summary>移除模式下点角标 = 踢人请求(由 ViewModel 发起二次确认)。</summary>
    private void OnRemoveBadgeTapped(object sender, TappedRoutedEventArgs e)
    {
        try
        {
            e.Handled = true;                             // 不冒泡到方片(否则再触发一次 MemberSelected)
            // The display name is looked up in the current Members. If that user has dropped out
            // of the list since the grid was built, the tap does nothing.
            if (sender is not FrameworkElement fe || fe.Tag is not long userId) return;
            string? name = null;
            foreach (var member in ViewModel.Members)
            {
                if (member.userId == userId) { name = member.displayName; break; }
            }
            if (name is null) return;
            ViewModel.RequestKick(userId, name);
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] remove badge tap error: {ex}"); }
    }

    /// <summary>「＋」点击 → 先退出移除模式,再请求加成员页。</summary>
    private void OnAddTileTapped(object sender, TappedRoutedEventArgs e)
    {
        try
        {
            // Leaving remove mode first raises a RemoveMode change that rebuilds the grid without
            // badges, before the host navigates to the add-member page.
            ViewModel.ExitRemoveMode();
            AddMemberRequested?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] add tile tap error: {ex}"); }
    }

    /// <summary>「−」点击 = 切换移除模式。</summary>
    private void OnRemoveToggleTapped(object sender, TappedRoutedEventArgs e)
    {
        try { ViewModel.ToggleRemoveMode(); }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] remove toggle tap error: {ex}"); }
    }

    /// <summary>重试:先清错误再重拉。</summary>
    private async void OnRetryClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clearing the error first makes hasError false in UpdateStateVisibility. While the
            // refresh syncs, the page can then show the loading ring instead of the stale error.
            ViewModel.ConsumeError();
            await ViewModel.RefreshFromServerAsync();
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] retry error: {ex}"); }
    }

    // ---- 确认/输入框(VM 请求不做异步,这里串起来执行)----

    /// <summary>消费 ViewModel 弹窗请求(PendingAction);_dialogOpen 重入锁;结束后 DismissPending。</summary>
    private async Task HandlePendingActionAsync()
    {
        if (_dialogOpen) return;
        // The action is read once. Later changes to PendingAction during the await do not alter
        // which dialog this call shows.
        var action = ViewModel.PendingAction;
        if (action == GroupInfoViewModel.PendingActionKind.None) return;

        _dialogOpen = true;
        try
        {
            switch (action)
            {
                case GroupInfoViewModel.PendingActionKind.Rename:
                    await ShowTextDialogAsync(
                        Prisalin.App.Platform.Loc.T("win.group.edit_name"),
                        ViewModel.PendingActionText,
                        async text => await ViewModel.SubmitNewNameAsync(text));
                    break;
                case GroupInfoViewModel.PendingActionKind.Notice:
                    await ShowTextDialogAsync(
                        Prisalin.App.Platform.Loc.T("win.group.edit_notice"),
                        ViewModel.PendingActionText,
                        async text => await ViewModel.SubmitNewNoticeAsync(text),
                        multiline: true);
                    break;
                case GroupInfoViewModel.PendingActionKind.ConfirmQuit:
                    await ShowConfirmAsync(
                        Prisalin.App.Platform.Loc.T("group.leave"),
                        Prisalin.App.Platform.Loc.T("win.group.quit_confirm"),
                        Prisalin.App.Platform.Loc.T("win.group.quit_button"),
                        async () => { if (await ViewModel.PerformQuitAsync()) LeftGroup?.Invoke(this, EventArgs.Empty); });
                    break;
                case GroupInfoViewModel.PendingActionKind.ConfirmDissolve:
                    await ShowConfirmAsync(
                        Prisalin.App.Platform.Loc.T("group.dismiss"),
                        Prisalin.App.Platform.Loc.T("win.group.dissolve_confirm"),
                        Prisalin.App.Platform.Loc.T("win.group.dissolve_button"),
                        async () => { if (await ViewModel.PerformDissolveAsync()) LeftGroup?.Invoke(this, EventArgs.Empty); });
                    break;
                case GroupInfoViewModel.PendingActionKind.ConfirmKick:
                    // The id is copied before the dialog opens. The confirmed kick therefore
                    // targets the member shown in the prompt, even if PendingKickUserId changes
                    // meanwhile.
                    long kickUserId = ViewModel.PendingKickUserId;
                    await ShowConfirmAsync(
                        Prisalin.App.Platform.Loc.T("win.group.kick_title"),
                        Prisalin.App.Platform.Loc.TF("win.group.kick_confirm", ViewModel.PendingKickName),
                        Prisalin.App.Platform.Loc.T("win.group.kick_button"),
                        async () => await ViewModel.KickMemberAsync(kickUserId));
                    break;
            }
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] pending action error: {ex}"); }
        finally
        {
            // This runs on confirm, cancel and exception alike, and before _dialogOpen is cleared.
            // If DismissPending raises a PendingAction change synchronously, the nested call still
            // sees _dialogOpen set and returns.
            ViewModel.DismissPending();
            _dialogOpen = false;
        }
    }

    /// <summary>单行/多行输入对话框;保存时把输入交给 onConfirm。</summary>
    private async Task ShowTextDialogAsync(string title, string? initial, Func<string, Task> onConfirm, bool multiline = false)
    {
        // A null initial text becomes an empty box. Multiline mode accepts Enter as a newline,
        // wraps, and starts 96 pixels tall; single-line mode has no minimum height.
        var box = new TextBox
        {
            Text = initial ?? "",
            AcceptsReturn = multiline,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
            MinHeight = multiline ? 96 : 0
        };
        // XamlRoot must be set for a ContentDialog in WinUI 3 desktop apps. Primary is the default
        // button, so Enter saves.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = box,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = XamlRoot
        };
        var result = await dialog.ShowAsync();
        // Only the Save button submits. Cancel, Escape or a dismissed dialog return without
        // calling onConfirm.
        if (result == ContentDialogResult.Primary)
            await onConfirm(box.Text ?? "");
    }

    /// <summary>确认对话框;只有确认分支执行 onConfirm。</summary>
    private async Task ShowConfirmAsync(string title, string message, string confirmLabel, Func<Task> onConfirm)
    {
        // Close is the default button here, so pressing Enter on a quit, dissolve or kick prompt
        // cancels instead of confirming.
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            PrimaryButtonText = confirmLabel,
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = XamlRoot
        };
        var result = await dialog.ShowAsync();
        if (result == ContentDialogResult.Primary)
            await onConfirm();
    }

    // ---- 群设置接线(写入由 ViewModel 封装)----

    /// <summary>免打扰开关 → ViewModel.SetDndAsync。</summary>
    private async void OnDndToggled(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not ToggleSwitch ts) return;
            if (ts.IsOn == ViewModel.IsDnd) return;       // 程序回写同值,忽略
            await ViewModel.SetDndAsync(ts.IsOn);
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] dnd toggle error: {ex}"); }
    }

    /// <summary>置顶开关 → ViewModel.SetTopAsync。</summary>
    private async void OnTopToggled(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is not ToggleSwitch ts) return;
            if (ts.IsOn == ViewModel.IsTop) return;
            await ViewModel.SetTopAsync(ts.IsOn);
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] top toggle error: {ex}"); }
    }

    /// <summary>清空聊天记录:确认 → ClearHistoryAsync(仅本机)。</summary>
    private async void OnClearHistoryClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The name is null until the group loads. The prompt then uses the generic wording
            // without a group name.
            string? name = ViewModel.Group?.name;
            var dialog = new ContentDialog
            {
                Title = "清空聊天记录",
                Content = string.IsNullOrEmpty(name) ? "确定清空本群聊天记录？此操作仅清除本机记录，不可恢复。" : string.Concat("确定清空「", name, "」的聊天记录？此操作仅清除本机记录，不可恢复。"),
                PrimaryButtonText = "清空",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
                XamlRoot = XamlRoot
            };
            var result = await dialog.ShowAsync();
            if (result != ContentDialogResult.Primary) return;
            // Runs only after the user picks the "清空" button. Every other result returns above.
            await ViewModel.ClearHistoryAsync();
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] clear history error: {ex}"); }
    }

    /// <summary>举报:群 -> 共用举报弹窗。</summary>
    private async void OnComplaintClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var group = ViewModel.Group;
            // Without a loaded group, the dialog falls back to a generic group label. The second
            // text always carries the group id.
            await new ReportDialog(ReportTargetType.Group, ViewModel.GroupId,
                group?.name ?? "群聊", $"群信息 #{ViewModel.GroupId}") { XamlRoot = XamlRoot }.ShowAsync();
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] complaint error: {ex}"); }
    }

    // ---- 群头像换图 ----

    /// <summary>点「换头像」→ FileOpenPicker 选图 → ViewModel 上传并回写(群主/群管理才显示)。</summary>
    private async void OnChangeAvatarClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail,
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary
            };
            // Only these three extensions can be chosen.
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");
            // In a desktop WinUI 3 app the picker must be tied to a window handle before it is
            // shown. Without the main window it cannot open, so the click is only logged.
            if (App.MainWindow is null)
            {
                Console.WriteLine("[GroupInfoPage] change avatar: MainWindow 为空，无法弹出选图");
                return;
            }
            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

            var file = await picker.PickSingleFileAsync();
            // A null file means the user cancelled the picker, so nothing is uploaded.
            if (file is null) return;
            var buffer = await Windows.Storage.FileIO.ReadBufferAsync(file);
            // The whole file is read into one byte array and handed to the ViewModel. While it
            // uploads, the UploadingAvatar change drives AvatarUploadRing through
            // UpdateAvatarUploading.
            byte[] data = buffer.ToArray();
            await ViewModel.UploadAndSetGroupAvatarAsync(data);
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoPage] change avatar error: {ex}"); }
    }
}
