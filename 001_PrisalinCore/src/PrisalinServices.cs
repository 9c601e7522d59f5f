/*
 * Holds the platform services a host registers through Configure: secure storage, settings storage
 * and the app data root folder.
 */
using System;
using Prisalin.Core.Data.Security;

namespace Prisalin.Core
{
    /// <summary>
    /// 平台服务注册点：安全存储、设置存储与应用数据目录
    /// </summary>
    public static class PrisalinServices
    {
        private static ISecureStore? _secure;
        private static ISettingsStore? _settings;

        /// <summary>
        /// Reading Secure or Settings before Configure throws InvalidOperationException instead of
        /// returning null.
        /// </summary>
        public static ISecureStore Secure =>
            _secure ?? throw new InvalidOperationException("PrisalinServices 未初始化：缺 ISecureStore");

        public static ISettingsStore Settings =>
            _settings ?? throw new InvalidOperationException("PrisalinServices 未初始化：缺 ISettingsStore");

        public static void Configure(ISecureStore secure, ISettingsStore settings, string appDataRoot)
        {
            _secure = secure;
            _settings = settings;
            AppDataRoot = appDataRoot;
        }

        /// <summary>
        /// Stays empty until Configure sets it.
        /// </summary>
        public static string AppDataRoot { get; private set; } = "";
    }
}
