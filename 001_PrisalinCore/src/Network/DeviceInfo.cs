/*
 * Reports platform, version and host details for this Windows client and keeps a per-installation
 * device id in settings.
 */
using System.Runtime.InteropServices;

namespace Prisalin.Core.Network;

public static class DeviceInfo
{
    public const string Platform = "windows";
    public static int VersionCode => AppConfig.AppVersionCode;
    public static string AppVersion => AppConfig.AppVersionName;

    public static string OsVersion => RuntimeInformation.OSDescription;
    public static string DeviceModel => System.Environment.MachineName;

    // 产品要求卸载/重装后视为新设备，不能跨安装复用 ID 踢掉本机会话。
    public static string DeviceId()
    {
        // A missing or empty stored id leads to a new 32-hex-digit GUID, which is saved and
        // returned by later calls.
        var id = PrisalinServices.Settings.GetString("device.id");
        if (string.IsNullOrEmpty(id))
        {
            id = Guid.NewGuid().ToString("N");
            PrisalinServices.Settings.SetString("device.id", id);
        }
        return id;
    }
}
