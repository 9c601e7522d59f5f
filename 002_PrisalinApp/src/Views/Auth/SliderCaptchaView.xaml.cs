/*
 * Shows a slider puzzle, records the drag as a track and submits it for checking. LoadAsync
 * fetches a background image and a puzzle-piece image, scales both to a fixed 300-wide area and
 * stores their natural sizes. The three manipulation handlers move the handle and the piece
 * together and log points in natural-image coordinates. When the drag ends, the handler posts the
 * track and raises Verified with the returned token; if the check fails, it loads a fresh puzzle.
 * _busy and _captchaId gate the drag handlers between these steps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Prisalin.Core.Network;
using Prisalin.Core.Network.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Storage.Streams;
using Loc = Prisalin.App.Platform.Loc;

namespace Prisalin.App.Views.Auth;

/// <summary>行为验证码：背景图 + 可拖动滑块 + 轨迹取证，通过后产出验签 token。</summary>
public sealed partial class SliderCaptchaView : UserControl
{
    private const double DisplayWidth = 300;   // 背景图变换后的显示宽度
    /// <summary>
    /// The handle travels over DisplayWidth minus HandleSize, so it can move from 0 to 256 display
    /// pixels.
    /// </summary>
    private const double HandleSize = 44;

    /// <summary>
    /// Stays null until a generate call succeeds; while it is null, every drag handler returns at
    /// once.
    /// </summary>
    private string? _captchaId;
    /// <summary>
    /// The natural sizes start at 1 and are clamped to at least 1, so the scale and aspect-ratio
    /// divisions never divide by zero.
    /// </summary>
    private int _naturalBgWidth = 1;
    private int _naturalBgHeight = 1;
    private int _naturalTplWidth = 1;
    private int _naturalTplHeight = 1;
    private double _displayScale = 1;        // DisplayWidth / 自然背景图宽度

    /// <summary>
    /// Holds the points of the current drag only; they are cleared when a drag starts and on each
    /// reload.
    /// </summary>
    private readonly List<SliderCaptchaTrack.TrackPoint> _points = new();
    private DateTime _startedAt;
    private readonly Random _rng = new();
    /// <summary>
    /// True while a check request is in flight, so drags made during that time are ignored.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// A running y offset that builds up across the delta events of one drag.
    /// </summary>
    private double _yJitter;

    /// <summary>验证通过，携带验签 token。</summary>
    public event EventHandler<string>? Verified;

    public SliderCaptchaView()
    {
        this.InitializeComponent();
        TitleText.Text      = Loc.T("login.captcha_title");
        TrackHintText.Text  = Loc.T("login.captcha_hint");
        // The task is not awaited; LoadAsync catches its own request and decode failures.
        _ = LoadAsync();
    }

    private async Task LoadAsync(string hint = "")
    {
        // Clearing _busy here lets the new puzzle accept drags even when the reload runs inside a
        // pending check.
        _busy = false;
        LoadingRing.IsActive = true;
        LoadingRing.Visibility = Visibility.Visible;
        RetryBtn.Visibility = Visibility.Collapsed;
        // A failed check passes its hint in; it is shown once the new puzzle has loaded.
        HintText.Text = "";
        BgImage.Source = null;
        TplImage.Source = null;
        HandleTransform.X = 0;
        TplTransform.X = 0;
        TrackHintText.Text = Loc.T("login.captcha_hint");
        _points.Clear();

        try
        {
            var vo = await ApiClient.Shared.PostQueryAsync<SliderCaptchaVO>(
                "captcha/slider/generate", Array.Empty<(string, string)>());
            _captchaId = vo.id;
            _naturalBgWidth   = Math.Max(1, vo.backgroundImageWidth ?? 1);
            _naturalBgHeight  = Math.Max(1, vo.backgroundImageHeight ?? 1);
            _naturalTplWidth  = Math.Max(1, vo.templateImageWidth ?? 1);
            _naturalTplHeight = Math.Max(1, vo.templateImageHeight ?? 1);
            // For example, a background 600 wide gives a scale of 0.5.
            _displayScale = DisplayWidth / _naturalBgWidth;

            // 按真实长宽比给背景区定高，避免不同图尺寸下被 Uniform 拉伸错位
            double displayHeight = DisplayWidth * _naturalBgHeight / _naturalBgWidth;
            // A 600×360 background gives a height of 300 × 360 / 600 = 180.
            ImageArea.Height = displayHeight;

            // 模板图与背景图一起按显示比例缩放；拼图初始贴在最左侧
            double tplWidth = _naturalTplWidth * _displayScale;
            TplImage.Width = tplWidth;
            TplImage.Height = displayHeight;

            // If either decode throws, the catch shows the load-failure text and the retry button
            // instead of the hint.
            BgImage.Source  = await DecodeDataUriAsync(vo.backgroundImage);
            TplImage.Source = await DecodeDataUriAsync(vo.templateImage);
            HintText.Text = hint;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SliderCaptchaView] load failed: {ex}");
            HintText.Text = Loc.T("login.captcha_load_failed");
            RetryBtn.Visibility = Visibility.Visible;
        }
        finally
        {
            LoadingRing.IsActive = false;
            LoadingRing.Visibility = Visibility.Collapsed;
        }
    }

    private void OnRetryClicked(object sender, RoutedEventArgs e) => _ = LoadAsync();

    private void OnHandleManipulationStarted(object sender, ManipulationStartedRoutedEventArgs e)
    {
        if (_busy || _captchaId is null) return;
        _startedAt = DateTime.UtcNow;
        _points.Clear();
        _yJitter = 0;
    }

    private void OnHandleManipulationDelta(object sender, ManipulationDeltaRoutedEventArgs e)
    {
        if (_busy || _captchaId is null) return;

        double maxX = DisplayWidth - HandleSize;
        // The handle position is clamped to the range 0 to 256.
        double newX = Math.Clamp(HandleTransform.X + e.Delta.Translation.X, 0, maxX);
        HandleTransform.X = newX;

        // 拼图随滑块按比例移动（滑块最大位移 DisplayWidth - HandleSize 对应拼图最大位移）
        double ratio = maxX > 0 ? newX / maxX : 0;
        // Example: a 110-wide piece at scale 0.5 is 55 wide; with the handle at 128 the ratio is
        // 0.5, so the piece sits at 0.5 × (300 − 55) = 122.5.
        TplTransform.X = ratio * (DisplayWidth - TplImage.Width);

        // 取证 x 用自然背景图坐标系（由 _displayScale 换算）
        double tx = newX / _displayScale;
        double t  = (DateTime.UtcNow - _startedAt).TotalMilliseconds;
        // y 每步随机偏移 ±1.5px 累积，整体限制在 ±6px 以内
        _yJitter = Math.Clamp(_yJitter + (_rng.NextDouble() * 3 - 1.5), -6, 6);

        _points.Add(new SliderCaptchaTrack.TrackPoint { x = (float)tx, y = (float)_yJitter, t = (float)t });
    }

    private async void OnHandleManipulationCompleted(object sender, ManipulationCompletedRoutedEventArgs e)
    {
        // A press without movement records no points, so nothing is sent.
        if (_busy || _captchaId is null || _points.Count == 0) return;
        _busy = true;
        TrackHintText.Text = Loc.T("login.captcha_verifying");

        try
        {
            // The final offset is converted back to natural pixels, so 128 at scale 0.5 becomes
            // 256.
            int left = (int)Math.Round(HandleTransform.X / _displayScale);

            var track = new SliderCaptchaTrack
            {
                bgImageWidth       = _naturalBgWidth,
                bgImageHeight      = _naturalBgHeight,
                templateImageWidth = _naturalTplWidth,
                templateImageHeight = _naturalTplHeight,
                startTime  = new DateTimeOffset(_startedAt).ToUnixTimeMilliseconds(),
                stopTime   = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                left       = left,
                top        = 0,
                trackList  = _points
            };

            var resp = await ApiClient.Shared.PostAsync<SliderCaptchaCheckRequest, SliderCaptchaCheckResponse>(
                "captcha/slider/check",
                new SliderCaptchaCheckRequest { id = _captchaId, track = track });

            if (resp.success && resp.token is not null)
            {
                Verified?.Invoke(this, resp.token);
            }
            else
            {
                // A rejected check, or a missing token, replaces the puzzle and shows the retry
                // hint.
                await LoadAsync(Loc.T("login.captcha_failed_retry"));
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[SliderCaptchaView] check failed: {ex}");
            await LoadAsync(Loc.T("login.captcha_failed_retry"));
        }
        finally
        {
            // This runs after any reload, so the view accepts drags again.
            _busy = false;
        }
    }

    private static async Task<BitmapImage> DecodeDataUriAsync(string dataUri)
    {
        // data:image/png;base64,xxxx → 取逗号后的 base64
        int comma = dataUri.IndexOf(',');
        // Input without a comma is treated as plain base64.
        string b64 = comma >= 0 ? dataUri.Substring(comma + 1) : dataUri;
        var bytes = Convert.FromBase64String(b64);

        var image = new BitmapImage();
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // The stream is rewound so that the image decoder reads from the first byte.
        stream.Seek(0);
        await image.SetSourceAsync(stream);
        return image;
    }
}
