using SkiaSharp;
using System;

namespace Prisalin.App.Controls.GroupAvatar;

internal static class AvatarColors
{
    // 8-color palette for initial-letter tiles
    private static readonly SKColor[] Palette = new[]
    {
        new SKColor(0x12, 0x8C, 0x7E), // teal
        new SKColor(0x07, 0x5E, 0x54), // dark teal
        new SKColor(0x25, 0xD3, 0x66), // green
        new SKColor(0x34, 0xB7, 0xF1), // light blue
        new SKColor(0xFF, 0x6F, 0x61), // coral
        new SKColor(0xBF, 0x55, 0xEC), // purple
        new SKColor(0xF5, 0x9E, 0x0B), // amber
        new SKColor(0x63, 0x66, 0xF1), // indigo
    };

    internal static SKColor ColorFor(string name)
    {
        // Null or empty names map to the first palette entry.
        if (string.IsNullOrEmpty(name)) return Palette[0];
        // Sum rune values
        long sum = 0;
        // The sum of code points depends only on the name, so a name keeps its colour across runs;
        // for example, "AB" is 65+66=131, 131%8=3, light blue.
        foreach (var rune in name.EnumerateRunes())
            sum += rune.Value;
        int idx = (int)(Math.Abs(sum) % Palette.Length);
        return Palette[idx];
    }

    // First character of name, uppercased
    internal static string InitialOf(string name)
    {
        // Whitespace-only names give "" and callers then draw no letter.
        if (string.IsNullOrWhiteSpace(name)) return "";
        // Takes one UTF-16 unit, so a surrogate-pair first character yields half a pair.
        return name.Trim()[..1].ToUpperInvariant();
    }
}
