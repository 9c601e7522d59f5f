/*
 * Asks the system/checkVersion endpoint whether an update exists by sending a fixed platform and
 * version code. A null result is possible through the nullable type.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network
{
    /// <summary>系统：/api/system/*。
    /// platform/versionCode 写死 WINDOWS / 101。</summary>
    public static class SystemApi
    {
        public static Task<AppVersionVo?> CheckVersionAsync(this ApiClient api)
        {
            return api.GetAsync<AppVersionVo?>("system/checkVersion", new[]
            {
                ("platform", "WINDOWS"),
                ("versionCode", 101.ToString()),
            });
        }
    }
}
