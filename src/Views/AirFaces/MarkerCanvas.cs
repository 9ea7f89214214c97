/*
 * Shows an image scaled to fit the control without distortion and lets the user drag out one
 * rectangle over it. Load decodes off the UI thread and posts the result back, so the bitmap
 * fields only change on the UI thread. Each Render recomputes the drawn area into FittedRect, and
 * pointer release clips the drag to that area. Press, move and release share the drag fields, and
 * release commits Selection and raises SelectionChanged.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using JalraVex.Services;
using JalraVex.Services.Faces;

namespace JalraVex.Views.AirFaces
{
    // Renders a photo with an aspect-preserved fit and supports a single
    // drag rectangle that the caller can consume as the marked region.
    // The selection is kept in canvas coordinates, clipped to the drawn
    // image area.
    public sealed class MarkerCanvas : Control
    {
        private Bitmap? _bitmap;
        private int _pxW, _pxH;

        private Point? _dragStart;
        private Point? _dragCurrent;

        public Rect? Selection { get; private set; }
        public event Action? SelectionChanged;

        /// <summary>
        /// Null until the first Render with a bitmap, so a drag released before then commits
        /// nothing.
        /// </summary>
        public Rect? FittedRect { get; private set; }       // canvas-space drawn area

        public MarkerCanvas()
        {
            Cursor = new Cursor(StandardCursorType.Cross);
        }

        public void Load(string path)
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                using var b = FaceDetectionService.LoadUprightBitmap(path);
                if (b == null) return;
                var avBmp = ImageDecoder.ToAvaloniaPublic(b);
                Dispatcher.UIThread.Post(() =>
                {
                    // The swap and the disposal of the previous bitmap both happen on the UI
                    // thread, so Render never sees a half-replaced image.
                    _bitmap?.Dispose();
                    _bitmap = avBmp;
                    _pxW = avBmp.PixelSize.Width;
                    _pxH = avBmp.PixelSize.Height;
                    InvalidateVisual();
                });
            });
        }

        public void Clear()
        {
            Selection = null;
            InvalidateVisual();
            SelectionChanged?.Invoke();
        }

        protected override void OnPointerPressed(PointerPressedEventArgs e)
        {
            // Presses are ignored until a bitmap has loaded, so no drag starts on an empty canvas.
            if (_bitmap == null) return;
            _dragStart = e.GetPosition(this);
            _dragCurrent = _dragStart;
            // Capture keeps move and release events coming when the pointer leaves the control
            // mid-drag.
            e.Pointer.Capture(this);
            InvalidateVisual();
        }

        protected override void OnPointerMoved(PointerEventArgs e)
        {
            if (_dragStart == null) return;
            _dragCurrent = e.GetPosition(this);
            InvalidateVisual();
        }

        protected override void OnPointerReleased(PointerReleasedEventArgs e)
        {
            if (_dragStart is { } s && _dragCurrent is { } cur && FittedRect is { } fit)
            {
                var sel = new Rect(
                    Math.Min(s.X, cur.X), Math.Min(s.Y, cur.Y),
                    Math.Abs(s.X - cur.X), Math.Abs(s.Y - cur.Y));
                var clipped = sel.Intersect(fit);
                // A clipped drag of 8 units or less in either dimension keeps the previous
                // Selection, though SelectionChanged still fires.
                if (clipped.Width > 8 && clipped.Height > 8)
                    Selection = clipped;
                SelectionChanged?.Invoke();
            }
            _dragStart = null;
            _dragCurrent = null;
            e.Pointer.Capture(null);
            InvalidateVisual();
        }

        public override void Render(DrawingContext ctx)
        {
            // Backdrop
            ctx.FillRectangle(
                new SolidColorBrush(Color.FromArgb(10, 0, 0, 0), 1),
                new Rect(Bounds.Size));

            if (_bitmap == null || _pxW <= 0) return;

            // The smaller ratio makes the whole image fit, e.g. a 400x300 control and a 2000x1000
            // image give scale 0.2, a 400x200 image, ox 0 and oy 50.
            double scale = Math.Min(Bounds.Width / _pxW, Bounds.Height / _pxH);
            double dw = _pxW * scale;
            double dh = _pxH * scale;
            double ox = (Bounds.Width - dw) / 2;
            double oy = (Bounds.Height - dh) / 2;
            var dst = new Rect(ox, oy, dw, dh);
            FittedRect = dst;

            ctx.DrawImage(_bitmap, new Rect(0, 0, _pxW, _pxH), dst);

            // Drag preview
            var accentBrush = new SolidColorBrush(Color.FromRgb(40, 199, 64), 1);
            var accentPen = new Pen(accentBrush, 2);
            // The preview is drawn unclipped, so it can extend past the image until release.
            if (_dragStart is { } s && _dragCurrent is { } cur)
            {
                var r = new Rect(
                    Math.Min(s.X, cur.X), Math.Min(s.Y, cur.Y),
                    Math.Abs(s.X - cur.X), Math.Abs(s.Y - cur.Y));
                ctx.DrawRectangle(null, accentPen, r);
            }
            if (Selection is { } sel)
            {
                ctx.DrawRectangle(
                    new SolidColorBrush(Color.FromArgb(26, 40, 199, 64), 1),
                    accentPen,
                    sel);
            }
        }
    }
}
