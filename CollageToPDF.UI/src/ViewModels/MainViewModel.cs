/*
 * Backs the main window: it gathers image files from dropped or chosen paths, shows a one-page
 * collage preview at a time, and sends the whole collage to a PDF file or straight to a printer.
 * Changing margin, spacing, grid, colour mode or page calls ComputePreview, which copies the
 * current settings on the UI thread and renders one page on a worker thread. Each new call cancels
 * the previous render through _previewCts, so only the newest result is shown. The Images
 * collection drives HasImages through its CollectionChanged handler, and HasImages plus
 * IsGenerating decide which commands can run. GeneratePdf and DirectPrint set IsGenerating for the
 * whole job and clear it in finally.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CollageToPDF.Core.Models;
using CollageToPDF.Core.Services;
using CollageToPDF.UI.Models;
using SkiaSharp;

namespace CollageToPDF.UI.ViewModels;

/// <summary>
/// ViewModel principal — conecta UI con Core mediante RelayCommand y propiedades observables.
/// </summary>
public class MainViewModel : INotifyPropertyChanged
{
    // ── Campos privados ──────────────────────────────────────────────────
    private string _selectedGridOverride = "Auto";
    /// <summary>
    /// Starts at the lower bound of the 5–20 range that MarginMm enforces; CurrentConfig reads it
    /// directly.
    /// </summary>
    private int _marginMm = 5;
    private int _spacingMm = 2;
    /// <summary>
    /// True while a PDF or print job runs; every command's can-execute predicate reads it through
    /// IsGenerating or CanGenerate/CanPrint.
    /// </summary>
    private bool _isGenerating;
    private string _statusMessage = "Listo";
    /// <summary>
    /// Owned by this view model: the PreviewBitmap setter disposes it when a different bitmap or
    /// null replaces it.
    /// </summary>
    private SKBitmap? _previewBitmap;
    private bool _hasImages;
    private int _totalPages;
    private string _selectedPrinter = "";
    private bool _isColorPrint = true;
    private bool _printerSupportsColor = true;
    private int _copies = 1;
    /// <summary>
    /// Zero-based page index. ComputePreview reads it on a worker thread, and ComputePreview and
    /// ClearImages write it directly, skipping the CurrentPage setter and its clamp.
    /// </summary>
    private int _currentPage;
    /// <summary>
    /// Source for the most recent preview render; ComputePreview and ClearImages cancel it so an
    /// older render cannot replace newer state.
    /// </summary>
    private CancellationTokenSource? _previewCts;

    // ── INotifyPropertyChanged ───────────────────────────────────────────
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// CallerMemberName fills in the calling property's name, so setters call this with no
    /// argument.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    // ── Propiedades ──────────────────────────────────────────────────────

    public ObservableCollection<ImageItem> Images { get; } = [];

    /// <summary>
    /// "Auto" becomes a null grid option before GridService.CalculateGrid is called; every other
    /// entry is passed through as this exact string.
    /// </summary>
    public List<string> GridOptions { get; } = ["Auto", "2×2", "2×3", "3×2", "3×3", "3×4", "4×3", "4×4", "4×5", "5×4"];

    public string SelectedGridOverride
    {
        get => _selectedGridOverride;
        set
        {
            // Returning on an equal value avoids a preview render when a binding writes back the
            // same selection.
            if (_selectedGridOverride == value) return;
            _selectedGridOverride = value;
            OnPropertyChanged();
            ComputePreview();
        }
    }

    public int MarginMm
    {
        get => _marginMm;
        set
        {
            // The value is clamped before the equality check: setting 30 stores 20, setting 2
            // stores 5, and a clamped value equal to the current one changes nothing.
            value = Math.Clamp(value, 5, 20);
            if (_marginMm == value) return;
            _marginMm = value;
            OnPropertyChanged();
            ComputePreview();
        }
    }

    public int SpacingMm
    {
        get => _spacingMm;
        set
        {
            // Same pattern as MarginMm with a 0–10 mm range, so zero spacing is allowed.
            value = Math.Clamp(value, 0, 10);
            if (_spacingMm == value) return;
            _spacingMm = value;
            OnPropertyChanged();
            ComputePreview();
        }
    }

    /// <summary>Configuración de página actual derivada de MarginMm y SpacingMm.</summary>
    public PageConfig CurrentConfig => new(
        PageWidthMm: 215.9f,
        PageHeightMm: 279.4f,
        MarginMm: _marginMm,
        SpacingMm: _spacingMm);

    public bool IsGenerating
    {
        get => _isGenerating;
        set
        {
            if (_isGenerating == value) return;
            _isGenerating = value;
            OnPropertyChanged();
            // CanGenerate and CanPrint are computed from this flag, so their bindings must be told
            // separately; InvalidateRequerySuggested asks WPF to re-check the command buttons.
            OnPropertyChanged(nameof(CanGenerate));
            OnPropertyChanged(nameof(CanPrint));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool HasImages
    {
        get => _hasImages;
        // Set only by the CollectionChanged handler in the constructor, so it follows every Add,
        // Remove and Clear on Images.
        private set
        {
            if (_hasImages == value) return;
            _hasImages = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasNoImages));
            OnPropertyChanged(nameof(CanGenerate));
            OnPropertyChanged(nameof(CanPrint));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    public bool HasNoImages => !HasImages;

    public bool CanGenerate => HasImages && !IsGenerating;

    public bool CanPrint => HasImages && !IsGenerating;

    public int TotalPages
    {
        get => _totalPages;
        private set
        {
            if (_totalPages == value) return;
            _totalPages = value;
            OnPropertyChanged();
        }
    }

    public List<string> AvailablePrinters { get; } = [];

    public string SelectedPrinter
    {
        get => _selectedPrinter;
        set
        {
            if (_selectedPrinter == value) return;
            _selectedPrinter = value;
            OnPropertyChanged();

            // An empty name means no printer is installed, so the capability check is skipped.
            if (string.IsNullOrEmpty(value)) return;

            try
            {
                // The PrintDocument is used only to read the named printer's settings and is
                // disposed right away.
                using var printDoc = new PrintDocument();
                printDoc.PrinterSettings.PrinterName = value;
                PrinterSupportsColor = printDoc.PrinterSettings.SupportsColor;
                // Forcing colour off goes through the IsColorPrint setter, which re-renders the
                // preview in grayscale.
                if (!PrinterSupportsColor) IsColorPrint = false;
            }
            catch
            {
                // If the printer cannot be queried, colour is assumed so the colour option is not
                // disabled.
                PrinterSupportsColor = true;
            }
        }
    }

    public bool IsColorPrint
    {
        get => _isColorPrint;
        set
        {
            if (_isColorPrint == value) return;
            _isColorPrint = value;
            OnPropertyChanged();
            ComputePreview();
        }
    }

    public bool PrinterSupportsColor
    {
        get => _printerSupportsColor;
        private set
        {
            if (_printerSupportsColor == value) return;
            _printerSupportsColor = value;
            OnPropertyChanged();
        }
    }

    public int Copies
    {
        get => _copies;
        set
        {
            // Limited to 1–99; DirectPrint later casts it to short for PrinterSettings.Copies.
            value = Math.Clamp(value, 1, 99);
            if (_copies == value) return;
            _copies = value;
            OnPropertyChanged();
        }
    }

    public int CurrentPage
    {
        get => _currentPage;
        set
        {
            // The upper bound follows TotalPages: with 3 pages, setting 5 stores 2; with 0 pages,
            // any value stores 0.
            value = Math.Clamp(value, 0, Math.Max(0, TotalPages - 1));
            if (_currentPage == value) return;
            _currentPage = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasPreviousPage));
            OnPropertyChanged(nameof(HasNextPage));
            OnPropertyChanged(nameof(PageNavigationText));
            OnPropertyChanged(nameof(PageInfo));
            // A new page index needs a new render, since the preview shows one page only.
            ComputePreview();
        }
    }

    public bool HasPreviousPage => CurrentPage > 0 && HasImages;

    /// <summary>
    /// With no pages, 0 &lt; -1 is false, so the next button stays disabled.
    /// </summary>
    public bool HasNextPage => CurrentPage < TotalPages - 1 && HasImages;

    public string PageNavigationText => HasImages ? $"Página {CurrentPage + 1} de {TotalPages}" : "";

    public string PageInfo
    {
        get
        {
            if (!HasImages || TotalPages <= 0) return "";
            string? gridOption = SelectedGridOverride == "Auto" ? null : SelectedGridOverride;
            // Recomputes the grid on the UI thread each time it is read, using the same arguments
            // as ComputePreview. Example: 10 images, capacity 4, page index 2 gives start 9 and
            // end min(12, 10) = 10, so "Imágenes 9-10 de 10".
            int imagesPerPage = GridService.CalculateGrid(Images.Count, null, gridOption, CurrentConfig).Capacity;
            int start = CurrentPage * imagesPerPage + 1;
            int end = Math.Min((CurrentPage + 1) * imagesPerPage, Images.Count);
            return $"Imágenes {start}-{end} de {Images.Count}";
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            if (_statusMessage == value) return;
            _statusMessage = value;
            OnPropertyChanged();
        }
    }

    public SKBitmap? PreviewBitmap
    {
        get => _previewBitmap;
        set
        {
            if (_previewBitmap == value) return;
            // The old bitmap is disposed before the swap, so a bitmap handed to this setter
            // becomes owned here, and setting null frees the current preview.
            if (_previewBitmap is not null && _previewBitmap != value)
                _previewBitmap.Dispose();
            _previewBitmap = value;
            OnPropertyChanged();
        }
    }

    public ICommand LoadFolderCommand { get; }
    public ICommand GeneratePdfCommand { get; }
    public ICommand ClearImagesCommand { get; }
    public ICommand PreviousPageCommand { get; }
    public ICommand NextPageCommand { get; }
    public ICommand DirectPrintCommand { get; }

    public MainViewModel()
    {
        // The single place that keeps HasImages in step with the collection, including the Clear
        // calls made elsewhere.
        Images.CollectionChanged += (_, _) => HasImages = Images.Count > 0;

        LoadFolderCommand = new RelayCommand(LoadFolder, () => !IsGenerating);
        GeneratePdfCommand = new RelayCommand(GeneratePdf, () => CanGenerate);
        ClearImagesCommand = new RelayCommand(ClearImages, () => !IsGenerating);
        PreviousPageCommand = new RelayCommand(GoToPreviousPage, () => HasPreviousPage && !IsGenerating);
        NextPageCommand = new RelayCommand(GoToNextPage, () => HasNextPage && !IsGenerating);
        DirectPrintCommand = new RelayCommand(DirectPrint, () => CanPrint);

        // Detectar impresoras disponibles
        foreach (string printer in PrinterSettings.InstalledPrinters)
            AvailablePrinters.Add(printer);

        // Prefers the built-in PDF printer named here when it is installed, otherwise the first
        // installed printer, otherwise "". Assigning through the setter runs the colour-capability
        // check.
        SelectedPrinter = AvailablePrinters.Contains("Microsoft Print to PDF")
            ? "Microsoft Print to PDF"
            : AvailablePrinters.FirstOrDefault() ?? "";
    }

    // ── Carga de imágenes ────────────────────────────────────────────────

    private void LoadFolder()
    {
        // A chosen folder is handled exactly like a dropped folder, through AddImagePaths.
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Seleccionar carpeta de imágenes"
        };

        if (dialog.ShowDialog() == true)
            LoadImagesFromFolder(dialog.FolderName);
    }

    private void LoadImagesFromFolder(string folderPath)
    {
        AddImagePaths([folderPath]);
    }

    public void AddImagePaths(IEnumerable<string> paths)
    {
        // Extensions are matched case-insensitively, so "photo.JPG" is accepted.
        var supportedExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { ".jpg", ".jpeg", ".png", ".webp" };

        var collected = new List<string>();
        foreach (string path in paths)
        {
            // Folders are searched through all subfolders; plain files are kept only with a listed
            // extension; any other path is skipped without a message.
            if (Directory.Exists(path))
            {
                try
                {
                    // A folder that cannot be read sets an error status and the loop goes on with
                    // the remaining paths; a later success message overwrites that status.
                    collected.AddRange(Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
                        .Where(f => supportedExts.Contains(Path.GetExtension(f))));
                }
                catch (Exception ex)
                {
                    StatusMessage = $"Error al leer carpeta '{path}': {ex.Message}";
                }
            }
            else if (File.Exists(path) && supportedExts.Contains(Path.GetExtension(path)))
            {
                collected.Add(path);
            }
        }

        // When nothing usable is found, the images already loaded stay in place.
        if (collected.Count == 0)
        {
            StatusMessage = "No se encontraron imágenes compatibles.";
            return;
        }

        // Dejar que HasImages se actualice por la suscripción a CollectionChanged
        Images.Clear();
        // Each Add raises CollectionChanged. The old list was cleared first, so a new load
        // replaces it rather than appending. Duplicate paths are not removed: a file reached
        // through two of the given paths is added twice.
        foreach (string f in collected)
            Images.Add(new ImageItem(f));

        StatusMessage = $"{Images.Count} imágenes cargadas";
        // _currentPage is not reset here; the render clamps it. Example: on page index 5 with a
        // new set of 2 pages, page index 1 is rendered and kept.
        ComputePreview();
    }

    // ── Vista previa ─────────────────────────────────────────────────────

    public async void ComputePreview()
    {
        // Cancelling before creating the new source lets an unfinished render notice that it is
        // stale. Being async void, this method handles all of its exceptions itself.
        _previewCts?.Cancel();
        _previewCts = new CancellationTokenSource();
        var token = _previewCts.Token;

        // With no images the preview is cleared synchronously and no render is started.
        if (!HasImages)
        {
            PreviewBitmap = null;
            TotalPages = 0;
            return;
        }

        try
        {
            // Snapshot estable de los valores en el UI thread
            var images = Images.ToList();
            // Settings are copied on the UI thread so the worker uses one consistent set even if
            // the user keeps changing them.
            var config = CurrentConfig;
            string? gridOption = SelectedGridOverride == "Auto" ? null : SelectedGridOverride;

            (SKBitmap bitmap, int pages) = await Task.Run(() =>
            {
                // Cancellation is checked between steps so a stale render stops before the costly
                // drawing.
                token.ThrowIfCancellationRequested();
                var layout = GridService.CalculateGrid(images.Count, null, gridOption, config);

                token.ThrowIfCancellationRequested();
                int capacity = layout.Capacity;
                // Ceiling division: 10 images with capacity 4 gives 3 pages. A capacity of 0
                // counts as 1 page and avoids dividing by zero.
                int totalPages = capacity > 0
                    ? (int)Math.Ceiling((double)images.Count / capacity)
                    : 1;
                // Reads the live field from the worker and caps it at the last page, so a page
                // index left over from a larger set still shows a valid page.
                int pageIndex = Math.Min(_currentPage, totalPages - 1);
                var pageImages = images.Skip(pageIndex * capacity).Take(capacity).ToList();
                // At 72 dpi a 215.9 × 279.4 mm page becomes 612 × 792 px.
                var bitmap = RenderPagePreview(pageImages, config, layout, 72f);

                // IsColorPrint is read here on the worker rather than copied with the other
                // settings.
                if (!IsColorPrint)
                {
                    using var paint = new SKPaint();
                    // Each of the R, G and B output rows is 0.30·R + 0.59·G + 0.11·B and the last
                    // row keeps alpha, the same weights ConvertToGrayscale uses in integer form.
                    paint.ColorFilter = SKColorFilter.CreateColorMatrix(new float[]
                    {
                        0.30f, 0.59f, 0.11f, 0, 0,
                        0.30f, 0.59f, 0.11f, 0, 0,
                        0.30f, 0.59f, 0.11f, 0, 0,
                        0,     0,     0,     1, 0
                    });
                    // The grayscale copy is drawn into a new bitmap and the colour bitmap is
                    // disposed, so only one bitmap leaves the worker.
                    var grayBmp = new SKBitmap(bitmap.Width, bitmap.Height, isOpaque: false);
                    using var grayCanvas = new SKCanvas(grayBmp);
                    grayCanvas.DrawBitmap(bitmap, 0, 0, paint);
                    bitmap.Dispose();
                    bitmap = grayBmp;
                }

                return (bitmap, totalPages);
            }, token);

            // A newer call may have cancelled this token while rendering ran. Its result is then
            // disposed and dropped, so an older page never replaces a newer preview.
            if (token.IsCancellationRequested) { bitmap.Dispose(); return; }
            // Assigning through the setter disposes the previous preview.
            PreviewBitmap = bitmap;
            TotalPages = pages;
            // Re-clamp CurrentPage si la página actual quedó fuera de rango
            if (_currentPage >= TotalPages && TotalPages > 0)
                _currentPage = TotalPages - 1;
            else if (TotalPages == 0)
                _currentPage = 0;
            // _currentPage was written directly, so its dependent properties are raised by hand;
            // going through the CurrentPage setter would start another render.
            OnPropertyChanged(nameof(CurrentPage));
            OnPropertyChanged(nameof(HasPreviousPage));
            OnPropertyChanged(nameof(HasNextPage));
            OnPropertyChanged(nameof(PageNavigationText));
            OnPropertyChanged(nameof(PageInfo));
            // Plural only when pages is not 1: 1 gives "página", 3 gives "páginas".
            StatusMessage = $"{Images.Count} imágenes cargadas · {pages} página{(pages != 1 ? "s" : "")}";
        }
        catch (OperationCanceledException)
        {
            // Preview cancelado por recarga — no es un error
        }
        catch (Exception ex)
        {
            // Any other render failure is reported only in the status bar; the previous preview
            // stays on screen.
            StatusMessage = $"Error al generar vista previa: {ex.Message}";
        }
    }

    /// <summary>
    /// Renderiza una página de collage en un SKBitmap con márgenes y grilla.
    /// </summary>
    private static SKBitmap RenderPagePreview(
        List<ImageItem> images,
        PageConfig config,
        GridLayout layout,
        float dpi)
    {
        // Millimetres become pixels as mm × dpi / 25.4, truncated; 215.9 mm at 72 dpi is 612 px.
        int pageW = (int)(config.PageWidthMm * dpi / 25.4);
        int pageH = (int)(config.PageHeightMm * dpi / 25.4);

        var bitmap = new SKBitmap(pageW, pageH, isOpaque: false);
        using var canvas = new SKCanvas(bitmap);
        // Light gray fills the page, and the usable area is then painted white over it with a 3 px
        // shadow.
        canvas.Clear(new SKColor(232, 232, 232));

        int marginPx = (int)(config.MarginMm * dpi / 25.4);
        int usableW = (int)(config.UsableWidth * dpi / 25.4);
        int usableH = (int)(config.UsableHeight * dpi / 25.4);
        int cellW = (int)(layout.CellWidth * dpi / 25.4);
        int cellH = (int)(layout.CellHeight * dpi / 25.4);
        int spacingPx = (int)(config.SpacingMm * dpi / 25.4);

        // Sombra + fondo blanco
        using (var shadowPaint = new SKPaint { Style = SKPaintStyle.Fill, Color = new SKColor(0, 0, 0, 24) })
            canvas.DrawRect(marginPx + 3, marginPx + 3, usableW, usableH, shadowPaint);
        using (var bgPaint = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White })
            canvas.DrawRect(marginPx, marginPx, usableW, usableH, bgPaint);

        // Borde del área usable
        using (var borderPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = new SKColor(187, 187, 187),
            StrokeWidth = 1f,
            IsAntialias = true
        })
            canvas.DrawRect(marginPx, marginPx, usableW, usableH, borderPaint);

        // Cells that round to zero pixels would draw nothing, so the page frame is returned alone.
        if (cellW <= 0 || cellH <= 0) return bitmap;

        int imagesToRender = layout.Capacity;
        // Callers already pass one page's images; Take(Capacity) also caps any longer list at the
        // grid size.
        var pageImages = images.Take(imagesToRender).ToList();

        // Paint reutilizable fuera de los loops
        var cellBorderPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = new SKColor(222, 222, 222),
            StrokeWidth = 1f,
            IsAntialias = true
        };
        // Every cell, filled or empty, is painted white, so empty slots still show the grid shape.
        using var cellBgPaint = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White };

        try
        {
            for (int row = 0; row < layout.Rows; row++)
            {
                for (int col = 0; col < layout.Cols; col++)
                {
                    // Cells step by cell size plus spacing from the margin. At 72 dpi with 5 mm
                    // margin and 2 mm spacing, marginPx is 14 and spacingPx is 5, so column 1
                    // starts at 14 + cellW + 5.
                    int x = marginPx + col * (cellW + spacingPx);
                    int y = marginPx + row * (cellH + spacingPx);
                    // Row-major order: in a 3-column grid, row 1, column 2 is image index 5.
                    int idx = row * layout.Cols + col;

                    canvas.DrawRect(x, y, cellW, cellH, cellBgPaint);

                    if (idx < pageImages.Count)
                    {
                        try
                        {
                            // A null image leaves the cell blank, and any exception is swallowed,
                            // so one unreadable file does not stop the page.
                            using var img = ImageService.LoadImage(pageImages[idx].FilePath);
                            if (img != null)
                            {
                                // ScaleToCell receives the cell size in millimetres plus the dpi,
                                // not the pixel size computed above.
                                using var cell = ImageService.ScaleToCell(img, layout.CellWidth, layout.CellHeight, dpi);
                                canvas.DrawBitmap(cell, x, y);
                            }
                        }
                        catch { }

                        // Only filled cells get the gray border.
                        canvas.DrawRect(x, y, cellW, cellH, cellBorderPaint);
                    }
                }
            }

            return bitmap;
        }
        finally
        {
            // This paint is not in a using declaration, so finally disposes it on both the return
            // and the exception path.
            cellBorderPaint.Dispose();
        }
    }

    // ── Generación PDF ───────────────────────────────────────────────────

    private async void GeneratePdf()
    {
        // Repeats the command's can-execute check so a second request cannot start another job.
        if (IsGenerating || !HasImages) return;

        // The suggested file name embeds the local date and time to the second, so repeated
        // exports get different default names.
        var saveDialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Guardar PDF",
            Filter = "Archivos PDF|*.pdf",
            DefaultExt = ".pdf",
            FileName = $"Collage-{DateTime.Now:yyyyMMdd-HHmmss}.pdf"
        };

        // ShowDialog returns bool?; both false and null count as cancel.
        if (saveDialog.ShowDialog() != true)
        {
            StatusMessage = "Generación cancelada.";
            return;
        }

        // Setting this before any background work disables the commands for the whole job.
        IsGenerating = true;
        StatusMessage = "Generando PDF...";

        try
        {
            // Paths are copied on the UI thread so the worker never reads the
            // ObservableCollection.
            var imagePaths = Images.Select(i => i.FilePath).ToList();
            // Snapshot en UI thread
            var config = CurrentConfig;
            string? gridOption = SelectedGridOverride == "Auto" ? null : SelectedGridOverride;

            await Task.Run(() =>
            {
                var layout = GridService.CalculateGrid(imagePaths.Count, null, gridOption, config);
                // The PDF is rendered at 150 dpi, between the 72 dpi preview and 200 dpi printing.
                PdfService.GeneratePdf(imagePaths, layout, config, saveDialog.FileName, 150f);
            });

            StatusMessage = $"PDF generado correctamente: {saveDialog.FileName}";

            var result = MessageBox.Show(
                "PDF generado correctamente.\n¿Desea abrir el archivo?",
                "PDF Generado",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);
            if (result == MessageBoxResult.Yes)
            {
                try
                {
                    // UseShellExecute opens the PDF in whatever application Windows has associated
                    // with it.
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = saveDialog.FileName,
                        UseShellExecute = true
                    });
                }
                catch (Exception openEx)
                {
                    StatusMessage = $"No se pudo abrir el archivo: {openEx.Message}";
                }
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error: {ex.Message}";
            MessageBox.Show(
                $"Error al generar el PDF:\n{ex.Message}",
                "Error de generación",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // Runs after success, failure or a failed file open, so the commands always come back.
            IsGenerating = false;
        }
    }

    private void ClearImages()
    {
        // A preview still rendering is cancelled, so it cannot show the cleared images again.
        _previewCts?.Cancel();
        // Clear raises CollectionChanged, which sets HasImages to false and updates the dependent
        // flags.
        Images.Clear();
        PreviewBitmap = null;
        TotalPages = 0;
        // Written directly to avoid the CurrentPage setter, which would start a render of an empty
        // collection.
        _currentPage = 0;
        OnPropertyChanged(nameof(CurrentPage));
        OnPropertyChanged(nameof(HasPreviousPage));
        OnPropertyChanged(nameof(HasNextPage));
        OnPropertyChanged(nameof(PageNavigationText));
        OnPropertyChanged(nameof(PageInfo));
        StatusMessage = "Arrastre imágenes o use 'Abrir carpeta'";
    }

    private void GoToPreviousPage()
    {
        // The guard keeps the setter from clamping at page 0 needlessly.
        if (CurrentPage > 0)
            CurrentPage--;
    }

    private void GoToNextPage()
    {
        // The same guard for the last page; with 0 pages, 0 < -1 is false.
        if (CurrentPage < TotalPages - 1)
            CurrentPage++;
    }

    /// <summary>Convierte un Bitmap a escala de grises manteniendo el canal alpha.</summary>
    private static System.Drawing.Bitmap ConvertToGrayscale(System.Drawing.Bitmap source)
    {
        // Drawing into a new 32bpp ARGB bitmap gives a known byte layout of B, G, R, A per pixel,
        // whatever the source format.
        var result = new System.Drawing.Bitmap(source.Width, source.Height,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = System.Drawing.Graphics.FromImage(result))
        {
            g.DrawImage(source, 0, 0);
        }

        var rect = new System.Drawing.Rectangle(0, 0, result.Width, result.Height);
        var data = result.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);

        // At 32 bits per pixel each row is Width × 4 bytes, so the loop can step through the
        // buffer 4 bytes at a time.
        int bytes = Math.Abs(data.Stride) * result.Height;
        var pixels = new byte[bytes];
        System.Runtime.InteropServices.Marshal.Copy(data.Scan0, pixels, 0, bytes);

        for (int i = 0; i < pixels.Length; i += 4)
        {
            byte b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
            // Integer weights summing to 100: R=200, G=100, B=50 gives (6000 + 5900 + 550) / 100 =
            // 124.
            byte gray = (byte)((r * 30 + g * 59 + b * 11) / 100);
            pixels[i] = gray;
            pixels[i + 1] = gray;
            pixels[i + 2] = gray;
        }

        System.Runtime.InteropServices.Marshal.Copy(pixels, 0, data.Scan0, bytes);
        result.UnlockBits(data);
        return result;
    }

    // ── Impresión directa ────────────────────────────────────────────────

    private async void DirectPrint()
    {
        // Same re-entry guard as GeneratePdf.
        if (IsGenerating || !HasImages) return;
        IsGenerating = true;
        StatusMessage = "Enviando a impresora...";

        // Declared outside the try so the finally block releases the page bitmaps whether the
        // print succeeds or fails.
        List<System.Drawing.Bitmap> printBitmaps = [];
        try
        {
            var imagePaths = Images.Select(i => i.FilePath).ToList();
            var config = CurrentConfig;
            string? gridOption = SelectedGridOverride == "Auto" ? null : SelectedGridOverride;

            // Every page is rendered at 200 dpi on a worker thread from the copied paths and
            // settings.
            var pageBitmaps = await Task.Run(() =>
            {
                var layout = GridService.CalculateGrid(imagePaths.Count, null, gridOption, config);
                return RenderAllPagesForPrint(imagePaths, config, layout);
            });

            // Convertir SKBitmap → Drawing.Bitmap manteniendo el canal alpha
            printBitmaps = pageBitmaps.Select(skbmp =>
            {
                // Width × Height × 4 bytes are copied straight from the Skia pixels into the
                // locked bitmap, so both must share row length and channel order for colours to
                // survive.
                var bmp = new System.Drawing.Bitmap(skbmp.Width, skbmp.Height,
                    System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                var locked = bmp.LockBits(
                    new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height),
                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                    bmp.PixelFormat);
                int bytes = skbmp.Width * skbmp.Height * 4;
                var pixels = skbmp.GetPixels();
                var buffer = new byte[bytes];
                System.Runtime.InteropServices.Marshal.Copy(pixels, buffer, 0, bytes);
                System.Runtime.InteropServices.Marshal.Copy(buffer, 0, locked.Scan0, bytes);
                bmp.UnlockBits(locked);
                // Each Skia bitmap is disposed as soon as it is copied, so only one full-size copy
                // of each page is kept.
                skbmp.Dispose();
                return bmp;
            }).ToList();

            // Conversión a escala de grises si se solicitó
            if (!IsColorPrint)
            {
                for (int i = 0; i < printBitmaps.Count; i++)
                {
                    // The colour page is replaced by its grayscale copy and disposed, keeping the
                    // list's ownership intact.
                    var gray = ConvertToGrayscale(printBitmaps[i]);
                    printBitmaps[i].Dispose();
                    printBitmaps[i] = gray;
                }
            }

            using var printDoc = new PrintDocument();
            printDoc.PrinterSettings.PrinterName = SelectedPrinter;
            // Copies is already limited to 1–99, so the short cast cannot overflow.
            printDoc.PrinterSettings.Copies = (short)Copies;

            PaperSize? letterSize = null;
            // Takes the first paper whose kind is Letter or whose name contains "Letter"; if none
            // matches, the printer's default paper is kept.
            foreach (PaperSize ps in printDoc.PrinterSettings.PaperSizes)
            {
                if (ps.Kind == PaperKind.Letter || ps.PaperName.Contains("Letter"))
                {
                    letterSize = ps;
                    break;
                }
            }

            if (letterSize != null)
                printDoc.DefaultPageSettings.PaperSize = letterSize;

            // Pages are rendered portrait, so landscape is turned off.
            printDoc.DefaultPageSettings.Landscape = false;
            printDoc.DefaultPageSettings.Color = IsColorPrint;

            bool supportsColor = printDoc.PrinterSettings.SupportsColor;

            // The printer's colour support is checked again at print time; if it is mono, colour
            // is turned off and the user is told.
            if (IsColorPrint && !supportsColor)
            {
                IsColorPrint = false;
                printDoc.DefaultPageSettings.Color = false;
                Application.Current.Dispatcher.Invoke(() => OnPropertyChanged(nameof(IsColorPrint)));
                StatusMessage = $"La impresora '{SelectedPrinter}' solo admite blanco y negro";
            }

            // PrintPage runs once per page; the captured counter picks the next bitmap and
            // HasMorePages stays true until the last one is drawn.
            int pageIdx = 0;
            printDoc.PrintPage += (sender, e) =>
            {
                if (pageIdx < printBitmaps.Count)
                {
                    var bmp = printBitmaps[pageIdx];
                    // Usar PrintableArea (no MarginBounds) — el bitmap ya fue renderizado
                    // con sus márgenes
                    var pa = e.PageSettings.PrintableArea;
                    // The page image is stretched over the printable area; margins are already
                    // drawn into the bitmap, and the aspect ratio is kept only when that area has
                    // Letter proportions.
                    e.Graphics?.DrawImage(bmp, (int)pa.X, (int)pa.Y, (int)pa.Width, (int)pa.Height);
                    pageIdx++;
                    e.HasMorePages = pageIdx < printBitmaps.Count;
                }
            };

            // Print blocks the UI thread until every page has gone through the PrintPage handler.
            printDoc.Print();
            StatusMessage = $"{printBitmaps.Count} páginas enviadas a {SelectedPrinter}";
        }
        catch (InvalidPrinterException ex)
        {
            // An unknown or offline printer gets its own message, naming the selected printer.
            StatusMessage = $"Error: Impresora '{SelectedPrinter}' no disponible";
            MessageBox.Show(
                $"La impresora '{SelectedPrinter}' no está disponible.\n" +
                $"Verifique la conexión e intente nuevamente.\n\n{ex.Message}",
                "Error de impresión",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Error al imprimir: {ex.Message}";
            MessageBox.Show(
                $"Error al imprimir:\n{ex.Message}",
                "Error de impresión",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
        finally
        {
            // If rendering failed the list is still empty, so this loop only frees bitmaps that
            // were created.
            foreach (var page in printBitmaps)
                page.Dispose();
            IsGenerating = false;
        }
    }

    /// <summary>
    /// Renderiza todas las páginas del collage en bitmaps de alta resolución (200 DPI).
    /// </summary>
    internal static List<SKBitmap> RenderAllPagesForPrint(
        List<string> imagePaths,
        PageConfig config,
        GridLayout layout)
    {
        // At 200 dpi Letter becomes 1700 × 2200 px and a 5 mm margin becomes 39 px.
        const float dpi = 200f;
        int pageW = (int)(config.PageWidthMm * dpi / 25.4);
        int pageH = (int)(config.PageHeightMm * dpi / 25.4);
        int marginPx = (int)(config.MarginMm * dpi / 25.4);

        int cellW = (int)(layout.CellWidth * dpi / 25.4);
        int cellH = (int)(layout.CellHeight * dpi / 25.4);
        int spacingPx = (int)(config.SpacingMm * dpi / 25.4);

        int imagesPerPage = layout.Capacity;
        // Same page-count rule as ComputePreview: 10 images with capacity 4 gives 3 pages, and
        // capacity 0 gives 1.
        int totalPages = imagesPerPage > 0
            ? (int)Math.Ceiling((double)imagePaths.Count / imagesPerPage)
            : 1;

        var result = new List<SKBitmap>(totalPages);

        var borderPaint = new SKPaint
        {
            Style = SKPaintStyle.Stroke,
            Color = new SKColor(222, 222, 222),
            StrokeWidth = 1f,
            IsAntialias = true
        };
        using var bgPaint = new SKPaint { Style = SKPaintStyle.Fill, Color = SKColors.White };

        try
        {
            for (int pageIndex = 0; pageIndex < totalPages; pageIndex++)
            {
                // Each page bitmap is handed to the caller, which must dispose it.
                var pageBitmap = new SKBitmap(pageW, pageH, isOpaque: false);
                using var canvas = new SKCanvas(pageBitmap);

                // Fondo blanco siempre — la escala de grises se aplica en DirectPrint
                canvas.Clear(SKColors.White);
                canvas.DrawRect(0, 0, pageW, pageH, bgPaint); // fondo blanco completo

                // Page index 2 with capacity 4 skips 8 paths and takes up to 4.
                int startIndex = pageIndex * imagesPerPage;
                var pageImages = imagePaths.Skip(startIndex).Take(imagesPerPage).ToList();

                for (int row = 0; row < layout.Rows; row++)
                {
                    for (int col = 0; col < layout.Cols; col++)
                    {
                        int x = marginPx + col * (cellW + spacingPx);
                        int y = marginPx + row * (cellH + spacingPx);
                        int idx = row * layout.Cols + col;

                        // Unlike the preview, empty cells get neither fill nor border, so unused
                        // slots stay plain white.
                        if (idx < pageImages.Count)
                        {
                            try
                            {
                                // As in the preview, a null or failing image leaves its cell blank
                                // without stopping the job.
                                using var img = ImageService.LoadImage(pageImages[idx]);
                                if (img != null)
                                {
                                    using var cell = ImageService.ScaleToCell(img, layout.CellWidth, layout.CellHeight, dpi);
                                    canvas.DrawBitmap(cell, x, y);
                                }
                            }
                            catch { }

                            canvas.DrawRect(x, y, cellW, cellH, borderPaint);
                        }
                    }
                }

                result.Add(pageBitmap);
            }

            return result;
        }
        finally
        {
            // Disposed in finally because this paint is not in a using declaration.
            borderPaint.Dispose();
        }
    }
}
