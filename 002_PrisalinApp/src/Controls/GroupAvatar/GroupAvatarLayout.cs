/*
 * Places the tiles of a square group avatar: zero or one member gets one full-size tile, 2 to 4
 * use two columns and more use three, with the short row placed first, each row centred
 * horizontally and the whole block centred vertically.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace Prisalin.App.Controls.GroupAvatar;

internal static class GroupAvatarLayout
{
    /// <summary>
    /// Rect in pixel space for each of the n tiles; the first row holds the remainder.
    /// </summary>
    internal static List<SKRect> Tiles(int n, float size, float gap)
    {
        var rects = new List<SKRect>(Math.Max(n, 1));

        if (n <= 1)
        {
            rects.Add(new SKRect(0, 0, size, size));
            return rects;
        }

        int cols = n <= 4 ? 2 : 3;
        int rows = (int)Math.Ceiling((double)n / cols);
        float tileSize = (size - (cols + 1) * gap) / cols;
        float totalH = rows * tileSize + (rows - 1) * gap;
        float top0 = (size - totalH) / 2;
        // Example n=5, size 100, gap 2: cols 3, rows 2, tileSize (100-8)/3≈30.67, firstRowCount
        // 5-3=2, so the top row holds two tiles centred over three.
        int firstRowCount = n - (rows - 1) * cols;

        int k = 0;
        for (int row = 0; row < rows; row++)
        {
            int count = row == 0 ? firstRowCount : cols;
            float rowW = count * tileSize + (count - 1) * gap;
            float left0 = (size - rowW) / 2;
            float y = top0 + row * (tileSize + gap);
            for (int col = 0; col < count && k < n; col++, k++)
            {
                float x = left0 + col * (tileSize + gap);
                rects.Add(new SKRect(x, y, x + tileSize, y + tileSize));
            }
        }

        return rects;
    }
}
