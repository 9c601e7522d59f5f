/*
 * Shows one moment in a dialog. It fetches the moment's detail by id on first load and renders the
 * author, text, image grid, like state and comments, and it lets the user toggle a like or post a
 * comment. LoadAsync drives a three-state view (loading, error, content) and copies the server's
 * like flag, like count and comment list into fields. Later handlers update those fields locally
 * instead of refetching. Each render method rebuilds its part of the UI from those fields, so it
 * can be called again after a change, while busy flags make repeated clicks wait for the pending
 * request.
 */
using Prisalin.App.Controls;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using Prisalin.App.Platform;


namespace Prisalin.App.Views.Plaza;


/// <summary>
/// 朋友圈单条详情弹窗：展示图片 + 文本 + 点赞 + 评论列表，可发表评论。
/// </summary>
public sealed partial class MomentDetailDialog : ContentDialog
{
    // -- glyph：EB51 描边 / EB52 实心 --
    private const string GlyphHeart = "\uEB51";
    private const string GlyphHeartFill = "\uEB52";

    /// <summary>
    /// Given by the caller and used for the detail fetch, the like toggle and new comments, so
    /// every action targets this moment even when loading failed.
    /// </summary>
    private readonly long _momentId;

    /// <summary>
    /// Last loaded detail; it stays null until LoadAsync succeeds, and while it is null
    /// RenderContent does nothing.
    /// </summary>
    private MomentVo? _moment;
    /// <summary>
    /// Local like state, seeded from the detail and then changed by OnLikeClick, so the icon and
    /// count update without a reload.
    /// </summary>
    private bool _liked;
    private int _likeCount;

    /// <summary>
    /// Comments shown in the dialog, filled from the detail and appended after each successful
    /// post, so they appear in server order followed by comments posted here.
    /// </summary>
    private readonly List<MomentCommentVo> _comments = new();
    /// <summary>
    /// Set when the first Loaded starts a load, so a repeated Loaded event does not refetch the
    /// moment.
    /// </summary>
    private bool _loadedOnce;
    /// <summary>
    /// In-flight flags for posting and liking; each one ignores a second request of its kind until
    /// the first finishes.
    /// </summary>
    private bool _posting;
    private bool _likeBusy;

