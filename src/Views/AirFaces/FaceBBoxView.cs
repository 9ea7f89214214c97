#nullable enable
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalraVex.Services;
using JalraVex.Services.Faces;
using SkiaSharp;

namespace JalraVex.Views.AirFaces;

/// <summary>
/// AIR2-40 — A control that draws detected-face bounding boxes over the
/// photo it displays. Loads the source full-res off the UI thread and
/// renders using Avalonia's DrawingContext.
///
/// Boxes are passed in source-pixel coordinates; the renderer
/// converts to local coords using the actual on-screen `Bounds` size
/// vs the source dimensions. This makes the overlay scale-invariant —
/// the same call works regardless of container size.
/// </summary>
public sealed class FaceBBoxView : Control
{
    /// <summary>Faces to draw. Each entry has the source-pixel `Bbox`
    /// and `TightBbox` in upright (EXIF-corrected) coordinates. We render
    /// these directly on top of a freshly-loaded upright copy of the same
    /// file so they line up.</summary>
    public List<DetectedFace> Faces = new();

    /// <summary>
    /// Null until the background load posts its result, and Render draws only the backdrop while it
    /// is null.
    /// </summary>
    private Bitmap? _bitmap;
    private int _pixelW, _pixelH;
    /// <summary>Counts Load calls; only the latest load's result is shown.</summary>
    private int _loads;

    /// <summary>Load the source file off-UI-thread, convert to an
    /// Avalonia bitmap, and trigger a repaint.</summary>
    public void Load(string path)
    {
        // Cleared (and freed) first so the previous photo is not shown under the new path's boxes
        // while decoding runs.
        var load = ++_loads;
        _bitmap?.Dispose();
        _bitmap = null;
        InvalidateVisual();
        _ = Task.Run(() =>
        {
            // Runs on a pool thread; a null result leaves the view blank with no error shown.
            using var bmp = FaceDetectionService.LoadUprightBitmap(path);
            if (bmp is null) return;
            var avaloniaBmp = ImageDecoder.ToAvaloniaPublic(bmp);
            // Fields are set and the repaint requested on the UI thread, since Render reads them
            // there. A slow earlier load that posts after a later Load is dropped.
            Dispatcher.UIThread.Post(() =>
            {
                if (load != _loads) { avaloniaBmp.Dispose(); return; }
                _bitmap = avaloniaBmp;
                _pixelW = avaloniaBmp.PixelSize.Width;
                _pixelH = avaloniaBmp.PixelSize.Height;
                InvalidateVisual();
            });
        });
    }

    public override void Render(DrawingContext ctx)
    {
        // Background fill — faint semi-transparent black.
        ctx.FillRectangle(new SolidColorBrush(Color.FromArgb(10, 0, 0, 0)),
            new Rect(Bounds.Size));
        // Also guards the divide below: with a zero pixel width fitScale would be infinite.
        if (_bitmap is null || _pixelW <= 0) return;

        // Uniform-fit the source into centre of Bounds. Faces in DetectedFace
        // are already in upright source-pixel coords (the EXIF-corrected
        // SKBitmap's own coordinate system). The UniformToFill alternative
        // would lose corners; we want to see the rects intact.
        var fitScale = Math.Min(Bounds.Width / _pixelW, Bounds.Height / _pixelH);
        // Example: a 4000×3000 photo in an 800×800 control gives fitScale 0.2, a 800×600 image and
        // a 100-point band above and below.
        var displayW = _pixelW * fitScale;
        var displayH = _pixelH * fitScale;
        var fitRect = new Rect(
            (Bounds.Width  - displayW) / 2,
            (Bounds.Height - displayH) / 2,
            displayW, displayH);
        ctx.DrawImage(_bitmap, new Rect(0, 0, _pixelW, _pixelH), fitRect);

        var tightPen = new Pen(new SolidColorBrush(
            Color.FromArgb(230, 255, 45, 45)), 1.8);
        var paddedPen = new Pen(new SolidColorBrush(Color.FromArgb(217, 255, 159, 10)), 1.2) {
            DashStyle = new DashStyle(new[] { 4.0, 3.0 }, 0)
        };

        foreach (var f in Faces)
        {
            // Each face scales by its own recorded source size rather than _pixelW/_pixelH, so
            // boxes still line up if the two differ.
            Rect Map(SKRect r) => new(
                fitRect.X + r.Left   / f.SourceImageWidth  * fitRect.Width,
                fitRect.Y + r.Top    / f.SourceImageHeight * fitRect.Height,
                r.Width  / f.SourceImageWidth  * fitRect.Width,
                r.Height / f.SourceImageHeight * fitRect.Height);
            // Skips faces with no recorded size, which would otherwise divide by zero in Map.
            if (f.SourceImageWidth <= 0 || f.SourceImageHeight <= 0) continue;
            ctx.DrawRectangle(null, paddedPen, Map(f.Bbox));   // ORANGE DASHED = padded rect
            ctx.DrawRectangle(null, tightPen,  Map(f.TightBbox));  // RED = tight rect
        }
    }
}
