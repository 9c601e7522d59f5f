/*
 * Two mutable property holders each describe one stored chat message: one for a peer, with sender
 * and receiver ids and encryption fields, and one for a group, with a sender nickname, mentions
 * and a read count. Neither contains any logic.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Prisalin.Core.Database;

public sealed class PrivateMessageRecord
{
    public long id { get; set; }
    public string? tmpId { get; set; }
    public long selfId { get; set; }
    public long peerId { get; set; }
    public long sendId { get; set; }
    public long recvId { get; set; }
    public int type { get; set; }
    /// <summary>
    /// Starts as an empty string, so a new record never has null content, unlike the nullable text
    /// fields.
    /// </summary>
    public string content { get; set; } = "";
    public int status { get; set; }
    public long sendTime { get; set; }
    public long? quoteId { get; set; }
    public string? quoteContent { get; set; }
    public bool encrypted { get; set; }
    public string? encryptedKey { get; set; }
    public string? translatedContent { get; set; }
}

public sealed class GroupMessageRecord
{
    public long id { get; set; }
    public string? tmpId { get; set; }
    public long selfId { get; set; }
    public long groupId { get; set; }
    public long sendId { get; set; }
    public string? sendNickName { get; set; }
    public int type { get; set; }
    public string content { get; set; } = "";
    public int status { get; set; }
    public long sendTime { get; set; }
    public long? quoteId { get; set; }
    public string? quoteContent { get; set; }
    /// <summary>
    /// Held as one string rather than a list, so callers must parse it themselves.
    /// </summary>
    public string? atUserIdsJson { get; set; }
    public int readedCount { get; set; }
    public string? translatedContent { get; set; }
}