    public MomentDetailDialog(long momentId)
    {
        _momentId = momentId;

        InitializeComponent();

        Title = Loc.T("plaza.detail_nav");
        CloseButtonText = Loc.T("common.close");
        ErrorText.Text = Loc.T("common.load_failed");
        RetryButton.Content = Loc.T("common.retry");
        NoComments.Text = Loc.T("win.plaza.no_comments");
        CommentBox.PlaceholderText = Loc.T("plaza.comment_placeholder");
        SendButton.Content = Loc.T("common.send");

        // Fetching starts on Loaded rather than here, which keeps the constructor synchronous.
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_loadedOnce) return;
        _loadedOnce = true;
        await LoadAsync();
    }

    /// <summary>
    /// Serves both the first load and retries; the comment list is cleared before refilling, so a
    /// retry never duplicates entries.
    /// </summary>
    private async System.Threading.Tasks.Task LoadAsync()
    {
        ShowLoading();
        try
        {
            var moment = await MomentApi.GetMomentDetailAsync(ApiClient.Shared, _momentId);
            _moment = moment;
            _liked = moment.IsLiked;
            _likeCount = moment.Likes;
            _comments.Clear();
            // A null comment list from the server leaves the list empty, and RenderComments then
            // shows the no-comments text.
            if (moment.comments != null) _comments.AddRange(moment.comments);

            RenderContent();
            ShowContent();
        }
        catch (Exception ex)
        {
            // Any failure, whether network or parsing, ends in the error state with the retry
            // button.
            Console.WriteLine($"[MomentDetailDialog] load error: {ex}");
            ErrorText.Text = Loc.T("common.load_failed");
            ShowError();
        }
    }

    /// <summary>
    /// Exactly one of loading, error and content is visible, and the composer bar appears only with
    /// content, so no comment can be sent before the moment has loaded.
    /// </summary>
    private void ShowLoading()
    {
        LoadingState.Visibility = Visibility.Visible;
        ErrorState.Visibility = Visibility.Collapsed;
        ContentScroll.Visibility = Visibility.Collapsed;
        ComposerBar.Visibility = Visibility.Collapsed;
    }

    private void ShowError()
    {
        LoadingState.Visibility = Visibility.Collapsed;
        ErrorState.Visibility = Visibility.Visible;
        ContentScroll.Visibility = Visibility.Collapsed;
        ComposerBar.Visibility = Visibility.Collapsed;
    }

    private void ShowContent()
    {
        LoadingState.Visibility = Visibility.Collapsed;
        ErrorState.Visibility = Visibility.Collapsed;
        ContentScroll.Visibility = Visibility.Visible;
        ComposerBar.Visibility = Visibility.Visible;
    }

    private void RenderContent()
    {
        var m = _moment;
        if (m == null) return;

        AuthorAvatar.Url = m.headImage;
        AuthorAvatar.Name = m.DisplayName;
        AuthorName.Text = m.DisplayName;
        // The created time is shown as received, not reformatted, and is hidden when empty.
        if (!string.IsNullOrEmpty(m.createdTime))
        {
            AuthorTime.Text = m.createdTime;
            AuthorTime.Visibility = Visibility.Visible;
        }
        else
        {
            AuthorTime.Visibility = Visibility.Collapsed;
        }

        if (!string.IsNullOrEmpty(m.textContent))
        {
            BodyText.Text = m.textContent ?? "";
            BodyText.Visibility = Visibility.Visible;
        }
        else
        {
            BodyText.Visibility = Visibility.Collapsed;
        }

        RenderImages(m.mediaUrls);
        RenderLike();
        CommentCountText.Text = _comments.Count.ToString();
        RenderComments();
    }

    /// <summary>
    /// Rebuilds the image grid from scratch on each call and leaves it hidden when there are no
    /// URLs.
    /// </summary>
    private void RenderImages(List<string>? urls)
    {
        ImageGrid.Children.Clear();
        ImageGrid.ColumnDefinitions.Clear();
        ImageGrid.RowDefinitions.Clear();
        ImageGrid.Visibility = Visibility.Collapsed;

        if (urls == null || urls.Count == 0)
        {
            return;
        }

        // Uses up to three columns sharing 460 units minus 4-unit gaps, with rows by ceiling
        // division; for example, 5 URLs give 3 columns of (460 - 8) / 3 ≈ 150.67 and (5 + 2) / 3 =
        // 2 rows of 110.
        int columns = Math.Min(urls.Count, 3);
        double columnWidth = (460.0 - (columns - 1) * 4) / columns;

        int rows = (urls.Count + columns - 1) / columns;

        for (int c = 0; c < columns; c++)
            ImageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(columnWidth) });
        for (int r = 0; r < rows; r++)
            ImageGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(110) });

        for (int i = 0; i < urls.Count; i++)
        {
            // Images fill the grid row by row, so index 4 with 3 columns lands in row 1, column 1.
            int r = i / columns;
            int col = i % columns;
            // The 4-unit left or top margin applies only away from the first column or row, so
            // gaps appear only between images. SafeBitmap may return null, which leaves only the
            // rounded background in that cell.
            var border = new Microsoft.UI.Xaml.Controls.Border
            {
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(col == 0 ? 0 : 4, r == 0 ? 0 : 4, 0, 0),
                Background = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ControlFillColorDefaultBrush"],
                Child = new Microsoft.UI.Xaml.Controls.Image
                {
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
                    Source = SafeBitmap(urls[i])
                }
            };
            Grid.SetRow(border, r);
            Grid.SetColumn(border, col);
            ImageGrid.Children.Add(border);
        }
        ImageGrid.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// A liked moment gets a red filled heart; otherwise the heart is an outline in the secondary
    /// text colour.
    /// </summary>
    private void RenderLike()
    {
        LikeCountText.Text = _likeCount.ToString();
        LikeIcon.Glyph = _liked ? GlyphHeartFill : GlyphHeart;
        LikeIcon.Foreground = _liked
            ? new SolidColorBrush(Microsoft.UI.Colors.Red)
            : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextSecondaryBrush"];
    }

    /// <summary>
    /// Clears and rebuilds every row from _comments, so it can run again after each new comment.
    /// </summary>
    private void RenderComments()
    {
        CommentsPanel.Children.Clear();
        if (_comments.Count == 0)
        {
            NoComments.Visibility = Visibility.Visible;
            return;
        }
        NoComments.Visibility = Visibility.Collapsed;

        foreach (var c in _comments)
        {
            CommentsPanel.Children.Add(BuildCommentRow(c));
        }
    }

    /// <summary>
    /// Builds one row with a 28-unit avatar in an auto-width column and, in the star column, the
    /// name above the wrapped content; null content shows as empty text.
    /// </summary>
    private FrameworkElement BuildCommentRow(MomentCommentVo c)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
            },
            ColumnSpacing = 8
        };

        var avatar = new Prisalin.App.Controls.AvatarView { Size = 28, Url = c.headImage, Name = c.DisplayName };
        Grid.SetColumn(avatar, 0);
        grid.Children.Add(avatar);

        var textStack = new StackPanel { Spacing = 2 };
        var name = new TextBlock
        {
            Text = c.DisplayName,
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["MidGreenBrush"]
        };
        var content = new TextBlock
        {
            Text = c.content ?? "",
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextPrimaryBrush"]
        };
        textStack.Children.Add(name);
        textStack.Children.Add(content);
        Grid.SetColumn(textStack, 1);
        grid.Children.Add(textStack);

        return grid;
    }

    /// <summary>
    /// Returns null instead of throwing when the URL is empty or not absolute, or when setting up
    /// the bitmap throws; failures during the later download are only logged by ImageFailed.
    /// </summary>
    private static BitmapImage? SafeBitmap(string? url)
    {
        if (string.IsNullOrEmpty(url)) return null;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        try
        {
            var bmp = new BitmapImage();
            bmp.ImageFailed += (_, args) =>
            {
                Console.WriteLine($"[MomentDetailDialog] image failed url={url}: {args.ErrorMessage}");
            };
            bmp.UriSource = uri;
            return bmp;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[MomentDetailDialog] bitmap error url={url}: {ex}");
            return null;
        }
    }

    // -- events --

    private async void OnRetryClick(object sender, RoutedEventArgs e) => await LoadAsync();

    private async void OnLikeClick(object sender, RoutedEventArgs e)
    {
        if (_likeBusy) return;
        _likeBusy = true;
        try
        {
            // The server's reply becomes the new liked state, and the count moves by one to match
            // (count 3 with reply true gives 4). The clamp keeps the count from going below zero
            // when the local count and the server disagree.
            bool result = await MomentApi.ToggleMomentLikeAsync(ApiClient.Shared, _momentId);
            _liked = result;
            _likeCount += result ? 1 : -1;
            if (_likeCount < 0) _likeCount = 0;
            RenderLike();
        }
        catch (Exception ex)
        {
            // Failures are only logged, and the icon and count stay as they were.
            Console.WriteLine($"[MomentDetailDialog] like error: {ex}");
        }
        finally { _likeBusy = false; }
    }

    private void OnCommentTextChanged(object sender, TextChangedEventArgs e)
    {
        // Send is enabled only for non-blank text and only while no post is pending.
        SendButton.IsEnabled = !string.IsNullOrWhiteSpace(CommentBox.Text) && !_posting;
    }

    private async void OnSendClick(object sender, RoutedEventArgs e)
    {
        // Text is trimmed before sending, so input made only of whitespace is ignored.
        string content = (CommentBox.Text ?? "").Trim();
        if (string.IsNullOrEmpty(content) || _posting) return;
        _posting = true;
        SendButton.IsEnabled = false;
        try
        {
            var request = new MomentCommentRequest
            {
                momentId = _momentId,
                content = content
            };
            var newComment = await MomentApi.PostMomentCommentAsync(ApiClient.Shared, request);
            // The returned comment is appended locally instead of reloading the detail, and the
            // count shown comes from the local list.
            _comments.Add(newComment);
            // If clearing the box raises TextChanged while _posting is still set, the button stays
            // disabled until finally checks it again.
            CommentBox.Text = "";
            CommentCountText.Text = _comments.Count.ToString();
            RenderComments();
        }
        catch (Exception ex)
        {
            // On failure the typed text stays in the box, so the user can send it again.
            Console.WriteLine($"[MomentDetailDialog] comment error: {ex}");
        }
        finally
        {
            // _posting must be cleared before the button state is checked again, because
            // OnCommentTextChanged reads it; that method does not read its event args.
            _posting = false;
            OnCommentTextChanged(SendButton, null!);
        }
    }
}
