/*
 * Typed bodies for each kind of chat message content, plus two helpers: one turns byte counts into
 * readable sizes, the other finds packaged sticker files. The From factories build message content
 * directly from upload results, so an upload can be sent without remapping fields by hand.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace Prisalin.Core.Network.Models;

public sealed class ImageContent
{
    public int height { get; set; }
    public long originSize { get; set; }
    public string? originUrl { get; set; }
    public string? thumbUrl { get; set; }
    public int width { get; set; }

    /// <summary>
    /// thumbUrl falls back to originUrl, so content from an upload without a thumbnail still has a
    /// preview address.
    /// </summary>
    public static ImageContent From(UploadImageVo vo) => new()
    {
        originUrl = vo.originUrl,
        thumbUrl = vo.thumbUrl ?? vo.originUrl,
        width = vo.width,
        height = vo.height,
        originSize = vo.originSize,
    };
}

public sealed class VoiceContent
{
    public int duration { get; set; }
    public string? url { get; set; }
}

public sealed class FileContent
{
    public string? name { get; set; }
    public long size { get; set; }
    public string? url { get; set; }

    /// <summary>
    /// 1024-based units with one decimal above bytes, e.g. "1.5 MB".
    /// </summary>
    public static string FormatSize(long size)
    {
        // Below 1024 the count is shown as is, and negative sizes are clamped to "0 B".
        if (size < 1024) return $"{Math.Max(size, 0)} B";
        string[] units = { "KB", "MB", "GB", "TB" };
        double v = size;
        int i = -1;
        // Divides until the value is under 1024 or the unit reaches TB. 1536 gives 1.5 with i 0,
        // so "1.5 KB"; 1,572,864 gives "1.5 MB"; 2^50 stops at i 3 and gives "1024 TB".
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        // Invariant culture keeps a dot as the decimal separator, and "0.#" drops a zero fraction,
        // so 2048 gives "2 KB".
        return v.ToString("0.#", CultureInfo.InvariantCulture) + " " + units[i];
    }
}

public sealed class VideoContent
{
    public string? coverUrl { get; set; }
    public int height { get; set; }
    public long? originSize { get; set; }
    public string? videoUrl { get; set; }
    public int width { get; set; }

    /// <summary>
    /// Unlike ImageContent.From there is no fallback here, so a null coverUrl stays null.
    /// </summary>
    public static VideoContent From(UploadVideoVo vo) => new()
    {
        videoUrl = vo.videoUrl,
        coverUrl = vo.coverUrl,
        width = vo.width,
        height = vo.height,
        originSize = vo.originSize,
    };
}

public sealed class StickerContent
{
    public string? id { get; set; }
    public string? imageUrl { get; set; }
    public string? thumbUrl { get; set; }
}

public sealed class UserCardContent
{
    public string? headImage { get; set; }
    public string? nickName { get; set; }
}

public sealed class TransferCardContent
{
    public long id { get; set; }
    public long fromUserId { get; set; }
    public long toUserId { get; set; }
    public decimal amount { get; set; }
    public int status { get; set; }
    public string? remark { get; set; }

    /// <summary>
    /// Always two decimals with a dot, e.g. 12.5 gives "¥12.50".
    /// </summary>
    [JsonIgnore]
    public string FormattedAmount => "¥" + amount.ToString("0.00", CultureInfo.InvariantCulture);
}

public sealed class ForwardMergedContent
{
    public List<ForwardMergedContent.ForwardMessage>? messages { get; set; }
    public string? title { get; set; }

    /// <summary>
    /// One entry in a merged forward; content is kept as a raw string whatever the type value.
    /// </summary>
    public sealed class ForwardMessage
    {
        public string? content { get; set; }
        public long sendId { get; set; }
        public string? sendName { get; set; }
        public long sendTime { get; set; }
        public int type { get; set; }
    }
}

public sealed class AppTemplateContent
{
    public TemplateAction? action { get; set; }
    public List<AppTemplateContent.Item>? items { get; set; }
    public string? subtitle { get; set; }
    public string? title { get; set; }

    public sealed class Item
    {
        public string? label { get; set; }
        public string? value { get; set; }
    }

    public sealed class TemplateAction
    {
        public string? label { get; set; }
        public string? url { get; set; }
    }
}

/// <summary>
/// 内置贴图：id 对应随应用发布的本地动画资源。
/// </summary>
public static class BuiltinStickers
{
    /// <summary>
    /// LocalAssetPath matches ids exactly and case-sensitively, so "smile" maps to
    /// "Assets/Stickers/smile.webp" while "Smile" gives null.
    /// </summary>
    public static readonly IReadOnlyList<string> Ids = new[] { "smile", "laugh", "love", "cry", "angry", "thumbs_up", "clap", "ok" };

    /// <summary>
    /// Asset path of a built-in sticker, or null for an unknown or remote one.
    /// </summary>
    public static string? LocalAssetPath(string? id) =>
        id != null && Ids.Contains(id) ? $"Assets/Stickers/{id}.webp" : null;
}
