/*
 * Shows a crop frame over a displayed image and lets the user move and resize it with the pointer,
 * optionally locked to an aspect ratio. The frame is held in CropRect as fractions of the image
 * (0..1) and is only mapped to screen space through ImageBounds when drawing and hit-testing. A
 * press picks a drag mode and records the starting point and rectangle. Each move rebuilds the
 * rectangle from that starting state and raises CropRectChanged. Release ends the drag and raises
 * the event once more. SetRect and ResetRect set the rectangle from outside without raising the
 * event.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using JalraVex.Models;

namespace JalraVex.Views;

/// <summary>
/// Interaktives Zuschneide-Overlay mit Seitenverhältnis, das den Bildanzeigebereich deckt.
/// Der Rahmen wird in normalisierten Quellkoordinaten (0..1, Y abwärts) gehalten und beim
/// Zeichnen in Display-Koordinaten umgerechnet.
/// </summary>
public sealed class CropOverlay : Control
{
    /// <summary>
    /// Changing this does not reshape the frame by itself; ApplyAspect must be called afterwards.
    /// </summary>
    public CropAspectRatio Aspect { get; set; }

    // Anzeigebereich des Bildes in Display-Koordinaten.
    public Rect ImageBounds { get; set; }

    // Normalisierte Quellkoordinaten (0..1).
    public Rect CropRect { get; private set; } = new(0, 0, 1, 1);

    /// <summary>
    /// Source pixel size, used to turn pixel ratios into normalized ratios and to print the pixel
    /// size label; the default of 1 keeps the divisions defined.
    /// </summary>
    public int SourceWidth { get; set; } = 1;
    public int SourceHeight { get; set; } = 1;

    /// <summary>
    /// Raised on every drag step, after ApplyAspect and again on release with the final rectangle.
    /// </summary>
    public event Action<Rect>? CropRectChanged;

    public CropOverlay()
    {
        // Handles, dimming and the size label that reach past the control's edge are cut off
        // there.
        ClipToBounds = true;
    }

    public void ResetRect()
    {
        CropRect = new Rect(0, 0, 1, 1);
        InvalidateVisual();
    }

    /// <summary>
    /// Raises no CropRectChanged, so a host can push a stored rectangle without getting it echoed
    /// back.
    /// </summary>
    public void SetRect(Rect normalized)
    {
        CropRect = ClampRect(normalized);
        InvalidateVisual();
    }

    // Seitenverhältnis in Quellpixeln.
    private double? PixelRatio() => Aspect switch
    {
        CropAspectRatio.Original => SourceHeight > 0 ? (double)SourceWidth / SourceHeight : null,
        CropAspectRatio.Rotated => SourceWidth > 0 ? (double)SourceHeight / SourceWidth : null,
        _ => Aspect.Ratio(),
    };

    // Rechnet die Pixel-Ratio in den normalisierten Koordinatenraum um
    private double? NormalizedRatio()
    {
        // A pixel ratio of W:H becomes W/H × SourceHeight/SourceWidth in fractions. For a
        // 4000×2000 source, a 1:1 crop gives 0.5, because half the image width equals the full
        // image height. Original always comes out as 1.
        double? px = PixelRatio();
        return px is null || SourceWidth <= 0 || SourceHeight <= 0
            ? null
            : px.Value * SourceHeight / SourceWidth;
    }

    /// <summary>
    /// Passt das CropRect an das aktuelle Seitenverhältnis an.
    /// </summary>
    public void ApplyAspect()
    {
        // With no ratio, meaning a free aspect or a zero source size, the rectangle is left
        // unchanged.
        double? normalized = NormalizedRatio();
        if (normalized is not { } ratio)
        {
            InvalidateVisual();
            return;
        }

        // Rechteck mit dem Seitenverhältnis, um die bisherige Mitte zentriert
        double w, h;
        // The longer side is kept from the current rectangle and the other side is derived. For a
        // ratio of 0.5 on a full frame, h = 1 and w = 0.5. The centre at 0.5 then gives x = 0.25.
        if (ratio >= 1.0)
        {
            w = Math.Min(CropRect.Width, 1.0);
            h = w / ratio;
            if (h > 1.0) { h = 1.0; w = h * ratio; }
        }
        else
        {
            h = Math.Min(CropRect.Height, 1.0);
            w = h * ratio;
            if (w > 1.0) { w = 1.0; h = w / ratio; }
        }

        // Re-centres on the old middle but clamps the position so the resized frame stays inside
        // 0..1.
        double x = Math.Clamp(CropRect.Center.X - w / 2, 0, 1 - w);
        double y = Math.Clamp(CropRect.Center.Y - h / 2, 0, 1 - h);
        CropRect = new Rect(x, y, w, h);
        InvalidateVisual();
        CropRectChanged?.Invoke(CropRect);
    }

    /// <summary>
    /// Enforces a minimum side of 0.05 and pulls the origin back so the rectangle fits. For
    /// example, (0.9, 0, 0.3, 0.3) becomes x = 0.7.
    /// </summary>
    private static Rect ClampRect(Rect r)
    {
        double w = Math.Clamp(r.Width, 0.05, 1.0);
        double h = Math.Clamp(r.Height, 0.05, 1.0);
        double x = Math.Clamp(r.X, 0, 1 - w);
        double y = Math.Clamp(r.Y, 0, 1 - h);
        return new Rect(x, y, w, h);
    }

    // Rect in normalisierten → Display-Koordinaten
    private Rect PixelRect => new(
        ImageBounds.X + (CropRect.X * ImageBounds.Width),
        ImageBounds.Y + (CropRect.Y * ImageBounds.Height),
        CropRect.Width * ImageBounds.Width,
        CropRect.Height * ImageBounds.Height);

    public override void Render(DrawingContext ctx)
    {
        if (ImageBounds.Width <= 0)
        {
            return;
        }

        // A transparent fill over the whole control lets pointer presses register outside the
        // frame as well, not only on drawn pixels.
        ctx.FillRectangle(Brushes.Transparent, new Rect(0, 0, Bounds.Width, Bounds.Height));
        Rect px = PixelRect;

        // Verdunkeltes Äußeres (rgba(0,0,0,0.55))
        IBrush dim = new SolidColorBrush(Color.FromArgb(140, 0, 0, 0));
        // The four dim bands do not overlap. Top and bottom span the full width, while left and
        // right cover only the frame's height. Math.Max stops negative sizes when the frame
        // reaches the edge.
        ctx.FillRectangle(dim, new Rect(0, 0, Bounds.Width, px.Top));
        ctx.FillRectangle(dim, new Rect(0, px.Bottom, Bounds.Width, Math.Max(0, Bounds.Height - px.Bottom)));
        ctx.FillRectangle(dim, new Rect(0, px.Top, px.Left, px.Height));
        ctx.FillRectangle(dim, new Rect(px.Right, px.Top, Math.Max(0, Bounds.Width - px.Right), px.Height));

        // Rahmen
        Pen framePen = new(Brushes.White, 1.5);
        ctx.DrawRectangle(framePen, px);

        // Drittelregel
        Pen gridPen = new(new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)), 0.5);
        for (int i = 1; i <= 2; i++)
        {
            double gx = px.Left + (px.Width * i / 3);
            double gy = px.Top + (px.Height * i / 3);
            ctx.DrawLine(gridPen, new Point(gx, px.Top), new Point(gx, px.Bottom));
            ctx.DrawLine(gridPen, new Point(px.Left, gy), new Point(px.Right, gy));
        }

        // Ecken-Handles (abgerundete Quadrate)
        foreach (Point c in Corners(px))
        {
            ctx.FillRectangle(Brushes.White, new Rect(c.X - (HandleSize / 2), c.Y - (HandleSize / 2), HandleSize, HandleSize), 2);
        }

        // Randmitten-Handles (Balken)
        double bar = HandleSize * 0.6;
        ctx.FillRectangle(Brushes.White, new Rect(px.Center.X - (EdgeHandleLength / 2), px.Top - (bar / 2), EdgeHandleLength, bar), 2);
        ctx.FillRectangle(Brushes.White, new Rect(px.Center.X - (EdgeHandleLength / 2), px.Bottom - (bar / 2), EdgeHandleLength, bar), 2);
        ctx.FillRectangle(Brushes.White, new Rect(px.Left - (bar / 2), px.Center.Y - (EdgeHandleLength / 2), bar, EdgeHandleLength), 2);
        ctx.FillRectangle(Brushes.White, new Rect(px.Right - (bar / 2), px.Center.Y - (EdgeHandleLength / 2), bar, EdgeHandleLength), 2);

        // The label shows the crop size in source pixels, truncated. For example, a width of 0.5
        // on a 4001-pixel source shows 2000.
        FormattedText size = new(
            $"{(int)(CropRect.Width * SourceWidth)} × {(int)(CropRect.Height * SourceHeight)}",
            System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface("Menlo,Consolas,monospace"),
            11,
            Brushes.White);
        // Centres the label 18 units below the frame's bottom edge. The pill behind it adds 8
        // units on each side and 3 above and below.
        Point anchor = new(px.Center.X - (size.Width / 2), px.Bottom + 18 - (size.Height / 2));
        ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(153, 0, 0, 0)), null, new Rect(anchor.X - 8, anchor.Y - 3, size.Width + 16, size.Height + 6), 10, 10);
        ctx.DrawText(size, anchor);
    }

    private static Point[] Corners(Rect r) => [r.TopLeft, r.TopRight, r.BottomLeft, r.BottomRight];

    private enum DragMode
    {
        None,
        Move,
        NW,
        NE,
        SW,
        SE,
        N,
        S,
        W,
        E,
    }

    /// <summary>
    /// Stays None unless a press lands on a handle or inside the frame; move and release ignore
    /// input while it is None.
    /// </summary>
    private DragMode _drag = DragMode.None;
    /// <summary>
    /// The press point and rectangle are kept so each move works from the press state, not the
    /// previous move. Rounding therefore does not accumulate, and reversing the pointer restores
    /// the frame exactly.
    /// </summary>
    private Point _dragStart;
    private Rect _dragStartRect;

    /// <summary>
    /// Also serves as the hit tolerance. A corner responds within ±12 units on each axis, which is
    /// wider than its drawn 6-unit half-size.
    /// </summary>
    private const double HandleSize = 12;
    private const double EdgeHandleLength = 24;

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        Point p = e.GetPosition(this);
        Rect px = PixelRect;
        _drag = HitHandle(p, px);
        // Presses outside the frame and its handles stay unhandled, so they reach other controls.
        if (_drag == DragMode.None && px.Contains(p))
        {
            _drag = DragMode.Move;
        }

        _dragStart = p;
        _dragStartRect = CropRect;
        if (_drag != DragMode.None)
        {
            // Capture keeps move and release events coming while the pointer leaves the control
            // during a drag.
            e.Pointer.Capture(this);
        }

        e.Handled = _drag != DragMode.None;
    }

    /// <summary>
    /// Corners are tested before edge midpoints, so on a small frame where both areas overlap, the
    /// corner wins. Edge bars accept ±16 along the edge and ±12 across it.
    /// </summary>
    private static DragMode HitHandle(Point p, Rect px)
    {
        bool Near(Point c, double rx, double ry) =>
            Math.Abs(p.X - c.X) <= rx && Math.Abs(p.Y - c.Y) <= ry;

        if (Near(px.TopLeft, HandleSize, HandleSize))
        {
            return DragMode.NW;
        }

        if (Near(px.TopRight, HandleSize, HandleSize))
        {
            return DragMode.NE;
        }

        if (Near(px.BottomLeft, HandleSize, HandleSize))
        {
            return DragMode.SW;
        }

        if (Near(px.BottomRight, HandleSize, HandleSize))
        {
            return DragMode.SE;
        }

        if (Near(new Point(px.Center.X, px.Top), 16, HandleSize))
        {
            return DragMode.N;
        }

        if (Near(new Point(px.Center.X, px.Bottom), 16, HandleSize))
        {
            return DragMode.S;
        }

        if (Near(new Point(px.Left, px.Center.Y), HandleSize, 16))
        {
            return DragMode.W;
        }

        if (Near(new Point(px.Right, px.Center.Y), HandleSize, 16))
        {
            return DragMode.E;
        }

        return DragMode.None;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (_drag == DragMode.None || ImageBounds.Width <= 0)
        {
            return;
        }

        Point p = e.GetPosition(this);
        // Pointer offsets are turned into fractions of the displayed image. For example, 100 units
        // across a 400-unit-wide image gives dx = 0.25.
        double dx = (p.X - _dragStart.X) / ImageBounds.Width;
        double dy = (p.Y - _dragStart.Y) / ImageBounds.Height;
        Rect s = _dragStartRect;

        if (_drag == DragMode.Move)
        {
            // Moving keeps the size and clamps only the origin.
            double x = Math.Clamp(s.X + dx, 0, 1 - s.Width);
            double y = Math.Clamp(s.Y + dy, 0, 1 - s.Height);
            CropRect = new Rect(x, y, s.Width, s.Height);
        }
        else
        {
            double l = s.X, t = s.Y, w = s.Width, h = s.Height;

            // Left-side and top-side handles move the origin and shrink the size by the same
            // amount, so the opposite edge stays fixed.
            if (_drag is DragMode.NW or DragMode.SW or DragMode.W)
            {
                l += dx;
                w -= dx;
            }

            if (_drag is DragMode.NE or DragMode.SE or DragMode.E)
            {
                w += dx;
            }

            if (_drag is DragMode.NW or DragMode.NE or DragMode.N)
            {
                t += dy;
                h -= dy;
            }

            if (_drag is DragMode.SW or DragMode.SE or DragMode.S)
            {
                h += dy;
            }

            // At the minimum width, a left-side drag pushes l back so the right edge does not
            // move. For s.X = 0.2, w = 0.3 and dx = 0.28, l becomes 0.48 and w 0.02, then l
            // becomes 0.45 and w 0.05, so the right edge stays at 0.5.
            if (w < 0.05)
            {
                if (_drag is DragMode.NW or DragMode.SW or DragMode.W)
                {
                    l -= 0.05 - w;
                }

                w = 0.05;
            }

            if (h < 0.05)
            {
                if (_drag is DragMode.NW or DragMode.NE or DragMode.N)
                {
                    t -= 0.05 - h;
                }

                h = 0.05;
            }

            // With a locked ratio, the dragged axis wins. Top corners keep the original bottom
            // edge, W/E keep the vertical centre, and bottom corners keep the top edge because t
            // is unchanged.
            if (NormalizedRatio() is { } ratio)
            {
                if (_drag is DragMode.N or DragMode.S)
                {
                    // N/S bestimmt die Höhe, die Breite folgt dem Seitenverhältnis um die Mitte
                    w = h * ratio;
                    l = s.Center.X - (w / 2);
                }
                else
                {
                    // Sonst bestimmt die Breite, die Höhe folgt dem Seitenverhältnis
                    h = w / ratio;

                    if (_drag is DragMode.NW or DragMode.NE)
                    {
                        t = s.Bottom - h;
                    }

                    if (_drag is DragMode.W or DragMode.E)
                    {
                        t = s.Center.Y - (h / 2);
                    }
                }
            }

            // The result is kept inside the image: an edge dragged past 0 stops there while the
            // opposite edge stays put, and the size is trimmed so that right and bottom stay at or
            // below 1. A locked ratio then shrinks the longer side back to it, keeping the anchored
            // edge (or the centre for N/S and W/E drags) where it was.
            if (l < 0) { w += l; l = 0; }
            if (t < 0) { h += t; t = 0; }
            w = Math.Min(w, 1 - l);
            h = Math.Min(h, 1 - t);
            if (NormalizedRatio() is { } r)
            {
                // Example with r = 1: w = 0.6 and h = 0.4 give fw = fh = 0.4. A W drag then adds
                // 0.2 to l, so the right edge stays.
                double fw = Math.Min(w, h * r), fh = fw / r;
                if (_drag is DragMode.NW or DragMode.SW or DragMode.W) l += w - fw;
                else if (_drag is DragMode.N or DragMode.S) l += (w - fw) / 2;
                if (_drag is DragMode.NW or DragMode.NE or DragMode.N) t += h - fh;
                else if (_drag is DragMode.W or DragMode.E) t += (h - fh) / 2;
                (w, h) = (fw, fh);
            }
            CropRect = new Rect(l, t, w, h);
        }

        InvalidateVisual();
        CropRectChanged?.Invoke(CropRect);
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (_drag == DragMode.None)
        {
            return;
        }

        _drag = DragMode.None;
        // Releases the capture taken on press.
        e.Pointer.Capture(null);
        CropRectChanged?.Invoke(CropRect);
        e.Handled = true;
    }
}
