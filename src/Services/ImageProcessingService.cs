using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using JalraVex.Models;
using SkiaSharp;

namespace JalraVex.Services;

/// <summary>
/// Renders the non-destructive edits of <see cref="EditingState"/> with SkiaSharp: rotation in
/// 90° steps, then the crop (normalised to the rotated image), then the colour values, sharpening,
/// noise reduction, definition and vignette. Decoded preview sources are cached per path.
/// </summary>
public static class ImageProcessingService
{
    /// <summary>Longest edge of the decoded source used for the on-screen preview.</summary>
    public const int PreviewMaxEdge = 2048;

    private static readonly object Gate = new();
    private static readonly Dictionary<string, SKBitmap> PreviewCache = new();
    private static readonly Queue<string> PreviewOrder = new();
    private const int PreviewCacheSize = 3;

    /// <summary>Drops the cached decode of <paramref name="path"/>, so the next render reads the file again.</summary>
    public static void InvalidateCache(string path)
    {
        lock (Gate)
        {
            if (PreviewCache.Remove(path, out var bmp)) bmp.Dispose();
        }
    }

    /// <summary>The preview-sized source for <paramref name="path"/>, decoded once and cached.
    /// The cached bitmap is shared: callers must not dispose it.</summary>
    public static SKBitmap? GetPreviewSource(string path)
    {
        lock (Gate)
            if (PreviewCache.TryGetValue(path, out var hit)) return hit;
        var bmp = Decode(path, PreviewMaxEdge);
        if (bmp == null) return null;
        lock (Gate)
        {
            if (PreviewCache.Remove(path, out var old)) old.Dispose();
            PreviewCache[path] = bmp;
            PreviewOrder.Enqueue(path);
            while (PreviewOrder.Count > PreviewCacheSize)
            {
                var drop = PreviewOrder.Dequeue();
                if (drop != path && !PreviewOrder.Contains(drop) && PreviewCache.Remove(drop, out var d)) d.Dispose();
            }
        }
        return bmp;
    }

    /// <summary>Decodes a still in BGRA premultiplied, upright by its EXIF orientation, scaled
    /// down so the longest edge is at most <paramref name="maxEdge"/> (0 = full size).</summary>
    public static SKBitmap? Decode(string path, int maxEdge = 0)
    {
        using var codec = SKCodec.Create(path);
        if (codec == null) return null;
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        var full = new SKBitmap(info);
        var res = codec.GetPixels(info, full.GetPixels());
        if (res is not (SKCodecResult.Success or SKCodecResult.IncompleteInput)) { full.Dispose(); return null; }

        if (codec.EncodedOrigin != SKEncodedOrigin.TopLeft)
        {
            var upright = ImageDecoder.ApplyOriginPublic(full, codec.EncodedOrigin);
            full.Dispose();
            full = upright;
        }

        int longEdge = Math.Max(full.Width, full.Height);
        if (maxEdge <= 0 || longEdge <= maxEdge) return full;
        double k = (double)maxEdge / longEdge;
        var scaled = full.Resize(new SKImageInfo(Math.Max(1, (int)Math.Round(full.Width * k)),
            Math.Max(1, (int)Math.Round(full.Height * k)), SKColorType.Bgra8888, SKAlphaType.Premul), SKFilterQuality.High);
        full.Dispose();
        return scaled;
    }

    /// <summary>Rotates clockwise by a multiple of 90°; other angles are rounded to the nearest step.</summary>
    public static SKBitmap Rotate(SKBitmap src, double degrees)
    {
        int turn = (((int)Math.Round(degrees / 90.0) * 90) % 360 + 360) % 360;
        bool swap = turn is 90 or 270;
        var dst = new SKBitmap(new SKImageInfo(swap ? src.Height : src.Width, swap ? src.Width : src.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul));
        using var canvas = new SKCanvas(dst);
        canvas.Clear(SKColors.Transparent);
        canvas.Translate(dst.Width / 2f, dst.Height / 2f);
        canvas.RotateDegrees(turn);
        canvas.Translate(-src.Width / 2f, -src.Height / 2f);
        canvas.DrawBitmap(src, 0, 0);
        return dst;
    }

