/*
 * Shapes for friend moments and the public plaza feed. MomentVo and MomentCommentVo add JsonIgnore
 * helpers that turn nullable fields into display values, while the plaza types carry only the raw
 * fields. Times differ: MomentVo.createdTime is a string, but the plaza types use a nullable long.
 */
using System.Text.Json.Serialization;

namespace Prisalin.Core.Network.Models;

public sealed class MomentVo
{
    public long id { get; set; }
    public long userId { get; set; }
    public string? nickName { get; set; }
    public List<MomentCommentVo>? comments { get; set; }
    public string? createdTime { get; set; }
    public string? headImage { get; set; }
    public int? likeCount { get; set; }
    public bool? liked { get; set; }
    public List<string>? mediaUrls { get; set; }
    public string? textContent { get; set; }

    /// <summary>
    /// A blank nickname falls back to the user id, e.g. nickName "  " with userId 42 gives "42".
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(nickName) ? userId.ToString() : nickName!;
    /// <summary>
    /// A null liked counts as not liked.
    /// </summary>
    [JsonIgnore]
    public bool IsLiked => liked == true;
    /// <summary>
    /// A missing like count reads as 0.
    /// </summary>
    [JsonIgnore]
    public int Likes => likeCount ?? 0;
}

public sealed class MomentCommentVo
{
    public long id { get; set; }
    public long userId { get; set; }
    public string? nickName { get; set; }
    public string? content { get; set; }
    public string? headImage { get; set; }

    /// <summary>
    /// Uses the same user-id fallback as MomentVo.DisplayName.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(nickName) ? userId.ToString() : nickName!;
}

/// <summary>
/// Also used as the element type of PlazaMomentVo.likeUsers.
/// </summary>
public sealed class MomentLikeUserVo
{
    public long userId { get; set; }
    public string? nickName { get; set; }
    public string? headImage { get; set; }
}

/// <summary>
/// contentType and visibility are plain ints and are 0 unless set.
/// </summary>
public sealed class MomentPublishRequest
{
    public int contentType { get; set; }
    public List<string>? mediaUrls { get; set; }
    public string? textContent { get; set; }
    public int visibility { get; set; }
}

public sealed class MomentForwardRequest
{
    public long momentId { get; set; }
    public string? textContent { get; set; }
}

/// <summary>
/// Every field is nullable, id and userId included, so each may be null after deserialization.
/// </summary>
public sealed class PlazaMomentVo
{
    public int? auditStatus { get; set; }
    public int? commentCount { get; set; }
    public List<PlazaMomentCommentVo>? comments { get; set; }
    public int? contentType { get; set; }
    public long? createdTime { get; set; }
    public int? forwardCount { get; set; }
    public string? headImage { get; set; }
    public long? id { get; set; }
    public int? likeCount { get; set; }
    public bool? liked { get; set; }
    public List<MomentLikeUserVo>? likeUsers { get; set; }
    public string? linkDesc { get; set; }
    public string? linkImage { get; set; }
    public string? linkTitle { get; set; }
    public string? linkUrl { get; set; }
    public string? location { get; set; }
    public List<string>? mediaUrls { get; set; }
    public string? nickName { get; set; }
    public string? textContent { get; set; }
    public long? userId { get; set; }
    public string? videoCover { get; set; }
    public int? visibility { get; set; }
}

public sealed class PlazaMomentCommentVo
{
    public long id { get; set; }
    public long userId { get; set; }
    public string? nickName { get; set; }
    public string? headImage { get; set; }
    public string? content { get; set; }
    public long? createdTime { get; set; }
}

/// <summary>
/// Carries the same four fields as MomentPublishRequest.
/// </summary>
public sealed class PlazaPublishRequest
{
    public int contentType { get; set; }
    public string? textContent { get; set; }
    public List<string>? mediaUrls { get; set; }
    public int visibility { get; set; }
}
