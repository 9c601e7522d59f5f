/*
 * Draws the avatar on a Skia canvas from an AvatarEngine's current parameters: an emotion-coloured
 * aura, a gradient ball face with a highlight, two capsule eyes and a filled quadratic mouth.
 * SetEngine subscribes to ParamsChanged, and each change invalidates the canvas on the UI thread,
 * so the next PaintSurface redraws everything from scratch. All geometry scales from size,
 * two-thirds of the shorter side, centred in the control. Emotion adds fixed biases to the smile
 * and brow on top of the engine's animated values.
 */
using System;
using Microsoft.UI.Dispatching;
using SkiaSharp;
using SkiaSharp.Views.Windows;

namespace Prisalin.App.Views.AI.Avatar;

/// <summary>
/// 绿色发光太极主角（SKXamlCanvas）。按 AvatarEngine.ParamsChanged 逐帧重绘：
/// 发光大球 + 表情光晕 + 口型 + 眨眼 + 微抬眉。
/// </summary>
public sealed partial class PrisalinAvatarOrb : SKXamlCanvas
{
    // 调色板
    private static readonly SKColor BrightGreen = new SKColor(0x25, 0xD3, 0x66);
    private static readonly SKColor MidGreen = new SKColor(0x12, 0x8C, 0x7E);
    private static readonly SKColor Ink = new SKColor(0x04, 0x14, 0x0A);
    private static readonly SKColor Tongue = new SKColor(0xE8, 0x56, 0x8F);

    /// <summary>
    /// Null before SetEngine and after DetachEngine; painting then leaves a cleared, empty canvas.
    /// </summary>
    private AvatarEngine _engine;

    public PrisalinAvatarOrb()
    {
        PaintSurface += OnPaintSurface;
    }

    public void SetEngine(AvatarEngine engine)
    {
        // The old engine is unsubscribed first, so swapping engines never leaves two handlers
        // attached.
        if (_engine != null) _engine.ParamsChanged -= OnEngineChanged;
        _engine = engine;
        _engine.ParamsChanged += OnEngineChanged;
        Invalidate();
    }

    public void DetachEngine()
    {
        if (_engine != null) _engine.ParamsChanged -= OnEngineChanged;
        _engine = null;
    }

    private void OnEngineChanged()
    {
        // Invalidate is called directly on the UI thread and queued to it from any other thread.
        if (DispatcherQueue.HasThreadAccess) Invalidate();
        else DispatcherQueue.TryEnqueue(() => Invalidate());
    }

