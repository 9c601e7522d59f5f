namespace Prisalin.Core.Network.Models;

/// <summary>音视频通话方向。用 const 字符串（'incoming' / 'outgoing'）而非 int。</summary>
public static class CallDirection
{
    /// <summary>
    /// Values are compared as lowercase strings.
    /// </summary>
    public const string Incoming = "incoming";
    public const string Outgoing = "outgoing";
}
