/*
 * Collects a post's text, up to nine picked images and a visibility code, then uploads the images
 * and publishes the post when the primary button is pressed. The list `_images` is the shared
 * state: picking and removing change it, then `RebuildImageGrid` redraws the three-column grid and
 * `UpdateCanPublish` decides whether the primary button is enabled. On submit, a deferral keeps
 * the dialog open while each image is read and uploaded in list order and the returned origin URLs
 * are sent with the text and visibility. On failure the close is cancelled and the error is shown
 * in the dialog. On success `Published` becomes true, so the caller can tell a real post from a
 * cancel.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Prisalin.App.Platform;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Prisalin.App.Views.Plaza;

/// <summary>
/// 发布动态对话框(对齐 Android <c>PlazaPublishDialog</c>):文字 + 图片(≤9)+ 可见性(公开/仅朋友/私有)。
///
/// 发布流程(点击主按钮,先延迟关闭,异步上传+发布):
/// 1) 逐张 UploadImage(缩略图走同一 OSS origin_url)拿 URL
/// 2) MomentApi.PublishMomentAsync(文字 + URL 列表 + 可见性)
/// 成功 → Published=true 并关闭;失败 → 留在对话框内显示错误。
/// </summary>
public sealed partial class PlazaPublishDialog : ContentDialog
{
    /// <summary>
    /// Set only after the publish call returns without throwing, so it stays false when the user
    /// cancels or publishing fails.
    /// </summary>
    public bool Published { get; private set; }

    private readonly List<StorageFile> _images = new();
    private const int MaxImages = 9;
    private const double Cell = 90;
    private const double Spacing = 8;
    private const string GlyphAdd = "\uE710";
    private const string GlyphCancel = "\uE711";

    /// <summary>
    /// Starts at 0 (public) until a radio button is checked.
    /// </summary>
    private int _visibility;                 // 0 公开 / 1 仅朋友 / 3 私有
    /// <summary>
    /// True only while a submit is in progress, so text edits cannot re-enable the primary button
    /// during an upload.
    /// </summary>
    private bool _publishing;

    public PlazaPublishDialog()
    {
        InitializeComponent();
        Title = Loc.T("plaza.publish_nav");
        PrimaryButtonText = Loc.T("plaza.submit");
        CloseButtonText = Loc.T("common.cancel");
        ContentBox.PlaceholderText = Loc.T("win.plaza.publish_placeholder");
        VisibilityLabel.Text = Loc.T("win.plaza.visibility_label");
        VisPublic.Content = Loc.T("moments.visibility_public");
        VisFriends.Content = Loc.T("moments.visibility_friends");
        VisPrivate.Content = Loc.T("moments.visibility_private");
        PublishingText.Text = Loc.T("moments.publishing");

        // Builds the grid once here so the empty dialog already shows the add cell.
        PrimaryButtonClick += OnPrimaryClick;
        RebuildImageGrid();
    }

    // ---- UI 事件 ----

    private void OnContentChanged(object sender, TextChangedEventArgs e) => UpdateCanPublish();

    private void OnVisibilityChecked(object sender, RoutedEventArgs e)
    {
        // The visibility value comes from the radio button Tag (0, 1 or 3). A tag that does not
        // parse leaves the previous value unchanged.
        if (sender is RadioButton rb && int.TryParse(rb.Tag?.ToString(), out var v)) _visibility = v;
    }

    private void UpdateCanPublish()
    {
        var hasText = !string.IsNullOrWhiteSpace(ContentBox.Text);
        // For example, text of only spaces with no images gives false. Any image enables the
        // button even without text.
        IsPrimaryButtonEnabled = (hasText || _images.Count > 0) && !_publishing;
    }

    // ---- 图片选择 + 九宫格 ----

    private void RebuildImageGrid()
    {
        ImageGrid.Children.Clear();
        ImageGrid.ColumnDefinitions.Clear();
        ImageGrid.RowDefinitions.Clear();

        // The add cell takes one extra slot until the limit is reached: 4 images give 5 slots, 9
        // images give 9 with no add cell, and 0 images give 1.
        var displayCount = _images.Count + (_images.Count < MaxImages ? 1 : 0);
        if (displayCount == 0) return;

        var cols = 3;
        // This is ceiling division over three columns: 5 slots give 2 rows and 9 give 3.
        var rows = (displayCount + cols - 1) / cols;

        for (var c = 0; c < cols; c++)
            ImageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Cell) });
        for (var r = 0; r < rows; r++)
            ImageGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(Cell) });

        for (var i = 0; i < _images.Count; i++)
        {
            var cell = BuildThumbCell(_images[i], i, cols);
            ImageGrid.Children.Add(cell);
        }

        if (_images.Count < MaxImages)
        {
            // “添加”占位格(加号)
            var row = _images.Count / cols;
            // The add cell takes the slot right after the last thumbnail. With 4 images it goes to
            // row 1, column 1.
            var col = _images.Count % cols;
            var add = new Button
            {
                Width = Cell,
                Height = Cell,
                Margin = new Thickness(col == 0 ? 0 : Spacing, row == 0 ? 0 : Spacing, 0, 0),
                CornerRadius = new CornerRadius(8),
                Background = (Brush)Application.Current.Resources["ControlFillColorDefaultBrush"],
                BorderThickness = new Thickness(0),
                Content = new FontIcon
                {
                    Glyph = GlyphAdd,
                    FontSize = 22,
                    Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"]
                }
            };
            // The add cell's margins use the same rule as thumbnails: spacing only on the left of
            // columns after the first and on the top of rows after the first.
            add.Click += OnAddImageClick;
            Grid.SetRow(add, row);
            Grid.SetColumn(add, col);
            ImageGrid.Children.Add(add);
        }
    }

    private FrameworkElement BuildThumbCell(StorageFile file, int index, int cols)
    {
        var row = index / cols;
        var col = index % cols;
        var container = new Grid
        {
            Width = Cell,
            Height = Cell,
            Margin = new Thickness(col == 0 ? 0 : Spacing, row == 0 ? 0 : Spacing, 0, 0)
        };

        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            Background = (Brush)Application.Current.Resources["ControlFillColorDefaultBrush"]
        };
        var img = new Microsoft.UI.Xaml.Controls.Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
        border.Child = img;
        // The load is not awaited, so the cell is returned at once and the bitmap appears later.
        // `LoadThumbAsync` logs its own errors, so a failed load leaves the cell with only its
        // background.
        _ = LoadThumbAsync(file, img);
        container.Children.Add(border);

        // 右上角半透明 × 删除按钮(直接 child,与 Android 一致不挂裁剪容器)
        var del = new Button
        {
            Width = 22,
            Height = 22,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 4, 0),
            CornerRadius = new CornerRadius(11),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0x80, 0, 0, 0)),
            BorderThickness = new Thickness(0),
            Content = new FontIcon { Glyph = GlyphCancel, FontSize = 11, Foreground = new SolidColorBrush(Colors.White) },
            Tag = file
        };
        // The delete button carries its file in `Tag`, and `OnRemoveImageClick` reads it from
        // there.
        del.Click += OnRemoveImageClick;
        container.Children.Add(del);

        Grid.SetRow(container, row);
        Grid.SetColumn(container, col);
        return container;
    }

    /// <summary>
    /// A file that cannot be opened or decoded is only logged, leaving the thumbnail empty.
    /// </summary>
    private static async Task LoadThumbAsync(StorageFile file, Microsoft.UI.Xaml.Controls.Image target)
    {
        try
        {
            using var stream = await file.OpenAsync(FileAccessMode.Read);
            var bmp = new BitmapImage();
            await bmp.SetSourceAsync(stream);
            target.Source = bmp;
        }
        catch (Exception ex) { Console.WriteLine($"[PlazaPublishDialog] thumb load error: {ex}"); }
    }

    private bool _picking;

    private async void OnAddImageClick(object sender, RoutedEventArgs e)
    {
        // This stops a second picker from opening while the first is still awaited. The finally
        // block always clears the flag.
        if (_picking) return;
        _picking = true;
        try
        {
            var picker = new FileOpenPicker
            {
                ViewMode = PickerViewMode.Thumbnail,
                SuggestedStartLocation = PickerLocationId.PicturesLibrary
            };
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");
            // WinUI3 需要把 HWND 关联到选择器
            if (App.MainWindow is { } win)
            {
                var hwnd = WindowNative.GetWindowHandle(win);
                // A desktop WinUI picker must be tied to a window handle. If there is no main
                // window, the picker is shown without one.
                InitializeWithWindow.Initialize(picker, hwnd);
            }
            var picked = await picker.PickMultipleFilesAsync();
            if (picked is null || picked.Count == 0) return;
            foreach (var f in picked)
            {
                // Files past the limit are dropped without notice: with 7 images and 5 picked,
                // only the first 2 are added.
                if (_images.Count >= MaxImages) break;
                _images.Add(f);
            }
            RebuildImageGrid();
            UpdateCanPublish();
        }
        catch (Exception ex) { Console.WriteLine($"[PlazaPublishDialog] pick images error: {ex}"); }
        finally { _picking = false; }
    }

    private void OnRemoveImageClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: StorageFile f })
        {
            // `Remove` drops only the first matching entry. The picker does not check for
            // duplicates, so the same file can appear twice.
            _images.Remove(f);
            RebuildImageGrid();
            UpdateCanPublish();
        }
    }

    // ---- 发布 ----

    private async void OnPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The dialog waits for this deferral before closing. `Cancel` must be set before
        // `Complete` is called for the dialog to stay open.
        var deferral = args.GetDeferral();
        try
        {
            var text = (ContentBox.Text ?? "").Trim();
            // A second check at the moment of submission. Text of only whitespace counts as empty
            // after the trim.
            if (string.IsNullOrEmpty(text) && _images.Count == 0)
            {
                args.Cancel = true;     // 还是空 → 拦截关闭
                return;
            }
            _publishing = true;
            ErrorText.Visibility = Visibility.Collapsed;
            PublishingPanel.Visibility = Visibility.Visible;
            IsPrimaryButtonEnabled = false;

            var urls = new List<string>();
            foreach (var f in _images)
            {
                byte[] bytes;
                try
                {
                    bytes = (await FileIO.ReadBufferAsync(f)).ToArray();
                }
                catch (Exception ex) { Console.WriteLine($"[PlazaPublishDialog] read image error: {ex}"); continue; }
                // Unreadable or empty files are skipped, so `urls` can be shorter than `_images`.
                // If every image is skipped, the post goes out as text only.
                if (bytes.Length == 0) continue;
                // Uploads run one at a time. An upload that throws ends the loop and goes straight
                // to the catch block, so nothing is published.
                var res = await FriendApi.UploadImageAsync(ApiClient.Shared, bytes, f.Name, MimeFor(f.Name));
                urls.Add(res.originUrl);
            }

            // 1 when at least one image URL was collected, otherwise 0. With zero URLs,
            // `mediaUrls` is sent as null instead of an empty list.
            var publishType = urls.Count > 0 ? 1 : 0;
            var req = new MomentPublishRequest
            {
                contentType = publishType,      // 有图按图片发布
                textContent = text,
                mediaUrls = urls.Count == 0 ? null : urls,
                visibility = _visibility
            };
            await MomentApi.PublishMomentAsync(ApiClient.Shared, req);
            Published = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PlazaPublishDialog] publish error: {ex}");
            ErrorText.Text = Loc.TF("win.plaza.publish_failed_fmt", ex.Message);
            ErrorText.Visibility = Visibility.Visible;
            // Cancelling the close keeps the text and images, so the user can retry.
            args.Cancel = true;     // 失败留在对话框内
        }
        finally
        {
            // This runs after both success and failure. It hides the progress panel and re-enables
            // the button based on the current content. The deferral is completed last so that the
            // `Cancel` value is already final.
            _publishing = false;
            PublishingPanel.Visibility = Visibility.Collapsed;
            UpdateCanPublish();
            deferral.Complete();
        }
    }

    /// <summary>
    /// Any name that does not end in .png, case-insensitively, is labelled JPEG. This covers the
    /// .jpg and .jpeg files the picker allows: "a.PNG" gives image/png and "a.jpeg" gives
    /// image/jpeg.
    /// </summary>
    private static string MimeFor(string name)
        => name.ToLowerInvariant().EndsWith(".png") ? "image/png" : "image/jpeg";
}
