/*
 * ApiClient extensions for listing apps and for letting a friend use an app, both sent through the
 * standard authenticated JSON path.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

public static class AppApi
{
    public static Task<List<AppVo>> ListAppsAsync(this ApiClient api) =>
        api.GetAsync<List<AppVo>>("app/list");

    /// <summary>
    /// No result is used; the EmptyValue target lets a reply whose data is null still complete.
    /// </summary>
    public static Task AuthorizeAppAsync(this ApiClient api, long myId, long friendId, long appId) =>
        api.PostAsync<AppAuthorizeRequest, EmptyValue>("app/authorize",
            new AppAuthorizeRequest { myId = myId, friendId = friendId, appId = appId });
}

internal sealed class AppAuthorizeRequest
{
    public long myId { get; set; }
    public long friendId { get; set; }
    public long appId { get; set; }
}
