/*
 * Splits friends into address-book sections by the first character of the display name. Names that
 * start with an ASCII letter go to the upper-case letter's section; all other names, including
 * empty ones, go to a "#" section placed last. Sections are sorted A to Z by ordinal comparison,
 * and friends within each section by ordinal display name.
 */
using System.Globalization;
using Prisalin.Core.Database;

namespace Prisalin.Core.ViewModels;

public static class ContactGrouping
{
    public static List<ContactSection> GroupFriendsByLetter(IReadOnlyList<FriendRecord> friends)
    {
        // Empty input returns an empty list with no "#" section.
        if (friends.Count == 0) return new List<ContactSection>();

        var groups = new Dictionary<string, List<FriendRecord>>(StringComparer.Ordinal);
        var fallback = new List<FriendRecord>();
        foreach (var f in friends)
        {
            var key = LetterKey(f.displayName);
            if (key == "#")
            {
                fallback.Add(f);
                continue;
            }
            if (!groups.TryGetValue(key, out var bucket))
            {
                bucket = new List<FriendRecord>();
                groups[key] = bucket;
            }
            bucket.Add(f);
        }

        var sections = new List<ContactSection>();
        // The "#" bucket is kept apart from the dictionary, so it comes last even though '#' sorts
        // before letters ordinally.
        foreach (var key in groups.Keys.OrderBy(k => k, StringComparer.Ordinal))
        {
            // Ordinal order puts upper case first, so "Amy" comes before "alice".
            var ordered = groups[key]
                .OrderBy(f => f.displayName, StringComparer.Ordinal)
                .ToList();
            sections.Add(new ContactSection(key, ordered));
        }
        if (fallback.Count > 0)
        {
            var ordered = fallback
                .OrderBy(f => f.displayName, StringComparer.Ordinal)
                .ToList();
            sections.Add(new ContactSection("#", ordered));
        }
        return sections;
    }

    private static string LetterKey(string? name)
    {
        if (string.IsNullOrEmpty(name)) return "#";
        var c = name![0];
        // The c < 128 check limits sections to ASCII letters: "alice" goes to "A", while "Émile"
        // or a CJK name goes to "#".
        if (c < 128 && char.IsLetter(c)) return char.ToUpperInvariant(c).ToString(CultureInfo.InvariantCulture);
        return "#";
    }
}
