/*
 * Keeps the login tokens and user id behind the app-wide Shared instance. Save writes both tokens
 * to the secure store and turns the relative expiry seconds into absolute Unix-second timestamps
 * in the settings store. Clear removes all five keys. IsLoggedIn combines the presence of the
 * access token with the refresh expiry. Every instance method holds _gate, so a reader never sees
 * a Save or Clear half done. The static CachedUserId reads the setting without that lock.
 */
using System;
using static Prisalin.Core.PrisalinServices;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Data
{
    /// <summary>
    /// Token 与登录态持久化，对应 iOS 版 TokenStore.swift。
    /// access/refresh 落 <see cref="ISecureStore"/>（iOS 对应 Keychain）；
    /// 两个到期时间戳与 userId 落 <see cref="ISettingsStore"/>（iOS 对应
    /// UserDefaults）。isLoggedIn 判 accessToken 存在且 refreshToken 未过期（refresh 过期会
    /// 强制重新登录）。线程安全：所有读写经 _gate。
    /// </summary>
    public sealed class TokenStore
    {
        /// <summary>
        /// With the private constructor, every caller shares this single instance and its one
        /// _gate.
        /// </summary>
        public static readonly TokenStore Shared = new TokenStore();

        private TokenStore() { }

        /// <summary>
        /// These are the storage key names. Renaming one strands any value already saved under the
        /// old name.
        /// </summary>
        private static class K
        {
            public const string AccessToken = "auth.access_token";
            public const string RefreshToken = "auth.refresh_token";
            public const string AccessExpiresAt = "auth.access_expires_at";
            public const string RefreshExpiresAt = "auth.refresh_expires_at";
            public const string UserId = "auth.user_id";
        }

        private readonly object _gate = new object();

        public string AccessToken()
        {
            lock (_gate) return PrisalinServices.Secure.Get(K.AccessToken);
        }

        public string RefreshToken()
        {
            lock (_gate) return PrisalinServices.Secure.Get(K.RefreshToken);
        }

        public long? UserId()
        {
            lock (_gate)
            {
                // long.MinValue is the "absent" sentinel, so a stored id of exactly long.MinValue
                // also reads as null.
                long v = PrisalinServices.Settings.GetLong(K.UserId, long.MinValue);
                return v == long.MinValue ? (long?)null : v;
            }
        }

        /// <summary>静态只读查询：不拿实例锁读缓存的 userId。</summary>
        public static long? CachedUserId()
        {
            // Because _gate is not taken, this can run in the middle of a Save or Clear and see
            // the user id from before or after that call's write.
            long v = PrisalinServices.Settings.GetLong(K.UserId, long.MinValue);
            return v == long.MinValue ? (long?)null : v;
        }

        /// <summary>保存登录响应。expiresIn 为相对秒数，落库时转绝对时间戳。</summary>
        public void Save(LoginResponse login)
        {
            lock (_gate)
            {
                // Both expiries use one timestamp. For example, nowSecs 1000 with
                // accessTokenExpiresIn 7200 stores 8200.
                long nowSecs = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                PrisalinServices.Secure.Set(K.AccessToken, login.accessToken);
                PrisalinServices.Secure.Set(K.RefreshToken, login.refreshToken);
                PrisalinServices.Settings.SetLong(K.AccessExpiresAt, nowSecs + login.accessTokenExpiresIn);
                PrisalinServices.Settings.SetLong(K.RefreshExpiresAt, nowSecs + login.refreshTokenExpiresIn);
                // When the response has no id, the previously stored user id is left in place, not
                // removed.
                if (login.id != null)
                {
                    PrisalinServices.Settings.SetLong(K.UserId, login.id.Value);
                }
            }
        }

        public void Clear()
        {
            lock (_gate)
            {
                PrisalinServices.Secure.Remove(K.AccessToken);
                PrisalinServices.Secure.Remove(K.RefreshToken);
                PrisalinServices.Settings.Remove(K.AccessExpiresAt);
                PrisalinServices.Settings.Remove(K.RefreshExpiresAt);
                PrisalinServices.Settings.Remove(K.UserId);
            }
        }

        /// <summary>accessToken 存在且 refreshToken 未过期。</summary>
        public bool IsLoggedIn()
        {
            lock (_gate)
            {
                if (PrisalinServices.Secure.Get(K.AccessToken) == null) return false;
                // A missing expiry reads as 0, which is never later than now, so no stored expiry
                // means logged out. The access token's own expiry is not checked here.
                long refreshExpires = PrisalinServices.Settings.GetLong(K.RefreshExpiresAt, 0L);
                return refreshExpires > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            }
        }
    }
}
