using System.IO.Compression;
using System.Text;

namespace PrisalinServer;

/// <summary>Plain RGBA PNG pictures for the captchas (own encoder, no image library).</summary>
public static class Png
{
    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static byte[] Encode(int w, int h, byte[] rgba)
    {
        var raw = new byte[(w * 4 + 1) * h];
        for (var y = 0; y < h; y++) Buffer.BlockCopy(rgba, y * w * 4, raw, y * (w * 4 + 1) + 1, w * 4);
        using var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Fastest, leaveOpen: true)) zs.Write(raw);

        using var png = new MemoryStream();
        png.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var ihdr = new byte[13];
        WriteBE(ihdr, 0, (uint)w);
        WriteBE(ihdr, 4, (uint)h);
        ihdr[8] = 8; ihdr[9] = 6; // 8 bits, RGBA
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        WriteBE(head, 0, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        s.Write(head);
        s.Write(data);
        var crc = 0xFFFFFFFFu;
        foreach (var b in head.AsSpan(4).ToArray().Concat(data)) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        var tail = new byte[4];
        WriteBE(tail, 0, crc ^ 0xFFFFFFFFu);
        s.Write(tail);
    }

    private static void WriteBE(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    private static void Set(byte[] px, int w, int x, int y, int r, int g, int b, int a = 255)
    {
        var i = (y * w + x) * 4;
        px[i] = (byte)r; px[i + 1] = (byte)g; px[i + 2] = (byte)b; px[i + 3] = (byte)a;
    }

    public const int SliderWidth = 320, SliderHeight = 160, PieceSize = 50;

    /// <summary>A random background with a square gap at (gapX, gapY), and a full-height template holding the cut-out piece.</summary>
    public static (byte[] background, byte[] template, int gapX) Slider(Random rng)
    {
        int w = SliderWidth, h = SliderHeight, p = PieceSize;
        var gapX = rng.Next(p + 20, w - p - 10);
        var gapY = rng.Next(10, h - p - 10);
        var bg = new byte[w * h * 4];
        int r0 = rng.Next(60, 200), g0 = rng.Next(60, 200), b0 = rng.Next(60, 200);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
                Set(bg, w, x, y, r0 + x * 50 / w, g0 + y * 50 / h, b0 + (x + y) % 40 + rng.Next(12));

        var tpl = new byte[p * h * 4];
        for (var y = 0; y < p; y++)
            for (var x = 0; x < p; x++)
            {
                var i = ((gapY + y) * w + gapX + x) * 4;
                var edge = x < 2 || y < 2 || x >= p - 2 || y >= p - 2;
                if (edge) Set(tpl, p, x, gapY + y, 255, 255, 255);
                else Set(tpl, p, x, gapY + y, bg[i], bg[i + 1], bg[i + 2]);
                Set(bg, w, gapX + x, gapY + y, bg[i] / 3, bg[i + 1] / 3, bg[i + 2] / 3, 255);
            }
        return (Encode(w, h, bg), Encode(p, h, tpl), gapX);
    }

    // 5x7 digits, one row per entry, bit 4 = leftmost pixel.
    private static readonly int[][] Digits =
    [
        [14, 17, 19, 21, 25, 17, 14], [4, 12, 4, 4, 4, 4, 14], [14, 17, 1, 2, 4, 8, 31], [31, 2, 4, 2, 1, 17, 14],
        [2, 6, 10, 18, 31, 2, 2], [31, 16, 30, 1, 1, 17, 14], [6, 8, 16, 30, 17, 17, 14], [31, 1, 2, 4, 8, 8, 8],
        [14, 17, 17, 14, 17, 17, 14], [14, 17, 17, 15, 1, 2, 12],
    ];

    /// <summary>A picture of the given digits with some noise (image captcha).</summary>
    public static byte[] DigitsImage(string digits, Random rng)
    {
        const int scale = 4, w = 120, h = 44;
        var px = new byte[w * h * 4];
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++) Set(px, w, x, y, 235 - rng.Next(30), 235 - rng.Next(30), 235 - rng.Next(30));
        for (var n = 0; n < digits.Length; n++)
        {
            var glyph = Digits[digits[n] - '0'];
            int ox = 10 + n * 27, oy = 8 + rng.Next(-4, 5), r = rng.Next(120), g = rng.Next(120), b = rng.Next(120);
            for (var gy = 0; gy < 7; gy++)
                for (var gx = 0; gx < 5; gx++)
                    if ((glyph[gy] >> (4 - gx) & 1) != 0)
                        for (var dy = 0; dy < scale; dy++)
                            for (var dx = 0; dx < scale; dx++)
                            {
                                int x = ox + gx * scale + dx, y = oy + gy * scale + dy;
                                if (x < w && y >= 0 && y < h) Set(px, w, x, y, r, g, b);
                            }
        }
        return Encode(w, h, px);
    }
}
