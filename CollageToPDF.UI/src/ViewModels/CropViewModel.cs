using CollageToPDF.Core.Models;
using SkiaSharp;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CollageToPDF.UI.ViewModels;

/// <summary>ViewModel para el editor de recorte y ajuste de tamaño de imágenes.</summary>
public class CropViewModel : INotifyPropertyChanged, IDisposable
{
    // ─── Estado de arrastre ───────────────────────────────────────────────────
    public enum HandleType { None, TopLeft, Top, TopRight, Left, Right, BottomLeft, Bottom, BottomRight, Inside }

    private readonly string _filePath;
    private SKBitmap? _originalBitmap;
    private SKBitmap? _workingCopy;
    private CropRect _cropRect;
    private int _rotation;
    private HandleType _activeHandle = HandleType.None;
    private Point _dragStart;
    private CropRect _dragStartRect;
    private bool _isDragging;
    private bool _isResizeMode;
    private int _dragStartWidth;
    private int _dragStartHeight;

    // ─── PropertyChanged ──────────────────────────────────────────────────────
    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    // ─── Propiedades del editor ─────────────────────────────────────────────────
    private int _outputWidth = 800;
    private int _outputHeight = 600;
    private bool _lockAspectRatio = true;
    private bool _isCropMode = true; // Modo principal, inicia en crop

    public CropViewModel(string filePath, SKBitmap? initialBitmap = null)
    {
        _filePath = filePath;
        
        // Usar el bitmap proporcionado o decodificar desde archivo
        if (initialBitmap is not null)
        {
            // The given bitmap is copied, so the caller keeps ownership of its own instance.
            _originalBitmap = initialBitmap.Copy();
        }
        else
        {
            // If decoding fails, a 1×1 bitmap is used so the rest of the editor never deals with a
            // null image.
            _originalBitmap = SKBitmap.Decode(filePath) ?? new SKBitmap(1, 1);
        }
        
        _workingCopy = _originalBitmap.Copy();
        // The initial crop leaves a 5% margin on each side, so the handles are visible inside the
        // image.
        _cropRect = new CropRect(0.05f, 0.05f, 0.90f, 0.90f);
        _outputWidth = _originalBitmap.Width;
        _outputHeight = _originalBitmap.Height;

        ToggleCropCommand  = new RelayCommand(() => IsCropMode = !IsCropMode);
        ToggleResizeCommand = new RelayCommand(() => IsResizeMode = !IsResizeMode);
        RotateCommand      = new RelayCommand(Rotate);
        ResetCommand       = new RelayCommand(Reset);
        ApplyCommand       = new RelayCommand(Apply);
        CancelCommand      = new RelayCommand(() => RequestClose?.Invoke(false));
        SwapDimensionsCommand = new RelayCommand(SwapDimensions);
        SetSizeCommand = new RelayCommand<string>(SetSize);

        RenderWorkingCopy();
    }

    /// <summary>Imagen en vista previa.</summary>
    private BitmapSource? _previewSource;
    public BitmapSource? PreviewSource
    {
        get => _previewSource;
        private set { if (_previewSource == value) return; _previewSource = value; OnPropertyChanged(); }
    }

    /// <summary>CropRect actual en modo normalizado.</summary>
    public CropRect CropRect
    {
        get => _cropRect;
        // Any rect change also raises OverlayChanged so the view can redraw the handles.
        set { if (_cropRect == value) return; _cropRect = value; OnPropertyChanged(); OverlayChanged?.Invoke(); }
    }

