namespace Prisalin.App.Platform;

/// <summary>
/// BGRA → I420 纯 C# 转换（无 MediaFoundation 依赖，便于离线单测）。
/// 返回的 I420 内存布局：Y 平面（width*height）+ U 平面（(w/2)*(h/2)）+ V 平面（(w/2)*(h/2)）。
/// TRTC TRTCVideoFrame.videoFormat = TRTCVideoPixelFormat_I420。
/// </summary>
internal static class VideoFrameConverter
{
    public static int I420Size(int width, int height) => width * height * 3 / 2;

    /// <summary>
    /// BGRA → I420，写入调用方提供的 <paramref name="i420"/> 缓冲（长度 ≥ I420Size）。
    /// 失败 / 长度不足时 no-op。
    /// </summary>
    public static void BgraToI420(ReadOnlySpan<byte> bgra, int width, int height, Span<byte> i420)
    {
        // Width and height are rounded down to even values, so an odd last row or column is left
        // out; for example 641x481 becomes 640x480.
        int w = width & ~1;
        int h = height & ~1;
        if (w <= 0 || h <= 0) return;
        // The source check uses the original width because each row is read with a stride of
        // width*4, not w*4.
        if (bgra.Length < width * height * 4) return; // BGRA 源至少含原始尺寸
        if (i420.Length < I420Size(w, h)) return;

        int ySize = w * h;
        int uvSize = (w / 2) * (h / 2);
        var y = i420.Slice(0, ySize);
        var u = i420.Slice(ySize, uvSize);
        var v = i420.Slice(ySize + uvSize, uvSize);
        int sw = w / 2;

        for (int i = 0; i < h; i++)
        {
            int row = i * width * 4;
            int yRow = i * w;
            for (int j = 0; j < w; j++)
            {
                int p = row + j * 4;
                int b = bgra[p], g = bgra[p + 1], r = bgra[p + 2];
                // This is fixed-point BT.601 luma with weights that add up to 256, so white
                // (255,255,255) gives exactly 255.
                y[yRow + j] = Clamp((77 * r + 150 * g + 29 * b) >> 8);
                // Chroma is taken from the top-left pixel of each 2x2 block and is not averaged.
                if ((i & 1) == 0 && (j & 1) == 0)
                {
                    int uvIdx = (i / 2) * sw + (j / 2);
                    u[uvIdx] = Clamp(((-43 * r - 85 * g + 128 * b) >> 8) + 128);
                    v[uvIdx] = Clamp(((128 * r - 107 * g - 21 * b) >> 8) + 128);
                }
            }
        }
    }

    /// <summary>
    /// 就地 BGRA 轻美颜：whiten 亮肤 + ruddy 红润补偿。
    /// 无 Xmagic 时作兜底；0–9 范围。
    /// </summary>
    public static void ApplyLiteBeautyInPlace(Span<byte> bgra, int width, int height, int whiten09, int ruddy09)
    {
        // If both levels are zero or negative, the pixels are left untouched.
        if (whiten09 <= 0 && ruddy09 <= 0) return;
        int needed = width * height * 4;
        if (bgra.Length < needed) return;

        // At level 9 this adds up to 27 to every channel, plus 36 to R; B loses 18 when ruddy is
        // 9.
        int whitenBoost = whiten09 * 3;
        int ruddyRedBoost = ruddy09 * 4;
        int ruddyBlueCut = ruddy09 * 2;
        for (int i = 0; i + 3 < needed; i += 4) // BGRA：B=0 G=1 R=2 A=3
        {
            bgra[i] = Clamp(bgra[i] + whitenBoost - ruddyBlueCut);          // B：亮肤 + ruddy 校正
            bgra[i + 1] = Clamp(bgra[i + 1] + whitenBoost);       // G
            bgra[i + 2] = Clamp(bgra[i + 2] + whitenBoost + ruddyRedBoost);   // R：ruddy 红润提亮
        }
    }

    /// <summary>
    /// 就地 BGRA 水平镜像（前置摄像头用 setMirror(true)，我们直接在采集侧镜像，
    /// 使本地预览 + 编码输出与自拍镜像一致）。
    /// </summary>
    public static void MirrorHorizontalInPlace(Span<byte> bgra, int width, int height)
    {
        int stride = width * 4;
        if (bgra.Length < stride * height) return;
        for (int y = 0; y < height; y++)
        {
            int left = y * stride;
            // right starts at the last pixel of the row, and the swap stops where the two ends
            // meet; the middle pixel of an odd width stays in place.
            int right = left + (width - 1) * 4;
            while (left < right)
            {
                // 4 字节（BGRA）swap
                for (int k = 0; k < 4; k++)
                {
                    (bgra[left + k], bgra[right + k]) = (bgra[right + k], bgra[left + k]);
                }
                left += 4;
                right -= 4;
            }
        }
    }

    private static byte Clamp(int v) => v < 0 ? (byte)0 : v > 255 ? (byte)255 : (byte)v;
}
