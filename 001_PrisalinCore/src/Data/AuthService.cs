/*
 * Signs users in against the backend by password, OAuth, or registration followed by a password
 * login, then saves the returned tokens and activates per-user local storage for the cached user
 * id. Each login path calls TokenStore.Save before reading CachedUserId, so the id comes from the
 * response just saved. Logout tries to revoke the current device, then deactivates storage before
 * clearing tokens. IsLoggedIn also reactivates storage whenever a saved token exists.
 */
using System;
using System.Threading.Tasks;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
namespace Prisalin.Core.Data
{
    /// <summary>认证服务（自有后端 JWT｜会话级）。</summary>
    public sealed class AuthService
    {
        /// <summary>
        /// Single shared instance; the private constructor below means no other instance can be
        /// created.
        /// </summary>
        public static readonly AuthService Shared = new AuthService();
        AuthService() { }

        public async Task<LoginResponse> LoginAsync(string userName, string password, string captchaToken = null)
        {
            var r = await ApiClient.Shared.PostAsync<LoginRequest, LoginResponse>("login", new LoginRequest
            {
                userName = userName,
                password = password,
                terminal = AppConfig.Terminal,
                platform = "windows",
                versionCode = DeviceInfo.VersionCode,
                appVersion = DeviceInfo.AppVersion,
                deviceId = DeviceInfo.DeviceId(),
                deviceModel = DeviceInfo.DeviceModel,
                osVersion = DeviceInfo.OsVersion,
                captchaToken = captchaToken,
            });
            // If PostAsync throws, nothing is saved and the exception reaches the caller. Saving
            // first is required because CachedUserId reads from the token store.
            TokenStore.Shared.Save(r);
            // When no user id is cached, storage activation is skipped, but the response is still
            // returned.
            if (TokenStore.CachedUserId() is { } live) SessionStorage.Activate(live);
            return r;
        }

        public async Task<LoginResponse> OAuthLoginAsync(
            string provider,
            string idToken = null,
            string accessToken = null,
            string code = null,
            string nickName = null,
            string email = null,
            string avatar = null,
            string oauthId = null)
        {
            var r = await ApiClient.Shared.PostAsync<OAuthLoginRequest, LoginResponse>("oauth/login", new OAuthLoginRequest
            {
                terminal = AppConfig.Terminal,
                provider = provider,
                code = code,
                idToken = idToken,
                accessToken = accessToken,
                nickName = nickName,
                email = email,
                avatar = avatar,
                oauthId = oauthId,
            });
            TokenStore.Shared.Save(r);
            if (TokenStore.CachedUserId() is { } live) SessionStorage.Activate(live);
            return r;
        }

        public async Task RegisterAsync(string userName, string password, string nickName)
        {
            // A blank or whitespace-only nickname is sent as null; otherwise it is trimmed, so "
            // Ann " becomes "Ann".
            var name = string.IsNullOrWhiteSpace(nickName) ? null : nickName.Trim();
            await ApiClient.Shared.PostAsync<RegisterRequest, EmptyValue>("register", new RegisterRequest
            {
                mode = "username",
                userName = userName,
                password = password,
                nickName = name,
            });
            // Register posts for an EmptyValue and yields no token, so a login with the same
            // credentials follows. No captcha token is passed here.
            await LoginAsync(userName, password);
        }

        public async Task LogoutAsync()
        {
            // 吊销本会话设备（失败不影响退出 · 会话即 JWT，清掉即下线）
            try { await DeviceApi.LogoutCurrentDeviceAsync(ApiClient.Shared); }
            catch (Exception ex) { Console.WriteLine($"[AuthService] logout device revoke failed: {ex}"); }
            // Local cleanup runs whether or not device revocation succeeded.
            SessionStorage.Deactivate();
            TokenStore.Shared.Clear();
        }

        /// <summary>注销服务端账户（需登录态 · 不可逆）。
        /// 客户端:
        ///   吊销本设备失败仅记录；注销请求失败时抛出（失败让 UI 弹 alert 告诉用户
        ///   账号未删 · 不退出登录）。SessionStorage.Deactivate + TokenStore.Clear 仅在成功路径执行。
        /// </summary>
        public async Task DeleteAccountAsync()
        {
            try { await DeviceApi.LogoutCurrentDeviceAsync(ApiClient.Shared); }
            catch (Exception ex) { Console.WriteLine($"[AuthService] unregister device revoke failed: {ex}"); }
            await ApiClient.Shared.DeleteAsync<EmptyValue>("unregister", requiresAuth: true);
            SessionStorage.Deactivate();
            TokenStore.Shared.Clear();
        }

        public bool IsLoggedIn()
        {
            if (!TokenStore.Shared.IsLoggedIn()) return false;
            // Checking login state also activates per-user storage as a side effect. For example,
            // this happens at startup when a token is already saved.
            if (TokenStore.CachedUserId() is { } live) SessionStorage.Activate(live);
            return true;
        }
    }
}
