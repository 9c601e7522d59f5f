/*
 * Backs a group profile screen. Start records the current user id, subscribes to the shared chat
 * repository's Changed event, loads the group, member list and session from local storage, and
 * then pulls the group and members from the server. Every Changed event reloads local state and
 * applies it through the dispatcher, which also refreshes the owner and admin flags. User actions
 * take two steps: a Request method stages PendingAction and any prefilled text, then a Submit or
 * Perform method calls the repository or API and reports failure through ErrorMessage. Stop
 * detaches the Changed handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Prisalin.Core.Data;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 群资料（群成员与设置）页的 ViewModel。
/// 与 <see cref="ChatViewModel"/> 共用 <see cref="ChatRepository"/>：改名/公告/退群/解散均以该群为上下文。
/// </summary>
public partial class GroupInfoViewModel : PrisalinViewModel
{
    /// <summary>
    /// Api reads ApiClient.Shared on every access, while _chat is captured once when the object is
    /// created.
    /// </summary>
    private ApiClient Api => ApiClient.Shared;
    private readonly ChatRepository _chat = ChatRepository.Shared;

    public long GroupId { get; }

    /// <summary>
    /// Group is null when the row is missing, dissolved or quit. Setting it raises change
    /// notifications for the listed derived properties so their bindings update too.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOwner)), NotifyPropertyChangedFor(nameof(IsOwnerOrAdmin)), NotifyPropertyChangedFor(nameof(StillInGroup)), NotifyPropertyChangedFor(nameof(IsDnd))]
    private GroupRecord? _group;    // DB 镜像；解散/退群将置空
    [ObservableProperty] private bool _isSyncing;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private bool _uploadingAvatar;
    /// <summary>
    /// SelfId stays null until Start runs. While it is null, ReloadFromLocalAsync does nothing and
    /// every permission check returns false.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsOwner)), NotifyPropertyChangedFor(nameof(IsOwnerOrAdmin))]
    private long? _selfId;

    public ObservableCollection<GroupMemberRecord> Members { get; } = new();

    public GroupInfoViewModel(long groupId) => GroupId = groupId;

    // ---------- 派生属性 ----------
    public bool IsOwner { get { var g = Group; return g != null && SelfId.HasValue && g.ownerId == SelfId.Value; } }
    /// <summary>
    /// The owner check comes first. Otherwise admin status comes from the isManager flag on the
    /// current user's entry in Members, so it is false until members are loaded.
    /// </summary>
    public bool IsOwnerOrAdmin
    {
        get
        {
            if (!SelfId.HasValue) return false;
            if (IsOwner) return true;
            return Members.FirstOrDefault(m => m.userId == SelfId.Value)?.isManager == true;
        }
    }
    public bool StillInGroup => Group != null;
    public int MemberCount => Members.Count;
    /// <summary>
    /// A non-admin can only switch remove mode off, never on.
    /// </summary>
    public void ToggleRemoveMode() { if (!IsOwnerOrAdmin) { RemoveMode = false; return; } RemoveMode = !RemoveMode; }
    public void ExitRemoveMode() => RemoveMode = false;
    /// <summary>
    /// Example: with SelfId 5 and owner 9, an admin may remove user 7 but not user 5 (self) or user
    /// 9 (owner).
    /// </summary>
    public bool IsMemberRemovable(long userId) => IsOwnerOrAdmin && userId != SelfId && userId != Group?.ownerId;
    public bool IsDnd => Group?.isDnd == true;

    // 成员邀请面板用：现有成员 ID 集合
    public HashSet<long> ExistingMemberIds => Members.Select(m => m.userId).ToHashSet();

    // 确认弹窗待执行动作 / 输入预填项
    public enum PendingActionKind { None, Rename, Notice, ConfirmQuit, ConfirmDissolve, ConfirmKick }
    [ObservableProperty] private PendingActionKind _pendingAction = PendingActionKind.None;
    [ObservableProperty] private string _pendingActionText = "";   // 重命名/编辑公告：预填值
    [ObservableProperty] private long _pendingKickUserId;          // 踢人：待踢成员 userId
    [ObservableProperty] private string _pendingKickName = "";     // 踢人：待踢成员名称（确认提示用）

    // 删成员模式
    [ObservableProperty] private bool _removeMode;

    [ObservableProperty] private bool _isTop;            // 顶置

    // ---------- 启动/停止：订阅 repo ----------
    private bool _subscribed;
    /// <summary>
    /// The _subscribed flag stops repeated Start calls from attaching the handler more than once.
    /// Local data loads first, so cached content appears before the server round trip.
    /// RefreshFromServerAsync does not reload local state itself, so its results reach these
    /// properties only through a later reload.
    /// </summary>
    public async void Start()
    {
        SelfId = TokenStore.Shared.UserId();
        if (!_subscribed)
        {
            _chat.Changed += OnRepoChanged;
            _subscribed = true;
        }
        await ReloadFromLocalAsync();
        await RefreshFromServerAsync();
    }

    public void Stop()
    {
        if (_subscribed)
        {
            _chat.Changed -= OnRepoChanged;
            _subscribed = false;
        }
    }

    /// <summary>
    /// The handler is async void, so it catches and logs every exception to keep a failed reload
    /// from escaping the event.
    /// </summary>
    private async void OnRepoChanged()
    {
        try { await ReloadFromLocalAsync(); }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoViewModel] reload on change error: {ex}"); }
    }

    /// <summary>
    /// All three loads finish before anything is applied. The values are then set together inside
    /// PrisalinDispatcher.Post, so Group, IsTop and the bound collection change in a single step.
    /// The session type 1 is the same value SetTopAsync uses for this group.
    /// </summary>
    private async Task ReloadFromLocalAsync()
    {
        var self = SelfId;
        if (!self.HasValue) return;
        try
        {
            var g = await _chat.LoadGroupAsync(self.Value, GroupId);
            var members = await _chat.LoadGroupMembersAsync(self.Value, GroupId);
            var session = await _chat.LoadSessionAsync(self.Value, GroupId, 1);
            PrisalinDispatcher.Post(() =>
            {
                // A dissolved or quit group maps to null, which turns StillInGroup false.
                Group = g == null || g.dissolved || g.quit ? null : g;
                IsTop = session?.isTop == true; // <- 同步顶置
                // The collection is cleared and refilled because Members is get-only and bound by
                // reference. MemberCount and the other derived values do not follow collection
                // changes on their own, so they are raised manually below.
                Members.Clear();
                foreach (var m in members) Members.Add(m);
                OnPropertyChanged(nameof(MemberCount));
                OnPropertyChanged(nameof(IsOwnerOrAdmin));
                OnPropertyChanged(nameof(ExistingMemberIds)); // 成员增减后面板排除项同步
                // 非管理员态下自动退出删除模式
                if (RemoveMode && !IsOwnerOrAdmin) RemoveMode = false;
            });
        }
        catch (Exception ex) { Console.WriteLine($"[GroupInfoViewModel] reloadFromLocal error: {ex}"); }
    }

    /// <summary>
    /// A failure fetching group details is logged and swallowed so the member sync still runs. A
    /// failure in the member sync reaches the caller, and the finally block always clears
    /// IsSyncing.
    /// </summary>
    public async Task RefreshFromServerAsync()
    {
        IsSyncing = true;
        try
        {
            // 拉群详情
            try { await _chat.StoreServerGroupAsync(await GroupApi.FindGroupAsync(Api, GroupId)); }
            catch (Exception ex) { Console.WriteLine($"[GroupInfoViewModel] findGroup error: {ex}"); }
            // 同步成员列表
            await _chat.SyncGroupMembersAsync(GroupId);
        }
        finally
        {
            IsSyncing = false;
        }
    }

    // ---------- 操作 ----------
    public void RequestRename() { PendingActionText = Group?.name ?? ""; PendingAction = PendingActionKind.Rename; }
    public void RequestEditNotice() { PendingActionText = Group?.notice ?? ""; PendingAction = PendingActionKind.Notice; }
    public void RequestQuit() { PendingAction = PendingActionKind.ConfirmQuit; }
    public void RequestDissolve() { PendingAction = PendingActionKind.ConfirmDissolve; }
    public void RequestKick(long userId, string name) { PendingKickUserId = userId; PendingKickName = name; PendingAction = PendingActionKind.ConfirmKick; }
    public void DismissPending() { PendingAction = PendingActionKind.None; }
    public void ConsumeError() { ErrorMessage = null; }

    /// <summary>
    /// Null or whitespace-only input is ignored without an error. For example, "  Team " is sent as
    /// "Team". A null result from ModifyGroupAsync counts as failure.
    /// </summary>
    public async Task SubmitNewNameAsync(string newName)
    {
        var name = (newName ?? "").Trim();
        if (name.Length == 0) return;
        var res = await _chat.ModifyGroupAsync(GroupId, name, null, null, null);
        if (res == null) ErrorMessage = "修改群名失败，请重试";
    }

    public async Task SubmitNewNoticeAsync(string newNotice)
    {
        // Unlike the name, the notice is not trimmed and may be empty, so the notice can be
        // cleared.
        var res = await _chat.ModifyGroupAsync(GroupId, null, newNotice ?? "", null, null);
        if (res == null) ErrorMessage = "修改群公告失败，请重试";
    }

    /// <summary>
    /// UploadingAvatar blocks overlapping uploads, and the finally block resets it even after the
    /// empty-data early return. The current name is sent along with the new images.
    /// </summary>
    public async Task UploadAndSetGroupAvatarAsync(byte[] imageData)
    {
        if (UploadingAvatar) return;
        UploadingAvatar = true;
        ErrorMessage = null;
        try
        {
            if (imageData.Length == 0) { ErrorMessage = "图片读取失败"; return; }
            var vo = await FriendApi.UploadImageAsync(Api, imageData, "image.jpg", "image/jpeg");
            // When the upload returns no thumbnail, the original URL is used for both image
            // fields.
            var res = await _chat.ModifyGroupAsync(GroupId, Group?.name, null, vo.originUrl, vo.thumbUrl ?? vo.originUrl);
            if (res == null) ErrorMessage = "设置群头像失败，请重试";
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GroupInfoViewModel] uploadAndSetGroupAvatar error: {ex}");
            ErrorMessage = ex.Message;
        }
        finally { UploadingAvatar = false; }
    }

    /// <summary>
    /// Returns true only when the repository reports success, so the caller can decide whether to
    /// close the screen. On failure it also sets ErrorMessage.
    /// </summary>
    public async Task<bool> PerformQuitAsync()
    {
        var ok = await _chat.QuitGroupAsync(GroupId);
        if (!ok) ErrorMessage = "退群失败，请重试";
        return ok;
    }

    public async Task<bool> PerformDissolveAsync()
    {
        var ok = await _chat.DissolveGroupAsync(GroupId);
        if (!ok) ErrorMessage = "解散群失败，请重试";
        return ok;
    }

    /// <summary>
    /// Removes one member through the API and then resyncs the member list. Any exception's message
    /// is shown through ErrorMessage.
    /// </summary>
    public async Task KickMemberAsync(long userId)
    {
        try
        {
            await GroupApi.RemoveGroupMembersAsync(Api, new GroupMemberRemoveRequest
            {
                groupId = GroupId,
                userIds = new List<long> { userId }
            });
            await _chat.SyncGroupMembersAsync(GroupId);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; Console.WriteLine($"[GroupInfoViewModel] kickMember error: {ex}"); }
    }

    // 设置成员禁言状态
    public async Task ToggleMuteMemberAsync(long userId, bool isMuted)
    {
        // isMuted is sent exactly as given rather than flipped from the current state, and the
        // member list is then resynced.
        try
        {
            await GroupApi.SetGroupMemberMutedAsync(Api, new GroupMemberMutedRequest
            {
                groupId = GroupId,
                isMuted = isMuted,
                userIds = new List<long> { userId }
            });
            await _chat.SyncGroupMembersAsync(GroupId);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; Console.WriteLine($"[GroupInfoViewModel] toggleMuteMember error: {ex}"); }
    }

    /// <summary>设置群消息免打扰。成功后本地同步 Group.isDnd。</summary>
    public async Task SetDndAsync(bool enabled)
    {
        // This needs Start to have set SelfId; otherwise the method returns without doing
        // anything.
        if (!SelfId.HasValue) return;
        try
        {
            await GroupApi.SetGroupDndAsync(Api, new GroupDndRequest
            {
                groupId = GroupId,
                isDnd = enabled
            });
            await _chat.SetGroupDndLocalAsync(GroupId, enabled);
            // 本地同步：替换 group 触发 Group.isDnd 变更
            var g = Group;
            // A new record is built because changing isDnd on the existing object would not notify
            // bindings, and the generated setter skips notification for an equal value. Every
            // field is copied, so only isDnd differs.
            if (g != null) Group = new GroupRecord
            {
                selfId = g.selfId,
                groupId = g.groupId,
                name = g.name,
                headImage = g.headImage,
                headImageThumb = g.headImageThumb,
                notice = g.notice,
                ownerId = g.ownerId,
                dissolved = g.dissolved,
                quit = g.quit,
                allMuted = g.allMuted,
                topMessageJson = g.topMessageJson,
                isDnd = enabled
            };
        }
        catch (Exception ex) { ErrorMessage = ex.Message; Console.WriteLine($"[GroupInfoViewModel] setDnd error: {ex}"); }
    }

    /// <summary>设置群会话顶置。</summary>
    public async Task SetTopAsync(bool enabled)
    {
        try
        {
            // IsTop changes only after the repository call completes without throwing. Type 1
            // matches the session lookup in ReloadFromLocalAsync.
            await _chat.ToggleSessionTopAsync(GroupId, 1, enabled);
            IsTop = enabled;
        }
        catch (Exception ex) { ErrorMessage = ex.Message; Console.WriteLine($"[GroupInfoViewModel] setTop error: {ex}"); }
    }

    /// <summary>清空群聊天记录（不退群）。</summary>
    public async Task ClearHistoryAsync()
    {
        try
        {
            // Only messages are cleared here; Group and Members stay as they are.
            await _chat.ClearGroupMessagesAsync(GroupId);
        }
        catch (Exception ex) { ErrorMessage = ex.Message; Console.WriteLine($"[GroupInfoViewModel] clearHistory error: {ex}"); }
    }
}
