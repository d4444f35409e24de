/*
 * Tests the collage layout, the PDF writer and the cell scaling. GridService.CalculateGrid turns
 * an image count and an optional "columns×rows" text into rows, columns and a cell size for a
 * PageConfig. The PDF tests pass that layout and the image paths to PdfService.GeneratePdf, then
 * count the pages in the written file. The ImageService tests check that ScaleToCell returns a
 * bitmap of the cell's pixel size with the image centred in it.
 */
using System.Text.RegularExpressions;
using CollageToPDF.Core.Models;
using CollageToPDF.Core.Services;
using SkiaSharp;

namespace CollageToPDF.Core.Tests;

public class GridServiceTests
{
    private static readonly PageConfig Page = new();

    /// <summary>
    /// The expected values take rows from the square root of the count, rounded up, and enough
    /// columns to hold it: 7 images give 3 rows, and 7 / 3 rounds up to 3 columns. A page holds at
    /// most 20 cells, so 50 images give the same 5 × 4 grid as 20, and 0 images still give 1 × 1.
    /// </summary>
    [Theory]
    [InlineData(1, 1, 1)]
    [InlineData(4, 2, 2)]
    [InlineData(7, 3, 3)]
    [InlineData(20, 5, 4)]
    [InlineData(50, 5, 4)]
    [InlineData(0, 1, 1)]
    public void Auto_TakesRowsFromTheSquareRoot_AndKeepsTwentyAPage(int images, int rows, int cols)
    {
        var layout = GridService.CalculateGrid(images, null, null, Page);

        Assert.Equal((rows, cols), (layout.Rows, layout.Cols));
    }

    [Fact]
    public void FixedOption_IsColumnsByRows()
    {
        // The first number is the column count: "3×4" gives 3 columns and 4 rows, whatever the
        // image count.
        var layout = GridService.CalculateGrid(2, null, "3×4", Page);

        Assert.Equal((4, 3), (layout.Rows, layout.Cols));
        // The expected width is the default page's 195.9 less 6, shared by the 3 columns, compared
        // to 3 decimal places.
        Assert.Equal((195.9f - 6f) / 3f, layout.CellWidth, 3);
    }

    /// <summary>
    /// A letter x instead of the multiplication sign, a zero count and the word Auto all fall back
    /// to the automatic grid, so 7 images give 3 × 3.
    /// </summary>
    [Theory]
    [InlineData("3x4")]
    [InlineData("0×2")]
    [InlineData("Auto")]
    public void TextThatIsNoOption_IsReadAsAuto(string option)
    {
        var layout = GridService.CalculateGrid(7, null, option, Page);

        Assert.Equal((3, 3), (layout.Rows, layout.Cols));
    }
}

public class PdfServiceTests
{
    /// <summary>
    /// Reads the file as Latin1 so that each byte becomes one character; the \b keeps "/Pages" from
    /// matching, so only page objects are counted.
    /// </summary>
    private static int CountPages(string pdfPath) =>
        Regex.Matches(File.ReadAllText(pdfPath, System.Text.Encoding.Latin1), @"/Type\s*/Page\b").Count;

    [Fact]
    public void SevenImagesAtCapacitySix_GiveTwoPages()
    {
        var folder = TestFiles.NewFolder();
        using var red = TestFiles.Solid(40, 30, SKColors.Red);
        var paths = Enumerable.Range(0, 7).Select(i => TestFiles.SavePng(folder, $"img{i}.png", red)).ToList();
        var config = new PageConfig();
        // "3×2" gives 6 cells, so the seventh image starts a second page.
        var layout = GridService.CalculateGrid(paths.Count, null, "3×2", config);
        var output = Path.Combine(folder, "collage.pdf");

        PdfService.GeneratePdf(paths, layout, config, output);

        Assert.Equal(2, CountPages(output));
    }

    [Fact]
    public void UnreadableImage_StillGivesItsPage()
    {
        var folder = TestFiles.NewFolder();
        var broken = Path.Combine(folder, "broken.png");
        File.WriteAllText(broken, "not an image");
        var config = new PageConfig();
        var output = Path.Combine(folder, "collage.pdf");

        PdfService.GeneratePdf([broken], GridService.CalculateGrid(1, null, null, config), config, output);

        // LoadImage returns null for this file, yet the PDF still gets a page for it.
        Assert.Null(ImageService.LoadImage(broken));
        Assert.Equal(1, CountPages(output));
    }
}

public class ImageServiceTests
{
    [Fact]
    public void ScaleToCell_IsTheCellSizeInPixels()
    {
        using var source = TestFiles.Solid(10, 10, SKColors.Blue);

        // 50.8 mm is 2 inches, or 200 px at 100 dpi, and 25.4 mm is 100 px, whatever the source
        // size.
        using var cell = ImageService.ScaleToCell(source, 50.8f, 25.4f, 100f);

        Assert.Equal((200, 100), (cell.Width, cell.Height));
    }

    [Fact]
    public void ScaleToCell_CentresAWideImageInATallCell()
    {
        using var source = TestFiles.Solid(200, 100, SKColors.Red);

        // 25.4 x 50.8 mm at 100 dpi is a 100 x 200 px cell; the image fits as 100 x 50, at y 75.
        using var cell = ImageService.ScaleToCell(source, 25.4f, 50.8f, 100f);

        Assert.Equal(SKColors.Red, cell.GetPixel(50, 100));
        // The 100 × 50 image fills rows 75 to 124, so rows 70 and 130 keep a transparent pixel.
        Assert.Equal(0, cell.GetPixel(50, 70).Alpha);
        Assert.Equal(0, cell.GetPixel(50, 130).Alpha);
    }
}
