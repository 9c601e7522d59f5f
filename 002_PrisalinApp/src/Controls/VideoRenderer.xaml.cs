/*
 * Shows raw BGRA frames (4 bytes per pixel) by copying them into a WriteableBitmap used as
 * VideoImage's source. A new bitmap is created only when the frame size changes. Clear drops it so
 * the next frame builds a fresh one. Frames with bad sizes are dropped silently, and other errors
 * are logged instead of thrown.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Prisalin.App.Controls
{
    public sealed partial class VideoRenderer : UserControl
    {
        private WriteableBitmap? _bitmap;

        public VideoRenderer()
        {
            this.InitializeComponent();
        }

        public void RenderFrame(byte[] bgra, int width, int height)
        {
            try
            {
                // A 640x480 frame needs 1,228,800 bytes; shorter buffers are skipped.
                if (width <= 0 || height <= 0 || bgra.Length < width * height * 4)
                {
                    return;
                }

                if (_bitmap == null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
                {
                    _bitmap = new WriteableBitmap(width, height);
                    VideoImage.Source = _bitmap;
                }

                using (var stream = _bitmap.PixelBuffer.AsStream())
                {
                    // The copy stops at the bitmap's buffer length, so extra trailing bytes are
                    // ignored.
                    stream.Write(bgra, 0, Math.Min(bgra.Length, (int)stream.Length));
                }

                // The Image only redraws the new pixels after Invalidate.
                _bitmap.Invalidate();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VideoRenderer] render error: {ex}");
            }
        }

        public void Clear()
        {
            _bitmap = null;
            VideoImage.Source = null;
        }
    }
}
