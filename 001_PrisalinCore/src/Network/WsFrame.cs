/*
 * Defines the WebSocket frame, with a numeric cmd and a raw JSON data element that handlers decode
 * into a concrete type once they know the cmd. It also holds the login payload shape and a short
 * alias for checking cancellation.
 */
using System.Text.Json;

namespace Prisalin.Core.Network
{
    /// <summary>WS 帧：{"cmd":N,"data":{...}}；data 保留 JsonElement，按 cmd 再反序列化。</summary>
    public sealed class WsFrame
    {
        public int cmd { get; set; }
        /// <summary>
        /// data stays a JsonElement so the receive loop can parse every frame with one type and
        /// leave decoding the payload to each handler.
        /// </summary>
        public JsonElement? data { get; set; }

        /// <summary>把 data 兜底解码成具体类型。</summary>
        public T? DecodeData<T>()
        {
            // A missing data field gives default, such as null for reference types or 0 for
            // numbers, without any attempt to decode.
            if (data is not { } el) return default;
            try
            {
                // Default serializer options are used here, so property names must match the
                // payload exactly.
                return JsonSerializer.Deserialize<T>(el);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WsFrame] decode<{typeof(T).Name}> failed: {ex}");
                // Failures are logged and return default, so callers cannot tell a bad payload
                // from an absent one.
                return default;
            }
        }
    }

    /// <summary>登录帧 data 形状（JSON 名原样）：{accessToken, devId}。</summary>
    public sealed class WsLoginPayload
    {
        public string accessToken { get; set; } = "";
        /// <summary>
        /// The type is long, while the client stores a device id in the range 1 to 999999.
        /// </summary>
        public long devId { get; set; }
    }

    internal static class CancellationTokenExtensions
    {
        /// <summary>
        /// This is an alias for IsCancellationRequested that the loops in WsClient use.
        /// </summary>
        public static bool IsCancelled(this CancellationToken ct) => ct.IsCancellationRequested;
    }
}
