/*
 * Draws up to nine member tiles onto a grey square Skia surface and returns the result as PNG
 * bytes. Tile positions come from GroupAvatarLayout. A tile with a usable bitmap is centre-cropped
 * into its rect; otherwise it is filled with the name's palette colour from AvatarColors and shows
 * the name's first letter in white. Compose never disposes the bitmaps inside Tile, so they stay
 * owned by the caller.
 */
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace Prisalin.App.Controls.GroupAvatar;

internal static class GroupGridAvatar
{
    // Grid background color
    private static readonly SKColor Bg = new(0xCF, 0xD3, 0xD8);

    /// <summary>
    /// Compose a member list into a grid image.
    /// avatar: null → initial-letter fallback (AvatarColors palette).
    /// Returns PNG bytes.
    /// </summary>
    internal static byte[]? Compose(IReadOnlyList<Tile> members, int sizePx)
    {
        using var surface = SKSurface.Create(new SKImageInfo(sizePx, sizePx));
        var canvas = surface.Canvas;
        canvas.Clear(Bg);

        // Members past the ninth are ignored; with none, one tile is laid out but nothing is
        // drawn, leaving plain background.
        int n = Math.Min(members.Count, 9);
        float size = sizePx;
        // At 192 px this gives a gap of 3.84 px.
        float gap = size * 0.02f;

        var rects = GroupAvatarLayout.Tiles(Math.Max(n, 1), size, gap);

        using var paint = new SKPaint { IsAntialias = true, FilterQuality = SKFilterQuality.Medium };
        using var bgPaint = new SKPaint { IsAntialias = true };
        using var textPaint = new SKPaint
        {
            IsAntialias = true,
            Color = SKColors.White,
            TextAlign = SKTextAlign.Center,
            FakeBoldText = true,
        };

        for (int i = 0; i < n && i < rects.Count; i++)
        {
            var rect = rects[i];
            var member = members[i];

            // A null bitmap or one with zero width or height falls through to the initial-letter
            // tile.
            if (member.Avatar is { Width: > 0, Height: > 0 } src)
            {
                // Real avatar: center-crop to square, draw into tile rect
                DrawCenterCrop(canvas, src, rect, paint);
            }
            else
            {
                // Fallback: solid color + initial letter
                bgPaint.Color = AvatarColors.ColorFor(member.Name);
                canvas.DrawRect(rect, bgPaint);

                var initial = AvatarColors.InitialOf(member.Name);
                if (initial.Length > 0)
                {
                    textPaint.TextSize = rect.Height * 0.5f;
                    var metrics = textPaint.FontMetrics;
                    // Ascent is negative and descent positive, so subtracting their average puts
                    // the glyph's middle on MidY; ascent -20 and descent 6 give MidY+7.
                    float textY = rect.MidY - (metrics.Ascent + metrics.Descent) / 2;
                    canvas.DrawText(initial, rect.MidX, textY, textPaint);
                }
            }
        }

        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Center-crop src to a square then draw into dst.</summary>
    private static void DrawCenterCrop(SKCanvas canvas, SKBitmap src, SKRect dst, SKPaint paint)
    {
        // A 300x200 bitmap gives side 200, srcX 50 and srcY 0, keeping the middle square.
        int side = Math.Min(src.Width, src.Height);
        if (side <= 0) return;

        float srcX = (src.Width - side) / 2f;
        float srcY = (src.Height - side) / 2f;
        var srcRect = new SKRect(srcX, srcY, srcX + side, srcY + side);

        canvas.DrawBitmap(src, srcRect, dst, paint);
    }

    internal sealed class Tile
    {
        internal string Name { get; }
        internal SKBitmap? Avatar { get; }

        internal Tile(string name, SKBitmap? avatar)
        {
            // A null name becomes empty, which gets the first palette colour and no letter.
            Name = name ?? "";
            Avatar = avatar;
        }
    }
}
