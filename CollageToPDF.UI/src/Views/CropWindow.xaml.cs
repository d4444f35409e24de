/*
 * Hosts a crop-and-resize dialog that draws its overlay with SkiaSharp and turns mouse input into
 * drag calls on the view model. When the preview control resizes, it works out where the uniformly
 * scaled image sits inside the control, stores that size and offset on the view model, and
 * redraws. The overlay is drawn at preview pixel size and shown as a bitmap, while hit testing
 * works in on-screen control coordinates. Mouse down starts a drag, mouse move forwards it or
 * picks a cursor, and mouse up ends it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using SkiaSharp;
using CollageToPDF.Core.Models;
using CollageToPDF.UI.ViewModels;

namespace CollageToPDF.UI.Views;

public partial class CropWindow : Window
{
    /// <summary>
    /// Set once from the constructor and shared as the data context; its events are attached here
    /// and detached in OnClosed.
    /// </summary>
    private readonly CropViewModel _vm;

    public CropWindow(CropViewModel viewModel)
    {
        InitializeComponent();
        _vm = viewModel;
        DataContext = viewModel;
        _vm.RequestClose += OnRequestClose;
        _vm.OverlayChanged += OnOverlayChanged;

        // Compute render area when the preview is resized (for Stretch=Uniform aspect ratio)
        PreviewImage.SizeChanged += (_, _) =>
        {
            double containerW = PreviewImage.ActualWidth;
            double containerH = PreviewImage.ActualHeight;
            // Returns early before layout has given the control a size and while the image has no
            // size, which also keeps the aspect divisions below from dividing by zero.
            if (containerW <= 0 || containerH <= 0) return;

            double imgW = _vm.PreviewWidth;
            double imgH = _vm.PreviewHeight;
            if (imgW <= 0 || imgH <= 0) return;

            double imageAspect = imgW / imgH;
            double containerAspect = containerW / containerH;

            double renderW, renderH, offsetX, offsetY;
            // An image wider than the container fills the width and is centred vertically,
            // otherwise it fills the height and is centred horizontally: an 800x600 preview in a
            // 400x400 control gives 400x300 with offsetX 0 and offsetY 50.
            if (imageAspect > containerAspect)
            {
                renderW = containerW;
                renderH = containerW / imageAspect;
                offsetX = 0;
                offsetY = (containerH - renderH) / 2;
            }
            else
            {
                renderH = containerH;
                renderW = containerH * imageAspect;
                offsetX = (containerW - renderW) / 2;
                offsetY = 0;
            }

            // HitTest reads these values to place the crop rectangle in control coordinates.
            _vm.RenderWidth = renderW;
            _vm.RenderHeight = renderH;
            _vm.RenderOffsetX = offsetX;
            _vm.RenderOffsetY = offsetY;
            DrawOverlay();
        };
    }

    private void OnRequestClose(bool? result)
    {
        DialogResult = result;
        Close();
    }

    private void OnOverlayChanged()
    {
        DrawOverlay();
    }

    private void DrawOverlay()
    {
        // Nothing is drawn until the preview size is known; outside crop and resize modes the
        // overlay is cleared instead.
        if (_vm.PreviewWidth <= 0 || _vm.PreviewHeight <= 0) return;
        if (!_vm.IsCropMode && !_vm.IsResizeMode)
        {
            OverlayImage.Source = null;
            return;
        }

        using var surface = SKSurface.Create(new SKImageInfo(_vm.PreviewWidth, _vm.PreviewHeight));
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Transparent);

        // Drawing uses preview pixel coordinates, not control coordinates, so no render offset is
        // added here.
        float w = _vm.PreviewWidth;
        float h = _vm.PreviewHeight;

        if (_vm.IsCropMode)
        {
            // CropRect values are used as fractions of the image: X 0.25 on a 400-pixel-wide
            // preview puts the left edge at 100.
            var crop = _vm.CropRect;
            float cx = crop.X * w;
            float cy = crop.Y * h;
            float cw = crop.W * w;
            float ch = crop.H * h;

            using (var overlayPaint = new SKPaint { Color = new SKColor(0, 0, 0, 136), Style = SKPaintStyle.Fill })
            {
                // Four rectangles darken everything outside the crop: full-width bands above and
                // below, then left and right strips only as tall as the crop, so no area is shaded
                // twice.
                canvas.DrawRect(0, 0, w, cy, overlayPaint);
                canvas.DrawRect(0, cy + ch, w, h - cy - ch, overlayPaint);
                canvas.DrawRect(0, cy, cx, ch, overlayPaint);
                canvas.DrawRect(cx + cw, cy, w - cx - cw, ch, overlayPaint);

                using (var borderPaint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 2, IsAntialias = true })
                {
                    canvas.DrawRect(cx, cy, cw, ch, borderPaint);

                    using (var gridPaint = new SKPaint { Color = new SKColor(255, 255, 255, 85), Style = SKPaintStyle.Stroke, StrokeWidth = 1 })
                    {
                        // Two vertical and two horizontal lines split the crop into thirds.
                        float thirdW = cw / 3, thirdH = ch / 3;
                        for (int i = 1; i < 3; i++)
                        {
                            canvas.DrawLine(cx + thirdW * i, cy, cx + thirdW * i, cy + ch, gridPaint);
                            canvas.DrawLine(cx, cy + thirdH * i, cx + cw, cy + thirdH * i, gridPaint);
                        }
                    }

                    using var handleFillPaint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Fill };
                    using var handleStrokePaint = new SKPaint { Color = new SKColor(0x71, 0x4B, 0x67), Style = SKPaintStyle.Stroke, StrokeWidth = 2 };
                    float hs = 10f;

                    // Handles sit on the four corners, then the four edge midpoints; each is a
                    // 10-pixel square centred on its point.
                    foreach (var (hx, hy) in new[] {
                        (cx, cy), (cx + cw, cy), (cx, cy + ch), (cx + cw, cy + ch),
                        (cx + cw/2, cy), (cx + cw/2, cy + ch), (cx, cy + ch/2), (cx + cw, cy + ch/2) })
                    {
                        var rect = new SKRect(hx - hs / 2, hy - hs / 2, hx + hs / 2, hy + hs / 2);
                        canvas.DrawRect(rect, handleFillPaint);
                        canvas.DrawRect(rect, handleStrokePaint);
                    }
                }
            }
        }
        else if (_vm.IsResizeMode)
        {
            using (var borderPaint = new SKPaint { Color = new SKColor(0x00, 0xA0, 0x9D), Style = SKPaintStyle.Stroke, StrokeWidth = 3, IsAntialias = true })
            {
                // The 2-pixel inset keeps the whole 3-pixel stroke inside the surface; the handles
                // below use the same inset points.
                canvas.DrawRect(2, 2, w - 4, h - 4, borderPaint);

                using var handleFillPaint = new SKPaint { Color = new SKColor(0x00, 0xA0, 0x9D), Style = SKPaintStyle.Fill };
                using var handleStrokePaint = new SKPaint { Color = SKColors.White, Style = SKPaintStyle.Stroke, StrokeWidth = 2 };
                float hs = 12f;
                foreach (var (hx, hy) in new[] {
                    (2f, 2f), (w - 2f, 2f), (2f, h - 2f), (w - 2f, h - 2f),
                    (w/2, 2f), (w/2, h - 2f), (2f, h/2), (w - 2f, h/2) })
                {
                    var rect = new SKRect(hx - hs / 2, hy - hs / 2, hx + hs / 2, hy + hs / 2);
                    canvas.DrawRect(rect, handleFillPaint);
                    canvas.DrawRect(rect, handleStrokePaint);
                }

                // The label shows the view model's output size, centred horizontally near the top
                // on a translucent rounded box 20 pixels wider than the text, spanning 18 above
                // the baseline to 14 below it.
                string dimText = $"{_vm.OutputWidth} × {_vm.OutputHeight} px";
                using (var textPaint = new SKPaint { Color = SKColors.White, TextSize = 22, IsAntialias = true })
                {
                    using var bgPaint = new SKPaint { Color = new SKColor(0, 0, 0, 102), Style = SKPaintStyle.Fill };
                    float tw = textPaint.MeasureText(dimText);
                    float tx = (w - tw) / 2;
                    float ty = 30;
                    canvas.DrawRoundRect(tx - 10, ty - 18, tw + 20, 32, 8, 8, bgPaint);
                    canvas.DrawText(dimText, tx, ty, textPaint);
                }
            }
        }

        // The PNG is loaded with OnLoad caching, which reads the stream fully during EndInit, so
        // disposing the stream afterwards leaves the bitmap intact; Freeze makes it read-only.
        using var image = surface.Snapshot();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new System.IO.MemoryStream(data.ToArray());
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.StreamSource = stream;
        bmp.EndInit();
        bmp.Freeze();
        OverlayImage.Source = bmp;
    }

    /// <summary>
    /// Classifies a point in control coordinates against the on-screen crop rectangle. Corners are
    /// tested first, then edges, then the interior, so a point within 12 of both a corner and an
    /// edge counts as the corner: with the top-left at (100, 50), a press at (108, 50) returns
    /// TopLeft. Returns None until the render area is known.
    /// </summary>
    private CropViewModel.HandleType HitTest(Point pos)
    {
        double dispW = _vm.RenderWidth;
        double dispH = _vm.RenderHeight;
        if (dispW <= 0 || dispH <= 0) return CropViewModel.HandleType.None;

        var crop = _vm.CropRect;
        double cx = crop.X * dispW + _vm.RenderOffsetX;
        double cy = crop.Y * dispH + _vm.RenderOffsetY;
        double cw = crop.W * dispW;
        double ch = crop.H * dispH;
        double hs = 12;

        if (Distance(pos, cx, cy) < hs) return CropViewModel.HandleType.TopLeft;
        if (Distance(pos, cx + cw, cy) < hs) return CropViewModel.HandleType.TopRight;
        if (Distance(pos, cx, cy + ch) < hs) return CropViewModel.HandleType.BottomLeft;
        if (Distance(pos, cx + cw, cy + ch) < hs) return CropViewModel.HandleType.BottomRight;
        if (DistanceToLine(pos, cx, cy, cx + cw, cy) < hs) return CropViewModel.HandleType.Top;
        if (DistanceToLine(pos, cx, cy + ch, cx + cw, cy + ch) < hs) return CropViewModel.HandleType.Bottom;
        if (DistanceToLine(pos, cx, cy, cx, cy + ch) < hs) return CropViewModel.HandleType.Left;
        if (DistanceToLine(pos, cx + cw, cy, cx + cw, cy + ch) < hs) return CropViewModel.HandleType.Right;

        if (pos.X >= cx && pos.X <= cx + cw && pos.Y >= cy && pos.Y <= cy + ch)
            return CropViewModel.HandleType.Inside;

        return CropViewModel.HandleType.None;
    }

    private static double Distance(Point p, double x, double y)
    {
        return Math.Sqrt((p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y));
    }

    /// <summary>
    /// Projects the point onto the segment and clamps the parameter to 0 to 1, so the distance is
    /// to the segment rather than the infinite line; a zero-length segment, as on an edge of a
    /// zero-width crop, falls back to point distance.
    /// </summary>
    private static double DistanceToLine(Point p, double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1, dy = y2 - y1;
        double lenSq = dx * dx + dy * dy;
        if (lenSq == 0) return Distance(p, x1, y1);
        double t = Math.Clamp(((p.X - x1) * dx + (p.Y - y1) * dy) / lenSq, 0, 1);
        return Distance(p, x1 + t * dx, y1 + t * dy);
    }

    /// <summary>
    /// In resize mode any press starts a bottom-right drag wherever it lands. In crop mode
    /// StartDrag is called even when nothing was hit.
    /// </summary>
    private void PreviewImage_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var pos = e.GetPosition(PreviewImage);

        if (_vm.IsResizeMode)
        {
            _vm.StartDrag(CropViewModel.HandleType.BottomRight, pos);
            PreviewImage.Cursor = Cursors.None;
            // Capturing the mouse keeps the release seen when it happens outside the image.
            PreviewImage.CaptureMouse();
            return;
        }

        if (_vm.IsCropMode)
        {
            var handle = HitTest(pos);
            _vm.StartDrag(handle, pos);
            // Hide the cursor and capture the mouse while a handle or the crop area is being dragged
            if (handle != CropViewModel.HandleType.None)
            {
                PreviewImage.Cursor = Cursors.None;
                PreviewImage.CaptureMouse();
            }
        }
    }

    private void PreviewImage_MouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(PreviewImage);

        // While dragging, every move goes to the view model and the cursor is left unchanged.
        if (_vm.IsDragging)
        {
            _vm.Drag(pos);
            return;
        }

        if (_vm.IsResizeMode)
        {
            PreviewImage.Cursor = Cursors.SizeNWSE;
            return;
        }

        if (!_vm.IsCropMode)
        {
            PreviewImage.Cursor = Cursors.Cross;
            return;
        }

        // Outside a drag, the cursor reflects what the pointer is over; opposite corners share one
        // diagonal cursor.
        var handle = HitTest(pos);
        PreviewImage.Cursor = handle switch
        {
            CropViewModel.HandleType.None => Cursors.Cross,
            CropViewModel.HandleType.Inside => Cursors.SizeAll,
            CropViewModel.HandleType.TopLeft or CropViewModel.HandleType.BottomRight => Cursors.SizeNWSE,
            CropViewModel.HandleType.TopRight or CropViewModel.HandleType.BottomLeft => Cursors.SizeNESW,
            CropViewModel.HandleType.Top or CropViewModel.HandleType.Bottom => Cursors.SizeNS,
            CropViewModel.HandleType.Left or CropViewModel.HandleType.Right => Cursors.SizeWE,
            _ => Cursors.Cross
        };
    }

    private void PreviewImage_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Runs on every release, including drags that never captured the mouse, and restores the
        // cross cursor.
        _vm.EndDrag();
        PreviewImage.ReleaseMouseCapture();
        PreviewImage.Cursor = Cursors.Cross;
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // Handlers are removed so the view model does not keep a closed window reachable or call
        // into it, and its bitmaps are released.
        _vm.RequestClose -= OnRequestClose;
        _vm.OverlayChanged -= OnOverlayChanged;
        // The view model is disposed with the window, so it cannot serve another window after this
        // one closes.
        _vm.Dispose();
    }
}
