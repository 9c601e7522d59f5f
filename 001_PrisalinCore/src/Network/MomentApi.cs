/*
 * Provides ApiClient extensions for moments: timeline and per-user feeds, detail, publish, delete,
 * like toggling, like lists, comments and forwarding, all authenticated. The three paged list
 * calls share one query shape: size is always sent and minId only when the caller supplies it.
 * Path ids are appended by string concatenation. Mutations with no payload return a plain Task.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

/// <summary>
/// 朋友圈（Moment）相关 API，全部需要鉴权。
/// </summary>
public static class MomentApi
{
    public static Task<List<MomentVo>> GetMomentTimelineAsync(this ApiClient api, long? minId = null, int size = 20)
    {
        // Size is always present; for example, minId null and size 20 yield only ("size","20"),
        // while minId 500 adds ("minId","500").
        var query = new List<(string name, string value)> { ("size", size.ToString()) };
        if (minId.HasValue) query.Add(("minId", minId.Value.ToString()));
        return api.GetAsync<List<MomentVo>>("moment/timeline", query, requiresAuth: true);
    }

    /// <summary>某用户的朋友圈列表。</summary>
    public static Task<List<MomentVo>> GetUserMomentsAsync(this ApiClient api, long userId, long? minId = null, int size = 20)
    {
        var query = new List<(string name, string value)> { ("size", size.ToString()) };
        if (minId.HasValue) query.Add(("minId", minId.Value.ToString()));
        // The user id is joined onto the path, and paging follows the same minId/size rule as the
        // timeline.
        return api.GetAsync<List<MomentVo>>("moment/user/" + userId, query, requiresAuth: true);
    }

    /// <summary>单条详情。</summary>
    public static Task<MomentVo> GetMomentDetailAsync(this ApiClient api, long momentId) =>
        api.GetAsync<MomentVo>("moment/detail/" + momentId, requiresAuth: true);

    /// <summary>发布朋友圈。成功返回新建的 `MomentVo`。</summary>
    public static Task<MomentVo> PublishMomentAsync(this ApiClient api, MomentPublishRequest dto) =>
        api.PostAsync<MomentPublishRequest, MomentVo>("moment/publish", dto, requiresAuth: true);

    /// <summary>删除朋友圈。</summary>
    public static Task DeleteMomentAsync(this ApiClient api, long momentId) =>
        api.DeleteAsync<EmptyValue>("moment/delete/" + momentId, requiresAuth: true);

    /// <summary>点赞 / 取消点赞（toggle）。</summary>
    public static Task<bool> ToggleMomentLikeAsync(this ApiClient api, long momentId) =>
        api.PostQueryAsync<bool>("moment/like/" + momentId, [], requiresAuth: true);

    /// <summary>分页拉取点赞用户列表。</summary>
    public static Task<List<MomentLikeUserVo>> GetMomentLikeUsersAsync(this ApiClient api, long momentId, long? minId = null, int size = 20)
    {
        // The like list pages by minId/size just like the feeds, but items decode as
        // MomentLikeUserVo.
        var query = new List<(string name, string value)> { ("size", size.ToString()) };
        if (minId.HasValue) query.Add(("minId", minId.Value.ToString()));
        return api.GetAsync<List<MomentLikeUserVo>>("moment/likes/" + momentId, query, requiresAuth: true);
    }

    /// <summary>发表评论。</summary>
    public static Task<MomentCommentVo> PostMomentCommentAsync(this ApiClient api, MomentCommentRequest dto) =>
        api.PostAsync<MomentCommentRequest, MomentCommentVo>("moment/comment", dto, requiresAuth: true);

    /// <summary>分页拉取评论列表。</summary>
    public static Task<List<MomentCommentVo>> GetMomentCommentsAsync(this ApiClient api, long momentId, long? minId = null, int size = 20)
    {
        // Comment paging uses the same minId/size shape; deletion below addresses a comment by its
        // own id, not the moment id.
        var query = new List<(string name, string value)> { ("size", size.ToString()) };
        if (minId.HasValue) query.Add(("minId", minId.Value.ToString()));
        return api.GetAsync<List<MomentCommentVo>>("moment/comments/" + momentId, query, requiresAuth: true);
    }

    /// <summary>删除评论。</summary>
    public static Task DeleteMomentCommentAsync(this ApiClient api, long commentId) =>
        api.DeleteAsync<EmptyValue>("moment/comment/" + commentId, requiresAuth: true);

    /// <summary>转发朋友圈。</summary>
    public static Task<MomentVo> ForwardMomentAsync(this ApiClient api, MomentForwardRequest dto) =>
        api.PostAsync<MomentForwardRequest, MomentVo>("moment/forward", dto, requiresAuth: true);
}
