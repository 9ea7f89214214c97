/*
 * A self-drawn horizontal slider: a rounded track, an orange fill between the Neutral position and
 * the current value, a tick at Neutral, and a round white thumb. Pressing captures the pointer and
 * maps its x position linearly onto Minimum to Maximum for each move until release, which then
 * raises EditEnd. Setting Value clamps it and raises ValueChanged only when the stored value
 * changes. SyncValue stores a clamped value and redraws without raising ValueChanged.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using System;

namespace JalraVex.Views;

public sealed class PhotosStyleSlider : Control
{
    private double _value;
    private const double TrackHeight = 10.0, ThumbSize = 14.0;
    private bool _dragging;

    public double Minimum { get; set; }
    public double Maximum { get; set; } = 1.0;
    public double Neutral { get; set; }

    public double Value
    {
        get => _value;
        set
        {
            // The value is clamped before the comparison, so an out-of-range value that lands on
            // the current limit raises nothing.
            double clamped = Math.Clamp(value, Minimum, Maximum);
            if (Math.Abs(clamped - _value) < double.Epsilon) return;
            _value = clamped;
            ValueChanged?.Invoke();
            InvalidateVisual();
        }
    }

    public event Action? ValueChanged;
    public event Action? EditEnd;
    /// <summary>
    /// Values within 0.001 of Neutral count as unmodified.
    /// </summary>
    public bool IsModified => Math.Abs(Value - Neutral) > 0.001;

    public PhotosStyleSlider() { MinHeight = 15; Cursor = new Cursor(StandardCursorType.Hand); }

    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        if (w <= 0) return;
        double range = Maximum - Minimum;
        // Linear mapping. Example: Minimum -1, Maximum 1, width 200 and Neutral 0 give x 100. A
        // zero or negative range puts both marks at the centre.
        double neutralX = range > 0 ? ((Neutral - Minimum) / range) * w : w / 2;
        double valueX = range > 0 ? ((Value - Minimum) / range) * w : w / 2;
        double cy = h / 2;

        // Track background
        Rect track = new(0, cy - TrackHeight / 2, w, TrackHeight);
        ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(20, 255, 255, 255)), null, track, TrackHeight / 2, TrackHeight / 2);

        // Active fill: only the part between neutral and current value
        double fillLeft = Math.Min(neutralX, valueX);
        double fillWidth = Math.Abs(valueX - neutralX);
        // Fills narrower than half a pixel are not drawn.
        if (fillWidth > 0.5)
        {
            // PhotosStyle: orange fill, gradient bright at thumb
            Color accent = Color.FromRgb(255, 149, 0);
            var fill = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(valueX < neutralX ? 1 : 0, 0.5, RelativeUnit.Relative),
                EndPoint = new RelativePoint(valueX < neutralX ? 0 : 1, 0.5, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.FromArgb(179, 255, 149, 0), 0), new GradientStop(accent, 1) }
            };
            ctx.DrawRectangle(fill, null, new Rect(fillLeft, cy - TrackHeight / 2, fillWidth, TrackHeight), TrackHeight / 2, TrackHeight / 2);
        }

        // Neutral tick
        ctx.DrawRectangle(new SolidColorBrush(Color.FromArgb(51, 255, 255, 255)), null, new Rect(neutralX - 1, cy - ThumbSize / 2, 2, ThumbSize), 1, 1);

        // Thumb
        double thumbR = (_dragging ? ThumbSize * 1.15 : ThumbSize) / 2;
        // Keeps the whole thumb inside the bounds. Example: width 100 and radius 7 give a centre
        // between 7 and 93; a control narrower than the thumb puts the centre at the radius.
        double thumbX = Math.Clamp(valueX, thumbR, Math.Max(thumbR, w - thumbR));
        ctx.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(Color.FromArgb(77, 255, 255, 255)), 0.5), new Point(thumbX, cy), thumbR, thumbR);
    }

    private void SetFromPointer(Point p)
    {
        // Example: width 200 and pointer x 50 give t 0.25. Positions outside the control clamp to
        // the ends, and Max avoids dividing by zero width.
        double t = Math.Clamp(p.X / Math.Max(1, Bounds.Width), 0, 1);
        Value = Minimum + t * (Maximum - Minimum);
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        _dragging = true;
        SetFromPointer(e.GetPosition(this));
        // Capture keeps move and release events arriving here after the pointer leaves the
        // control.
        e.Pointer.Capture(this);
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        if (!_dragging) return;
        SetFromPointer(e.GetPosition(this));
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        e.Pointer.Capture(null);
        // Redraws so the thumb shrinks back even though Value did not change.
        InvalidateVisual();
        EditEnd?.Invoke();
        e.Handled = true;
    }

    public void SyncValue(double value) { _value = Math.Clamp(value, Minimum, Maximum); InvalidateVisual(); }
}
