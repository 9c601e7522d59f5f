/*
 * A WinUI user control that renders one plaza post as a card, showing the author avatar and name,
 * relative time, text, like and comment counts, an optional add-friend button, a more-actions
 * button and an image grid. Post, ShowAddFriend and Applied share one change callback, and that
 * callback rebuilds the whole card from their current values. Render reads the MomentRecord,
 * parses its media URL JSON into a list and lays out the images. Render and image loading log
 * their errors to the console instead of throwing. Tap and button handlers raise events that carry
 * the current Post or its userId, and the hosting view acts on them.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Prisalin.Core.Database;
using Prisalin.Core.ViewModels;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Prisalin.App.Views.Plaza;

public sealed partial class PlazaPostCard : UserControl
{
    /// <summary>
    /// Every property registers OnAnyChanged, so setting Post, ShowAddFriend or Applied in any
    /// order gives the same final card once Post is set.
    /// </summary>
    public static readonly DependencyProperty PostProperty =
        DependencyProperty.Register(nameof(Post), typeof(MomentRecord), typeof(PlazaPostCard),
            new PropertyMetadata(null, OnAnyChanged));

    public static readonly DependencyProperty ShowAddFriendProperty =
        DependencyProperty.Register(nameof(ShowAddFriend), typeof(bool), typeof(PlazaPostCard),
            new PropertyMetadata(false, OnAnyChanged));

    public static readonly DependencyProperty AppliedProperty =
        DependencyProperty.Register(nameof(Applied), typeof(bool), typeof(PlazaPostCard),
            new PropertyMetadata(false, OnAnyChanged));

    /// <summary>
    /// Together with CellSpacing this fixes the grid width: for 3 columns each cell is (480 - 2*4)
    /// / 3 ≈ 157.33, and 3*157.33 + 2*4 = 480.
    /// </summary>
    const double GridMaxWidth = 480.0; // 广场卡片内图片格子整体大小上限。
    const double CellSpacing = 4.0;    // 格子间距

    public PlazaPostCard()
    {
        this.InitializeComponent();
        ToolTipService.SetToolTip(MoreButton, Prisalin.App.Platform.Loc.T("plaza.more_actions"));
    }

    /// <summary>卡片点击（点卡片空白/图片区域）→ 进入动态详情。</summary>
    public event EventHandler<MomentRecord>? CardTapped;

    /// <summary>合并卡右上角「+」按钮 → 请求添加好友。</summary>
    public event EventHandler<long>? AddFriendRequested; // 发动态人的 userId

    /// <summary>别人的动态点 ⋯ → 请求弹「举报 / 拉黑」菜单。</summary>
    public event EventHandler<MomentRecord>? MoreRequested;

    public MomentRecord? Post
    {
        get => (MomentRecord?)GetValue(PostProperty);
        set => SetValue(PostProperty, value);
    }

    /// <summary>合并卡才显示右上角「+」按钮。普通发现流的卡不显示。</summary>
    public bool ShowAddFriend
    {
        get => (bool)GetValue(ShowAddFriendProperty);
        set => SetValue(ShowAddFriendProperty, value);
    }

    /// <summary>已经发过添加好友申请 → 按钮变灰显示「已申请」。</summary>
    public bool Applied
    {
        get => (bool)GetValue(AppliedProperty);
        set => SetValue(AppliedProperty, value);
    }

    /// <summary>
    /// There is no incremental update. Each property change re-runs the full Render against the
    /// latest values of all three properties.
    /// </summary>
    static void OnAnyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((PlazaPostCard)d).Render();
    }

    /// <summary>
    /// If Post is null the method returns without clearing anything, so the card keeps whatever it
    /// last showed. The catch logs the error so that a bad record does not throw out of the
    /// property setter.
    /// </summary>
    void Render()
    {
        try
        {
            var p = Post;
            if (p == null) return;

            Avatar.Url = p.headImage;
            Avatar.Name = p.nickName;
            // An empty nickname falls back to a localized format filled with the userId, so the
            // name line is never blank.
            NickText.Text = string.IsNullOrEmpty(p.nickName) ? Prisalin.App.Platform.Loc.TF("win.plaza.user_fallback_fmt", p.userId) : p.nickName;
            TimeText.Text = PlazaTimeFormat.FormatRelative(p.createdTimeMs);

            if (!string.IsNullOrEmpty(p.textContent))
            {
                ContentText.Text = p.textContent;
                ContentText.Visibility = Visibility.Visible;
            }
            else
            {
                ContentText.Visibility = Visibility.Collapsed;
            }

            // 添加好友按钮
            if (ShowAddFriend)
            {
                AddFriendButton.Visibility = Visibility.Visible;
                // Applied both relabels and disables the button, so OnAddFriendClick cannot raise
                // a second request for the same author.
                AddFriendText.Text = Applied ? Prisalin.App.Platform.Loc.T("plaza.friend_requested") : Prisalin.App.Platform.Loc.T("plaza.add_friend");
                AddFriendButton.IsEnabled = !Applied;
                if (Applied)
                {
                    // Applied state uses the neutral fill and secondary text brushes from app
                    // resources. The casts yield null if a key holds a non-Brush value.
                    AddFriendButton.Background = (Microsoft.UI.Xaml.Media.Brush?)Application.Current.Resources["ControlFillColorDefaultBrush"];
                    AddFriendText.Foreground = (Microsoft.UI.Xaml.Media.Brush?)Application.Current.Resources["TextSecondaryBrush"];
                }
                else
                {
                    // Not-yet-applied state uses the brand background with fixed white text.
                    AddFriendButton.Background = (Microsoft.UI.Xaml.Media.Brush?)Application.Current.Resources["BrandBrush"];
                    AddFriendText.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
                }
            }
            else
            {
                AddFriendButton.Visibility = Visibility.Collapsed;
            }

            // 点赞/评论数(各自大于 0 才展示)
            if (p.likeCount > 0)
            {
                // Counts of zero or below hide their label entirely rather than showing "0".
                LikeCountText.Text = p.likeCount.ToString();
                LikeCountText.Visibility = Visibility.Visible;
            }
            else
            {
                LikeCountText.Visibility = Visibility.Collapsed;
            }
            if (p.commentCount > 0)
            {
                CommentCountText.Text = p.commentCount.ToString();
                CommentCountText.Visibility = Visibility.Visible;
            }
            else
            {
                CommentCountText.Visibility = Visibility.Collapsed;
            }

            // 别人的动态才显示 ⋯ 菜单(举报 / 拉黑作者)
            var selfId = p.selfId;
            // A selfId of 0 hides the menu.
            MoreButton.Visibility = (selfId != 0 && p.userId != selfId) ? Visibility.Visible : Visibility.Collapsed;

            // 图片格子
            RenderImages(ParseImageUrls(p.mediaUrlsJson));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PlazaPostCard] render error: {ex}");
        }
    }

    /// <summary>
    /// Null, empty, malformed or JSON-null input all yield an empty list. RenderImages treats that
    /// as "no images" and leaves both image areas collapsed.
    /// </summary>
    static List<string> ParseImageUrls(string? json)
    {
        if (string.IsNullOrEmpty(json)) return new();
        try
        {
            return JsonSerializer.Deserialize<List<string>>(json) ?? new();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PlazaPostCard] parse mediaUrls error: {ex}");
            return new();
        }
    }

    void RenderImages(List<string> images)
    {
        // Render can run many times on the same card, so old cells, row/column definitions and the
        // single image are reset first; otherwise they would pile up from earlier posts.
        ImageGrid.Children.Clear();
        ImageGrid.ColumnDefinitions.Clear();
        ImageGrid.RowDefinitions.Clear();
        ImageGrid.Visibility = Visibility.Collapsed;
        SingleImageBorder.Visibility = Visibility.Collapsed;
        SingleImage.Source = null;

        if (images.Count == 0) return;

        // 最多显示 9 张(3x3)
        var items = images.Count > 9 ? images.GetRange(0, 9) : images;

        // A single image skips the grid and uses the SingleImageBorder already defined in XAML.
        if (items.Count == 1)
        {
            // 单图:复用骨架里的 SingleImageBorder,cornerRadius 12
            SingleImage.Source = SafeBitmap(items[0]);
            SingleImageBorder.Visibility = Visibility.Visible;
            return;
        }

        // 多图:不超过 4 张用 2 列,否则 3 列
        int cols = items.Count <= 4 ? 2 : 3;
        // 单格大小 = (GridMaxWidth - 间距) / 列数
        double cellSize = (GridMaxWidth - CellSpacing * (cols - 1)) / cols;
        // Ceiling division gives the row count, e.g. 5 images in 3 columns gives (5 + 2) / 3 = 2
        // rows; 4 images use 2 columns and 2 rows.
        int rows = (items.Count + cols - 1) / cols;

        for (int i = 0; i < cols; i++)
            ImageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(cellSize) });
        for (int i = 0; i < rows; i++)
            ImageGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(cellSize) });

        for (int i = 0; i < items.Count; i++)
        {
            // Images fill row by row, e.g. index 4 with 3 columns lands at row 1, column 1.
            int row = i / cols;
            int col = i % cols;
            // 每格一个带圆角的 Border,图片作为其子元素填满格子。
            var cornerCell = new Border
            {
                Width = cellSize,
                Height = cellSize,
                CornerRadius = new CornerRadius(6),
                // 间距挂在每格左/上(首列/首行不加)。
                Margin = new Thickness(col == 0 ? 0 : CellSpacing, row == 0 ? 0 : CellSpacing, 0, 0),
                // 图片加载前用控件底色填底。
                Background = (Microsoft.UI.Xaml.Media.Brush?)Application.Current.Resources["ControlFillColorDefaultBrush"],
                Child = new Image
                {
                    Stretch = Stretch.UniformToFill,
                    Source = SafeBitmap(items[i])
                }
            };
            // Each cell carries its own spacing as a left/top margin and is placed by attached
            // Grid properties, so the definitions above must exist before cells are added.
            Grid.SetRow(cornerCell, row);
            Grid.SetColumn(cornerCell, col);
            ImageGrid.Children.Add(cornerCell);
        }
        ImageGrid.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns null for an empty or non-absolute URL, which leaves that Image blank. The
    /// ImageFailed handler is attached before UriSource is set, so it is in place when loading
    /// starts; load failures are only logged.
    /// </summary>
    static BitmapImage? SafeBitmap(string url)
    {
        if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.ImageFailed += (_, args) =>
                Console.WriteLine($"[PlazaPostCard] image failed url={url}: {args.ErrorMessage}");
            bitmap.UriSource = uri;
            return bitmap;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PlazaPostCard] bitmap error url={url}: {ex}");
            return null;
        }
    }

    // MARK: 事件

    void OnCardTapped(object sender, TappedRoutedEventArgs e)
    {
        // Does nothing when no Post is bound. Otherwise it hands the current record to the host,
        // which opens the post detail.
        if (Post != null) CardTapped?.Invoke(this, Post);
    }

    void OnAddFriendClick(object sender, RoutedEventArgs e)
    {
        // Sends the author's userId, not the viewer's selfId, as the target of the friend request.
        if (Post != null) AddFriendRequested?.Invoke(this, Post.userId);
    }

    void OnMoreClick(object sender, RoutedEventArgs e)
    {
        // 只有别人的帖子才会拿到 MoreRequested(自己的帖子按钮已 Collapsed)。
        if (Post != null) MoreRequested?.Invoke(this, Post);
    }
}
