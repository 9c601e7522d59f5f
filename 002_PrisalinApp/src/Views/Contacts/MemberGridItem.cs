/*
 * Wraps each cell of a member grid, either a real member or an add or remove placeholder. The
 * selector picks a DataTemplate from the item's Kind.
 */
using Prisalin.Core.Database;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Prisalin.App.Views.Contacts;

/// <summary>群成员网格的 UI 条目（真实成员 / “+ 添加”占位 / “- 删除”占位）。
/// 用 DataTemplateSelector 在 Member/Add/RemoveToggle 三种模板间切换。</summary>
public sealed class MemberGridItem
{
    /// <summary>
    /// Member is set only by ForMember; for the Add and RemoveToggle kinds it stays null.
    /// </summary>
    public MemberGridKind Kind { get; init; }
    public GroupMemberRecord? Member { get; init; }
    /// <summary>管理模式下真实成员卡片上的删除角标。</summary>
    public bool ShowRemoveBadge { get; init; }

    // 绑定属性。
    public long UserId => Member?.userId ?? 0;
    /// <summary>
    /// Placeholders have no Member, so UserId falls back to 0 and this to an empty string, giving
    /// bindings non-null values.
    /// </summary>
    public string DisplayName => Member?.displayName ?? "";
    public string? AvatarUrl => Member?.avatarURL;

    public Visibility RemoveBadgeVisibility => ShowRemoveBadge ? Visibility.Visible : Visibility.Collapsed;

    public static MemberGridItem ForMember(GroupMemberRecord m, bool showBadge)
        => new() { Kind = MemberGridKind.Member, Member = m, ShowRemoveBadge = showBadge };
    public static MemberGridItem Add() => new() { Kind = MemberGridKind.Add };
    public static MemberGridItem RemoveToggle() => new() { Kind = MemberGridKind.RemoveToggle };
}

public sealed class MemberGridItemTemplateSelector : DataTemplateSelector
{
    public DataTemplate? MemberTemplate { get; set; }
    public DataTemplate? AddTemplate { get; set; }
    public DataTemplate? RemoveToggleTemplate { get; set; }

    protected override DataTemplate? SelectTemplateCore(object item)
    {
        // Member kind, an unknown kind and any item that is not a MemberGridItem all fall through
        // to MemberTemplate.
        if (item is MemberGridItem m) return m.Kind switch
        {
            MemberGridKind.Add => AddTemplate,
            MemberGridKind.RemoveToggle => RemoveToggleTemplate,
            _ => MemberTemplate,
        };
        return MemberTemplate;
    }

    /// <summary>
    /// Delegates so both overloads choose the same template whatever the container.
    /// </summary>
    protected override DataTemplate? SelectTemplateCore(object item, DependencyObject container)
        => SelectTemplateCore(item);
}
