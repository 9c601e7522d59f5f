using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Prisalin.Core.Data;
using Prisalin.Core.Database;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 聊天页路由参数：Shell 切内容 ViewModel 时，
/// 用它告诉 <see cref="ChatViewModel"/> 该打开哪个会话（私聊/群聊，peerId）以及上一页传来的显示信息。
/// 相等性只比较会话（PeerId 与 Type），不比较显示信息。
/// </summary>
public sealed record ChatRouteKey(long PeerId, int Type, string? InitialName = null, string? InitialAvatar = null)
{
    /// <summary>
    /// Equality ignores InitialName and InitialAvatar, so routes to the same conversation with
    /// different display info compare equal.
    /// </summary>
    public bool Equals(ChatRouteKey? other) => other is not null && PeerId == other.PeerId && Type == other.Type;

    /// <summary>
    /// The hash uses the same two fields as Equals, keeping equal keys in the same hash bucket.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(PeerId, Type);
}
