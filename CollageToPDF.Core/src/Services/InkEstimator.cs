/*
 * Estimates ink cost and selling price for a list of page bitmaps by measuring each page's CMYK
 * coverage. Calculate looks up four cartridges by color name in the profile, sends each non-null
 * bitmap to AnalysePage, and turns the returned coverage percentages into cost against each
 * cartridge's yield, then applies the correction factor and markup. AnalysePage copies the pixel
 * buffer once and either sums per-pixel RgbToCmyk values (color mode) or a luminance-based black
 * value (B&W mode). Results are collected as one PageCoverage per analysed page inside an
 * InkEstimationResult that also carries the totals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using CollageToPDF.Core.Models;
using SkiaSharp;

namespace CollageToPDF.Core.Services
{
    // ------------------------------------------------------------------ //
    //  Result models
    // ------------------------------------------------------------------ //

    public class PageCoverage
    {
        /// <summary>
        /// 1-based position of the bitmap in the input list, so a skipped null entry leaves a gap
        /// in the numbering.
        /// </summary>
        public int PageNumber { get; set; }
        /// <summary>% of pixel area with significant Cyan ink.</summary>
        public double CoverageC { get; set; }
        /// <summary>% of pixel area with significant Magenta ink.</summary>
        public double CoverageM { get; set; }
        /// <summary>% of pixel area with significant Yellow ink.</summary>
        public double CoverageY { get; set; }
        /// <summary>% of pixel area with significant Black ink.</summary>
        public double CoverageK { get; set; }
        /// <summary>
        /// Sum of the four channel costs times the correction factor; paper cost is not included
        /// here.
        /// </summary>
        public decimal InkCost { get; set; }
        /// <summary>
        /// InkCost with the markup applied, e.g. markup 25 gives InkCost × 1.25.
        /// </summary>
        public decimal Price { get; set; }
        /// <summary>Percentage of the page bitmap area taken up by printed ink (any color).</summary>
        public double AreaUsedPercent { get; set; }
    }

    public class InkEstimationResult
    {
        public List<PageCoverage> Pages { get; set; } = new();
        /// <summary>
        /// Ink only, summed over analysed pages.
        /// </summary>
        public decimal TotalInkCost { get; set; }
        /// <summary>
        /// Ink plus paper, with markup applied to the sum, so it can exceed the sum of the per-page
        /// Price values.
        /// </summary>
        public decimal TotalPrice { get; set; }
        public int TotalPages => Pages.Count;
        /// <summary>
        /// Set by Calculate to either "Color" or "B&amp;W".
        /// </summary>
        public string DetectedMode { get; set; } = "Color";
        /// <summary>
        /// Mean over analysed pages only; 0 when none were analysed.
        /// </summary>
        public double AverageAreaUsedPercent { get; set; }
    }

    // ------------------------------------------------------------------ //
    //  Estimator service
    // ------------------------------------------------------------------ //

    public class InkEstimator
    {
        // Threshold: consider a pixel inked beyond this CMYK fraction as "ink used"
        private const double Threshold = 0.01;

        public InkEstimationResult Calculate(
            List<SKBitmap> pageBitmaps,
            PrinterProfile profile,
            int markupPercent,
            bool isColorPrint = true,
            double correctionFactor = 1.0,
            decimal paperCostPerPage = 0m)
        {
            // Null or empty input yields an empty result with zero totals and mode "B&W".
            if (pageBitmaps == null || pageBitmaps.Count == 0)
                return new InkEstimationResult { DetectedMode = "B&W" };

            var result      = new InkEstimationResult();
            decimal totalCost = 0m;
            bool anyColor   = false;

            // Cached references from profile
            var kCart = profile.Cartridges.FirstOrDefault(c => c.Color == "Negro");
            // Names must match exactly; a missing cartridge, or one with zero yield, makes that
            // channel cost zero.
            var cCart = profile.Cartridges.FirstOrDefault(c => c.Color == "Cian");
            var mCart = profile.Cartridges.FirstOrDefault(c => c.Color == "Magenta");
            var yCart = profile.Cartridges.FirstOrDefault(c => c.Color == "Yellow");

            for (int i = 0; i < pageBitmaps.Count; i++)
            {
                var bmp = pageBitmaps[i];
                // Null entries add no PageCoverage and no ink cost.
                if (bmp == null) continue;

                var (cc, cm, cy, ck, hasColor, areaUsed) = AnalysePage(bmp, isColorPrint);
                if (hasColor) anyColor = true;

                // Convert to % of a full A4 sheet at standard 5%/page ink prices
                decimal costC = cCart != null && cCart.Yield > 0
                    ? (decimal)(cc / 100.0) * (cCart.Cost / (cCart.Yield * 0.05m))
                    : 0m;
                decimal costM = mCart != null && mCart.Yield > 0
                    ? (decimal)(cm / 100.0) * (mCart.Cost / (mCart.Yield * 0.05m))
                    : 0m;
                decimal costY = yCart != null && yCart.Yield > 0
                    ? (decimal)(cy / 100.0) * (yCart.Cost / (yCart.Yield * 0.05m))
                    : 0m;
                decimal costK = kCart != null && kCart.Yield > 0
                    ? (decimal)(ck / 100.0) * (kCart.Cost / (kCart.Yield * 0.05m))
                    : 0m;

                // The double correction factor is converted to decimal so all money math stays in
                // decimal.
                decimal pageCost = (costC + costM + costY + costK) * (decimal)correctionFactor;
                decimal pagePrice = pageCost * (1m + markupPercent / 100m);

                result.Pages.Add(new PageCoverage
                {
                    PageNumber  = i + 1,
                    CoverageC   = cc,
                    CoverageM   = cm,
                    CoverageY   = cy,
                    CoverageK   = ck,
                    InkCost     = pageCost,
                    Price       = pagePrice,
                    AreaUsedPercent = areaUsed
                });

                totalCost += pageCost;
            }

            result.TotalInkCost = totalCost;
            // Paper is charged for every list entry, including null ones skipped above.
            decimal totalPaperCost = pageBitmaps.Count * paperCostPerPage;
            result.TotalPrice   = (totalCost + totalPaperCost) * (1m + markupPercent / 100m);
            // "Color" needs both color printing requested and at least one page with C, M or Y
            // above the threshold.
            result.DetectedMode = anyColor && isColorPrint ? "Color" : "B&W";
            result.AverageAreaUsedPercent = result.Pages.Count > 0 
                ? result.Pages.Average(p => p.AreaUsedPercent) 
                : 0;

            return result;
        }

        // ---- Per-page CMYK analysis -------------------------------- //

        private static (double cyan, double mag, double yel, double blk, bool hasChroma, double areaUsed)
            AnalysePage(SKBitmap bitmap, bool isColorPrint)
        {
            if (bitmap.Width <= 0 || bitmap.Height <= 0)
                return (0, 0, 0, 0, false, 0);

            // Used as the divisor that turns channel sums into average coverage.
            int total = bitmap.Width * bitmap.Height;

            // Copiar buffer de píxeles de forma nativa y rápida
            IntPtr ptr = bitmap.GetPixels();
            int rowBytes = bitmap.RowBytes;
            int bpp = bitmap.BytesPerPixel;
            int bufferSize = rowBytes * bitmap.Height;
            byte[] pixelData = new byte[bufferSize];
            // The whole buffer including any row padding is copied, which is why offsets below
            // step by RowBytes rather than Width × bpp.
            Marshal.Copy(ptr, pixelData, 0, bufferSize);

            double sumC = 0, sumM = 0, sumY = 0, sumK = 0;
            bool hasChroma = false;
            int usedPixels = 0; // For AreaUsedPercent

            if (isColorPrint)
            {
                for (int y = 0; y < bitmap.Height; y++)
                {
                    int rowOffset = y * rowBytes;
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        int offset = rowOffset + x * bpp;
                        
                        // Pixel bytes are read in BGRA order: [b, g, r, a]
                        byte b = pixelData[offset];
                        byte g = pixelData[offset + 1];
                        // The fourth byte is never read, so transparency does not affect coverage.
                        byte r = pixelData[offset + 2];

                        var (pc, pm, py, pk) = RgbToCmyk(r, g, b);

                        sumC += pc;
                        sumM += pm;
                        sumY += py;
                        sumK += pk;

                        // Pure white (255,255,255) gives all channels 0 and is not counted as
                        // used.
                        if (pc > Threshold || pm > Threshold || py > Threshold || pk > Threshold)
                            usedPixels++; // A page area "used" by ink
                        // Only C, M or Y set this; gray pixels like (128,128,128) convert to C = M
                        // = Y = 0 and add black only.
                        if (!hasChroma && (pc > Threshold || pm > Threshold || py > Threshold))
                            hasChroma = true;
                    }
                }
            }
            else
            {
                // B&W Mode: Compute luminance-based coverage
                for (int y = 0; y < bitmap.Height; y++)
                {
                    int rowOffset = y * rowBytes;
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        int offset = rowOffset + x * bpp;
                        byte b = pixelData[offset];
                        byte g = pixelData[offset + 1];
                        byte r = pixelData[offset + 2];

                        // Luminance formula (BT.601 weights)
                        byte luminance = (byte)(0.299 * r + 0.587 * g + 0.114 * b);
                        double ink = 1.0 - (luminance / 255.0);

                        sumK += ink;
                        if (ink > Threshold) usedPixels++;
                    }
                }
                // C, M and Y sums stay zero here, so only the black cartridge is costed in B&W
                // mode.
                hasChroma = false; // Not color
            }

            // Averages give percent of full coverage; a page half pure black and half white yields
            // ck ≈ 50.
            double cc = sumC / total * 100;
            double cm = sumM / total * 100;
            double cy = sumY / total * 100;
            double ck = sumK / total * 100;
            double areaUsed = total > 0 ? (double)usedPixels / total * 100 : 0;

            return (cc, cm, cy, ck, hasChroma, areaUsed);
        }

        /// <summary>Simple formula-based RGB→CMYK conversion.</summary>
        private static (double c, double m, double yel, double k) RgbToCmyk(
            byte r, byte g, byte b)
        {
            double rn = r / 255.0, gn = g / 255.0, bn = b / 255.0;
            // K is how far the brightest channel is from full; pure red (255,0,0) gives K = 0, C =
            // 0, M = 1, Y = 1.
            double kf = 1.0 - Math.Max(rn, Math.Max(gn, bn));
            // This guard stops denom from reaching about 0: a near-black pixel is black ink only.
            if (kf >= 0.9999) return (0, 0, 0, kf);
            double denom = 1.0 - kf;
            double c    = (1.0 - rn - kf) / denom;
            double m    = (1.0 - gn - kf) / denom;
            double y    = (1.0 - bn - kf) / denom;
            return (c, m, y, kf);
        }
    }
}
