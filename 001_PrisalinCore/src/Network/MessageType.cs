namespace Prisalin.Core.Network;

public enum ComplaintReason
{
    /// <summary>
    /// These numbers are explicit and are sent as values, so keep existing ones unchanged.
    /// </summary>
    Harassment = 1,
    Fraud = 2,
    BadContent = 3,
    Other = 99
}

/// <summary>
/// 消息状态常量
/// -1 = 发送中（客户端本地）
/// -2 = 发送失败
///  0 = 已发送
///  1 = 已送达
///  2 = 已撤回
///  3 = 已读（对方读了）
/// </summary>
public static class MessageStatus
{
    /// <summary>
    /// Negative values exist only on the client; zero and above come from the server.
    /// </summary>
    public const int Sending = -1;
    public const int Failed = -2;
    public const int Sent = 0;
    public const int Delivered = 1;
    public const int Recalled = 2;
    public const int Read = 3;
}
/// <summary>
/// These codes are exchanged with the server. The gaps (6, 9, 13 to 20 and others) are unassigned,
/// so new codes must not reuse the existing values.
/// </summary>
public static class MessageType
{
    // 消息类型
    public const int Text = 0;        // 文字
    public const int Image = 1;        // 图片
    public const int File = 2;     // 文件
    public const int Voice = 3;        // 语音
    public const int Video = 4;        // 视频
    public const int UserCard = 5;     // 名片
    public const int Sticker = 7;        // 自定义表情
    public const int ForwardMerged = 8;     // 合并转发
    /// <summary>
    /// Recall, Readed and Receipt are control messages that change the status of an earlier
    /// message.
    /// </summary>
    public const int Recall = 10;      // 撤回消息
    public const int Readed = 11;      // 已读消息
    public const int Receipt = 12;     // 已送达消息
    public const int TipText = 21;     // 提示消息类型
    /// <summary>
    /// 92 sits in the group system range next to GroupDel and GroupDnd, but the value is fixed.
    /// </summary>
    public const int GroupTopMessage = 92;     // 群置顶消息
    // 音视频实时通话
    public const int ActRtVoice = 40;  // 音频实时
    public const int ActRtVideo = 41;  // 视频实时
    // app 类消息
    public const int UserAppCard = 60;   // app消息卡片
    public const int UserTransferCard = 62;   // 转账消息卡片
    public const int AppTemplate = 66;   // App定制消息模板
    // 系统消息类型 - 好友申请  
    public const int FriendReqApply = 70;   // 提交好友请求
    public const int FriendReqApprove = 71; // 同意 
    public const int FriendReqReject = 72;  // 拒绝
    public const int FriendReqRecall = 73;  // 撤销好友请求
    public const int FriendReqRejected = 74;  // 好友请求被拒通知
    public const int FriendReqAdded = 75;     // 好友请求已添加通知
    // 系统消息类型 - 单聊消息类型
    public const int FriendNew = 80;   // 双方成为好友
    public const int FriendDel = 81;  // 一方删除好友
    public const int FriendOnline = 82;   // 好友上线
    public const int FriendDnd = 83;  // 好友免打扰变更
    public const int FriendTop = 84;  // 会话置顶/取消置顶变更
    // 系统消息类型 - 群聊
    public const int GroupNew = 90;    // 成为群成员
    public const int GroupDel = 91;    // 不再是群成员
    public const int GroupDnd = 93;    // 群会话免打扰变更
    public const int GroupTop = 94;    // 群会话置顶变更
    public const int GroupAllMuted = 95;    // 全员禁言开关
    public const int GroupMemberMuted = 96;    // 个人被禁言/解除禁言
    // 群事件通知（仅提示，客户端不入库）
    public const int GroupSystem = 110;
    public const int GroupMemberAdd = 111;
    public const int GroupMemberQuit = 112;
    public const int GroupMemberKicked = 113;
    public const int GroupDissolve = 114;
    public const int GroupHandover = 115;
}

/// <summary>
/// 音视频信令类型范围。
/// </summary>
public static class RtcSignalType
{
    /// <summary>
    /// Ranges 100–109 and 200–212 are call signalling.
    /// </summary>
    public static bool IsRtcSignal(int type) =>
        (type >= 100 && type <= 109)
        || (type >= 200 && type <= 212);
}

/// <summary>
/// 举报对象类型。
/// </summary>
public enum ReportTargetType
{
    User = 1,
    Group = 2,
    Moment = 3,
}
