namespace Prisalin.App.Views.Contacts;

/// <summary>
/// 客户端本地联系人聊天跳转目标，刻意很瘦：跳转页只需要这三个字段即可显示
/// 身份/封印页头与开始聊天。
/// </summary>
public readonly record struct ContactChatTarget(long PeerId, string DisplayName, string AvatarUrl);
