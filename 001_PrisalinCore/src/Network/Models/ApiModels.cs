/*
 * Request bodies carrying comment text; the moment variant also names its moment and an optional
 * reply user.
 */
namespace Prisalin.Core.Network.Models;

public sealed class MomentCommentRequest
{
    public long momentId { get; set; }
    /// <summary>
    /// Nullable, so a comment can be sent without a user to reply to.
    /// </summary>
    public long? replyUserId { get; set; }
    public string content { get; set; } = "";
}

public sealed class PlazaCommentRequest
{
    public string content { get; set; } = "";
}
