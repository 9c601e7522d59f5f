/*
 * Draws a doodle backdrop by scattering rotated FontIcons from a fixed glyph pool over a 64-pixel
 * grid. Every size change clears and redraws the whole canvas. A freshly seeded xorshift generator
 * makes the layout depend only on the size. Errors in rebuilding are written to the console and
 * are not thrown.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Prisalin.App.Controls;

/// <summary>
/// 聊天背景 —— 用 Canvas 程序化自绘小图标底纹。
/// 固定种子伪随机（同一尺寸出同一张图）；
/// 对话区尺寸一变就整幅按网格重新散布。
/// </summary>
public sealed partial class ChatBackground : UserControl
{
    // 底纹用的图标码点池。
    private static readonly int[] Glyphs =
    {
        0xE8BD, 0xEB51, 0xE735, 0xE734, 0xE706, 0xEC4F, 0xE945, 0xE899, 0xE987, 0xE8D6
    };

    public ChatBackground()
    {
        InitializeComponent();
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        Rebuild(e.NewSize);
    }

    private void Rebuild(Windows.Foundation.Size size)
    {
        try
        {
            // The canvas is cleared before the size check, so a collapsed size leaves it empty
            // instead of keeping the old pattern.
            DoodleCanvas.Children.Clear();
            if (size.Width <= 1 || size.Height <= 1) return;

            var brush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextPrimaryBrush"];

            const double cell = 64.0;
            // One extra column and row covers partial cells. For example, a width of 200 gives
            // ceil(3.125) = 4, plus 1, making 5 columns that reach 320.
            int cols = (int)Math.Ceiling(size.Width / cell) + 1;
            int rows = (int)Math.Ceiling(size.Height / cell) + 1;
            // The generator is recreated with the same seed on each rebuild, so the random
            // sequence restarts and equal sizes yield identical patterns.
            var rnd = new SeededRandom(42);

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // 每格内一个随机偏移量：整幅图均匀撒满，而非规则对齐。
                    double dx = rnd.NextDouble() * cell * 0.5;
                    // NextDouble tops out at 0.999, so each offset lies between 0 and about 32
                    // pixels, within the first half of the cell.
                    double dy = rnd.NextDouble() * cell * 0.5;
                    // The remainder modulo the pool length yields an index from 0 to 9.
                    int glyph = Glyphs[(int)(rnd.NextUInt() % (ulong)Glyphs.Length)];
                    double rotation = rnd.NextDouble() * 30 - 15; // ±15°

                    var icon = new FontIcon { Glyph = char.ConvertFromUtf32(glyph), FontSize = 18, Foreground = brush };
                    icon.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
                    icon.RenderTransform = new RotateTransform { Angle = rotation };

                    Canvas.SetLeft(icon, c * cell + dx);
                    Canvas.SetTop(icon, r * cell + dy);
                    DoodleCanvas.Children.Add(icon);
                }
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[ChatBackground] rebuild error: {ex}");
        }
    }

    /// 简易 xorshift64 伪随机 —— 固定种子保证确定性。
    private sealed class SeededRandom(ulong seed)
    {
        private ulong _state = seed;

        public ulong NextUInt()
        {
            // These are the 13, 7 and 17 xorshift64 steps, and state carries over between calls.
            _state ^= _state << 13;
            _state ^= _state >> 7;
            _state ^= _state << 17;
            return _state;
        }

        /// <summary>
        /// Keeping the remainder modulo 1000 gives one of 1000 steps from 0.000 to 0.999.
        /// </summary>
        public double NextDouble() => NextUInt() % 1000ul / 1000.0;
    }
}