    /// <summary>true mientras el usuario arrastra un handle.</summary>
    public bool IsDragging => _isDragging;
    public int PreviewWidth { get; set; }
    public int PreviewHeight { get; set; }
    public Stretch PreviewStretch => Stretch.Uniform;
    // ─── Offset de la imagen dentro del Canvas (para Cropper en modo recorte) ───
    public double RenderWidth { get; set; }
    public double RenderHeight { get; set; }
    public double RenderOffsetX { get; set; }
    public double RenderOffsetY { get; set; }
    public int OutputWidth
    {
        get => _outputWidth;
        set 
        { 
            // Output sides are always kept within 1..10000. Zero, negative and oversized input are
            // clamped rather than rejected.
            value = Math.Clamp(value, 1, 10000);
            if (_outputWidth == value) return; 
            _outputWidth = value;
            OnPropertyChanged();
            
            if (_lockAspectRatio && _workingCopy != null && _workingCopy.Width > 0)
            {
                // Locked sizing uses the working copy's proportions, so it follows a crop. For an
                // 800×600 image, setting width 400 gives height (int)(400 × 0.75) = 300. The
                // result is truncated, not rounded.
                double ratio = (double)_workingCopy.Height / _workingCopy.Width;
                int newHeight = (int)(value * ratio);
                if (newHeight != _outputHeight)
                {
                    _outputHeight = Math.Clamp(newHeight, 1, 10000);
                    OnPropertyChanged(nameof(OutputHeight));
                }
            }
        }
    }
    
    public int OutputHeight
    {
        get => _outputHeight;
        set 
        { 
            value = Math.Clamp(value, 1, 10000);
            if (_outputHeight == value) return; 
            _outputHeight = value;
            OnPropertyChanged();
            
            if (_lockAspectRatio && _workingCopy != null && _workingCopy.Height > 0)
            {
                double ratio = (double)_workingCopy.Width / _workingCopy.Height;
                int newWidth = (int)(value * ratio);
                if (newWidth != _outputWidth)
                {
                    _outputWidth = Math.Clamp(newWidth, 1, 10000);
                    OnPropertyChanged(nameof(OutputWidth));
                }
            }
        }
    }
    
    public bool LockAspectRatio
    {
        get => _lockAspectRatio;
        // Turning the lock on does not recompute the other side. It only applies to the next size
        // change.
        set { _lockAspectRatio = value; OnPropertyChanged(); }
    }

    /// <summary>Imagen resultado (SKBitmap descriptor).</summary>
    public SKBitmap? ProcessedResult { get; private set; }

    // ─── Resultado público ─────────────────────────────────────────────────────
    public CropRect Result => _cropRect;  // recortada
    public int ResultRotation => _rotation;

    public event Action<bool?>? RequestClose;
    public event Action? OverlayChanged;

