/*
 * Draws a circular avatar from dependency properties. Changes to Url, Name, IsGroup or GroupId
 * rebuild the whole visual through UpdateVisual, while a Size change only resizes it. UpdateVisual
 * always prepares the initial-letter circle first. It then shows that fallback, or it starts a
 * bitmap load whose Opened and Failed events switch between the image and the fallback. For a
 * group with an empty Url, a grid image is fetched asynchronously and replaces the fallback. The
 * load callbacks and the async group fetch each recheck the current properties, so an older result
 * cannot overwrite a newer avatar.
 */
using System;
using Prisalin.App.Controls.GroupAvatar;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace Prisalin.App.Controls;

/// <summary>圆形头像。Url 非空时显示图片；图片失败或为空时回退首字母彩色圆。
/// BitmapImage 带 ImageFailed/ImageOpened 事件，可区分。</summary>
public sealed partial class AvatarView : UserControl
{
    public AvatarView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Url, Name, IsGroup and GroupId share OnVisualChanged, so changing any of them rebuilds the
    /// avatar; Size has its own callback that only relayouts.
    /// </summary>
    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.Register(nameof(Url), typeof(string), typeof(AvatarView),
            new PropertyMetadata(null, OnVisualChanged));

    public static readonly DependencyProperty NameProperty =
        DependencyProperty.Register(nameof(Name), typeof(string), typeof(AvatarView),
            new PropertyMetadata(null, OnVisualChanged));

    /// <summary>
    /// The default of 44 gives a 44-unit circle with corner radius 22 and an initial at font size
    /// 17.6.
    /// </summary>
    public static readonly DependencyProperty SizeProperty =
        DependencyProperty.Register(nameof(Size), typeof(double), typeof(AvatarView),
            new PropertyMetadata(44.0, OnSizeChanged));

    public static readonly DependencyProperty IsGroupProperty =
        DependencyProperty.Register(nameof(IsGroup), typeof(bool), typeof(AvatarView),
            new PropertyMetadata(false, OnVisualChanged));

    public static readonly DependencyProperty GroupIdProperty =
        DependencyProperty.Register(nameof(GroupId), typeof(long), typeof(AvatarView),
            new PropertyMetadata(0L, OnVisualChanged));

    public string? Url
    {
        get => (string?)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public string? Name
    {
        get => (string?)GetValue(NameProperty);
        set => SetValue(NameProperty, value);
    }

    public double Size
    {
        get => (double)GetValue(SizeProperty);
        set => SetValue(SizeProperty, value);
    }

    public bool IsGroup
    {
        get => (bool)GetValue(IsGroupProperty);
        set => SetValue(IsGroupProperty, value);
    }

    public long GroupId
    {
        get => (long)GetValue(GroupIdProperty);
        set => SetValue(GroupIdProperty, value);
    }

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((AvatarView)d).UpdateVisual();
    }

