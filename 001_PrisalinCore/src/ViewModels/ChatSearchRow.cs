/*
 * One search result row, which is either a section header or a result that can build a route key.
 */
namespace Prisalin.Core.ViewModels;

/// <summary>
/// 搜索结果行：分组标题或一条联系人/群/聊天记录结果。
/// </summary>
public sealed class ChatSearchRow
{
    public bool IsHeader { get; init; }
    public string Title { get; init; } = "";
    public string? Subtitle { get; init; }
    public string? AvatarUrl { get; init; }
    public string? AvatarName { get; init; }
    public long PeerId { get; init; }
    public int Type { get; init; }

    public bool HasSubtitle => !string.IsNullOrEmpty(Subtitle);
    public bool IsResult => !IsHeader;
    /// <summary>
    /// Built from the row's own fields; on header rows, PeerId and Type keep their default of 0.
    /// </summary>
    public ChatRouteKey RouteKey => new(PeerId, Type, Title, AvatarUrl);
}
