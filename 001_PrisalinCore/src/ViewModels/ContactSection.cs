/*
 * Holds one address-book section built by ContactGrouping; Id reuses Letter, which is unique
 * within one grouping result.
 */
using Prisalin.Core.Database;

namespace Prisalin.Core.ViewModels;

/// <summary>
/// 通讯录的一段：一个首字母分组（ASCII 字母取大写，否则归入 `#` 末组）及其好友。
/// </summary>
public sealed class ContactSection
{
    public string Letter { get; }
    public IReadOnlyList<FriendRecord> Friends { get; }

    public string Id => Letter;

    public ContactSection(string letter, IReadOnlyList<FriendRecord> friends)
    {
        Letter = letter;
        Friends = friends;
    }
}