    private static void OnSizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((AvatarView)d).ApplySize();
    }

    /// <summary>
    /// Both borders get the same radius, so the image and the fallback fill an identical circle
    /// when one replaces the other.
    /// </summary>
    private void ApplySize()
    {
        double size = Size;
        Root.Width = size;
        Root.Height = size;
        var corner = new CornerRadius(size / 2.0);
        FallbackBorder.CornerRadius = corner;
        ImageBorder.CornerRadius = corner;
        InitialText.FontSize = size * 0.4;
    }

    private void UpdateVisual()
    {
        // A Size left at its default never fires OnSizeChanged, so the layout is also applied
        // here.
        ApplySize();

        // The initial and the colour are refreshed on every path, so the fallback is ready to
        // appear if the image later fails.
        InitialText.Text = ComputeInitial(Name);
        FallbackBorder.Background = new SolidColorBrush(ComputeColor(Name));

        string? url = Url;
        if (string.IsNullOrEmpty(url))
        {
            // The fallback is shown at once; if a group grid is found, LoadGroupGrid replaces it.
            ShowFallback();
            // 空 Url 且为群聊 → 拉九宫格
            if (IsGroup && GroupId > 0)
            {
                LoadGroupGrid(GroupId);
            }
            return;
        }

        // 仅尝试绝对 URL；本地/相对路径不能交给 BitmapImage，避免抛非 COM 异常。
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            ShowFallback();
            return;
        }

        try
        {
            var bmp = new BitmapImage();
            // Both handlers compare the control's current Source and Url with the values captured
            // for this load, so a slow or failed earlier request is ignored once a newer one has
            // started.
            bmp.ImageFailed += (_, args) =>
            {
                Console.WriteLine($"[AvatarView] image failed url={url}: {args.ErrorMessage}");
                if (AvatarImage.Source != bmp || Url != url) return;
                ShowFallback();
            };
            bmp.ImageOpened += (_, _) =>
            {
                if (AvatarImage.Source != bmp || Url != url) return;
                ShowImage();
            };
            // Until one of the handlers fires, whichever border was visible before stays visible.
            bmp.UriSource = uri;
            AvatarImage.Source = bmp;
        }
        catch (Exception ex)
        {
            // Any exception while building the bitmap ends in the fallback instead of escaping the
            // property callback.
            Console.WriteLine($"[AvatarView] {ex}");
            ShowFallback();
        }
    }

    /// <summary>异步拉取九宫格并贴回（仅当 Url 仍为空且 GroupId 未变时）。
    /// 先 Peek 内存同步命中，立即出图；再 await 加载结果（此时还要求 IsGroup 未变）。</summary>
    private async void LoadGroupGrid(long groupId)
    {
        // A synchronous cache hit is shown immediately; the awaited load below may then replace it
        // with a fresh result.
        var cached = GroupAvatarService.Shared.Peek(groupId);
        if (cached != null && GroupId == groupId && string.IsNullOrEmpty(Url))
        {
            AvatarImage.Source = cached;
            ShowImage();
        }

        var img = await GroupAvatarService.Shared.LoadAsync(groupId);
        // The checks are repeated after the await because Url, GroupId or IsGroup may have changed
        // while loading.
        if (img != null && IsGroup && GroupId == groupId && string.IsNullOrEmpty(Url))
        {
            AvatarImage.Source = img;
            ShowImage();
        }
    }

    private void ShowImage()
    {
        ImageBorder.Visibility = Visibility.Visible;
        FallbackBorder.Visibility = Visibility.Collapsed;
    }

    private void ShowFallback()
    {
        ImageBorder.Visibility = Visibility.Collapsed;
        FallbackBorder.Visibility = Visibility.Visible;
    }

    /// <summary>首字符大写；空白返回空串。</summary>
    private static string ComputeInitial(string? name)
    {
        // Null or whitespace names give an empty initial, leaving a plain coloured circle; "  bob"
        // becomes "B".
        if (string.IsNullOrWhiteSpace(name)) return "";
        return name.Trim().Substring(0, 1).ToUpperInvariant();
    }

    /// <summary>8 色板，按 code point 之和取模。</summary>
    private static readonly Color[] AvatarPalette =
    {
        Color.FromArgb(0xFF, 0x12, 0x8C, 0x7E),
        Color.FromArgb(0xFF, 0x07, 0x5E, 0x54),
        Color.FromArgb(0xFF, 0x25, 0xD3, 0x66),
        Color.FromArgb(0xFF, 0x34, 0xB7, 0xF1),
        Color.FromArgb(0xFF, 0xFF, 0x6F, 0x61),
        Color.FromArgb(0xFF, 0xBF, 0x55, 0xEC),
        Color.FromArgb(0xFF, 0xF5, 0x9E, 0x0B),
        Color.FromArgb(0xFF, 0x63, 0x66, 0xF1),
    };

    private static Color ComputeColor(string? name)
    {
        // Null or empty names always use the first palette colour.
        if (string.IsNullOrEmpty(name)) return AvatarPalette[0];
        long sum = 0;
        // Summing code points makes the colour stable for a given name: "Al" gives 65 + 108 = 173,
        // and 173 % 8 = 5, so the sixth colour.
        foreach (var rune in name.EnumerateRunes())
        {
            sum += rune.Value;
        }
        int index = (int)(Math.Abs(sum) % AvatarPalette.Length);
        return AvatarPalette[index];
    }
}
