using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using CollageToPDF.Core.Services;
using CollageToPDF.UI.Models;
using CollageToPDF.UI.ViewModels;
using CollageToPDF.UI.Views;
using SkiaSharp;

namespace CollageToPDF.UI;

/// <summary>
/// Pantalla principal: lista de imágenes, ajustes del collage, vista previa y las ventanas de
/// impresión, reportes, licencia y edición.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel = new();
    private readonly PrintTrackerDb _printTrackerDb = new();
    private readonly PrinterDatabase _printerDatabase = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _viewModel;
        // The view model owns PreviewBitmap and disposes the old one on change, so it is turned
        // into a frozen BitmapSource at once.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.PreviewBitmap))
                PreviewImage.Source = _viewModel.PreviewBitmap is { } bitmap ? CropViewModel.SKBitmapToBitmapSource(bitmap) : null;
        };
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
            _viewModel.AddImagePaths(paths);
    }

    /// <summary>
    /// Renders the pages as they will print, prices them in the estimate window and hands the
    /// print itself to DirectPrintCommand. The page bitmaps live as long as the window.
    /// </summary>
    private void Print_Click(object sender, RoutedEventArgs e)
    {
        var imagePaths = _viewModel.Images.Select(i => i.FilePath).ToList();
        var config = _viewModel.CurrentConfig;
        string? gridOption = _viewModel.SelectedGridOverride == "Auto" ? null : _viewModel.SelectedGridOverride;
        var layout = GridService.CalculateGrid(imagePaths.Count, null, gridOption, config);
        var pageBitmaps = MainViewModel.RenderAllPagesForPrint(imagePaths, config, layout);
        try
        {
            var estimate = new InkEstimationViewModel(
                pageBitmaps,
                () => _viewModel.DirectPrintCommand.Execute(null),
                _printTrackerDb,
                _printerDatabase,
                _viewModel.IsColorPrint,
                new LicenseStore(),
                "Carta (215.9×279.4 mm)",
                config.PageWidthMm,
                config.PageHeightMm,
                _viewModel.SelectedPrinter);
            new InkEstimationWindow(estimate) { Owner = this }.ShowDialog();
        }
        finally
        {
            foreach (var page in pageBitmaps)
                page.Dispose();
        }
    }

    private void Reports_Click(object sender, RoutedEventArgs e)
    {
        new PrintReportsWindow(new PrintReportsViewModel(_printTrackerDb)) { Owner = this }.ShowDialog();
    }

    private void License_Click(object sender, RoutedEventArgs e)
    {
        ((App)Application.Current).ShowLicenseDialog();
    }

    /// <summary>
    /// Opens the image editor; on Apply the edited image, turned by the chosen rotation, is saved
    /// as PNG in a temporary folder and takes the original's place in the list.
    /// </summary>
    private void ImageList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (ImageList.SelectedItem is not ImageItem item) return;

        var cropViewModel = new CropViewModel(item.FilePath);
        if (new CropWindow(cropViewModel) { Owner = this }.ShowDialog() != true || cropViewModel.ProcessedResult is null)
            return;

        using var edited = cropViewModel.ProcessedResult;
        using var rotated = Rotate(edited, cropViewModel.ResultRotation);
        var folder = Path.Combine(Path.GetTempPath(), "CollageToPDF", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileNameWithoutExtension(item.FilePath) + ".png");
        using (var image = SKImage.FromBitmap(rotated))
        using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
            File.WriteAllBytes(path, data.ToArray());

        _viewModel.Images[_viewModel.Images.IndexOf(item)] = new ImageItem(path);
        _viewModel.ComputePreview();
    }

    /// <summary>Turns the bitmap by a quarter-turn multiple about its centre.</summary>
    private static SKBitmap Rotate(SKBitmap source, int degrees)
    {
        bool swap = degrees == 90 || degrees == 270;
        var rotated = new SKBitmap(swap ? source.Height : source.Width, swap ? source.Width : source.Height);
        using var canvas = new SKCanvas(rotated);
        canvas.Clear(SKColors.Transparent);
        canvas.Translate(rotated.Width / 2f, rotated.Height / 2f);
        canvas.RotateDegrees(degrees);
        canvas.DrawBitmap(source, -source.Width / 2f, -source.Height / 2f);
        return rotated;
    }
}