    /// <summary>Pixel rectangle of a normalised crop on an image of the given size; at least 1×1.</summary>
    public static SKRectI CropPixels(Rect crop, int width, int height)
    {
        int l = Math.Clamp((int)Math.Round(crop.X * width), 0, width - 1);
        int t = Math.Clamp((int)Math.Round(crop.Y * height), 0, height - 1);
        int r = Math.Clamp((int)Math.Round(crop.Right * width), l + 1, width);
        int b = Math.Clamp((int)Math.Round(crop.Bottom * height), t + 1, height);
        return new SKRectI(l, t, r, b);
    }

    /// <summary>Renders the snapshot's edits onto a new bitmap; the source is left untouched.
    /// With <paramref name="applyCrop"/> false the crop is skipped (the crop overlay shows the
    /// whole rotated image).</summary>
    public static SKBitmap Render(SKBitmap src, EditSnapshot s, bool applyCrop = true)
    {
        var rotated = Rotate(src, s.RotationDegrees);
        SKRectI area = applyCrop && s.HasMeaningfulCrop
            ? CropPixels(s.CropRect!.Value, rotated.Width, rotated.Height)
            : new SKRectI(0, 0, rotated.Width, rotated.Height);

        var dst = new SKBitmap(new SKImageInfo(area.Width, area.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
        using (var canvas = new SKCanvas(dst))
        using (var paint = new SKPaint { FilterQuality = SKFilterQuality.High })
        {
            canvas.Clear(SKColors.Transparent);
            paint.ColorFilter = ColorFilterFor(s, s.IsAutoAdjusted ? AutoLevels(src) : null);
            paint.ImageFilter = DetailFilter(s);
            canvas.DrawBitmap(rotated, area, new SKRect(0, 0, area.Width, area.Height), paint);
            if (s.Vignette != 0) DrawVignette(canvas, area.Width, area.Height, s.Vignette);
        }
        rotated.Dispose();
        return dst;
    }

    /// <summary>Per-channel black and white points (0.5 % / 99.5 %) of the image, for Auto.</summary>
    public static (byte Lo, byte Hi)[] AutoLevels(SKBitmap src)
    {
        var hist = new int[3, 256];
        int step = Math.Max(1, (int)Math.Sqrt((double)src.Width * src.Height / 250_000));
        int n = 0;
        for (int y = 0; y < src.Height; y += step)
            for (int x = 0; x < src.Width; x += step)
            {
                var c = src.GetPixel(x, y);
                hist[0, c.Red]++; hist[1, c.Green]++; hist[2, c.Blue]++; n++;
            }
        var res = new (byte, byte)[3];
        for (int ch = 0; ch < 3; ch++)
        {
            int lo = 0, hi = 255, acc = 0, cut = Math.Max(1, n / 200);
            while (lo < 255 && (acc += hist[ch, lo]) < cut) lo++;
            acc = 0;
            while (hi > 0 && (acc += hist[ch, hi]) < cut) hi--;
            // A near-flat channel is left as it is rather than stretched into noise.
            res[ch] = hi - lo < 16 ? ((byte)0, (byte)255) : ((byte)lo, (byte)hi);
        }
        return res;
    }

    private static SKColorFilter ColorFilterFor(EditSnapshot s, (byte Lo, byte Hi)[]? levels)
    {
        // Tone curve per channel: auto levels, exposure (stops), brightness, contrast around mid
        // grey, shadow lift / highlight recovery, then white balance gains.
        double warm = Math.Clamp((s.Temperature - 6500) / 3000.0, -1, 1);
        double[] gain = { 1 + 0.25 * warm, 1 - Math.Clamp(s.Tint, -100, 100) / 250.0, 1 - 0.25 * warm };
        var tables = new byte[3][];
        for (int ch = 0; ch < 3; ch++)
        {
            tables[ch] = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                double x = i / 255.0;
                if (levels != null) x = Math.Clamp((i - levels[ch].Lo) / (double)(levels[ch].Hi - levels[ch].Lo), 0, 1);
                x *= Math.Pow(2, s.Exposure);
                x += s.Brightness;
                x = (x - 0.5) * s.Contrast + 0.5;
                x += s.Shadows * 0.5 * (1 - SmoothStep(0, 0.5, x));
                x += s.Highlights * 0.5 * SmoothStep(0.5, 1, x);
                x *= gain[ch];
                tables[ch][i] = (byte)Math.Clamp(Math.Round(x * 255), 0, 255);
            }
        }
        var tone = SKColorFilter.CreateTable(null, tables[0], tables[1], tables[2]);

        // Saturation around Rec.709 luma; vibrance adds saturation on top.
        float sat = (float)Math.Max(0, s.Saturation * (1 + 0.5 * s.Vibrance));
        const float lr = 0.2126f, lg = 0.7152f, lb = 0.0722f;
        float[] m =
        {
            lr + (1 - lr) * sat, lg - lg * sat,       lb - lb * sat,       0, 0,
            lr - lr * sat,       lg + (1 - lg) * sat, lb - lb * sat,       0, 0,
            lr - lr * sat,       lg - lg * sat,       lb + (1 - lb) * sat, 0, 0,
            0, 0, 0, 1, 0,
        };
        return SKColorFilter.CreateCompose(SKColorFilter.CreateColorMatrix(m), tone);
    }

    private static double SmoothStep(double a, double b, double x)
    {
        double t = Math.Clamp((x - a) / (b - a), 0, 1);
        return t * t * (3 - 2 * t);
    }

    private static SKImageFilter? DetailFilter(EditSnapshot s)
    {
        SKImageFilter? f = null;
        if (s.NoiseReduction > 0)
            f = SKImageFilter.CreateBlur((float)(s.NoiseReduction * 1.5), (float)(s.NoiseReduction * 1.5), f);
        if (s.Definition != 0) f = Unsharp(5, (float)s.Definition, f);
        if (s.Sharpen != 0) f = Unsharp(3, (float)s.Sharpen, f);
        return f;
    }

    /// <summary>Unsharp mask as one convolution: the source plus <paramref name="amount"/> times
    /// its difference from a size×size box blur.</summary>
    private static SKImageFilter Unsharp(int size, float amount, SKImageFilter? input)
    {
        var k = new float[size * size];
        for (int i = 0; i < k.Length; i++) k[i] = -amount / k.Length;
        k[k.Length / 2] += 1 + amount;
        return SKImageFilter.CreateMatrixConvolution(new SKSizeI(size, size), k, 1f, 0f,
            new SKPointI(size / 2, size / 2), SKShaderTileMode.Clamp, false, input);
    }

    private static void DrawVignette(SKCanvas canvas, int w, int h, double amount)
    {
        // Negative darkens the corners, positive lightens them.
        byte a = (byte)Math.Clamp(Math.Abs(amount) * 255, 0, 255);
        var edge = amount < 0 ? new SKColor(0, 0, 0, a) : new SKColor(255, 255, 255, a);
        float radius = (float)Math.Sqrt(w * w + h * h) / 2f;
        using var paint = new SKPaint
        {
            Shader = SKShader.CreateRadialGradient(new SKPoint(w / 2f, h / 2f), radius,
                new[] { edge.WithAlpha(0), edge.WithAlpha(0), edge }, new[] { 0f, 0.5f, 1f }, SKShaderTileMode.Clamp),
        };
        canvas.DrawRect(0, 0, w, h, paint);
    }

    /// <summary>Encodes by the extension of <paramref name="path"/> (JPEG, PNG or WebP; JPEG otherwise).</summary>
    public static void Save(SKBitmap bmp, string path, int quality = 92)
    {
        var format = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => SKEncodedImageFormat.Png,
            ".webp" => SKEncodedImageFormat.Webp,
            _ => SKEncodedImageFormat.Jpeg,
        };
        using var data = bmp.Encode(format, quality) ?? throw new IOException("Encoding failed");
        using var fs = File.Create(path);
        data.SaveTo(fs);
    }
}
