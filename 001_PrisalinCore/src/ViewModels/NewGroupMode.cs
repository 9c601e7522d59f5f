/*
 * Selects between creating a new group and inviting into an existing one; Create gets an empty
 * exclusion set, and Invite swaps a null set for an empty one.
 */
using System.Collections.Generic;

namespace Prisalin.Core.ViewModels;

public sealed class NewGroupMode {
    public bool IsInvite { get; }
    /// <summary>
    /// Null in create mode.
    /// </summary>
    public long? GroupIdIfInvite { get; }
    /// Invite mode: user ids already in the group.
    public HashSet<long> ExcludeIds { get; }

    private NewGroupMode(bool isInvite, long? groupId, HashSet<long> excludeIds) {
        IsInvite = isInvite;
        GroupIdIfInvite = groupId;
        ExcludeIds = excludeIds;
    }

    public static NewGroupMode Create() => new(false, null, new HashSet<long>());

    public static NewGroupMode Invite(long groupId, HashSet<long> excludeIds) =>
        new(true, groupId, excludeIds ?? new HashSet<long>());
}
