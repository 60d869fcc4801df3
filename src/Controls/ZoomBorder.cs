using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NvrViewer.Controls;

/// <summary>
/// Border that wraps a single child and lets the user zoom (mouse wheel) and
/// pan (drag) it. Middle-click resets to the fit-to-grid view.
///
/// Beyond the usual pan/zoom bookkeeping this also does the following:
///
///   - The wheel always zooms centred on the cursor, not on the viewport.
///     Without the second half of the transform the point under the cursor
///     drifts away from it as you zoom.
///   - Zoom and position are clamped to the viewport, so the tile can never
///     slide off and leave a gap while it's zoomed in.
/// </summary>
public class ZoomBorder : Border
{
    /// <summary>The deepest zoom exposed to the user.</summary>
    public const double MaxZoom = 8.0;

    /// <summary>Wheel-detent multiplier. 1.25^(120/120) ≈ 25% per detent.</summary>
    private const double ZoomStep = 1.25;

    private bool _dragging;
    private Point _lastPosition;
    private bool _pressed;
    private double _translateX;
    private double _translateY;

    private static readonly DependencyPropertyKey ZoomPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(Zoom), typeof(double), typeof(ZoomBorder),
            new PropertyMetadata(1.0));
    /// <summary>Current zoom factor, 1.0 = fit within the viewport.</summary>
    public static readonly DependencyProperty ZoomProperty = ZoomPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey IsZoomedPropertyKey =
        DependencyProperty.RegisterReadOnly(
            nameof(IsZoomed), typeof(bool), typeof(ZoomBorder),
            new PropertyMetadata(false));
    /// <summary>True while zoomed in.</summary>
    public static readonly DependencyProperty IsZoomedProperty = IsZoomedPropertyKey.DependencyProperty;

    public ZoomBorder()
    {
        // Clipping is non-negotiable: a zoomed-in child spills across the
        // borders of its neighbours without it.
        ClipToBounds = true;
    }

    /// <summary>Current zoom factor; 1.0 means fill the viewport exactly.</summary>
    public double Zoom
    {
        get => (double)GetValue(ZoomProperty);
        private set => SetValue(ZoomPropertyKey, value);
    }

    /// <summary>Whether the child is currently zoomed past fit.</summary>
    public bool IsZoomed
    {
        get => (bool)GetValue(IsZoomedProperty);
        private set => SetValue(IsZoomedPropertyKey, value);
    }

    /// <summary>Drop zoom and pan back to the fit view.</summary>
    public void Reset()
    {
        _translateX = 0;
        _translateY = 0;
        Zoom = 1.0;
        Apply();
    }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        base.OnMouseWheel(e);

        if (Child is null || ActualWidth <= 0 || ActualHeight <= 0)
            return;

        e.Handled = true;
        // Delta is in 120-unit detents, so one detent scales by 1.25 and a 240 burst by 1.5625;
        // negative deltas zoom out, and the result is held within 1 to MaxZoom.
        var target = Math.Clamp(Zoom * Math.Pow(ZoomStep, e.Delta / 120.0), 1.0, MaxZoom);
        // At either limit the target equals Zoom; the wheel is still marked handled, so it doesn't
        // scroll a parent.
        if (Math.Abs(target - Zoom) < 1e-9)
            return;

        var anchor = e.GetPosition(this);
        // Example: at zoom 1 with translate 0, anchor X 100 and factor 2, the translate becomes
        // -100, so child point 100 still renders at 2*100-100 = 100.
        var factor = target / Zoom;

        // Scaling about the child's origin would leave the point under the
        // cursor at anchor * factor, i.e. it would drift towards the corner.
        // Pull the translate back by how far that point moved so the point
        // stays put instead.
        _translateX = anchor.X - (anchor.X - _translateX) * factor;
        _translateY = anchor.Y - (anchor.Y - _translateY) * factor;

        // Zoom must be set before Apply, which clamps the translate against the new zoom.
        Zoom = target;
        Apply();
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseDown(e);

        if (e.ChangedButton == MouseButton.Middle)
        {
            Reset();
            e.Handled = true;
            return;
        }

        if (e.ChangedButton != MouseButton.Left)
            return;

        _pressed = true;
        _lastPosition = e.GetPosition(this);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
        base.OnPreviewMouseMove(e);

        // Panning is ignored at fit, and only a press that began here can start it.
        if (!_pressed || e.LeftButton != MouseButtonState.Pressed || !IsZoomed)
            return;

        var position = e.GetPosition(this);
        if (!_dragging)
        {
            // Moving by less than a few pixels is a click that the sensor
            // jiggled, not a pan. Waiting it out keeps single clicks harmless.
            var dx = Math.Abs(position.X - _lastPosition.X);
            var dy = Math.Abs(position.Y - _lastPosition.Y);
            if (dx < SystemParameters.MinimumHorizontalDragDistance
                && dy < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            _dragging = true;

            // Capturing the mouse lets the drag keep tracking once the
            // cursor leaves the tile.
            CaptureMouse();
            Cursor = Cursors.SizeAll;
        }

        _translateX += position.X - _lastPosition.X;
        _translateY += position.Y - _lastPosition.Y;
        // _lastPosition stays at the press point until the threshold passes, so the first pan step
        // includes that movement.
        _lastPosition = position;
        Apply();
    }

    protected override void OnPreviewMouseUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseUp(e);

        if (e.ChangedButton != MouseButton.Left)
            return;

        _pressed = false;

        if (!_dragging)
            return;

        EndDrag();
        // Marked handled only after a real drag, so a plain click still reaches the child.
        e.Handled = true;
    }

    protected override void OnLostMouseCapture(MouseEventArgs e)
    {
        base.OnLostMouseCapture(e);
        EndDrag();
        _pressed = false;
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        // A smaller size narrows the allowed translate range, so re-clamp.
        if (IsZoomed)
            Apply();
    }

    private void EndDrag()
    {
        if (!_dragging)
            return;

        // Clear the flag before releasing capture: the release raises LostMouseCapture, which
        // calls EndDrag again and must return early.
        _dragging = false;
        if (IsMouseCaptured)
            ReleaseMouseCapture();
        ClearValue(CursorProperty);
    }

    private void Apply()
    {
        if (Child is not UIElement child)
            return;

        // Clamp so the child always covers the whole viewport. Zooming in must
        // never open a gap that shows through to the neighbouring tile.
        _translateX = Math.Clamp(_translateX, ActualWidth * (1.0 - Zoom), 0.0);
        // Example: width 400 at zoom 2 allows X from -400 to 0; at zoom 1 both ranges collapse to
        // 0.
        _translateY = Math.Clamp(_translateY, ActualHeight * (1.0 - Zoom), 0.0);

        IsZoomed = Zoom > 1.0;
        // At fit the identity transform is used, so any leftover translate is never shown.
        child.RenderTransform = IsZoomed
            ? new MatrixTransform(Zoom, 0, 0, Zoom, _translateX, _translateY)
            : Transform.Identity;
    }
}
