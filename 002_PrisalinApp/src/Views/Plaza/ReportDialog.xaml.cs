/*
 * Shows a report dialog that collects a reason, a required description and up to three picture
 * files, then uploads the pictures and submits one complaint. The constructor fills the localized
 * text and draws the picture grid; the add and remove handlers edit the _images list and redraw
 * the grid from scratch each time. On the primary button the dialog holds itself open with a
 * deferral, uploads each picture in order, and sends the complaint with whatever uploads came
 * back. It closes only when the submit succeeds, and then Submitted is true.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Input;
using Windows.Storage;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Prisalin.App.Platform;

namespace Prisalin.App.Views.Plaza;

/// <summary>
/// 举报弹窗。
///
/// 入参 targetType / targetId / targetName（+ contextHint 附加上下文，拼入 content 前缀）。
/// 举报原因 TYPE_HARASS/FRAUD/BAD/OTHER。图片先上传，再随 complaint.images 上送。
/// content 必填，≤3 图。
/// </summary>
public sealed partial class ReportDialog : ContentDialog
{
    private const int MaxImages = 3;
    private readonly long _targetId;
    private readonly string _targetName;
    private readonly ReportTargetType _targetType;
    private readonly string? _contextHint;
    /// <summary>
    /// Files in the order they were picked; it is the only record of the chosen pictures, and the
    /// grid is rebuilt from it.
    /// </summary>
    private readonly List<StorageFile> _images = new();
    /// <summary>
    /// Set while the file picker is open so a second click on the add cell cannot open another
    /// picker.
    /// </summary>
    private bool _picking;

    /// <summary>提交成功后为 true。</summary>
    public bool Submitted { get; private set; }

    public ReportDialog(ReportTargetType targetType, long targetId, string targetName, string? contextHint = null)
    {
        InitializeComponent();
        _targetType = targetType;
        _targetId = targetId;
        // An empty or null name falls back to a localized default, and that value is shown and
        // also sent as targetName.
        _targetName = string.IsNullOrEmpty(targetName) ? Loc.T("win.plaza.report_target_default") : targetName;
        _contextHint = contextHint;

        Title = Loc.T("report.title");
        PrimaryButtonText = Loc.T("win.plaza.submit");
        CloseButtonText = Loc.T("common.cancel");
        ReasonSectionText.Text = Loc.T("report.reason_section");
        ReasonHarass.Content = Loc.T("report.reason_harass");
        ReasonFraud.Content = Loc.T("report.reason_fraud");
        ReasonBad.Content = Loc.T("report.reason_bad");
        ReasonOther.Content = Loc.T("report.reason_other");
        DetailSectionText.Text = Loc.T("report.detail_section");
        ContentBox.PlaceholderText = Loc.T("win.plaza.report_detail_placeholder");
        EvidenceSectionText.Text = Loc.T("win.plaza.report_evidence_section");
        SubmittingText.Text = Loc.T("report.submitting");
        TargetText.Text = Loc.TF("win.plaza.report_target_fmt", _targetName);

        // With no pictures yet, the grid holds only the add cell.
        RebuildImageGrid();
    }

    // ───────────────── 图片 4 列网格（缩略图 + 末尾「＋」） ─────────────────
    private void RebuildImageGrid()
    {
        // Clears all cells, so every thumbnail is rebuilt and its image reloaded on each add or
        // remove.
        ImageGrid.Children.Clear();
        ImageGrid.ColumnDefinitions.Clear();
        for (int c = 0; c < 4; c++)
        {
            ImageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        // The add cell appears only while under the limit: 2 pictures give 3 cells in columns 0 to
        // 2, and 3 pictures give 3 thumbnails with no add cell.
        int count = _images.Count + (_images.Count < MaxImages ? 1 : 0);
        for (int i = 0; i < count; i++)
        {
            FrameworkElement cell = i < _images.Count ? BuildThumbCell(_images[i]) : BuildAddCell();
            // The limit of 3 keeps the count at most 4, so i % 4 always places the cells in one
            // row.
            Grid.SetColumn(cell, i % 4);
            ImageGrid.Children.Add(cell);
        }
    }

    private FrameworkElement BuildThumbCell(StorageFile file)
    {
        var grid = new Grid { Height = 72 };
        var image = new Image { Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill };
        var border = new Border
        {
            CornerRadius = new CornerRadius(6),
            Child = image,
            Height = 72
        };
        grid.Children.Add(border);

        var removeBtn = new Button
        {
            Content = "✕",
            FontSize = 10,
            Padding = new Thickness(4, 0, 4, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Tag = file
        };
        removeBtn.Click += OnRemoveImageClick;
        grid.Children.Add(removeBtn);
        // Started without awaiting so the cell returns at once; the image shows when decoding
        // finishes.
        _ = LoadThumbAsync(file, image);
        return grid;
    }

    private FrameworkElement BuildAddCell()
    {
        var addButton = new Button
        {
            Content = "＋",
            FontSize = 22,
            Height = 72,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        addButton.Click += OnAddImageClick;
        return addButton;
    }

    private static async System.Threading.Tasks.Task LoadThumbAsync(StorageFile file, Image target)
    {
        try
        {
            using var stream = await file.OpenAsync(FileAccessMode.Read);
            var bitmap = new BitmapImage();
            await bitmap.SetSourceAsync(stream);
            target.Source = bitmap;
        }
        catch (Exception ex)
        {
            // On a read or decode failure the thumbnail stays empty and the picture stays in the
            // list.
            Console.WriteLine($"[ReportDialog] load thumb error: {ex}");
        }
    }

    private async void OnAddImageClick(object sender, RoutedEventArgs e)
    {
        if (_picking) return;
        _picking = true;
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker
            {
                ViewMode = Windows.Storage.Pickers.PickerViewMode.Thumbnail,
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary
            };
            picker.FileTypeFilter.Add(".jpg");
            picker.FileTypeFilter.Add(".jpeg");
            picker.FileTypeFilter.Add(".png");

            var window = App.MainWindow;
            if (window is not null)
            {
                // Desktop WinUI apps must tie the picker to a window handle before it can open;
                // without a main window the picker is used as is.
                var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
                WinRT.Interop.InitializeWithWindow.Initialize(picker, hWnd);
            }
            var files = await picker.PickMultipleFilesAsync();
            if (files is not null && files.Count > 0)
            {
                foreach (var f in files)
                {
                    // Extra files are dropped without notice: with 1 picture held and 4 picked,
                    // only the first 2 are added.
                    if (_images.Count >= MaxImages) break;
                    _images.Add(f);
                }
                RebuildImageGrid();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ReportDialog] pick images error: {ex}");
        }
        finally
        {
            _picking = false;
        }
    }

    private void OnRemoveImageClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is StorageFile f)
        {
            // Removes the first entry equal to the tagged file, then redraws the grid.
            _images.Remove(f);
            RebuildImageGrid();
        }
    }

    /// <summary>TYPE_HARASS=1 / TYPE_FRAUD=2 / TYPE_BAD=3 / TYPE_OTHER=99。</summary>
    private int SelectedReason()
    {
        // Checked in this order, and harassment (1) is sent when no other option is checked.
        if (ReasonFraud.IsChecked == true) return 2;
        if (ReasonBad.IsChecked == true) return 3;
        if (ReasonOther.IsChecked == true) return 99;
        return 1; // HARASS 默认
    }

    private async void OnPrimaryClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        // The deferral keeps the dialog waiting on this async handler; it is completed in finally
        // on every path.
        var deferral = args.GetDeferral();
        try
        {
            var text = (ContentBox.Text ?? "").Trim();
            if (string.IsNullOrEmpty(text))
            {
                ErrorText.Text = Loc.T("win.plaza.report_detail_required");
                ErrorText.Visibility = Visibility.Visible;
                // Setting Cancel keeps the dialog open so the message stays visible.
                args.Cancel = true;
                return;
            }

            // 附加上下文拼入 content 前缀
            string finalContent = string.IsNullOrEmpty(_contextHint) ? text : $"[{_contextHint}] {text}";
            ErrorText.Visibility = Visibility.Collapsed;
            SubmittingPanel.Visibility = Visibility.Visible;
            // Stops a second submit while the uploads and the request are running.
            IsPrimaryButtonEnabled = false;

            // 上传图片
            List<ComplaintImageDto>? imageDtos = null;
            if (_images.Count > 0)
            {
                imageDtos = new List<ComplaintImageDto>();
                foreach (var f in _images)
                {
                    byte[] bytes;
                    try
                    {
                        var buffer = await Windows.Storage.FileIO.ReadBufferAsync(f);
                        bytes = buffer.ToArray();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[ReportDialog] read image error: {ex}");
                        // An unreadable file is skipped, and the complaint still goes out with the
                        // other pictures.
                        continue;
                    }
                    if (bytes.Length == 0) continue;
                    // Uploads run one at a time; a failed upload throws into the outer catch, so
                    // nothing is submitted.
                    var resp = await FriendApi.UploadImageAsync(ApiClient.Shared, bytes, f.Name, MimeFor(f.Name));
                    imageDtos.Add(ComplaintImageDto.From(resp));
                }
                // When every picture was skipped, images is sent as null rather than as an empty
                // list.
                if (imageDtos.Count == 0) imageDtos = null;
            }

            var req = new ComplaintRequest
            {
                targetType = (int)_targetType,
                targetId = _targetId,
                targetName = _targetName,
                type = SelectedReason(),
                content = finalContent,
                images = imageDtos
            };
            await ComplaintApi.SubmitComplaintAsync(ApiClient.Shared, req);
            // Set only after the request returns without throwing, so callers can read it once the
            // dialog closes.
            Submitted = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ReportDialog] submit error: {ex}");
            // Server errors show their own message; any other failure shows a generic localized
            // message.
            ErrorText.Text = ex is ApiException apiEx ? apiEx.Message : Loc.T("win.plaza.report_submit_failed");
            ErrorText.Visibility = Visibility.Visible;
            args.Cancel = true;
        }
        finally
        {
            SubmittingPanel.Visibility = Visibility.Collapsed;
            // Runs on every path so the form can be edited and sent again after an error.
            IsPrimaryButtonEnabled = true;
            deferral.Complete();
        }
    }

    private static string MimeFor(string name)
    {
        var lower = name.ToLowerInvariant();
        // Only the .png suffix is recognized, so .jpg, .jpeg and any other name are labelled JPEG.
        if (lower.EndsWith(".png")) return "image/png";
        return "image/jpeg";
    }
}
