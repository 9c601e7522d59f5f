/*
 * Integer codes for a moment's audit state, content type and visibility. Each set starts at 0, so
 * an unset int reads as Pending, Text or Public.
 */
using System.Text.Json.Serialization;

namespace Prisalin.Core.Network.Models;

public static class MomentAuditStatus
{
    public const int Pending = 0;
    public const int Approved = 1;
    public const int Violated = 2;
}

public static class MomentContentType
{
    public const int Text = 0;
    public const int Image = 1;
    public const int Video = 2;
    public const int Link = 3;
}

public static class MomentVisibility
{
    public const int Public = 0;
    public const int FriendsOnly = 1;
    public const int PartialFriends = 2;
    public const int Private = 3;
}
