/*
 * Device-session calls: list devices, remove one by deviceId, and log out this installation using
 * its stored id.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

/// <summary>
/// All fields except deviceId are nullable and stay null when the server omits the key.
/// </summary>
public sealed class UserDeviceVo
{
    public string deviceId { get; set; } = "";
    public int? terminal { get; set; }
    public string? platform { get; set; }
    public string? deviceModel { get; set; }
    public string? osVersion { get; set; }
    public string? appVersion { get; set; }
    public int? versionCode { get; set; }
    public string? lastLoginIp { get; set; }
    public string? lastLoginTime { get; set; }
    public bool? current { get; set; }
    public bool? online { get; set; }
}

public static class DeviceApi
{
    public static Task<List<UserDeviceVo>> ListDevicesAsync(this ApiClient api) =>
        api.GetAsync<List<UserDeviceVo>>("user/device/list");

    public static Task KickDeviceAsync(this ApiClient api, string deviceId)
    {
        // Escaping keeps an id that contains '/' or '?' inside one path segment; e.g. "a/b"
        // becomes a%2Fb.
        var escaped = Uri.EscapeDataString(deviceId);
        return api.DeleteAsync<EmptyValue>($"user/device/{escaped}");
    }

    /// <summary>
    /// DeviceInfo.DeviceId creates and stores an id on first use, so logout never sends an empty
    /// value.
    /// </summary>
    public static Task LogoutCurrentDeviceAsync(this ApiClient api) =>
        api.PostQueryAsync<EmptyValue>("user/logout",
            new[] { ("deviceId", DeviceInfo.DeviceId()) });
}
