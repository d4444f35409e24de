using SkiaSharp;
using System;
using System.Linq;

namespace CollageToPDF.Core.Services
{
    /// <summary>
    /// Servicio para eliminación automática de fondos de imágenes usando SkiaSharp.
    /// </summary>
    public static class BackgroundRemovalService
    {
        /// <summary>
        /// Elimina el fondo de una imagen haciendo transparente el color detectado en las esquinas.
        /// </summary>
        /// <param name="source">Bitmap original.</param>
        /// <param name="targetColor">Color a eliminar. Si es null, usa el promedio de las cuatro esquinas.</param>
        /// <param name="threshold">Tolerancia de diferencia de color (0-255).</param>
        /// <returns>Nuevo bitmap con fondo transparente.</returns>
        public static SKBitmap RemoveBackground(SKBitmap source, SKColor? targetColor = null, int threshold = 40)
        {
            // The result is always a new Rgba8888 unpremultiplied bitmap the caller owns, so the
            // source is never modified.
            if (source == null) throw new ArgumentNullException(nameof(source));

            var result = new SKBitmap(source.Width, source.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            
            using (var canvas = new SKCanvas(result))
            {
                // Clearing first leaves areas the source does not cover transparent instead of
                // holding leftover memory.
                canvas.Clear(SKColors.Transparent);
                // The source is drawn into the result before detection, so corners and pixels are
                // read in one colour format whatever the source format was.
                canvas.DrawBitmap(source, 0, 0);
                
                // Detectar color de fondo si no se proporciona
                SKColor bgColor = targetColor ?? DetectBackgroundColor(result);
                
                // Escanear todos los píxeles y hacer transparentes los que coincidan
                for (int y = 0; y < result.Height; y++)
                {
                    for (int x = 0; x < result.Width; x++)
                    {
                        var pixel = result.GetPixel(x, y);
                        // A match keeps its RGB and only drops alpha to 0. Comparing against a
                        // threshold of 0 never matches, because the squared distance is never
                        // below 0.
                        if (IsSimilar(pixel, bgColor, threshold))
                        {
                            result.SetPixel(x, y, new SKColor(pixel.Red, pixel.Green, pixel.Blue, 0));
                        }
                    }
                }
                
                return result;
            }
        }

        /// <summary>
        /// Averages the four corner pixels. On a 1x1 bitmap all four reads are the same pixel.
        /// </summary>
        private static SKColor DetectBackgroundColor(SKBitmap bitmap)
        {
            var corners = new[]
            {
                bitmap.GetPixel(0, 0),
                bitmap.GetPixel(bitmap.Width - 1, 0),
                bitmap.GetPixel(0, bitmap.Height - 1),
                bitmap.GetPixel(bitmap.Width - 1, bitmap.Height - 1)
            };
            
            // Promedio simple de las esquinas (suavizado)
            int r = corners.Sum(c => c.Red) / 4;
            // Each channel sum is at most 4 * 255, and integer division by 4 keeps the average in
            // 0..255. For example, 250 + 250 + 251 + 255 = 1006, and 1006 / 4 = 251.
            int g = corners.Sum(c => c.Green) / 4;
            int b = corners.Sum(c => c.Blue) / 4;
            
            return new SKColor((byte)r, (byte)g, (byte)b);
        }

        /// <summary>
        /// Alpha is ignored, so only RGB distance matters.
        /// </summary>
        private static bool IsSimilar(SKColor a, SKColor b, int threshold)
        {
            // With threshold 40 the limit is 1600. An offset of (20, 20, 20) gives 1200, which
            // matches, while (25, 25, 25) gives 1875, which does not.
            int dr = a.Red - b.Red;
            int dg = a.Green - b.Green;
            int db = a.Blue - b.Blue;
            // Distancia euclidiana al cuadrado para evitar pow/sqrt
            return (dr * dr + dg * dg + db * db) < (threshold * threshold);
        }
    }
}
