/*
 * Holds the state and actions of the contact detail page for one user id. Start subscribes to
 * friend and blacklist change events and, if a user id is logged in, loads the friend row from the
 * local repository, fetches the server user info once as a fallback, then reads the block state
 * and reconciles it with the server. Stop unsubscribes. The display properties read Friend first
 * and FallbackUser second. Every command goes through RunAsync, which skips a call while another
 * action is in flight and reports through ToastMessage, ErrorMessage and Dismissed; the view
 * clears these with the Consume methods.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Ai;
using Prisalin.Core.Data;
using Prisalin.Core.Database;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 联系人详情的状态与动作（remark / dnd / top / 删除好友 / 清空历史 / 拉黑）。
/// </summary>
public partial class ContactDetailViewModel : PrisalinViewModel
{
    // ---- 可观察状态 ----

    /// <summary>当前好友记录（数据库）。为 null 时可能是陌生人/自己。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    [NotifyPropertyChangedFor(nameof(DisplayAvatar))]
    [NotifyPropertyChangedFor(nameof(OriginNickName))]
    [NotifyPropertyChangedFor(nameof(OnlineText))]
    [NotifyPropertyChangedFor(nameof(CompanyText))]
    [NotifyPropertyChangedFor(nameof(RemarkText))]
    [NotifyPropertyChangedFor(nameof(IsDnd))]
    [NotifyPropertyChangedFor(nameof(IsTop))]
    [NotifyPropertyChangedFor(nameof(IsStranger))]
    private FriendRecord? _friend;

    /// <summary>通过 userId 拉到的兜底信息（陌生人或自己）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayName))]
    [NotifyPropertyChangedFor(nameof(DisplayAvatar))]
    [NotifyPropertyChangedFor(nameof(SignatureText))]
    [NotifyPropertyChangedFor(nameof(SexText))]
    [NotifyPropertyChangedFor(nameof(CompanyText))]
    private UserVo? _fallbackUser;

    /// <summary>首次加载信号：数据源已给出至少一个值后置 true（好友 / 兜底用户）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStranger))]
    private bool _loaded;

    /// <summary>某项异步操作进行中（设置备注 / 拉黑 / 加好友 …）。UI 用来禁用相关按钮。</summary>
    [ObservableProperty]
    private bool _actionInFlight;

    /// <summary>页内展示用的最近一次错误消息（失败后写入）。</summary>
    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>页内一次性提示消息（成功反馈）。</summary>
    [ObservableProperty]
    private string? _toastMessage;

    /// <summary>子页自身请求关闭（例如成功删除好友后返回上一页）。</summary>
    [ObservableProperty]
    private bool _dismissed;

    /// <summary>当前详情页是否是自己。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStranger))]
    private bool _isSelf;

    /// <summary>是否已在黑名单。</summary>
    [ObservableProperty]
    private bool _isBlocked;

    /// <summary>发送好友申请后标记为已申请（陌生人场景）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsStranger))]
    private bool _applied;

    // ---- 公开属性 ----

    public long FriendId { get; }

    /// <summary>
    /// Shared repository instances; their Changed events are subscribed in Start and released in
    /// Stop.
    /// </summary>
    private readonly FriendRepository _friends;
    private readonly BlacklistRepository _blacklist;
    private readonly ChatRepository _chat;

    /// <summary>
    /// Guards Start and Stop so the handlers are attached at most once per start.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Stays false until a first reload gets past the row lookup, so the user-info fetch runs once;
    /// if that lookup throws, a later reload retries it.
    /// </summary>
    private bool _receivedFirstValue;

    /// <summary>
    /// When initial is given, the backing fields are written directly, so no change notifications
    /// fire during construction and Loaded is already true before Start.
    /// </summary>
    public ContactDetailViewModel(long friendId, FriendRecord? initial = null)
    {
        FriendId = friendId;
        _friends = FriendRepository.Shared;
        _blacklist = BlacklistRepository.Shared;
        _chat = ChatRepository.Shared;
        if (initial != null)
        {
            _friend = initial;
            _loaded = true;
        }
    }

    // ---- 派生 / 格式化 ----

    public string DisplayName => Friend?.displayName ?? FallbackUser?.nickName ?? "未知用户";
    /// <summary>
    /// The friend's full image wins over its thumbnail, but for the fallback user the thumbnail
    /// wins over the full image.
    /// </summary>
    public string? DisplayAvatar =>
        Friend?.headImage ?? Friend?.headImageThumb
        ?? FallbackUser?.headImageThumb ?? FallbackUser?.headImage;

    /// <summary>备注存在且不同于昵称时才显示「昵称：原名」行。</summary>
    public string? OriginNickName
    {
        get
        {
            var f = Friend;
            if (f == null) return null;
            if (string.IsNullOrEmpty(f.remarkNickName)) return null;
            if (string.IsNullOrEmpty(f.nickName)) return null;
            // Example: remark "Boss" and nickname "Li" returns "Li"; a remark equal to the
            // nickname returns null.
            if (f.remarkNickName == f.nickName) return null;
            return f.nickName;
        }
    }

    /// <summary>在线状态文案。</summary>
    public string OnlineText
    {
        get
        {
            var f = Friend;
            if (f is null) return "";
            // The checks run in order, so a friend with online and onlineApp both true shows the
            // general online text.
            if (f.online) return "在线";
            if (f.onlineApp) return "手机在线";
            if (f.onlineWeb) return "网页在线";
            return "离线";
        }
    }

    /// <summary>
    /// Reads only FallbackUser, so a friend row alone never supplies a signature.
    /// </summary>
    public string SignatureText =>
        string.IsNullOrWhiteSpace(FallbackUser?.signature) ? "暂无签名" : FallbackUser!.signature!;

    /// <summary>
    /// 1 and 2 map to the two sexes; a null fallback user or any other value gives the unknown
    /// text.
    /// </summary>
    public string SexText => FallbackUser?.sex switch
    {
        1 => "男",
        2 => "女",
        _ => "未知",
    };

    /// <summary>「公司」展示值：好友的公司名优先，其次兜底用户的公司名。</summary>
    public string? CompanyText =>
        string.IsNullOrWhiteSpace(Friend?.companyName)
            ? (string.IsNullOrWhiteSpace(FallbackUser?.companyName) ? null : FallbackUser!.companyName)
            : Friend!.companyName;

    /// <summary>当前备注（用于输入框 placeholder）。</summary>
    public string RemarkText => Friend?.remarkNickName ?? "";

    /// <summary>消息免打扰开关的当前值（数据库中的值）。</summary>
    public bool IsDnd => Friend?.isDnd ?? false;

    /// <summary>置顶开关的当前值（数据库中的值）。</summary>
    public bool IsTop => Friend?.isTop ?? false;

    /// <summary>是否是陌生人：已加载、不是自己、没有好友记录且不是 AI 助手。</summary>
    public bool IsStranger => Loaded && !IsSelf && Friend is null && !AiAssistantRegistry.IsAssistant(FriendId);

    // ---- 生命周期 ----

    public void Start()
    {
        // A second Start without Stop does nothing; after Stop, Start subscribes again and
        // reloads.
        if (_started) return;
        _started = true;
        _friends.Changed += OnFriendsChanged;
        _blacklist.Changed += OnBlacklistChanged;
        // Not awaited, so Start returns at once and loading continues in the background.
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        // With no user id nothing is loaded, and Loaded keeps its constructor value, so IsStranger
        // stays false unless an initial row was given.
        var selfId = TokenStore.Shared.UserId();
        if (selfId == null)
        {
            // 未登录时详情页只能展示初始化数据（或空），无 DB 支撑。
            return;
        }
        // Set before UpdateBlocked, which skips self pages.
        IsSelf = selfId.Value == FriendId;

        // The row and the one-time fallback fetch finish before the local block state is read; the
        // server sync then runs without being awaited.
        await ReloadFriendAsync(selfId.Value).ConfigureAwait(false);
        UpdateBlocked();
        _ = SyncBlacklistAsync();
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        _friends.Changed -= OnFriendsChanged;
        _blacklist.Changed -= OnBlacklistChanged;
    }

    private void OnFriendsChanged()
    {
        var selfId = TokenStore.Shared.UserId();
        if (selfId == null) return;
        // Every change event reloads the row; the fallback fetch is not repeated once it has run.
        _ = ReloadFriendAsync(selfId.Value);
    }

    private void OnBlacklistChanged()
    {
        UpdateBlocked();
    }

    private void UpdateBlocked()
    {
        // A self page never reads the blacklist, so IsBlocked stays false.
        if (IsSelf) return;
        IsBlocked = _blacklist.IsBlocked(FriendId);
    }

    private async Task SyncBlacklistAsync()
    {
        // 拉一次服务端黑名单做对账，保证非客户端添加的黑名单也能显示。
        try
        {
            await _blacklist.SyncAsync().ConfigureAwait(false);
            // Re-read after syncing so that entries added on the server also show.
            UpdateBlocked();
        }
        catch (Exception ex)
        {
            // On failure only a log line is written, and IsBlocked keeps the value read locally.
            Console.WriteLine($"[ContactDetailViewModel] blacklist sync error: {ex}");
        }
    }

    private async Task ReloadFriendAsync(long selfId)
    {
        try
        {
            var row = await _friends.FindOneAsync(selfId, FriendId).ConfigureAwait(false);
            // A null row is also assigned, so a removed friend clears Friend and the page can turn
            // into the stranger view.
            Friend = row;
            // Loaded is never reset to false; with a null row on the first load it becomes true
            // only after the fallback fetch.
            if (row != null) Loaded = true;

            // 首次加载时兜底查一次用户信息
            if (!_receivedFirstValue)
            {
                _receivedFirstValue = true;
                // Runs even when a row exists, because SignatureText and SexText come only from
                // FallbackUser.
                await FetchUserInfoAsync().ConfigureAwait(false);
                Loaded = true;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ContactDetailViewModel] reload friend error: {ex}");
            // Loading ends even on failure; with no Friend, a non-self, non-assistant id then
            // counts as a stranger.
            Loaded = true;
        }
    }

    private async Task FetchUserInfoAsync()
    {
        try
        {
            var user = await FriendApi.FindUserAsync(ApiClient.Shared, FriendId).ConfigureAwait(false);
            FallbackUser = user;
        }
        catch (Exception ex)
        {
            // On failure FallbackUser keeps its previous value, which is null on the first load.
            Console.WriteLine($"[ContactDetailViewModel] user info fetch error: {ex}");
        }
    }

    // ---- Commands ----

    [RelayCommand]
    private Task SetRemarkAsync(string? remark) => RunAsync(
        toast: null,
        block: () => _friends.ModifyRemarkAsync(FriendId, (remark ?? "").Trim()));

    /// <summary>
    /// With a null toast, success sets ToastMessage to null and shows no message.
    /// </summary>
    [RelayCommand]
    private Task SetDndAsync(bool isDnd) => RunAsync(
        toast: null,
        block: () => _friends.SetDndAsync(FriendId, isDnd));

    [RelayCommand]
    private Task SetTopAsync(bool isTop) => RunAsync(
        toast: null,
        block: async () =>
        {
            // The friend pin is written first; if it throws, the session pin is left unchanged and
            // the error is shown.
            await _friends.SetTopAsync(FriendId, isTop);
            // The chat list orders by the session's own pin, as the chat page's pin sets it.
            await _chat.ToggleSessionTopAsync(FriendId, 0, isTop);
        });

    /// <summary>
    /// Success sets Dismissed so the page can close.
    /// </summary>
    [RelayCommand]
    private Task DeleteFriendAsync() => RunAsync(
        toast: "已删除好友",
        block: () => _friends.DeleteFriendAsync(FriendId),
        dismissOnSuccess: true);

    /// <summary>
    /// Removes only the private message history; the friend relation is untouched.
    /// </summary>
    [RelayCommand]
    private Task ClearHistoryAsync() => RunAsync(
        toast: "已清空聊天记录",
        block: () => _chat.ClearPrivateMessagesAsync(FriendId));

    [RelayCommand]
    private Task ToggleBlockAsync()
    {
        // The direction is fixed from IsBlocked before the call and the toast is chosen to match
        // it. IsBlocked itself is not flipped here and changes only through UpdateBlocked.
        var willBlock = !IsBlocked;
        return RunAsync(
            toast: willBlock ? "已加入黑名单" : "已移出黑名单",
            block: () => willBlock
                ? _blacklist.AddAsync(FriendId)
                : _blacklist.RemoveAsync(FriendId));
    }

    [RelayCommand]
    private Task ApplyFriendAsync() => RunAsync(
        toast: "已发送好友申请",
        block: async () =>
        {
            // A false result is turned into an exception so the generic handler shows the message
            // and Applied stays false.
            var ok = await FriendRequestRepository.Shared.ApplyAsync(FriendId).ConfigureAwait(false);
            if (!ok) throw new Exception("好友申请发送失败");
            // Setting Applied makes IsStranger false.
            Applied = true;
        });

    /// <summary>
    /// Runs one action and turns its outcome into observable state: a toast on success, an error on
    /// failure, and an optional dismiss.
    /// </summary>
    private async Task RunAsync(string? toast, Func<Task> block, bool dismissOnSuccess = false)
    {
        // A call made while another action is in flight returns without running and without an
        // error.
        if (ActionInFlight) return;
        ActionInFlight = true;
        // Clears the previous error so a retry starts clean.
        ErrorMessage = null;
        try
        {
            await block().ConfigureAwait(false);
            // ActionInFlight is reset in each branch before the result properties are set.
            ActionInFlight = false;
            ToastMessage = toast;
            if (dismissOnSuccess) Dismissed = true;
        }
        catch (ApiException ex) when (ex.ErrorKind == ApiException.Kind.Server)
        {
            // Errors reported by the server show the server's message unchanged.
            Console.WriteLine($"[ContactDetailViewModel] action server error: {ex}");
            ActionInFlight = false;
            ErrorMessage = ex.Message;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ContactDetailViewModel] action error: {ex}");
            ActionInFlight = false;
            // Other exceptions show their own message, or a generic failure text when that message
            // is empty.
            ErrorMessage = string.IsNullOrEmpty(ex.Message) ? "操作失败" : ex.Message;
        }
    }

    /// <summary>视图层消费 toast 后调用，防止页面重进时再次弹出。</summary>
    public void ConsumeToast() => ToastMessage = null;

    /// <summary>视图层消费错误文案后调用。</summary>
    public void ConsumeError() => ErrorMessage = null;
}