    public bool IsCropMode
    {
        get => _isCropMode;
        set
        {
            if (_isCropMode == value) return;
            _isCropMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ToggleCropLabel));
            // Leaving crop mode commits the crop to the working copy. Re-entering crop mode only
            // redraws the preview and does not undo the crop.
            if (value)
                RenderWorkingCopy();
            else
                ApplyCrop();
            OnPropertyChanged(nameof(PreviewStretch));
            OverlayChanged?.Invoke();
        }
    }

    public string ToggleCropLabel => IsCropMode ? "✕ Cerrar recorte" : "✂ Recortar";

    public bool IsResizeMode
    {
        get => _isResizeMode;
        set
        {
            if (_isResizeMode == value) return;
            _isResizeMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ToggleResizeLabel));
            // Closing resize mode resamples the working copy to the output size. Opening it only
            // shows a preview.
            if (value)
                RenderResizedPreview();
            else
                ApplyResize();
            OnPropertyChanged(nameof(PreviewStretch));
            OverlayChanged?.Invoke();
        }
    }

    public ICommand ToggleResizeCommand { get; }
    public string ToggleResizeLabel => IsResizeMode ? "✕ Cerrar ajuste" : "📏 Ajustar tamaño";

    // ─── Comandos ─────────────────────────────────────────────────────────────
    public ICommand ToggleCropCommand { get; }
    public ICommand RotateCommand { get; }
    public ICommand ResetCommand { get; }
    public ICommand ApplyCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand SwapDimensionsCommand { get; }
    public ICommand SetSizeCommand { get; }

    // ─── Render ───────────────────────────────────────────────────────────────

    private void RenderWorkingCopy()
    {
        if (_workingCopy is null) return;

        // 1. Crear bitmap rotado
        int srcW, srcH;
        // Only quarter turns are expected, because Rotate steps by 90 modulo 360. A 90 or 270 turn
        // swaps width and height, so the target bitmap uses the transposed size.
        if (_rotation == 90 || _rotation == 270) { srcW = _workingCopy.Height; srcH = _workingCopy.Width; }
        else { srcW = _workingCopy.Width; srcH = _workingCopy.Height; }

        using var rotated = new SKBitmap(srcW, srcH);
        // Rotation is drawn about the centre: move the origin to the middle of the target, rotate,
        // then draw the source centred on that origin. At 90 or 270 the target already has swapped
        // width and height, so for a 400×300 source the target is 300×400, the source is drawn at
        // (-200, -150), and after the turn it fills the target exactly.
        using var canvas = new SKCanvas(rotated);
        canvas.Clear(SKColors.Transparent);
        canvas.Translate(srcW / 2f, srcH / 2f);
        canvas.RotateDegrees(_rotation);
        canvas.DrawBitmap(_workingCopy, -_workingCopy.Width / 2f, -_workingCopy.Height / 2f);

        // 2. Escalar para preview (max 600px de ancho aprox)
        const int MAX_PREVIEW_W = 600;
        const int MAX_PREVIEW_H = 500;
        // The single smallest ratio keeps the aspect and fits both limits. For example, 1200×1000
        // gives min(0.5, 0.5) = 0.5, so the preview is 600×500. Smaller images are never enlarged,
        // since the copy branch keeps them at 1:1.
        float scale = Math.Min((float)MAX_PREVIEW_W / rotated.Width, (float)MAX_PREVIEW_H / rotated.Height);
        SKBitmap bitmap;
        if (scale < 1f)
        {
            int pw = (int)(rotated.Width * scale);
            int ph = (int)(rotated.Height * scale);
            // If Resize returns null, an unscaled copy is used, so the preview still shows, only
            // larger.
            bitmap = rotated.Resize(new SKImageInfo(pw, ph), SKFilterQuality.High) ?? rotated.Copy();
        }
        else
        {
            bitmap = rotated.Copy();
        }
        PreviewWidth = bitmap.Width;
        PreviewHeight = bitmap.Height;
        PreviewSource = SKBitmapToBitmapSource(bitmap);
        bitmap.Dispose();
        if (scale < 1f) rotated.Dispose();
        OverlayChanged?.Invoke();
    }

    private void RenderResizedPreview()
    {
        if (_workingCopy is null || OutputWidth <= 0 || OutputHeight <= 0) return;
        
        int origW = _workingCopy.Width;
        int origH = _workingCopy.Height;
        
        // Calcular escala para preview (máximo 700px)
        const int MAX_PREVIEW_W = 700;
        const int MAX_PREVIEW_H = 550;
        float scale = Math.Min((float)MAX_PREVIEW_W / origW, (float)MAX_PREVIEW_H / origH);
        
        int previewW = (int)(origW * scale);
        int previewH = (int)(origH * scale);
        
        // Crear bitmap de preview con borde indicador
        using var preview = new SKBitmap(previewW, previewH);
        using var canvas = new SKCanvas(preview);
        canvas.Clear(SKColors.Transparent);
        
        // Fondo gris claro (área de imagen original)
        using var bgPaint = new SKPaint { Color = new SKColor(204, 204, 204, 64), Style = SKPaintStyle.Fill };
        canvas.DrawRect(0, 0, previewW, previewH, bgPaint);
        
        // Rectángulo de borde
        using var borderPaint = new SKPaint
        {
            Color = new SKColor(153, 153, 153),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1,
            IsAntialias = true
        };
        canvas.DrawRect(0, 0, previewW, previewH, borderPaint);
        
        // Etiqueta de dimensión original
        using var origLabelPaint = new SKPaint
        {
            Color = new SKColor(153, 153, 153),
            TextSize = 11,
            IsAntialias = true
        };
        canvas.DrawText($"Original: {origW}×{origH}px", 6, 14, origLabelPaint);
        
        // Calcular posición centrada del bitmap resizeado dentro del canvas
        int outputW = (int)(OutputWidth * scale);
        int outputH = (int)(OutputHeight * scale);
        outputW = Math.Min(outputW, previewW);
        outputH = Math.Min(outputH, previewH);
        
        if (outputW > 0 && outputH > 0)
        {
            int drawX = (previewW - outputW) / 2;
            int drawY = (previewH - outputH) / 2;
            
            // Crear bitmap resizeado temporal
            using var resized = _workingCopy.Resize(new SKImageInfo(OutputWidth, OutputHeight), SKFilterQuality.High);
            if (resized is not null)
            {
                using var scaled = resized.Resize(new SKImageInfo(outputW, outputH), SKFilterQuality.High);
                if (scaled is not null)
                {
                    // Dibujar borde del área de salida (color accent)
                    using var outputBorder = new SKPaint
                    {
                        Color = new SKColor(0, 160, 157),
                        Style = SKPaintStyle.Stroke,
                        StrokeWidth = 2,
                        IsAntialias = true
                    };
                    canvas.DrawRect(drawX, drawY, outputW, outputH, outputBorder);
                    
                    // Dibujar imagen escalada
                    canvas.DrawBitmap(scaled, drawX, drawY);
                }
            }
            
            // Etiqueta de dimensión de salida
            using var outputLabelPaint = new SKPaint
            {
                Color = new SKColor(0, 160, 157),
                TextSize = 13,
                IsAntialias = true
            };
            string outputLabel = $"Salida: {OutputWidth}×{OutputHeight}px";
            canvas.DrawText(outputLabel, drawX, drawY + outputH + 16, outputLabelPaint);
        }
        
        PreviewWidth = preview.Width;
        PreviewHeight = preview.Height;
        PreviewSource = SKBitmapToBitmapSource(preview);
        OverlayChanged?.Invoke();
    }
    
    private void ApplyResize()
    {
        if (_workingCopy is null) return;
        // If the size is unchanged, the image is not resampled again, which avoids a needless
        // quality loss.
        if (_workingCopy.Width == OutputWidth && _workingCopy.Height == OutputHeight) return;
        
        using var resized = _workingCopy.Resize(new SKImageInfo(OutputWidth, OutputHeight), SKFilterQuality.High);
        if (resized is null) return;
        
        _workingCopy.Dispose();
        // The resized bitmap is copied because the using declaration disposes the original at the
        // end of the method.
        _workingCopy = resized.Copy();
        RenderWorkingCopy();
    }

    private void RenderCropPreview()
    {
        if (_workingCopy is null || CropRect.IsFull) return;
        var cr = CropRect;
        // This mirrors ApplyCrop's pixel conversion and clamping, but draws into a temporary
        // bitmap and leaves the working copy untouched.
        int cropX = (int)(_workingCopy.Width * cr.X);
        int cropY = (int)(_workingCopy.Height * cr.Y);
        int cropW = (int)(_workingCopy.Width * cr.W);
        int cropH = (int)(_workingCopy.Height * cr.H);
        
        cropX = Math.Max(0, cropX);
        cropY = Math.Max(0, cropY);
        cropW = Math.Min(_workingCopy.Width - cropX, cropW);
        cropH = Math.Min(_workingCopy.Height - cropY, cropH);
        if (cropW <= 0 || cropH <= 0) return;

        using var cropped = new SKBitmap(cropW, cropH);
        using var canvas = new SKCanvas(cropped);
        canvas.Clear(SKColors.Transparent);
        canvas.DrawBitmap(_workingCopy, -cropX, -cropY);

        // Rotar
        int srcW, srcH;
        if (_rotation == 90 || _rotation == 270) { srcW = cropped.Height; srcH = cropped.Width; }
        else { srcW = cropped.Width; srcH = cropped.Height; }
        using var rotated = new SKBitmap(srcW, srcH);
        using var rCanvas = new SKCanvas(rotated);
        rCanvas.Clear(SKColors.Transparent);
        rCanvas.Translate(srcW / 2f, srcH / 2f);
        rCanvas.RotateDegrees(_rotation);
        rCanvas.DrawBitmap(cropped, -cropped.Width / 2f, -cropped.Height / 2f);

        // Escalar preview
        const int MAX_PREVIEW_W = 600;
        const int MAX_PREVIEW_H = 500;
        float scale = Math.Min((float)MAX_PREVIEW_W / rotated.Width, (float)MAX_PREVIEW_H / rotated.Height);
        SKBitmap bitmap;
        if (scale < 1f)
        {
            int pw = (int)(rotated.Width * scale);
            int ph = (int)(rotated.Height * scale);
            bitmap = rotated.Resize(new SKImageInfo(pw, ph), SKFilterQuality.High) ?? rotated.Copy();
        }
        else
        {
            bitmap = rotated.Copy();
        }

        PreviewWidth = bitmap.Width;
        PreviewHeight = bitmap.Height;
        PreviewSource = SKBitmapToBitmapSource(bitmap);
        bitmap.Dispose();
        if (scale < 1f) rotated.Dispose();
        OverlayChanged?.Invoke();
    }
    private void ApplyCrop()
    {
        if (_workingCopy is null || CropRect.IsFull) return;
        // The rect is drawn over the preview turned clockwise by _rotation, so it is turned back
        // by the same quarter turn before it is cut from the unrotated working copy.
        var r = CropRect;
        var cr = _rotation switch
        {
            90 => new CropRect(r.Y, 1 - r.X - r.W, r.H, r.W),
            180 => new CropRect(1 - r.X - r.W, 1 - r.Y - r.H, r.W, r.H),
            270 => new CropRect(1 - r.Y - r.H, r.X, r.H, r.W),
            _ => r
        };
        // The normalised rect becomes pixels with truncation. For example, 1000 px wide with
        // X=0.05 and W=0.90 gives cropX=50 and cropW=900. Width and height are then cut so the
        // region stays inside the bitmap.
        int cropX = (int)(_workingCopy.Width * cr.X);
        int cropY = (int)(_workingCopy.Height * cr.Y);
        int cropW = (int)(_workingCopy.Width * cr.W);
        int cropH = (int)(_workingCopy.Height * cr.H);
        
        cropX = Math.Max(0, cropX);
        cropY = Math.Max(0, cropY);
        cropW = Math.Min(_workingCopy.Width - cropX, cropW);
        cropH = Math.Min(_workingCopy.Height - cropY, cropH);
        if (cropW <= 0 || cropH <= 0) return;

        var cropped = new SKBitmap(cropW, cropH);
        using var canvas = new SKCanvas(cropped);
        canvas.Clear(SKColors.Transparent);
        canvas.DrawBitmap(_workingCopy, -cropX, -cropY);
        
        _workingCopy?.Dispose();
        // The working copy is replaced by the cropped bitmap, which this class now owns and
        // disposes later.
        _workingCopy = cropped;
        
        // Width is set before height. With the lock on, the width setter already derives a height
        // from the cropped copy's ratio, and the explicit height assignment then overrides it.
        OutputWidth = _workingCopy.Width;
        OutputHeight = _workingCopy.Height;
        
        // The rect is reset to full after cutting. IsFull makes any later ApplyCrop return early,
        // so the same crop is never applied twice.
        CropRect = CropRect.Full;
        RenderWorkingCopy();
    }
    internal static BitmapSource SKBitmapToBitmapSource(SKBitmap bitmap)
    {
        using var skImage = SKImage.FromBitmap(bitmap);
        // PNG keeps the alpha, so the transparent areas left by rotation stay transparent in the
        // preview.
        using var data = skImage.Encode(SKEncodedImageFormat.Png, 100);
        using var ms = new MemoryStream(data.ToArray());
        var source = new BitmapImage();
        source.BeginInit();
        // OnLoad decodes everything during EndInit, so the MemoryStream can be disposed right
        // after. Freeze makes the image read-only and usable from other threads.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.StreamSource = ms;
        source.EndInit();
        source.Freeze();
        return source;
    }

    // ─── Lógica de arrastre ───────────────────────────────────────────────────
    
    /// <summary>Inicia el arrastre de un handle.</summary>
    public void StartDrag(HandleType handle, Point pos)
    {
        if (handle == HandleType.None) return;
        
        // Resize mode is checked first. If both modes are on, a drag changes the output size and
        // not the crop rect.
        if (IsResizeMode)
        {
            _activeHandle = handle;
            // The start point is stored relative to the image offset inside the canvas, the same
            // reference Drag uses.
            _dragStart = new Point(pos.X - RenderOffsetX, pos.Y - RenderOffsetY);
            _dragStartWidth = OutputWidth;
            _dragStartHeight = OutputHeight;
            _isDragging = true;
            OnPropertyChanged(nameof(IsDragging));
        }
        else if (IsCropMode)
        {
            _activeHandle = handle;
            _dragStart = new Point(pos.X - RenderOffsetX, pos.Y - RenderOffsetY);
            _dragStartRect = _cropRect;
            _isDragging = true;
            OnPropertyChanged(nameof(IsDragging));
        }
    }

    /// <summary>Continúa el arrastre. <paramref name="pos"/> es posición del ratón en canvas.</summary>
    public void Drag(Point pos)
    {
        if (!_isDragging) return;
        double mx = pos.X - RenderOffsetX;
        double my = pos.Y - RenderOffsetY;
        double mxClamped = Math.Clamp(mx, 0, RenderWidth);
        double myClamped = Math.Clamp(my, 0, RenderHeight);
        // Deltas are relative to the drag start and divided by the displayed image size, so the
        // same mouse move gives the same fraction at any zoom. A pointer outside the image is
        // clamped to its edge first.
        double dx = (mxClamped - _dragStart.X) / RenderWidth;
        double dy = (myClamped - _dragStart.Y) / RenderHeight;
        
        if (IsResizeMode)
        {
            int deltaW = (int)(dx * _dragStartWidth);
            int deltaH = (int)(dy * _dragStartHeight);
            
            int newW = Math.Clamp(_dragStartWidth + deltaW, 50, 5000);
            int newH = Math.Clamp(_dragStartHeight + deltaH, 50, 5000);
            
            // The aspect ratio comes from the working copy, so after a crop that changed
            // proportions, resizing by drag follows the cropped proportions.
            double ratio = (double)_workingCopy!.Width / _workingCopy.Height;
            // The axis that moved more drives the size, and the other side is derived from it. For
            // a 4:3 image, dragging to newW=800 gives newH=600.
            if (Math.Abs(dx) > Math.Abs(dy))
            {
                newH = (int)(newW / ratio);
            }
            else
            {
                newW = (int)(newH * ratio);
            }
            
            // Both sides are clamped to 50..5000 again after the ratio step. With LockAspectRatio
            // on, each setter also rewrites the other side from the working copy's ratio, so the
            // last assignment wins.
            OutputWidth = Math.Clamp(newW, 50, 5000);
            OutputHeight = Math.Clamp(newH, 50, 5000);
            
            if (_isDragging)
                RenderResizedPreview();
        }
        else
        {
            double x = _dragStartRect.X;
            double y = _dragStartRect.Y;
            double w = _dragStartRect.W;
            double h = _dragStartRect.H;

            switch (_activeHandle)
            {
                case HandleType.TopLeft:
                    x += dx; y += dy; w -= dx; h -= dy;
                    break;
                case HandleType.TopRight:
                    y += dy; w += dx; h -= dy;
                    break;
                case HandleType.BottomLeft:
                    x += dx; w -= dx; h += dy;
                    break;
                case HandleType.BottomRight:
                    w += dx; h += dy;
                    break;
                case HandleType.Top:
                    y += dy; h -= dy;
                    break;
                case HandleType.Bottom:
                    h += dy;
                    break;
                case HandleType.Left:
                    x += dx; w -= dx;
                    break;
                case HandleType.Right:
                    w += dx;
                    break;
                case HandleType.Inside:
                    x += dx; y += dy;
                    break;
            }

            // Asegurar tamaño mínimo (5% del original)
            const double MIN_SIZE = 0.05f;
            
            // Si la caja es demasiado pequeña, invertir el lado
            if (w < MIN_SIZE)
            {
                x += w;
                w = -w;
            }
            if (h < MIN_SIZE)
            {
                y += h;
                h = -h;
            }
            
            // The box is never larger than the image, so [0, 1-max(w, MIN_SIZE)] is a valid range.
            // x is clamped before w, so the box origin first stays inside it and leaves at least
            // MIN_SIZE to the right edge. The width is then limited to what is left to that edge, so
            // x+w never exceeds 1.
            w = Math.Min(w, 1.0);
            h = Math.Min(h, 1.0);
            x = Math.Clamp(x, 0, 1.0 - Math.Max(w, MIN_SIZE)); // Mantener dentro del área visible
            y = Math.Clamp(y, 0, 1.0 - Math.Max(h, MIN_SIZE));
            
            // Recalcular con mínimo
            w = Math.Clamp(w, MIN_SIZE, 1.0 - x);
            h = Math.Clamp(h, MIN_SIZE, 1.0 - y);

            CropRect = new CropRect((float)x, (float)y, (float)w, (float)h);
        }
    }

    /// <summary>Fin del arrastre.</summary>
    public void EndDrag()
    {
        _isDragging = false;
        _activeHandle = HandleType.None;
        OnPropertyChanged(nameof(IsDragging));
        if (IsResizeMode)
            RenderResizedPreview();
    }

    // ─── Comandos ─────────────────────────────────────────────────────────────
    private void Rotate()
    {
        // The rotation cycles 0, 90, 180, 270. It only affects the preview and is never baked into
        // the working copy. Callers get it through ResultRotation.
        _rotation = (_rotation + 90) % 360;
        RenderWorkingCopy();
    }

    private void Reset()
    {
        _rotation = 0;
        _workingCopy?.Dispose();
        // Reset drops all crops and resizes by copying the untouched original again.
        _workingCopy = _originalBitmap!.Copy();
        CropRect = CropRect.Full;
        OutputWidth = _workingCopy.Width;
        OutputHeight = _workingCopy.Height;
        RenderWorkingCopy();
    }

    /// <summary>
    /// Pending edits are committed before the result is taken, so confirming while a mode is still
    /// open keeps what the preview shows.
    /// </summary>
    private void Apply()
    {
        // ApplyCrop resets the output size to the cropped size, so the size asked for in resize
        // mode is kept aside and restored before ApplyResize.
        var (width, height) = (_outputWidth, _outputHeight);
        if (IsCropMode)
            ApplyCrop();
        if (IsResizeMode)
        {
            (_outputWidth, _outputHeight) = (width, height);
            ApplyResize();
        }
        // A copy is returned, so the result does not depend on the working copy's lifetime.
        ProcessedResult = _workingCopy!.Copy();
        RequestClose?.Invoke(true);
    }

    private void SwapDimensions()
    {
        // The backing fields are swapped directly, because with the lock on each setter would
        // rewrite the other side from the ratio.
        (_outputWidth, _outputHeight) = (_outputHeight, _outputWidth);
        OnPropertyChanged(nameof(OutputWidth));
        OnPropertyChanged(nameof(OutputHeight));
    }

    /// <summary>
    /// The expected format is "width,height", for example "1920,1080". Any other shape or
    /// non-integer text is ignored. Setting height after width overrides the height derived under
    /// the lock.
    /// </summary>
    private void SetSize(string? param)
    {
        if (param == null) return;
        var parts = param.Split(',');
        if (parts.Length == 2 && 
            int.TryParse(parts[0], out int w) && 
            int.TryParse(parts[1], out int h))
        {
            OutputWidth = w;
            OutputHeight = h;
        }
    }

    /// <summary>
    /// Releases the original and working bitmaps when the editor closes. ProcessedResult is a
    /// separate copy and stays with the caller.
    /// </summary>
    public void Dispose()
    {
        _originalBitmap?.Dispose();
        _workingCopy?.Dispose();
        _originalBitmap = _workingCopy = null;
    }
}