    private void OnPaintSurface(object sender, SKPaintSurfaceEventArgs e)
    {
        // Any drawing exception is logged and swallowed, so a bad frame does not escape the paint
        // handler.
        try
        {
            var canvas = e.Surface.Canvas;
            canvas.Clear(SKColors.Transparent);
            if (_engine == null) return;

            float width = e.Info.Width, height = e.Info.Height;
            // For example, a 300×450 surface gives size 200: face radius 100 and aura radius 150,
            // growing to 162 at full mouth-open while speaking.
            float size = MathF.Min(width, height) / 1.5f;
            float cx = width / 2f, cy = height / 2f;

            // The draw order is what layers the aura beneath the face, with the eyes and mouth on
            // top.
            DrawAura(canvas, cx, cy, size);
            DrawFace(canvas, cx, cy, size);
            DrawEyes(canvas, cx, cy, size);
            DrawMouth(canvas, cx, cy, size);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PrisalinAvatarOrb] paint error: {ex}");
        }
    }

    private void DrawAura(SKCanvas canvas, float cx, float cy, float size)
    {
        var aura = AuraColor(_engine.Emotion);
        // Speaking brightens the aura and lets it pulse with MouthOpen by up to 8%.
        var opacity = _engine.Speaking ? 0.45f : 0.22f;
        var spread = _engine.Speaking ? 1f + _engine.MouthOpen * 0.08f : 1f;
        var radius = size * 0.75f * spread;
        var c0 = aura.WithAlpha((byte)(opacity * 255));

        // The colour is solid out to 40% of the radius, then fades to transparent at the edge.
        using var shader = SKShader.CreateRadialGradient(
            new SKPoint(cx, cy), radius,
            new[] { c0, c0, SKColors.Transparent },
            new[] { 0f, 0.4f, 1f },
            SKShaderTileMode.Clamp);
        using var paint = new SKPaint { Shader = shader, IsAntialias = true };
        canvas.DrawCircle(cx, cy, radius, paint);
    }

    private static SKColor AuraColor(AvatarEmotion emotion)
    {
        switch (emotion)
        {
            case AvatarEmotion.Listening: return new SKColor(0x5B, 0x8C, 0xFF);
            case AvatarEmotion.Thinking: return new SKColor(0xBF, 0x6B, 0xFF);
            case AvatarEmotion.Happy: return new SKColor(0xFF, 0xB3, 0x40);
            case AvatarEmotion.Sad: return new SKColor(0x7A, 0x8B, 0x99);
            case AvatarEmotion.Surprised: return new SKColor(0xFF, 0x6B, 0x9D);
            default: return BrightGreen;
        }
    }

    private void DrawFace(SKCanvas canvas, float cx, float cy, float size)
    {
        var r = size / 2f;
        using (var shader = SKShader.CreateLinearGradient(
                   new SKPoint(cx - r, cy - r), new SKPoint(cx + r, cy + r),
                   new[] { BrightGreen, MidGreen },
                   new[] { 0f, 1f }, SKShaderTileMode.Clamp))
        using (var paint = new SKPaint { Shader = shader, IsAntialias = true })
        {
            canvas.DrawCircle(cx, cy, r, paint);
        }

        // 左上高光
        using var hl = new SKPaint
        {
            Color = SKColors.White.WithAlpha(56),
            IsAntialias = true,
            MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, size * 0.03f),
        };
        // An oval 0.42 by 0.20 of size, whose centre sits 0.16·size left of and 0.3·size above the
        // face centre.
        var rect = SKRect.Create(cx - size * 0.16f - size * 0.21f, cy - size * 0.3f - size * 0.10f, size * 0.42f, size * 0.20f);
        canvas.DrawOval(rect, hl);
    }

    private void DrawEyes(SKCanvas canvas, float cx, float cy, float size)
    {
        var engine = _engine;
        var openH = size * 0.13f;
        // Blink shrinks the eye height linearly, floored at 0.018·size so a closed eye stays a
        // thin line; EyeBlink 0.5 gives 0.065·size.
        var h = MathF.Max(size * 0.018f, openH * (1 - engine.EyeBlink));
        var w = size * 0.085f;
        // Brow raise plus emotion bias, capped at 1, lifts the eyes by up to 0.03·size; Surprised
        // alone gives 0.7, i.e. 0.021·size.
        var brow = MathF.Min(1f, engine.BrowRaise + EmotionBrowBias(engine.Emotion));
        var eyeY = cy - size * 0.06f - brow * size * 0.03f;
        var gap = size * 0.13f;

        using var paint = new SKPaint { Color = Ink, IsAntialias = true };
        DrawCapsule(canvas, cx - gap, eyeY, w, h, paint);
        DrawCapsule(canvas, cx + gap, eyeY, w, h, paint);
    }

    private static void DrawCapsule(SKCanvas canvas, float centerX, float centerY, float w, float h, SKPaint paint)
    {
        var rect = SKRect.Create(centerX - w / 2f, centerY - h / 2f, w, h);
        var radius = MathF.Min(w, h) / 2f;   // h==w 时即全圆
        canvas.DrawRoundRect(rect, radius, radius, paint);
    }

    private void DrawMouth(SKCanvas canvas, float cx, float cy, float size)
    {
        var engine = _engine;
        // Sad with no animated smile gives -0.7, so the corners drop and both lips bow upward.
        var smile = Math.Clamp(engine.MouthSmile + EmotionSmileBias(engine.Emotion), -1f, 1f);
        // A full pucker narrows the mouth to 55% of its 0.22·size width.
        var w = size * 0.22f * (1f - engine.MouthPucker * 0.45f);
        var open = size * 0.16f * engine.MouthOpen;
        var y = cy + size * 0.16f;
        // A smile lifts the corners by up to 4.5% of size and bows both lips down; a frown the
        // reverse.
        var lift = smile * size * 0.045f;
        var cornerY = y - lift;
        // Opening raises the upper lip by 30% of open and lowers the lower lip by all of it. For
        // example, size 200 and MouthOpen 1 give open 32, so the lip midpoints sit 9.6 above and
        // 32 below the line before the smile term.
        var upperMid = y + lift * 0.5f - open * 0.3f;
        var lowerMid = y + lift * 0.5f + open;

        using var mouth = new SKPath();
        mouth.MoveTo(cx - w / 2f, cornerY);
        // A quadratic's midpoint is halfway between the chord and the control point, so the
        // control sits at twice the wanted midpoint offset.
        mouth.QuadTo(cx, 2f * upperMid - cornerY, cx + w / 2f, cornerY);
        // The second curve returns along the lower lip to the starting corner, closing a
        // lens-shaped path.
        mouth.QuadTo(cx, 2f * lowerMid - cornerY, cx - w / 2f, cornerY);
        mouth.Close();

        using var fill = new SKPaint { Color = Ink, IsAntialias = true };
        canvas.DrawPath(mouth, fill);
        // The tongue appears only when open exceeds 0.03·size, i.e. for MouthOpen above 0.1875.
        if (open > size * 0.03f)
        {
            canvas.Save();
            // The clip keeps the tongue oval inside the lips, and Restore drops it before the
            // outline is stroked.
            canvas.ClipPath(mouth, antialias: true);
            using var tongue = new SKPaint { Color = Tongue, IsAntialias = true };
            // Centred just above the lower lip, with radii of 0.28·w and 0.35·open.
            canvas.DrawOval(cx, lowerMid - open * 0.15f, w * 0.28f, open * 0.35f, tongue);
            canvas.Restore();
        }
        // The outline keeps a closed mouth visible as a curved line.
        using var stroke = new SKPaint
        {
            Color = Ink,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = size * 0.025f,
            StrokeCap = SKStrokeCap.Round,
            StrokeJoin = SKStrokeJoin.Round,
        };
        canvas.DrawPath(mouth, stroke);
    }

    private static float EmotionSmileBias(AvatarEmotion emotion)
    {
        switch (emotion)
        {
            case AvatarEmotion.Happy: return 0.45f;
            case AvatarEmotion.Sad: return -0.7f;
            case AvatarEmotion.Surprised: return 0.05f;
            // The default bias keeps a slight smile for Neutral, Listening and Thinking.
            default: return 0.12f;
        }
    }

    private static float EmotionBrowBias(AvatarEmotion emotion) =>
        emotion == AvatarEmotion.Surprised ? 0.7f : 0f;
}
