using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Prisalin.App.Controls;

/// <summary>
/// A square showing a packaged (animated) WebP sticker, e.g. "Assets/Stickers/smile.webp".
/// BitmapImage decodes WebP through the Windows codec and plays animated frames itself.
/// </summary>
public sealed class LocalAnimatedWebP : UserControl
{
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private string? _assetPath;

    public LocalAnimatedWebP()
    {
        Content = _image;
    }

    public double Side
    {
        get => Width;
        set { Width = value; Height = value; }
    }

    /// <summary>Path relative to the app folder; null or empty shows nothing.</summary>
    public string? AssetPath
    {
        get => _assetPath;
        set
        {
            _assetPath = value;
            _image.Source = string.IsNullOrEmpty(value) ? null : new BitmapImage(new Uri("ms-appx:///" + value));
        }
    }
}
