/*
 * Builds a multi-page PDF with one image per grid cell, filled row by row and page by page until
 * the list runs out. Each image is loaded through ImageService, scaled to GridLayout's cell size
 * at the given dpi and embedded as PNG with FitArea. Gaps between cells are extra fixed-size table
 * columns and rows, so each row has 2*Cols-1 cells.
 */
using CollageToPDF.Core.Models;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;

namespace CollageToPDF.Core.Services;

/// <summary>
/// Generacion de PDF una imagen por celda usando QuestPDF.
/// QuestPDF.Image NO acepta SKBitmap directo — se convierte a PNG bytes.
/// </summary>
public static class PdfService
{
    static PdfService()
    {
        // Runs once before the first GeneratePdf call, so the QuestPDF license setting is in place
        // before any document is built.
        QuestPDF.Settings.License = LicenseType.Community;
    }

    public static void GeneratePdf(
        List<string> imagePaths,
        GridLayout layout,
        PageConfig config,
        string outputPath,
        float dpi = 150f)
    {
        int capacity = layout.Capacity;

        Document.Create(container =>
        {
            // Example: 7 images in a 2x2 grid give ceil(7/4)=2 pages, the second holding 3 images
            // and one blank cell; an empty list still yields one page of blank cells.
            int totalPages = (int)Math.Ceiling((double)imagePaths.Count / capacity);
            if (totalPages == 0) totalPages = 1;

            for (int pageIdx = 0; pageIdx < totalPages; pageIdx++)
            {
                int startIdx = pageIdx * capacity;

                container.Page(page =>
                {
                    page.Size(config.PageWidthMm, config.PageHeightMm, Unit.Millimetre);
                    page.Margin(config.MarginMm, Unit.Millimetre);

                    page.Content().Table(table =>
                    {
                        table.ColumnsDefinition(def =>
                        {
                            // For Cols=3 this defines relative, spacer, relative, spacer,
                            // relative; the relative columns share equally the width left after
                            // the fixed spacers.
                            for (int c = 0; c < layout.Cols; c++)
                            {
                                def.RelativeColumn();
                                if (c < layout.Cols - 1)
                                    def.ConstantColumn(config.SpacingMm, Unit.Millimetre);
                            }
                        });

                        for (int r = 0; r < layout.Rows; r++)
                        {
                            for (int c = 0; c < layout.Cols; c++)
                            {
                                // Row-major index: on the second page of a 2x2 grid, r=1 and c=0
                                // give 4+2+0=6.
                                int idx = startIdx + r * layout.Cols + c;

                                if (idx < imagePaths.Count)
                                {
                                    var pngBytes = LoadImageBytes(imagePaths[idx], layout, config, dpi);
                                    table.Cell()
                                        .Image(pngBytes)
                                        .FitArea();
                                }
                                else
                                {
                                    // Cells fill the table in order, so a blank cell is still
                                    // needed to keep later cells in their columns.
                                    table.Cell().Height(1, Unit.Millimetre);
                                }

                                // Fills the spacer column that follows every image column except
                                // the last.
                                if (c < layout.Cols - 1)
                                    table.Cell().Height(1, Unit.Millimetre);
                            }

                            // A full spacer row of 2*Cols-1 cells at SpacingMm height separates
                            // image rows; none follows the last row.
                            if (r < layout.Rows - 1)
                            {
                                for (int c = 0; c < layout.Cols; c++)
                                {
                                    table.Cell().Height(config.SpacingMm, Unit.Millimetre);
                                    if (c < layout.Cols - 1)
                                        table.Cell().Height(config.SpacingMm, Unit.Millimetre);
                                }
                            }
                        }
                    });
                });
            }
        }).GeneratePdf(outputPath);
    }

    private static byte[] LoadImageBytes(string imagePath, GridLayout layout, PageConfig config, float dpi)
    {
        using var bitmap = ImageService.LoadImage(imagePath);
        // When ImageService.LoadImage returns null, a 1x1 white PNG is used so the cell still gets
        // an image and the layout stays intact.
        if (bitmap is null)
        {
            using var placeholder = new SKBitmap(1, 1);
            using var canvas = new SKCanvas(placeholder);
            canvas.Clear(SKColors.White);
            return EncodePng(placeholder);
        }

        // Scaling is based on the cell's millimetre size and dpi, so the embedded bitmap matches
        // the printed cell rather than the source resolution.
        using var scaled = ImageService.ScaleToCell(bitmap, layout.CellWidth, layout.CellHeight, dpi);
        return EncodePng(scaled);
    }

    private static byte[] EncodePng(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, quality: 100);
        // ToArray copies the encoded bytes out before the SKData and SKImage are disposed at
        // method exit.
        return data.ToArray();
    }
}
