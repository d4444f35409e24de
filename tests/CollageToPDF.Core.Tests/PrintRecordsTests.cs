/*
 * Tests the print log and the printer profiles. PrintTrackerDb keeps print jobs in the file it is
 * given and answers counts by mode, job lists and CSV exports for an inclusive date range.
 * PrinterDatabase keeps printer profiles in its file, starting with one built-in profile. A new
 * instance on the same path reads back the changes. Each test uses a new folder, so no data is
 * shared between tests.
 */
using CollageToPDF.Core.Models;
using CollageToPDF.Core.Services;
using SkiaSharp;

namespace CollageToPDF.Core.Tests;

public class PrintTrackerDbTests
{
    private static readonly DateTime Day = new(2026, 3, 10);

    /// <summary>
    /// Three jobs fall on Day, at 00:00, 12:00 and 23:59:59, and the fourth sits exactly at the
    /// next midnight, at the edge of a range.
    /// </summary>
    private static PrintTrackerDb LogWithTwoDays()
    {
        var db = new PrintTrackerDb(Path.Combine(TestFiles.NewFolder(), "impresiones.db"));
        db.InsertPrintJob(new PrintJob { PrintedAt = Day, Mode = "Color", PageCount = 2, InkCost = 1.5m, PriceCharged = 6m });
        db.InsertPrintJob(new PrintJob { PrintedAt = Day.AddHours(23).AddMinutes(59).AddSeconds(59), Mode = "B&W", PageCount = 1, InkCost = 0.25m });
        db.InsertPrintJob(new PrintJob { PrintedAt = Day.AddHours(12), Mode = "Color", PageCount = 3 });
        db.InsertPrintJob(new PrintJob { PrintedAt = Day.AddDays(1), Mode = "B&W", PageCount = 4 });
        return db;
    }

    [Fact]
    public void OneDay_CountsByMode_AndListsNewestFirst_WithBothEndsIncluded()
    {
        var db = LogWithTwoDays();

        // Ending one second before midnight takes in the 23:59:59 job but not the next day's job:
        // 1 B&W and 2 Color.
        var (bw, color) = db.GetPrintJobCount(Day, Day.AddDays(1).AddSeconds(-1));
        var jobs = db.GetPrintJobs(Day, Day.AddDays(1).AddSeconds(-1));

        Assert.Equal((1, 2), (bw, color));
        // Newest first: 23:59:59 with 1 page, 12:00 with 3 pages, then 00:00 with 2 pages.
        Assert.Equal([1, 3, 2], jobs.Select(j => j.PageCount));
        Assert.Equal(0.25m, jobs[0].InkCost);
        // A price that was never set comes back as null, not zero.
        Assert.Null(jobs[0].PriceCharged);
        // Ending exactly at the next midnight takes in that job too, so both ends of the range are
        // inclusive.
        Assert.Equal((2, 2), db.GetPrintJobCount(Day, Day.AddDays(1)));
    }

    [Fact]
    public void ExportCsv_WritesAHeaderAndARowPerJobInTheRange()
    {
        var db = LogWithTwoDays();
        var path = Path.Combine(TestFiles.NewFolder(), "reporte.csv");

        // The range 00:00 to 12:00 takes two jobs, so the file has the header and two rows, newest
        // first. Times are written as yyyy-MM-dd HH:mm:ss, amounts with two decimals, and unset
        // amounts as empty fields.
        db.ExportCsv(path, Day, Day.AddHours(12));

        var lines = File.ReadAllLines(path);
        Assert.Equal(3, lines.Length);
        Assert.Equal("2026-03-10 12:00:00,Color,3,,", lines[1]);
        Assert.Equal("2026-03-10 00:00:00,Color,2,1.50,6.00", lines[2]);
    }

    [Fact]
    public void ClearAll_EmptiesTheLog()
    {
        var db = LogWithTwoDays();

        db.ClearAll();

        // The widest possible range finds nothing left.
        Assert.Empty(db.GetPrintJobs(DateTime.MinValue, DateTime.MaxValue));
    }
}

public class PrinterDatabaseTests
{
    private const string BuiltInName = "Brother DCP-T720DW";

    [Fact]
    public void NewFile_HoldsTheBuiltInProfile_WhichPricesAPrintedPage()
    {
        var db = new PrinterDatabase(Path.Combine(TestFiles.NewFolder(), "impresoras.json"));
        using var page = TestFiles.Solid(20, 20, new SKColor(200, 40, 40));

        var profile = Assert.Single(db.GetAllProfiles());
        var result = new InkEstimator().Calculate([page], db.GetProfile(BuiltInName)!, 300);

        Assert.True(profile.IsBuiltIn);
        Assert.Equal(4, profile.Cartridges.Count);
        Assert.True(result.TotalInkCost > 0);
    }

    [Fact]
    public void AddRenameAndDelete_AreSeenByANewInstance()
    {
        var path = Path.Combine(TestFiles.NewFolder(), "impresoras.json");
        new PrinterDatabase(path).AddProfile(new PrinterProfile { Name = "Epson L3250", Brand = "Epson" });
        Assert.Equal([BuiltInName, "Epson L3250"], new PrinterDatabase(path).GetAllProfiles().Select(p => p.Name));

        new PrinterDatabase(path).EditProfile("Epson L3250", new PrinterProfile { Name = "Epson L3260", Brand = "Epson" });
        var renamed = new PrinterDatabase(path);
        Assert.Null(renamed.GetProfile("Epson L3250"));
        Assert.Equal("Epson", renamed.GetProfile("Epson L3260")?.Brand);

        renamed.DeleteProfile(BuiltInName);
        Assert.Equal(["Epson L3260"], new PrinterDatabase(path).GetAllProfiles().Select(p => p.Name));
    }
}
