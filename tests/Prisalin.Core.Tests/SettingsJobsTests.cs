using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Prisalin.Core.Data;
using Prisalin.Core.Data.Security;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.Core.ViewModels;
using PrisalinServer;

namespace Prisalin.Core.Tests;

/// <summary>Apps, the Settings pages, wallet and VIP, through the calls those pages make.</summary>
public class SettingsJobsTests
{
    private static string UserNameOf(long id) => TestEnv.Server.FindUser(id)!.userName;

    [Fact]
    public async Task Browse_search_and_open_an_app()
    {
        await TestEnv.SignInNewUserAsync("apps");
        var vm = new AppsViewModel();
        await vm.LoadAsync();
        Assert.Null(vm.Error);
        Assert.Equal(new[] { "Notes", "Unit Converter" }, vm.Visible.Select(a => a.DisplayName).OrderBy(n => n));

        vm.Keyword = "CONVERT";
        var app = Assert.Single(vm.Visible);
        Assert.True(vm.HasKeyword);

        using var http = new HttpClient();
        var page = await http.GetStringAsync(app.ResolvedURL!);
        Assert.Contains("Unit Converter", page);

        vm.ClearKeywordCommand.Execute(null);
        Assert.Equal(2, vm.Visible.Count);
    }

    [Fact]
    public async Task Profile_card_shows_nickname_account_and_no_badge()
    {
        var id = await TestEnv.SignInNewUserAsync("card");
        Assert.Null(await FriendRepository.Shared.FindOneAsync(id, id));
        var me = await FriendApi.FetchSelfAsync(ApiClient.Shared);
        Assert.Equal(UserNameOf(id), me!.userName);
        Assert.Equal(me.userName, me.nickName);
        Assert.Equal(0, me.level);
    }

    [Fact]
    public async Task Edit_profile_and_upload_an_avatar()
    {
        var id = await TestEnv.SignInNewUserAsync("edit");
        TestEnv.Server.FindUser(id)!.companyName = "Acme";
        var vm = new ProfileEditViewModel();
        await vm.LoadCommand.ExecuteAsync(null);
        Assert.Null(vm.LoadErrorMessage);
        Assert.Equal("Acme", vm.CompanyName);

        // The shell's WsClient.Start discovers the node, which sets the upload address.
        await NodeDiscovery.Shared.BestWssAsync();
        await vm.UploadAvatarCommand.ExecuteAsync(Png.Encode(2, 2, new byte[16]));
        Assert.Null(vm.ErrorMessage);
        Assert.NotNull(vm.HeadImage);
        vm.NickName = "  New Nick  ";
        vm.Signature = "hello there";
        vm.SexIndex = 1;
        await vm.SaveCommand.ExecuteAsync(null);
        Assert.True(vm.SavedAndClose, vm.ErrorMessage);

        var me = await FriendApi.FetchSelfAsync(ApiClient.Shared);
        Assert.Equal("New Nick", me!.nickName);
        Assert.Equal("hello there", me.signature);
        Assert.Equal(2, me.sex);
        Assert.Equal("Acme", me.companyName);
        Assert.Equal(vm.HeadImage, me.headImage);
        using var http = new HttpClient();
        Assert.Equal(Png.Encode(2, 2, new byte[16]), await http.GetByteArrayAsync(me.headImageThumb));
    }

