/*
 * Drives a profile edit screen. LoadAsync fetches the current user and copies its fields into
 * bindable properties, UploadAvatarAsync replaces the avatar URLs, and SaveAsync writes the edited
 * fields back into the loaded user object and sends it. That loaded object, kept in _original, is
 * the state that ties these steps together, so saving does nothing until a load has succeeded.
 * Busy flags drive the UI and also block commands from overlapping. Errors, the toast and the
 * close signals are properties that the page reads and then clears.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Data;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 编辑资料。
/// 行为：加载 GET /api/users/selfInfo（FriendApi.FetchSelfAsync）、
/// 上传头像 POST /api/resources/images → UploadImageVo.originUrl 回填 headImage、
/// PUT /api/users/baseInfo 保存（仅 nickName/headImage/headImageThumb/signature/sex，其余原样回写）；
/// 昵称 ≤32、个性签名 ≤128 输入时截断；保存成功显示 Toast 并置 SavedAndClose；
/// 注销走 AuthService.DeleteAccountAsync。
/// UserVo 是全量字段集合，所有字段（companyName/phone/email/authStatus 等）保存时按原样组装回去，不损失其余字段。
/// </summary>
public sealed partial class ProfileEditViewModel : PrisalinViewModel
{
    /// <summary>
    /// These limits are enforced by the change handlers below as the text arrives, not at save
    /// time.
    /// </summary>
    private const int NickNameMaxLength = 32;
    private const int SignatureMaxLength = 128;

    /// <summary>加载中（GET /api/users/selfInfo）。</summary>
    [ObservableProperty]
    private bool _loading = true;

    /// <summary>保存中（PUT /api/users/baseInfo）。</summary>
    [ObservableProperty]
    private bool _saving;

    /// <summary>头像上传中（POST /api/resources/images）。</summary>
    [ObservableProperty]
    private bool _uploadingAvatar;

    [ObservableProperty]
    private string _nickName = "";

    [ObservableProperty]
    private string _signature = "";

    /// <summary>性别，协议语义：0=未设置 1=男 2=女。UI 用 <see cref="SexIndex"/> 桥接。</summary>
    [ObservableProperty]
    private int _sex;

    /// <summary>性别 Picker 下标（0=男/1=女/2=未设置）；Picker 的选中态是整数下标而非值，存的仍是 0/1/2 协议值。</summary>
    public int SexIndex
    {
        // Maps the protocol value to the picker position: Sex 1 gives index 0, Sex 2 gives index
        // 1, and 0 or any other value gives index 2.
        get => Sex switch { 1 => 0, 2 => 1, _ => 2 };
        // This is the reverse mapping. For example, index 2, or any index outside 0–1, stores Sex
        // 0. The notification for SexIndex comes from OnSexChanged, not from this setter.
        set => Sex = value switch { 0 => 1, 1 => 2, _ => 0 };
    }

    /// <summary>UID（只读展示，编辑态不可改）。</summary>
    [ObservableProperty]
    private string _userName = "";

    [ObservableProperty]
    private string? _companyName;

    [ObservableProperty]
    private string? _phone;

    [ObservableProperty]
    private string? _email;

    [ObservableProperty]
    private int? _authStatus;

    [ObservableProperty]
    private string? _headImage;

    [ObservableProperty]
    private string? _headImageThumb;

    /// <summary>操作失败信息，底部红色提示（保存/上传/删除共用）。非 null 时显示；页面在消费后清空。</summary>
    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>加载 /api/users/selfInfo 失败信息，展示「重新加载」。</summary>
    [ObservableProperty]
    private string? _loadErrorMessage;

    /// <summary>Toast 信息：保存成功后显示；页面在消费后清空。</summary>
    [ObservableProperty]
    private string? _toast;

    /// <summary>保存成功后置 true；页面在显示 Toast 后返回上一页。</summary>
    [ObservableProperty]
    private bool _savedAndClose;

    /// <summary>注销账号进行中。</summary>
    [ObservableProperty]
    private bool _deletingAccount;

    /// <summary>注销成功后置 true（AuthService.DeleteAccountAsync 已清会话）。</summary>
    [ObservableProperty]
    private bool _didDeleteAccount;

    /// <summary>
    /// Holds the user object from the last successful load. SaveAsync edits and resends this same
    /// instance, which is how the fields the screen does not touch reach the server unchanged. It
    /// is null until LoadAsync succeeds.
    /// </summary>
    private UserVo? _original;

    public ProfileEditViewModel() { }

    /// <summary>
    /// Assigning the shortened value calls this handler again with 32 characters, which passes the
    /// check, so the recursion stops after one step. A 40-character paste keeps its first 32
    /// characters.
    /// </summary>
    partial void OnNickNameChanged(string value)
    {
        if (value.Length > NickNameMaxLength)
        {
            NickName = value.Substring(0, NickNameMaxLength);
        }
    }

    partial void OnSignatureChanged(string value)
    {
        if (value.Length > SignatureMaxLength)
        {
            Signature = value.Substring(0, SignatureMaxLength);
        }
    }

    /// <summary>
    /// Sex is the stored field, so the computed SexIndex must be announced here. Without this, a
    /// bound picker would not update after a load or a programmatic change.
    /// </summary>
    partial void OnSexChanged(int value)
    {
        OnPropertyChanged(nameof(SexIndex));
    }

    [RelayCommand]
    private async Task LoadAsync()
    {
        Loading = true;
        LoadErrorMessage = null;
        try
        {
            var loadTask = FriendApi.FetchSelfAsync(ApiClient.Shared);
            // Races the fetch against a 15-second delay. On timeout the fetch is not cancelled;
            // its later result is simply never applied, and the user sees a retry message.
            if (await Task.WhenAny(loadTask, Task.Delay(TimeSpan.FromSeconds(15))) != loadTask)
            {
                Loading = false;
                LoadErrorMessage = "加载超时，请检查网络后重试";
                return;
            }

            var vo = await loadTask;
            // The whole object is kept before its fields are copied, so a later save starts from
            // the complete server object.
            _original = vo;
            NickName = vo.nickName ?? "";
            Signature = vo.signature ?? "";
            Sex = vo.sex ?? 0;
            UserName = vo.userName ?? "";
            CompanyName = vo.companyName;
            Phone = vo.phone;
            Email = vo.email;
            AuthStatus = vo.authStatus;
            HeadImage = vo.headImage;
            HeadImageThumb = vo.headImageThumb;
            Loading = false;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[ProfileEdit] load failed: {ex}");
            Loading = false;
            // Falls back to a generic message when the exception carries no text.
            LoadErrorMessage = string.IsNullOrEmpty(ex.Message) ? "加载失败，请重试" : ex.Message;
        }
    }

    [RelayCommand]
    private Task RetryLoadAsync() => LoadAsync();

    /// <summary>上传头像（<paramref name="imageData"/> 为已读取的原始字节，Screen 层负责相册/相机呈现与字节读取；
    /// 直接传字节即可测试「POST /api/resources/images → HeadImage/HeadImageThumb 填充」路径）。</summary>
    /// <param name="imageData">原始图片字节（非 null 且非空）。</param>
    [RelayCommand]
    private async Task UploadAvatarAsync(byte[] imageData)
    {
        // Ignores a second upload while one is running. An empty or null byte array is reported to
        // the user instead of being sent.
        if (UploadingAvatar) { return; }
        if (imageData == null || imageData.Length == 0) { ErrorMessage = "无法读取所选图片"; return; }

        UploadingAvatar = true;
        ErrorMessage = null;
        try
        {
            // 头像上传（POST /api/resources/images），文件名/MIME：image.jpg / image/jpeg
            var upload = await FriendApi.UploadImageAsync(ApiClient.Shared, imageData, "image.jpg", "image/jpeg");
            UploadingAvatar = false;
            HeadImage = upload.originUrl;
            // When the server returns no thumbnail URL, the original URL serves as both.
            HeadImageThumb = upload.thumbUrl ?? upload.originUrl; // 缺缩略图用原图
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[ProfileEdit] avatar upload failed: {ex}");
            UploadingAvatar = false;
            ErrorMessage = "头像上传失败：" + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Refuses to save while loading, uploading or already saving. This keeps the request from
        // carrying half-loaded fields or an avatar that is about to change.
        if (Saving || Loading || UploadingAvatar) { return; }
        var vo = _original;
        if (vo == null) { return; }

        // 先 trim 再校验空，空昵称走 ErrorMessage 底部红色提示。
        var nick = NickName.Trim();
        if (nick.Length == 0) { ErrorMessage = "昵称不能为空"; return; }

        // 只改编辑态 3 个字段 + 2 个头像字段，其余原样回写 UserVo 再回传（companyName/phone/email 是编辑态只展示不改，原样回传）
        vo.nickName = nick;
        var sig = Signature.Trim();
        // An empty or whitespace-only signature is sent as null rather than as an empty string.
        vo.signature = sig.Length == 0 ? null : sig;
        vo.sex = Sex; // 协议值 0=未设置 1=男 2=女
        vo.headImage = HeadImage;
        vo.headImageThumb = HeadImageThumb;

        Saving = true;
        ErrorMessage = null;
        try
        {
            // PUT /api/users/baseInfo，成功后 Toast + 返回。
            await FriendApi.UpdateUserAsync(ApiClient.Shared, vo);
            Saving = false;
            Toast = "已保存";
            // This is reached only when the request returns without throwing. On failure, Saving
            // is reset and the exception message is shown instead.
            SavedAndClose = true;
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[ProfileEdit] save failed: {ex}");
            Saving = false;
            ErrorMessage = ex.Message;
        }
    }

    /// <summary>确认注销账号（Screen 层先弹确认框，确认后调此命令）。</summary>
    [RelayCommand]
    private async Task DeleteAccountAsync()
    {
        // Deletion is blocked while a save or upload is in flight, and a repeated tap during
        // deletion is ignored.
        if (DeletingAccount || Saving || UploadingAvatar) { return; }
        DeletingAccount = true;
        ErrorMessage = null;
        try
        {
            await AuthService.Shared.DeleteAccountAsync();
            DeletingAccount = false;
            DidDeleteAccount = true; // AuthService.DeleteAccountAsync 已清会话
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[ProfileEdit] delete account failed: {ex}");
            DeletingAccount = false;
            ErrorMessage = "注销失败：" + ex.Message;
        }
    }

    /// <summary>消费点：页面拿到错误信息显示完即清空。</summary>
    public void ConsumeError() => ErrorMessage = null;

    /// <summary>消费点：页面已显示 Toast 后清空。</summary>
    public void ConsumeToast() => Toast = null;
}
