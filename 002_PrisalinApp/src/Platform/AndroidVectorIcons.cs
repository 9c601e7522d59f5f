using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Prisalin.App.Platform;

/// <summary>
/// Icons from Android vector path data (24×24 viewport), drawn as a XAML Path of the given size.
/// </summary>
public static class AndroidVectorIcons
{
    private const double Viewport = 24;

    /// <param name="color">"#RRGGBB", "#AARRGGBB" or a XAML colour name such as "White".</param>
    public static FrameworkElement Make(string pathData, string color, double size)
    {
        var geometry = (Geometry)XamlBindingHelper.ConvertValue(typeof(Geometry), pathData);
        geometry.Transform = new ScaleTransform { ScaleX = size / Viewport, ScaleY = size / Viewport };
        return new Path
        {
            Data = geometry,
            Fill = new SolidColorBrush((Windows.UI.Color)XamlBindingHelper.ConvertValue(typeof(Windows.UI.Color), color)),
            Width = size,
            Height = size,
            Stretch = Stretch.None,
        };
    }
}
