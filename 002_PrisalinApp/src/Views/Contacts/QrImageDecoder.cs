using System.Collections.Concurrent;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Graphics.Imaging;
using ZXing;
using ZXing.Common;

namespace Prisalin.App.Views.Contacts;

/// <summary>
/// 从静态图片里识别二维码
/// </summary>
public static class QrImageDecoder
{
    public static async System.Threading.Tasks.Task<string?> DecodeAsync(StorageFile file)
    {
        try
        {
            using var stream = await file.OpenAsync(FileAccessMode.Read);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Bgra8 output matches the BGRA32 layout given to RGBLuminanceSource; EXIF orientation
            // is ignored, so pixels stay in stored order.
            var pixelData = await decoder.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                new BitmapTransform(),
                ExifOrientationMode.IgnoreExifOrientation,
                ColorManagementMode.DoNotColorManage);

            var pixels = pixelData.DetachPixelData();
            int width = (int)decoder.PixelWidth;
            int height = (int)decoder.PixelHeight;

            // TryHarder trades speed for more thorough searching, and only QR codes are accepted.
            var reader = new BarcodeReaderGeneric
            {
                Options = new DecodingOptions
                {
                    TryHarder = true,
                    PossibleFormats = new[] { BarcodeFormat.QR_CODE }
                }
            };

            var luminance = new RGBLuminanceSource(pixels, width, height, RGBLuminanceSource.BitmapFormat.BGRA32);
            var result = reader.Decode(luminance);
            // Null when no QR code is found in the image.
            return result?.Text;
        }
        catch (Exception ex)
        {
            // Any failure, such as an unreadable file or an unsupported image format, is logged
            // and turned into null.
            System.Console.WriteLine($"[QrImageDecoder] decode error: {ex}");
            return null;
        }
    }

    /// <summary>
    /// 解析扫描结果文本，返回目标类型和ID
    /// </summary>
    public static ScanTarget? ParseTarget(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return null;

        var trimmed = code.Trim();

        // 协议 URL prisalin://user/123 或 prisalin://group/456
        if (trimmed.StartsWith("prisalin://user/", StringComparison.OrdinalIgnoreCase))
        {
            if (long.TryParse(trimmed.Substring("prisalin://user/".Length), out var uid))
                return new ScanTarget(false, uid);
        }
        else if (trimmed.StartsWith("prisalin://group/", StringComparison.OrdinalIgnoreCase))
        {
            if (long.TryParse(trimmed.Substring("prisalin://group/".Length), out var gid))
                return new ScanTarget(true, gid);
        }

        // 兼容 userId/groupId 查询参数
        try
        {
            var index = trimmed.IndexOf('?');
            // Needs at least one character after '?', so "abc?" is skipped.
            if (index >= 0 && index < trimmed.Length - 1)
            {
                var query = trimmed.Substring(index + 1);
                var pairs = query.Split('&', StringSplitOptions.None);
                foreach (var pair in pairs)
                {
                    // Splitting into at most two parts keeps any later '=' inside the value.
                    var kv = pair.Split('=', 2);
                    if (kv.Length != 2) continue;
                    var key = Uri.UnescapeDataString(kv[0]);
                    var value = Uri.UnescapeDataString(kv[1]);
                    // Keys match case-sensitively, and the first valid userId or groupId pair
                    // wins.
                    if (key == "userId" && long.TryParse(value, out var userId))
                        return new ScanTarget(false, userId);
                    if (key == "groupId" && long.TryParse(value, out var groupId))
                        return new ScanTarget(true, groupId);
                }
            }
        }
        catch (Exception ex)
        {
            System.Console.WriteLine($"[QrImageDecoder] parse url error: {ex}");
        }

        return null;
    }

    /// <summary>
    /// 扫描目标类型
    /// </summary>
    public readonly record struct ScanTarget(bool IsGroup, long Id);
}
