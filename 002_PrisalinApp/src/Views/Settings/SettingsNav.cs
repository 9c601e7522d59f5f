using Microsoft.UI.Xaml;

namespace Prisalin.App.Views.Settings;

/// <summary>
/// 从设置页面内部导航到另一个页面（如 设置 → 通用 / 外观 / 隐私）。
/// </summary>
public static class SettingsNav
{
    /// <summary>
    /// This stays null until the host assigns it, and until then Go does nothing.
    /// </summary>
    public static Action<UIElement>? Open { get; set; }

    public static void Go(UIElement page) => Open?.Invoke(page);
}
