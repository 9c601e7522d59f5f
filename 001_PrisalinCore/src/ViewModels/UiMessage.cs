/*
 * Holds an immutable display form of one chat message, built by the From overloads from either a
 * private or a group database record. IsSelf, HasQuote and StableId are computed from the copied
 * fields on each access. Private records carry no sender nickname or read count, so those come out
 * as null and 0.
 */
using System;
using Prisalin.Core.Database;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 一条 UI 展示用的消息。
/// 区分单聊 / 群聊列表项（来自 PrivateMessageRecord / GroupMessageRecord）。
/// </summary>
public sealed record UiMessage
{
    /// <summary>
    /// As a record, two instances are equal when every init property matches.
    /// </summary>
    public long Id { get; init; }
    public string? TmpId { get; init; }
    public long SelfId { get; init; }
    public long SendId { get; init; }
    public string? SendNickName { get; init; }
    public string Content { get; init; } = "";
    public int Type { get; init; }
    public int Status { get; init; }
    public long SendTime { get; init; }
    public long? QuoteId { get; init; }
    public string? QuoteContent { get; init; }
    public int ReadedCount { get; init; }
    /// <summary>译文。空 = 无译文。</summary>
    public string? TranslatedContent { get; init; }

    /// <summary>稳定身份 key（有 TmpId 时用 TmpId，否则用 Id）。</summary>
    public string StableId => string.IsNullOrEmpty(TmpId) ? Id.ToString() : TmpId!;

    /// <summary>是否为本人发送的消息。</summary>
    public bool IsSelf => SendId == SelfId;

    /// <summary>是否带引用消息。</summary>
    public bool HasQuote => QuoteId is > 0;

    public static UiMessage From(PrivateMessageRecord e) => new()
    {
        Id = e.id,
        TmpId = e.tmpId,
        SelfId = e.selfId,
        SendId = e.sendId,
        SendNickName = null,
        Content = e.content,
        Type = e.type,
        Status = e.status,
        SendTime = e.sendTime,
        QuoteId = e.quoteId,
        QuoteContent = e.quoteContent,
        ReadedCount = 0,
        TranslatedContent = e.translatedContent,
    };

    public static UiMessage From(GroupMessageRecord e) => new()
    {
        Id = e.id,
        TmpId = e.tmpId,
        SelfId = e.selfId,
        SendId = e.sendId,
        SendNickName = e.sendNickName,
        Content = e.content,
        Type = e.type,
        Status = e.status,
        SendTime = e.sendTime,
        QuoteId = e.quoteId,
        QuoteContent = e.quoteContent,
        ReadedCount = e.readedCount,
        TranslatedContent = e.translatedContent,
    };
}
