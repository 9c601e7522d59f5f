/*
 * Integer codes for how a friend request was made (name, phone or email) and for its state. Both
 * sets start at 1, so 0 matches neither.
 */
using System.Text.Json.Serialization;

namespace Prisalin.Core.Network.Models;

/// <summary>
/// 好友申请来源常量。
/// </summary>
public static class FriendRequestSource
{
    public const int Name = 1;
    public const int Phone = 2;
    public const int Email = 3;
}

/// <summary>
/// 好友申请状态常量。
/// </summary>
public static class FriendRequestStatus
{
    public const int Pending = 1;
    public const int Approved = 2;
    public const int Rejected = 3;
}