    [Fact]
    public async Task Link_a_phone_with_image_captcha_and_sms_code_and_an_email_with_mail_code()
    {
        await TestEnv.SignInNewUserAsync("bind");
        var phone = "139" + Random.Shared.Next(0, 100_000_000).ToString("D8");
        var mail = TestEnv.NewName("m") + "@example.com";
        var vm = new ContactBindViewModel();

        var shown = new List<string>();
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.ErrorMessage) && vm.ErrorMessage != null) shown.Add(vm.ErrorMessage); };

        vm.Open(BindKind.Phone);
        vm.Input = phone;
        var digits = await NewCaptchaAsync(() => vm.SendCodeCommand.ExecuteAsync(null));
        Assert.True(vm.CaptchaVisible);
        Assert.NotNull(vm.CaptchaImage);

        // A wrong answer is refused and a fresh captcha is shown.
        vm.CaptchaCode = digits == "0000" ? "1111" : "0000";
        digits = await NewCaptchaAsync(() => vm.SubmitCaptchaCommand.ExecuteAsync(null));
        Assert.Single(shown);
        Assert.True(vm.CaptchaVisible);
        Assert.False(TestEnv.Server.SentCodes.ContainsKey(phone));

        vm.CaptchaCode = digits;
        await vm.SubmitCaptchaCommand.ExecuteAsync(null);
        Assert.False(vm.CaptchaVisible, vm.ErrorMessage);
        Assert.True(vm.Countdown > 0);
        vm.Code = TestEnv.Server.SentCodes[phone];
        await vm.BindCommand.ExecuteAsync(null);
        Assert.True(vm.Bound, vm.ErrorMessage);

        vm.Open(BindKind.Email);
        vm.Input = mail;
        await vm.SendCodeCommand.ExecuteAsync(null);
        Assert.Null(vm.ErrorMessage);
        vm.Code = TestEnv.Server.SentCodes[mail];
        await vm.BindCommand.ExecuteAsync(null);
        Assert.True(vm.Bound, vm.ErrorMessage);

        var me = await FriendApi.FetchSelfAsync(ApiClient.Shared);
        Assert.Equal(phone, me!.phone);
        Assert.Equal(mail, me.email);
    }

    [Fact]
    public async Task Delete_my_account_and_it_can_no_longer_sign_in()
    {
        var id = await TestEnv.SignInNewUserAsync("del");
        var vm = new ProfileEditViewModel();
        await vm.DeleteAccountCommand.ExecuteAsync(null);
        Assert.True(vm.DidDeleteAccount, vm.ErrorMessage);
        Assert.False(AuthService.Shared.IsLoggedIn());

        var login = new LoginViewModel { UserName = UserNameOf(id), Password = "secret123" };
        await login.SubmitCommand.ExecuteAsync(null);
        Assert.False(login.LoggedIn);
        Assert.Equal(LoginViewModel.CodeAccountUnregistered, login.LastErrorCode);
    }

    [Fact]
    public async Task Account_security_password_email_and_recovery_lock()
    {
        var id = await TestEnv.SignInNewUserAsync("sec");
        var sec = await AccountApi.GetAccountSecurityAsync(ApiClient.Shared);
        Assert.Null(sec.email);
        Assert.False(sec.locked);

        await AccountApi.ModifyPasswordAsync(ApiClient.Shared, "secret123", "fresh-456");
        var old = await Assert.ThrowsAsync<ApiException>(() => AuthService.Shared.LoginAsync(UserNameOf(id), "secret123"));
        Assert.Equal(LoginViewModel.CodePasswordIncorrect, old.ServerCode);
        await AuthService.Shared.LoginAsync(UserNameOf(id), "fresh-456");

        var mail = TestEnv.NewName("s") + "@example.com";
        await AccountApi.SendMailCodeAsync(ApiClient.Shared, mail);
        await AccountApi.BindEmailAsync(ApiClient.Shared, mail, TestEnv.Server.SentCodes[mail]);
        Assert.Equal(mail, (await AccountApi.GetAccountSecurityAsync(ApiClient.Shared)).email);

        var day = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds();
        var one = await AccountApi.RecoveryLockAsync(ApiClient.Shared, 1);
        Assert.True(one.locked);
        Assert.InRange(one.untilEpochMs!.Value, day - 60_000, day + 60_000);
        var seven = await AccountApi.RecoveryLockAsync(ApiClient.Shared, 7);
        Assert.True(seven.untilEpochMs > day + 5 * 86_400_000L);
        // While locked, the password can't be changed.
        var locked = await Assert.ThrowsAsync<ApiException>(() => AccountApi.ModifyPasswordAsync(ApiClient.Shared, "fresh-456", "other-789"));
        Assert.False(string.IsNullOrEmpty(locked.Message));

        await AccountApi.RecoveryUnlockAsync(ApiClient.Shared);
        sec = await AccountApi.GetAccountSecurityAsync(ApiClient.Shared);
        Assert.False(sec.locked);
        Assert.Null(sec.untilEpochMs);
    }

    [Fact]
    public async Task Message_settings_sound_and_approval_on_the_server_translation_stored_locally()
    {
        var id = await TestEnv.SignInNewUserAsync("msgset");
        var me = await FriendApi.FetchSelfAsync(ApiClient.Shared);
        Assert.True(me!.isAudioTip);
        Assert.False(me.isManualApprove);

        await FriendApi.SetAudioTipAsync(ApiClient.Shared, false);
        Assert.False((await FriendApi.FetchSelfAsync(ApiClient.Shared))!.isAudioTip);

        try
        {
            TranslationManager.AutoTranslateEnabled = true;
            TranslationManager.UserPreferredLanguage = "ja-JP";
            var stored = new JsonFileSettingsStore(Path.Combine(TestEnv.Root, "settings.json"));
            Assert.True(stored.GetBool("settings.auto_translate", false));
            Assert.Equal("ja-JP", stored.GetString("settings.preferred_language"));
            Assert.Equal("ja-JP", TranslationManager.TargetLanguageCode);
        }
        finally
        {
            TranslationManager.AutoTranslateEnabled = false;
            TranslationManager.UserPreferredLanguage = null!;
        }

        // Approval off: a request makes friends at once.
        var first = await Peer.CreateAsync();
        await first.SendAsync(HttpMethod.Post, "friend/request/apply", new { friendId = id, remark = "hi", source = 1 });
        Assert.Contains(await FriendApi.ListFriendsAsync(ApiClient.Shared), f => f.id == first.Id);

        // Approval on: it waits for me.
        await FriendApi.SetManualApproveAsync(ApiClient.Shared, true);
        Assert.True((await FriendApi.FetchSelfAsync(ApiClient.Shared))!.isManualApprove);
        var second = await Peer.CreateAsync();
        await second.SendAsync(HttpMethod.Post, "friend/request/apply", new { friendId = id, remark = "hi", source = 1 });
        Assert.DoesNotContain(await FriendApi.ListFriendsAsync(ApiClient.Shared), f => f.id == second.Id);
        Assert.True(await FriendRequestRepository.Shared.SyncAsync());
        Assert.Contains(FriendRequestRepository.Shared.Current, r => r.recvId == id && r.status == 1);
    }

    [Fact]
    public async Task Login_devices_list_and_sign_another_device_out()
    {
        var id = await TestEnv.SignInNewUserAsync("dev");
        using var phone = new HttpClient { BaseAddress = new Uri(TestEnv.BaseUrl) };
        var login = await (await phone.PostAsJsonAsync("login",
            new { userName = UserNameOf(id), password = "secret123", terminal = 3, deviceId = "phone-" + id })).Content.ReadFromJsonAsync<JsonElement>();
        phone.DefaultRequestHeaders.Add("accessToken", login.GetProperty("data").GetProperty("accessToken").GetString());

        var devices = await DeviceApi.ListDevicesAsync(ApiClient.Shared);
        Assert.Equal(2, devices.Count);
        Assert.Equal(DeviceInfo.DeviceId(), Assert.Single(devices, d => d.current == true).deviceId);
        var other = Assert.Single(devices, d => d.current != true);
        Assert.Equal(3, other.terminal);

        await DeviceApi.KickDeviceAsync(ApiClient.Shared, other.deviceId);
        Assert.Equal(DeviceInfo.DeviceId(), Assert.Single(await DeviceApi.ListDevicesAsync(ApiClient.Shared)).deviceId);
        Assert.Equal(HttpStatusCode.Unauthorized, (await phone.GetAsync("user/self")).StatusCode);
    }

    [Fact]
    public async Task About_checks_for_updates()
    {
        await TestEnv.SignInNewUserAsync("about");
        var v = await SystemApi.CheckVersionAsync(ApiClient.Shared);
        Assert.True(v!.isLatestVersion);
        Assert.False(v.forceUpdate);
    }

    [Fact]
    public async Task Real_name_status_is_not_submitted()
    {
        await TestEnv.SignInNewUserAsync("real");
        Assert.Equal(0, (await RealnameApi.GetRealnameInfoAsync(ApiClient.Shared))!.authStatus);
    }

    [Fact]
    public async Task System_announcements_list_and_detail()
    {
        var id = await TestEnv.SignInNewUserAsync("sys");
        var list = await SystemMessageApi.LoadSystemMessagesAsync(ApiClient.Shared, 0L);
        var welcome = Assert.Single(list!);
        Assert.False(string.IsNullOrEmpty(welcome.title));
        Assert.NotNull(welcome.SeqNo);

        var content = await SystemMessageApi.GetSystemMessageContentAsync(ApiClient.Shared, welcome.id!.Value);
        Assert.Contains(TestEnv.Server.FindUser(id)!.nickName, content!.richText);
    }

    [Fact]
    public async Task Wallet_balance_is_zero_and_a_transfer_is_refused()
    {
        await TestEnv.SignInNewUserAsync("wallet");
        await AppStore.Shared.LoadAsync();
        Assert.True(AppStore.Shared.HasWallet);

        var wallet = await WalletApi.GetMyWalletAsync(ApiClient.Shared);
        Assert.Equal(0m, wallet!.balance ?? 0);
        var peer = await Peer.CreateAsync();
        var refused = await Assert.ThrowsAsync<ApiException>(() => WalletApi.TransferInitiateAsync(ApiClient.Shared, peer.Id, 5m));
        Assert.Equal(ApiException.Kind.Server, refused.ErrorKind);
        Assert.False(string.IsNullOrEmpty(refused.Message));
    }

    [Fact]
    public async Task Vip_upgrade_is_refused_unpaid_and_goes_through_after_a_credit()
    {
        var id = await TestEnv.SignInNewUserAsync("vip");
        await AppStore.Shared.LoadAsync();
        Assert.True(AppStore.Shared.HasLevel);
        var status = await VipApi.GetVipStatusAsync(ApiClient.Shared);
        Assert.Equal(0, status!.level);
        Assert.Equal(0m, status.walletBalance);

        var refused = await Assert.ThrowsAsync<ApiException>(() => VipApi.UpgradeVipAsync(ApiClient.Shared, 1));
        Assert.False(string.IsNullOrEmpty(refused.Message));

        WalletEndpoints.Credit(TestEnv.Server, id, 100m);
        status = await VipApi.GetVipStatusAsync(ApiClient.Shared);
        var price = status!.configs!.Single(c => c.level == 2).priceMonthly!.Value;
        await VipApi.UpgradeVipAsync(ApiClient.Shared, 2);

        status = await VipApi.GetVipStatusAsync(ApiClient.Shared);
        Assert.Equal(2, status!.level);
        Assert.Equal(100m - price, status.walletBalance);
        Assert.False(string.IsNullOrEmpty(status.vipExpireTime));
        Assert.Equal(2, (await FriendApi.FetchSelfAsync(ApiClient.Shared))!.level);

        await VipApi.EnableVipAutoRenewAsync(ApiClient.Shared);
        Assert.True((await VipApi.GetVipStatusAsync(ApiClient.Shared))!.autoRenew);
        await VipApi.CancelVipAutoRenewAsync(ApiClient.Shared);
        Assert.False((await VipApi.GetVipStatusAsync(ApiClient.Shared))!.autoRenew);
    }

    /// <summary>The digits of the image captcha the stand-in made while <paramref name="action"/> ran.</summary>
    private static async Task<string> NewCaptchaAsync(Func<Task> action)
    {
        var captchas = TestEnv.Server.ImageCaptchas;
        List<string> before;
        lock (TestEnv.Server.Gate) before = captchas.Keys.ToList();
        await action();
        lock (TestEnv.Server.Gate) return captchas[captchas.Keys.Except(before).Single()];
    }
}
