/*
 * Adds ApiClient extension methods that turn friend, user, upload, friend-request and blacklist
 * operations into fixed REST paths and HTTP verbs. Each call passes requiresAuth: true and leaves
 * sending, decoding and error handling to ApiClient. Numeric ids go into the path or query string
 * by interpolation. Operations with no useful result are typed EmptyValue and exposed as a plain
 * Task.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

/// <summary>
/// 好友与当前用户 API 封装。
/// </summary>
public static class FriendApi
{
    /// <summary>
    /// Returns the non-null List type, unlike the single-item finders below, which ask ApiClient
    /// for a nullable result.
    /// </summary>
    public static Task<List<FriendVo>> ListFriendsAsync(this ApiClient api) =>
        api.GetAsync<List<FriendVo>>("friend/list", requiresAuth: true);

    public static Task<FriendVo?> FindFriendAsync(this ApiClient api, long friendId) =>
        api.GetAsync<FriendVo?>($"friend/find/{friendId}", requiresAuth: true);

    public static Task<UserVo?> FetchSelfAsync(this ApiClient api) =>
        api.GetAsync<UserVo?>("user/self", requiresAuth: true);

    public static Task<UserVo?> FindUserAsync(this ApiClient api, long id) =>
        api.GetAsync<UserVo?>($"user/find/{id}", requiresAuth: true);

    /// <summary>
    /// The ids are materialized with ToList so that a lazy sequence is enumerated once and sent as
    /// a JSON array body; an empty input sends an empty array.
    /// </summary>
    public static Task<List<UserVo>> FindUsersAsync(this ApiClient api, IEnumerable<long> ids) =>
        api.PostAsync<List<long>, List<UserVo>>("user/findByIds", ids.ToList(), requiresAuth: true);

    /// <summary>
    /// The search term travels as a ("name", value) tuple, so it is ApiClient, not this method,
    /// that builds the query string.
    /// </summary>
    public static Task<List<UserVo>> SearchUsersAsync(this ApiClient api, string name) =>
        api.GetAsync<List<UserVo>>("user/search", new[] { ("name", name) }, requiresAuth: true);

    public static Task UpdateUserAsync(this ApiClient api, UserVo body) =>
        api.PutWithBodyAsync<UserVo, EmptyValue>("user/update", body, requiresAuth: true);

    /// <summary>
    /// bool.ToString gives "True" or "False", so it is lowercased to send enabled=true or
    /// enabled=false; the next two setters repeat this pattern.
    /// </summary>
    public static Task SetManualApproveAsync(this ApiClient api, bool enabled) =>
        api.PutAsync<EmptyValue>($"user/manualApprove?enabled={enabled.ToString().ToLowerInvariant()}", requiresAuth: true);

    public static Task SetAudioTipAsync(this ApiClient api, bool enabled) =>
        api.PutAsync<EmptyValue>($"user/audioTip?enabled={enabled.ToString().ToLowerInvariant()}", requiresAuth: true);

    public static Task SetTranslationEnabledAsync(this ApiClient api, bool enabled) =>
        api.PutAsync<EmptyValue>($"user/translation?enabled={enabled.ToString().ToLowerInvariant()}", requiresAuth: true);

    /// <summary>
    /// The language string is interpolated into the query as given, with no lowercasing, unlike the
    /// boolean setters above.
    /// </summary>
    public static Task SetPreferredLanguageAsync(this ApiClient api, string language) =>
        api.PutAsync<EmptyValue>($"user/language?language={language}", requiresAuth: true);

    public static Task SetAppLanguageAsync(this ApiClient api, string language) =>
        api.PutAsync<EmptyValue>($"user/appLanguage?language={language}", requiresAuth: true);

    /// <summary>
    /// Without explicit arguments the bytes are labelled image.jpg and image/jpeg whatever their
    /// real format, and they are sent in the multipart field named "file".
    /// </summary>
    public static Task<UploadImageVo?> UploadImageAsync(this ApiClient api, byte[] data, string filename = "image.jpg", string mime = "image/jpeg") =>
        api.UploadMultipartAsync<UploadImageVo>("image/upload", "file", data, filename, mime, requiresAuth: true);

    /// <summary>通用文件上传。注意：返回的是裸字符串，不是对象。</summary>
    public static Task<string?> UploadFileAsync(this ApiClient api, byte[] data, string filename, string mime) =>
        api.UploadMultipartAsync<string>("file/upload", "file", data, filename, mime, requiresAuth: true);

    /// <summary>
    /// Without explicit arguments the name and type default to video.mp4 and video/mp4, and the
    /// bytes go in the same "file" field as the image and file uploads.
    /// </summary>
    public static Task<UploadVideoVo?> UploadVideoAsync(this ApiClient api, byte[] data, string filename = "video.mp4", string mime = "video/mp4") =>
        api.UploadMultipartAsync<UploadVideoVo>("video/upload", "file", data, filename, mime, requiresAuth: true);

    public static Task<List<FriendRequestVo>> ListFriendRequestsAsync(this ApiClient api) =>
        api.GetAsync<List<FriendRequestVo>>("friend/request/list", requiresAuth: true);

    // 以 JsonElement 接收响应，不绑定具体结构。
    public static Task<System.Text.Json.JsonElement> ApplyFriendRequestAsync(this ApiClient api, FriendRequestApplyRequest body) =>
        api.PostAsync<FriendRequestApplyRequest, System.Text.Json.JsonElement>("friend/request/apply", body, requiresAuth: true);

    /// <summary>
    /// The id is already inside the path string, so an empty collection expression is passed for
    /// the extra query parameters; reject and recall follow the same shape.
    /// </summary>
    public static Task ApproveFriendRequestAsync(this ApiClient api, long id) =>
        api.PostQueryAsync<EmptyValue>($"friend/request/approve?id={id}", [], requiresAuth: true);

    public static Task RejectFriendRequestAsync(this ApiClient api, long id) =>
        api.PostQueryAsync<EmptyValue>($"friend/request/reject?id={id}", [], requiresAuth: true);

    public static Task RecallFriendRequestAsync(this ApiClient api, long id) =>
        api.PostQueryAsync<EmptyValue>($"friend/request/recall?id={id}", [], requiresAuth: true);

    /// <summary>
    /// Unlike the other friend updates, this one decodes the response into a FriendVo, so callers
    /// receive the record the server holds after the remark change.
    /// </summary>
    public static Task<FriendVo> ModifyFriendRemarkAsync(this ApiClient api, FriendRemarkRequest body) =>
        api.PutWithBodyAsync<FriendRemarkRequest, FriendVo>("friend/update/remark", body, requiresAuth: true);

    public static Task DeleteFriendAsync(this ApiClient api, long friendId) =>
        api.DeleteAsync<EmptyValue>($"friend/delete/{friendId}", requiresAuth: true);

    public static Task SetFriendDndAsync(this ApiClient api, FriendDndRequest body) =>
        api.PutWithBodyAsync<FriendDndRequest, EmptyValue>("friend/dnd", body, requiresAuth: true);

    public static Task SetFriendTopAsync(this ApiClient api, FriendTopRequest body) =>
        api.PutWithBodyAsync<FriendTopRequest, EmptyValue>("friend/top", body, requiresAuth: true);

    /// <summary>
    /// Adding uses POST with userId written into the path string, while removal below uses DELETE
    /// and passes userId as a query tuple.
    /// </summary>
    public static Task AddToBlacklistAsync(this ApiClient api, long userId) =>
        api.PostQueryAsync<EmptyValue>($"blacklist/add?userId={userId}", [], requiresAuth: true);

    public static Task RemoveFromBlacklistAsync(this ApiClient api, long userId) =>
        api.DeleteAsync<EmptyValue>("blacklist/remove", new[] { ("userId", userId.ToString()) }, requiresAuth: true);

    /// <summary>
    /// The call asks ApiClient for List&lt;long&gt;, and the method widens it to a nullable result
    /// in its own signature.
    /// </summary>
    public static Task<List<long>?> ListBlacklistIdsAsync(this ApiClient api) =>
        api.GetAsync<List<long>>("blacklist/ids", requiresAuth: true);
}
