// Stand-in for SkiaSharp.Views.WinUI (namespace SkiaSharp.Views.Windows), which NuGet does not serve:
// SKXamlCanvas with the members the app calls. Invalidate() draws through SkiaSharp into a pixel buffer
// at the window's rasterization scale and shows it as a WriteableBitmap in an Image.
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace SkiaSharp.Views.Windows;

public class SKPaintSurfaceEventArgs : EventArgs
{
    public SKPaintSurfaceEventArgs(SKSurface surface, SKImageInfo info)
    {
        Surface = surface;
        Info = info;
    }

    public SKSurface Surface { get; }
    public SKImageInfo Info { get; }
}

public class SKXamlCanvas : Canvas
{
    private readonly Image _image = new() { Stretch = Stretch.Fill };
    private WriteableBitmap? _bitmap;
    private byte[] _pixels = [];

    public SKXamlCanvas()
    {
        Children.Add(_image);
        SizeChanged += (_, _) => Invalidate();
        Loaded += (_, _) => Invalidate();
    }

    public event EventHandler<SKPaintSurfaceEventArgs>? PaintSurface;

    /// <summary>
    /// Invalidate paints synchronously: PaintSurface runs before the call returns, and a repaint
    /// also follows at once on every Loaded and SizeChanged. SkiaSharp's SKXamlCanvas instead
    /// queues the redraw on the UI dispatcher.
    /// </summary>
    public void Invalidate()
    {
        if (ActualWidth <= 0 || ActualHeight <= 0) return;
        var scale = XamlRoot?.RasterizationScale ?? 1.0;
        var info = new SKImageInfo((int)(ActualWidth * scale), (int)(ActualHeight * scale),
            SKColorType.Bgra8888, SKAlphaType.Premul);
        if (info.Width <= 0 || info.Height <= 0) return;

        if (_bitmap == null || _bitmap.PixelWidth != info.Width || _bitmap.PixelHeight != info.Height)
        {
            _bitmap = new WriteableBitmap(info.Width, info.Height);
            _pixels = new byte[info.BytesSize];
            _image.Source = _bitmap;
        }
        _image.Width = ActualWidth;
        _image.Height = ActualHeight;

        var handle = GCHandle.Alloc(_pixels, GCHandleType.Pinned);
        try
        {
            using var surface = SKSurface.Create(info, handle.AddrOfPinnedObject(), info.RowBytes);
            PaintSurface?.Invoke(this, new SKPaintSurfaceEventArgs(surface, info));
        }
        finally { handle.Free(); }

        _pixels.CopyTo(_bitmap.PixelBuffer);
        _bitmap.Invalidate();
    }
}
