/*
 * Defines the complaint payload, with images that were already uploaded, and the single call that
 * submits it.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

public sealed class ComplaintImageDto
{
    public string originUrl { get; set; } = "";
    public string? thumbUrl { get; set; }
    public int width { get; set; }
    public int height { get; set; }
    public long originSize { get; set; }

    /// <summary>
    /// Copies an upload result into the complaint image shape, field by field.
    /// </summary>
    public static ComplaintImageDto From(UploadImageVo vo)
    {
        return new ComplaintImageDto
        {
            originUrl = vo.originUrl!,
            thumbUrl = vo.thumbUrl,
            width = vo.width,
            height = vo.height,
            originSize = vo.originSize,
        };
    }
}

public sealed class ComplaintRequest
{
    public string targetName { get; set; } = "";
    public int targetType { get; set; }
    public long targetId { get; set; }
    public string content { get; set; } = "";
    public int type { get; set; }
    /// <summary>
    /// When null, it is still sent, as a JSON null, because the client's options never ignore null
    /// properties.
    /// </summary>
    public List<ComplaintImageDto>? images { get; set; }
}

public static class ComplaintApi
{
    /// <summary>
    /// complaint/initiate can reply with null data; the EmptyValue target then takes the {} path in
    /// ApiClient.ExtractData.
    /// </summary>
    public static Task SubmitComplaintAsync(this ApiClient api, ComplaintRequest req) =>
        api.PostAsync<ComplaintRequest, EmptyValue>("complaint/initiate", req);
}
