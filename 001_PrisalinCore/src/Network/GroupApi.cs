/*
 * Maps group operations onto ApiClient calls: group lifecycle (create, join, modify, dissolve,
 * quit), pinned top messages, member lists and moderation, do-not-disturb, and group messages with
 * read state and recall. Every call is authenticated. Ids are placed either in the path or in
 * query tuples, and bodies use request models. The verb differs per operation (GET, POST, PUT,
 * DELETE), and one DELETE carries a body.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Prisalin.Core.Network.Models;

namespace Prisalin.Core.Network;

public static class GroupApi
{
    /// <summary>
    /// Returns the non-null List type, while member and offline-message loads below return nullable
    /// lists.
    /// </summary>
    public static Task<List<GroupVo>> LoadGroupListAsync(this ApiClient api) =>
        api.GetAsync<List<GroupVo>>("group/list", requiresAuth: true);

    public static Task<GroupVo?> FindGroupAsync(this ApiClient api, long groupId) =>
        api.GetAsync<GroupVo?>($"group/find/{groupId}", requiresAuth: true);

    /// <summary>创建群组。</summary>
    public static Task<GroupVo?> CreateGroupAsync(this ApiClient api, GroupCreateRequest body) =>
        api.PostAsync<GroupCreateRequest, GroupVo?>("group/create", body, requiresAuth: true);

    /// <summary>
    /// Invitation goes through the body-based PostAsync with an EmptyValue result, whereas join
    /// below goes through PostQueryAsync with the group id in the path.
    /// </summary>
    public static Task InviteToGroupAsync(this ApiClient api, GroupInviteRequest body) =>
        api.PostAsync<GroupInviteRequest, EmptyValue>("group/invite", body, requiresAuth: true);

    /// <summary>
    /// The group id goes in the path and the extra query list is empty; the response decodes to the
    /// joined GroupVo or null.
    /// </summary>
    public static Task<GroupVo?> JoinGroupAsync(this ApiClient api, long groupId) =>
        api.PostQueryAsync<GroupVo?>($"group/join/{groupId}", [], requiresAuth: true);

    public static Task<GroupVo?> ModifyGroupAsync(this ApiClient api, GroupModifyRequest body) =>
        api.PutWithBodyAsync<GroupModifyRequest, GroupVo?>("group/modify", body, requiresAuth: true);

    /// <summary>
    /// Dissolving sends DELETE to group/{id}, with no action segment in the path, unlike quit and
    /// the top-message removals that follow.
    /// </summary>
    public static Task DissolveGroupAsync(this ApiClient api, long groupId) =>
        api.DeleteAsync<EmptyValue>($"group/{groupId}", requiresAuth: true);

    public static Task QuitGroupAsync(this ApiClient api, long groupId) =>
        api.DeleteAsync<EmptyValue>($"group/quit/{groupId}", requiresAuth: true);

    /// <summary>
    /// This is the only group call that mixes a path id (group) with a query id (messageId) inside
    /// one interpolated string.
    /// </summary>
    public static Task SetGroupTopMessageAsync(this ApiClient api, long groupId, long messageId) =>
        api.PostQueryAsync<EmptyValue>($"group/setTopMessage/{groupId}?messageId={messageId}", [], requiresAuth: true);

    public static Task RemoveGroupTopMessageAsync(this ApiClient api, long groupId) =>
        api.DeleteAsync<EmptyValue>($"group/removeTopMessage/{groupId}", requiresAuth: true);

    public static Task HideGroupTopMessageAsync(this ApiClient api, long groupId) =>
        api.DeleteAsync<EmptyValue>($"group/hideTopMessage/{groupId}", requiresAuth: true);

    /// <summary>version 为 0 时不带 version 参数。</summary>
    public static Task<List<GroupMemberVo>?> LoadGroupMembersAsync(this ApiClient api, long groupId, long version = 0) =>
        api.GetAsync<List<GroupMemberVo>>($"group/members/{groupId}",
            version == 0 ? null : new[] { ("version", version.ToString()) },
            requiresAuth: true);

    /// <summary>
    /// Removal is a DELETE that carries a JSON body, so it uses DeleteWithBodyAsync and not the
    /// query-style DeleteAsync.
    /// </summary>
    public static Task RemoveGroupMembersAsync(this ApiClient api, GroupMemberRemoveRequest body) =>
        api.DeleteWithBodyAsync<GroupMemberRemoveRequest, EmptyValue>("group/members/remove", body, requiresAuth: true);

    public static Task SetGroupMemberMutedAsync(this ApiClient api, GroupMemberMutedRequest body) =>
        api.PutWithBodyAsync<GroupMemberMutedRequest, EmptyValue>("group/members/muted", body, requiresAuth: true);

    public static Task SetGroupDndAsync(this ApiClient api, GroupDndRequest body) =>
        api.PutWithBodyAsync<GroupDndRequest, EmptyValue>("group/dnd", body, requiresAuth: true);

    public static Task<GroupMessageVo> SendGroupMessageAsync(this ApiClient api, GroupMessageSendRequest body) =>
        api.PostAsync<GroupMessageSendRequest, GroupMessageVo>("message/group/send", body, requiresAuth: true);

    /// <summary>
    /// minId and size always travel as query tuples, with size defaulting to 200; for example,
    /// minId 0 gives ("minId","0"),("size","200").
    /// </summary>
    public static Task<List<GroupMessageVo>?> LoadOfflineGroupMessagesAsync(this ApiClient api, long minId, int size = 200) =>
        api.GetAsync<List<GroupMessageVo>>("message/group/loadOfflineMessage",
            new[] { ("minId", minId.ToString()), ("size", size.ToString()) }, requiresAuth: true);

    /// <summary>标记当前群聊所有消息已读</summary>
    public static Task MarkGroupReadAsync(this ApiClient api, long groupId) =>
        api.PutAsync<EmptyValue>($"message/group/readed?groupId={groupId}", requiresAuth: true);

    /// <summary>群消息已读用户列表</summary>
    public static Task<List<long>?> FindReadedUsersAsync(this ApiClient api, long groupId, long messageId) =>
        api.GetAsync<List<long>>("message/group/findReadedUsers",
            new[] { ("groupId", groupId.ToString()), ("messageId", messageId.ToString()) }, requiresAuth: true);

    /// <summary>撤回群消息（`DELETE /message/group/recall/{id}`，返回 GroupMessageVo）</summary>
    public static Task<GroupMessageVo?> RecallGroupMessageAsync(this ApiClient api, long messageId) =>
        api.DeleteAsync<GroupMessageVo?>($"message/group/recall/{messageId}", requiresAuth: true);
}
