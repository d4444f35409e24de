/*
 * Tests ink estimation, background removal and settings storage. InkEstimator.Calculate turns page
 * bitmaps and a PrinterProfile into per-page CMYK coverage in percent, an ink cost, prices and a
 * detected print mode. RemoveBackground is checked on a bitmap with known colours, and Settings on
 * a save followed by a load.
 */
using CollageToPDF.Core.Models;
using CollageToPDF.Core.Services;
using SkiaSharp;

namespace CollageToPDF.Core.Tests;

public class InkEstimatorTests
{
    // Each full page of one channel costs 100 / (1000 × 0.05) = 2.
    private static readonly PrinterProfile Profile = new()
    {
        Name = "Prueba",
        Cartridges = new[] { "Negro", "Cian", "Magenta", "Yellow" }
            .Select(color => new CartridgeProfile { Color = color, Yield = 1000, Cost = 100m }).ToList()
    };

    /// <summary>
    /// Pure cyan, (0, 255, 255), gives 100 on C and 0 on every other channel, one channel's
    /// full-page cost of 2, and the Color mode.
    /// </summary>
    [Fact]
    public void PageOfOneColour_CoversOnlyItsChannel()
    {
        using var cyan = TestFiles.Solid(10, 10, new SKColor(0, 255, 255));

        var result = new InkEstimator().Calculate([cyan], Profile, 0);

        var page = Assert.Single(result.Pages);
        Assert.Equal((100, 0, 0, 0), (page.CoverageC, page.CoverageM, page.CoverageY, page.CoverageK));
        Assert.Equal(2m, result.TotalInkCost);
        Assert.Equal("Color", result.DetectedMode);
    }

    /// <summary>
    /// Black gives full K coverage and the B&amp;W mode whether the colour flag is true or false,
    /// so the mode is taken from the pixels.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void BlackPage_CostsBlackInk_InBothModes(bool isColorPrint)
    {
        using var black = TestFiles.Solid(10, 10, SKColors.Black);

        var result = new InkEstimator().Calculate([black], Profile, 0, isColorPrint);

        Assert.Equal(100, result.Pages[0].CoverageK, 6);
        Assert.Equal(2m, result.TotalInkCost);
        Assert.Equal("B&W", result.DetectedMode);
    }

    [Fact]
    public void Cost_IsScaledByCorrectionAndMarkup_WithPaperInTheTotalOnly()
    {
        using var black = TestFiles.Solid(10, 10, SKColors.Black);

        // A correction of 1.5 turns the full black page's ink cost of 2 into 3. The page price is
        // 6 and the total 7, so the paper cost is added to the total and not to the page price.
        var result = new InkEstimator().Calculate([black], Profile, 100, false, 1.5, 0.5m);

        Assert.Equal(3m, result.TotalInkCost);
        Assert.Equal(6m, result.Pages[0].Price);
        Assert.Equal(7m, result.TotalPrice);
    }

    [Fact]
    public void EmptyList_GivesNoPagesAndNoCost()
    {
        // With no pages the total price stays 0, even with a paper cost set.
        var result = new InkEstimator().Calculate([], Profile, 300, paperCostPerPage: 1m);

        Assert.Empty(result.Pages);
        Assert.Equal(0m, result.TotalPrice);
    }
}

public class BackgroundRemovalServiceTests
{
    [Fact]
    public void CornersColourTurnsTransparent_AndAFarColourStays()
    {
        using var source = TestFiles.Solid(20, 20, SKColors.White);
        using (var canvas = new SKCanvas(source))
        using (var paint = new SKPaint { Color = SKColors.Red })
            canvas.DrawRect(5, 5, 10, 10, paint);

        // The red square spans 5 to 15 on a white bitmap. The corner and (19, 10) are white and
        // come back transparent, while the centre stays red.
        using var result = BackgroundRemovalService.RemoveBackground(source);

        Assert.Equal(0, result.GetPixel(0, 0).Alpha);
        Assert.Equal(0, result.GetPixel(19, 10).Alpha);
        Assert.Equal(SKColors.Red, result.GetPixel(10, 10));
    }
}

public class SettingsTests
{
    [Fact]
    public void SavedValues_LoadBack()
    {
        // Saves to the user folders that TestFiles redirects to a temporary folder when the test
        // module loads.
        new Settings { SelectedPrinterName = "Otra", MarkupPercent = 150, PaperCostPerPage = 1.25m, CorrectionFactor = 0.8 }.Save();

        var loaded = Settings.Load();

        Assert.Equal(("Otra", 150, 1.25m, 0.8), (loaded.SelectedPrinterName, loaded.MarkupPercent, loaded.PaperCostPerPage, loaded.CorrectionFactor));
    }
}
