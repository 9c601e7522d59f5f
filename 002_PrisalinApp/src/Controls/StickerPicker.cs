/*
 * Builds a flyout holding one button per built-in sticker id, laid out four to a row in 72-pixel
 * cells, each showing a 60-pixel animated preview. Each button's click handler captures its own
 * id, hides the flyout, then passes a new StickerContent to the caller's callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Prisalin.Core.Network.Models;

namespace Prisalin.App.Controls;

/// <summary>
/// Flyout grid of the built-in stickers; a tap closes it and hands back the sticker.
/// </summary>
public static class StickerPicker
{
    public static FlyoutBase BuildFlyout(Action<StickerContent> onPicked)
    {
        var flyout = new Flyout();
        var grid = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal,
            MaximumRowsOrColumns = 4,
            ItemWidth = 72,
            ItemHeight = 72,
        };
        foreach (var id in BuiltinStickers.Ids)
        {
            var button = new Button
            {
                Padding = new Thickness(4),
                BorderThickness = new Thickness(0),
                Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
                Content = new LocalAnimatedWebP { Side = 60, AssetPath = BuiltinStickers.LocalAssetPath(id) },
            };
            button.Click += (_, _) =>
            {
                // Hiding comes before the callback, so the flyout is already closing when the
                // caller acts on the pick.
                flyout.Hide();
                onPicked(new StickerContent { id = id });
            };
            grid.Children.Add(button);
        }
        flyout.Content = grid;
        return flyout;
    }
}
