using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using SkiaSharp;

namespace JalraVex.Services;

/// <summary>SkiaSharp decoding with the EXIF orientation applied, handed to Avalonia as a Bitmap.</summary>
public static class ImageDecoder
{
    /// <summary>
    /// Decodes a still upright and scaled down (never up) to at most <paramref name="width"/> pixels
    /// wide. With <paramref name="writeJpegTo"/>, that upright copy is also saved there as a JPEG.
    /// Returns null when the file can't be decoded.
    /// </summary>
    public static Bitmap? DecodeOriented(string path, int width, string? writeJpegTo = null)
    {
        try
        {
            using var codec = SKCodec.Create(path);
            if (codec is null) return null;
            var origin = codec.EncodedOrigin;
            int uprightW = SwapsAxes(origin) ? codec.Info.Height : codec.Info.Width;
            float scale = Math.Min(1f, (float)width / Math.Max(1, uprightW));
            // JPEGs decode cheaply at 1/2, 1/4 or 1/8; whatever is left is a resize.
            var dims = codec.GetScaledDimensions(scale);
            using var decoded = SKBitmap.Decode(codec, new SKImageInfo(dims.Width, dims.Height, SKColorType.Bgra8888, SKAlphaType.Premul));
            if (decoded is null) return null;
            int tw = Math.Max(1, (int)Math.Round(codec.Info.Width * scale));
            int th = Math.Max(1, (int)Math.Round(codec.Info.Height * scale));
            using var sized = decoded.Width > tw ? decoded.Resize(new SKImageInfo(tw, th, SKColorType.Bgra8888, SKAlphaType.Premul), SKFilterQuality.Medium) : null;
            using var upright = ApplyOriginPublic(sized ?? decoded, origin);
            if (writeJpegTo is not null) WriteJpeg(upright, writeJpegTo);
            return ToAvaloniaPublic(upright);
        }
        catch (Exception) { return null; }
    }

    private static bool SwapsAxes(SKEncodedOrigin o) =>
        o is SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom or SKEncodedOrigin.LeftBottom;

    /// <summary>A new upright copy of <paramref name="src"/> for its EXIF origin; the caller keeps
    /// and disposes <paramref name="src"/>.</summary>
    public static SKBitmap ApplyOriginPublic(SKBitmap src, SKEncodedOrigin origin)
    {
        bool swap = SwapsAxes(origin);
        var dst = new SKBitmap(swap ? src.Height : src.Width, swap ? src.Width : src.Height, src.ColorType, src.AlphaType);
        using var canvas = new SKCanvas(dst);
        float w = dst.Width, h = dst.Height;
        switch (origin)
        {
            case SKEncodedOrigin.TopRight: canvas.Translate(w, 0); canvas.Scale(-1, 1); break;
            case SKEncodedOrigin.BottomRight: canvas.Translate(w, h); canvas.RotateDegrees(180); break;
            case SKEncodedOrigin.BottomLeft: canvas.Translate(0, h); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.LeftTop: canvas.RotateDegrees(90); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.RightTop: canvas.Translate(w, 0); canvas.RotateDegrees(90); break;
            case SKEncodedOrigin.RightBottom: canvas.Translate(w, h); canvas.RotateDegrees(270); canvas.Scale(1, -1); break;
            case SKEncodedOrigin.LeftBottom: canvas.Translate(0, h); canvas.RotateDegrees(270); break;
        }
        canvas.DrawBitmap(src, 0, 0);
        return dst;
    }

    /// <summary>An Avalonia Bitmap holding a copy of the pixels.</summary>
    public static Bitmap ToAvaloniaPublic(SKBitmap bmp)
    {
        if (bmp.ColorType is not (SKColorType.Bgra8888 or SKColorType.Rgba8888))
        {
            using var converted = bmp.Copy(SKColorType.Bgra8888);
            return ToAvaloniaPublic(converted);
        }
        var format = bmp.ColorType == SKColorType.Rgba8888 ? PixelFormat.Rgba8888 : PixelFormat.Bgra8888;
        var alpha = bmp.AlphaType == SKAlphaType.Unpremul ? AlphaFormat.Unpremul : AlphaFormat.Premul;
        return new Bitmap(format, alpha, bmp.GetPixels(), new PixelSize(bmp.Width, bmp.Height), new Vector(96, 96), bmp.RowBytes);
    }

    /// <summary>Written to a private temp file and moved into place, so readers never see half a file.</summary>
    private static void WriteJpeg(SKBitmap bmp, string target)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        var tmp = target + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        using (var image = SKImage.FromBitmap(bmp))
        using (var data = image.Encode(SKEncodedImageFormat.Jpeg, 85))
        using (var fs = File.Create(tmp))
            data.SaveTo(fs);
        File.Move(tmp, target, overwrite: true);
    }
}
