using SkiaSharp;

namespace CollageToPDF.Core.Services;

/// <summary>
/// Carga de imagenes (JPEG, PNG, WebP) y ajuste al tamano de una celda.
/// </summary>
public static class ImageService
{
    /// <summary>
    /// Returns null for a missing or unreadable file, so callers can skip the cell.
    /// </summary>
    public static SKBitmap? LoadImage(string path)
    {
        if (!File.Exists(path)) return null;
        try
        {
            return SKBitmap.Decode(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns a new bitmap exactly the cell's size in pixels, with the image fitted inside it,
    /// centred and with its aspect ratio kept; the rest stays transparent. At 150 dpi a 63.3 mm
    /// cell is (int)(63.3 × 150 / 25.4) = 373 px.
    /// </summary>
    public static SKBitmap ScaleToCell(SKBitmap source, float cellWidthMm, float cellHeightMm, float dpi)
    {
        int cellW = Math.Max(1, (int)(cellWidthMm * dpi / 25.4));
        int cellH = Math.Max(1, (int)(cellHeightMm * dpi / 25.4));

        var result = new SKBitmap(cellW, cellH);
        using var canvas = new SKCanvas(result);
        canvas.Clear(SKColors.Transparent);

        float scale = Math.Min((float)cellW / source.Width, (float)cellH / source.Height);
        float drawW = source.Width * scale;
        float drawH = source.Height * scale;
        var dest = SKRect.Create((cellW - drawW) / 2f, (cellH - drawH) / 2f, drawW, drawH);

        using var paint = new SKPaint { FilterQuality = SKFilterQuality.High, IsAntialias = true };
        canvas.DrawBitmap(source, dest, paint);
        return result;
    }
}
