namespace Prisalin.Core.Network;

// ============================================================
//  WebSocket 指令
// ============================================================
public static class WsCmd
{
    // 客户端 → 服务端
    public const int Login = 0;          // 登录注册
    /// <summary>
    /// These command numbers are part of the socket protocol; changing them breaks client-server
    /// agreement.
    /// </summary>
    public const int HeartBeat = 1;          // 心跳包
    public const int ForceLogout = 2;      // 登录冲突
    public const int PrivateMessage = 3;      // 单聊
    public const int GroupMessage = 4;      // 群聊
    public const int SystemMessage = 5;      // 系统消息
    public const int MessageAck = 10;     // 消息确认

    // 服务端 → 客户端
    public const int MessageStatusChange = 11; // 消息状态变更通知（已读/撤回）
    public const int MessageSent = 12;     // 自己在其他端发出的消息
    public const int AlreadyRead = 13;     // 已读
    public const int Confirm = 14;         // 确认

    /// <summary>
    /// 99 is kept separate from the numbered client and server commands.
    /// </summary>
    public const int TransferMessage = 99;       // 消息转发
}
