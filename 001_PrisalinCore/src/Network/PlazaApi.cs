/*
 * Extension methods on ApiClient that call the plaza moment endpoints: three paged feeds, detail,
 * comments, publish, like, comment and delete. Each method only builds a relative path, plus a
 * query or a body, and passes it to one ApiClient call, returning that call's task. The three feed
 * methods share one query shape, so they page the same way and differ only in the path.
 */
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network
{
    /// <summary>朋友圈：/api/plaza/*。</summary>
    public static class PlazaApi
    {
        public static Task<List<PlazaMomentVo>> GetPlazaFeedAsync(this ApiClient api, long? minId, int size = 20)
        {
            // size is always sent. The minId cursor is added only when the caller has one, so
            // passing null asks for the first page. For example, minId 500 with the default size
            // gives the query size=20&minId=500, and null gives size=20 alone.
            var query = new List<(string, string)> { ("size", size.ToString()) };
            if (minId is not null) query.Add(("minId", minId.Value.ToString()));
            return api.GetAsync<List<PlazaMomentVo>>("plaza/moments/feed", query);
        }

        public static Task<List<PlazaMomentVo>> GetPlazaFriendsFeedAsync(this ApiClient api, long? minId, int size = 20)
        {
            var query = new List<(string, string)> { ("size", size.ToString()) };
            if (minId is not null) query.Add(("minId", minId.Value.ToString()));
            return api.GetAsync<List<PlazaMomentVo>>("plaza/moments/friends", query);
        }

        public static Task<List<PlazaMomentVo>> GetMyPlazaMomentsAsync(this ApiClient api, long? minId, int size = 20)
        {
            var query = new List<(string, string)> { ("size", size.ToString()) };
            if (minId is not null) query.Add(("minId", minId.Value.ToString()));
            return api.GetAsync<List<PlazaMomentVo>>("plaza/moments/my", query);
        }

        public static Task<PlazaMomentVo> GetPlazaMomentDetailAsync(this ApiClient api, long id)
        {
            // The id becomes the last path segment, so id 42 requests plaza/moments/42.
            return api.GetAsync<PlazaMomentVo>($"plaza/moments/{id}");
        }

        public static Task<List<PlazaMomentCommentVo>> GetPlazaCommentsAsync(this ApiClient api, long momentId)
        {
            return api.GetAsync<List<PlazaMomentCommentVo>>($"plaza/moments/{momentId}/comments");
        }

        public static Task<PlazaMomentVo> PublishPlazaMomentAsync(this ApiClient api, PlazaPublishRequest req)
        {
            // The request object is sent as the POST body, and the server's copy of the created
            // moment is returned.
            return api.PostAsync<PlazaPublishRequest, PlazaMomentVo>("plaza/moments", req);
        }

        public static Task TogglePlazaLikeAsync(this ApiClient api, long momentId)
        {
            // An empty body is posted and the reply is discarded. The same call serves both like
            // and unlike, because the path carries no flag saying which one is meant.
            return api.PostAsync<EmptyValue, EmptyValue>($"plaza/moments/{momentId}/like", new EmptyValue());
        }

        public static Task<PlazaMomentCommentVo> PostPlazaCommentAsync(this ApiClient api, long momentId, string content)
        {
            // The comment text is wrapped in a PlazaCommentRequest body. The returned comment lets
            // the caller show the saved entry.
            return api.PostAsync<PlazaCommentRequest, PlazaMomentCommentVo>($"plaza/moments/{momentId}/comments",
                new PlazaCommentRequest { content = content });
        }

        public static Task DeletePlazaMomentAsync(this ApiClient api, long momentId)
        {
            return api.DeleteAsync<EmptyValue>($"plaza/moments/{momentId}");
        }
    }
}
