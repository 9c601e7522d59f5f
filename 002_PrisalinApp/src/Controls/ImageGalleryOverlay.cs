/*
 * Full-window image viewer that stays collapsed until Show fills a FlipView with one page per URL.
 * Each page wraps its image in a zoomable ScrollViewer with a hidden failure message layered on
 * top. A per-page timer separates single taps (reset zoom or close) from double taps (toggle
 * zoom). Selection changes refresh the "n / total" counter and reset the zoom of the page being
 * left. Keyboard handling depends on the control having focus, which Show requests, and Hide
 * clears all pages and the count.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using Windows.UI;
using Colors = Microsoft.UI.Colors;

namespace Prisalin.App.Controls;

/// <summary>
/// 图片相册查看器 overlay：占满父窗体，黑底遮罩，FlipView 横滑切图，
/// 单张准备 ScrollViewer 包裹支持 Ctrl+滚轮 / 捏合缩放，点空白关闭，
/// Esc / 左右箭头键盘导航。外部 Show(urls, startIndex) 启动 + Hide() 收起。
/// </summary>
public sealed class ImageGalleryOverlay : UserControl
{
    // E711 = ChromeClose（ⅹ 样式关闭图标）
    private const string GlyphClose = "\uE711";
    private readonly Grid _root;
    private readonly FlipView _flip;
    private readonly TextBlock _indexText;
    /// <summary>
    /// Number of pages currently shown. It drives the counter text and the upper bound for the
    /// Right key, and it is 0 while hidden.
    /// </summary>
    private int _count;

    public ImageGalleryOverlay()
    {
        // The control must be focusable to receive the KeyDown events that handle Escape and the
        // arrow keys.
        IsTabStop = true;
        Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;

        _flip = new FlipView
        {
            Background = new SolidColorBrush(Colors.Transparent),
            UseTouchAnimationsForAllNavigation = true,
        };
        _flip.SelectionChanged += OnFlipSelectionChanged;

        _indexText = new TextBlock
        {
            Foreground = new SolidColorBrush(Colors.White),
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var closeBtn = new Button
        {
            Width = 40,
            Height = 40,
            Content = new FontIcon
            {
                Glyph = GlyphClose,
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                FontSize = 16,
                Foreground = new SolidColorBrush(Colors.White),
            },
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(20),
            Background = new SolidColorBrush(Color.FromArgb(0x66, 0x00, 0x00, 0x00)),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 16, 0),
        };
        closeBtn.Click += (_, _) => Hide();

        // Both children share the single cell: the counter is centred and the close button is
        // pinned to the right.
        var topBar = new Grid { Height = 56, VerticalAlignment = VerticalAlignment.Top };
        topBar.Children.Add(_indexText);
        topBar.Children.Add(closeBtn);

        _root = new Grid { Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x00, 0x00, 0x00)) };
        // Added before the top bar, so the bar draws above the images and stays clickable.
        _root.Children.Add(_flip);
        _root.Children.Add(topBar);

        Content = _root;

        KeyDown += OnKeyDown;
    }

    public void Show(IReadOnlyList<string> urls, int startIndex)
    {
        // A null or empty list returns without touching the overlay, so it stays in whatever state
        // it was in.
        if (urls == null || urls.Count == 0)
            return;
        _flip.Items.Clear();
        foreach (var u in urls)
            _flip.Items.Add(BuildItem(u));
        _count = urls.Count;
        // Out-of-range starts are pulled into bounds: with 3 URLs, 5 becomes 2 and -1 becomes 0.
        var safeIndex = Math.Clamp(startIndex, 0, _count - 1);
        Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        _flip.SelectedIndex = safeIndex;
        // Called directly as well, because assigning an unchanged SelectedIndex raises no
        // SelectionChanged to refresh the counter.
        UpdateIndexText(safeIndex);
        Focus(FocusState.Programmatic);
    }

    public void Hide()
    {
        Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
        // Clearing the items drops the page bitmaps, so reopening always builds fresh pages from
        // the new URL list.
        _flip.Items.Clear();
        _count = 0;
    }

    public bool IsOpen => Visibility == Microsoft.UI.Xaml.Visibility.Visible;

    private FlipViewItem BuildItem(string url)
    {
        var image = new Microsoft.UI.Xaml.Controls.Image
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
        };

        var failedText = new TextBlock
        {
            Text = "图片加载失败",
            Foreground = new SolidColorBrush(Colors.White),
            FontSize = 14,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };

        // A URL that is not absolute never reaches a bitmap and shows the failure text
        // immediately.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            var bitmap = new BitmapImage();
            bitmap.ImageFailed += (_, args) =>
            {
                Console.WriteLine($"[ImageGallery] image load failed url={url}: {args.ErrorMessage}");
                failedText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
            };
            bitmap.UriSource = uri;
            image.Source = bitmap;
        }
        else
        {
            Console.WriteLine($"[ImageGallery] invalid image url={url}");
            failedText.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
        }

        // ScrollViewer：捏合/Ctrl+滚轮缩放（WinUI3 原生支持）。
        // 缩放后由 ScrollViewer 自身接管拖动平移。
        var scroller = new ScrollViewer
        {
            ZoomMode = ZoomMode.Enabled,
            MinZoomFactor = 1.0f,
            MaxZoomFactor = 8.0f,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollMode = ScrollMode.Enabled,
            VerticalScrollMode = ScrollMode.Enabled,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Colors.Transparent),
            Content = image,
        };

        // The timer runs on this control's dispatcher queue. Its interval is the system
        // double-click time, so a single tap acts only after a double tap can no longer follow.
        var tapTimer = DispatcherQueue.CreateTimer();
        tapTimer.Interval = TimeSpan.FromMilliseconds(new Windows.UI.ViewManagement.UISettings().DoubleClickTime);
        tapTimer.IsRepeating = false;
        scroller.Tapped += (_, _) => tapTimer.Start();
        tapTimer.Tick += (t, _) =>
        {
            // Stopped at once because each Tapped restarts it. Zoom above 1.01 (a margin over 1.0
            // for float rounding) resets to 1× at the top-left; otherwise the overlay closes.
            t.Stop();
            // 未缩放时单击空白处关闭；缩放后单击空白处复位到 1×
            if (scroller.ZoomFactor > 1.01f)
            {
                scroller.ChangeView(0, 0, 1.0f);
            }
            else
            {
                Hide();
            }
        };

        scroller.DoubleTapped += (_, _) =>
        {
            // Cancels the pending single-tap action, so a double tap never also closes or resets
            // the view.
            tapTimer.Stop();
            // 双击在 1× / 2.5× 之间切换
            var target = scroller.ZoomFactor > 1.01f ? 1.0f : 2.5f;
            // Null offsets leave the scroll position to ScrollViewer while only the zoom changes
            // between 1× and 2.5×.
            scroller.ChangeView(null, null, target);
        };

        var container = new Grid();
        container.Children.Add(scroller);
        // Shares the scroller's cell, so the failure text appears centred over the empty image
        // area.
        container.Children.Add(failedText);

        var item = new FlipViewItem
        {
            Background = new SolidColorBrush(Colors.Transparent),
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Content = container,
        };
        return item;
    }

    private void OnFlipSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        UpdateIndexText(_flip.SelectedIndex);
        // 切图时把上一张的缩放复位（防止切回时还保留滚轮放大）
        foreach (var removed in e.RemovedItems)
        {
            // Each page's content is the Grid from BuildItem, so the ScrollViewer is found among
            // that grid's children.
            if (removed is FlipViewItem fi
                && fi.Content is Grid g)
            {
                foreach (var child in g.Children)
                {
                    if (child is ScrollViewer sv && sv.ZoomFactor > 1.01f)
                    {
                        sv.ChangeView(0, 0, 1.0f);
                    }
                }
            }
        }
    }

    private void UpdateIndexText(int index)
    {
        // A single image shows no counter. With 3 images and index 0 it reads "1 / 3".
        _indexText.Text = _count > 1 ? $"{index + 1} / {_count}" : string.Empty;
    }

    private void OnKeyDown(object sender, KeyRoutedEventArgs e)
    {
        // The handler ignores keys while collapsed.
        if (!IsOpen) return;

        switch (e.Key)
        {
            case VirtualKey.Escape:
                Hide();
                e.Handled = true;
                break;
            case VirtualKey.Left:
                if (_flip.SelectedIndex > 0)
                    _flip.SelectedIndex--;
                // Marked handled even at the first or last image, so the arrow key stops here at
                // the edges.
                e.Handled = true;
                break;
            case VirtualKey.Right:
                if (_flip.SelectedIndex < _count - 1)
                    _flip.SelectedIndex++;
                e.Handled = true;
                break;
        }
    }
}
