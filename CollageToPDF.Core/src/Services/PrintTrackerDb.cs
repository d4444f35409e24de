using System.Globalization;
using System.Text;
using CollageToPDF.Core.Models;
using Microsoft.Data.Sqlite;

namespace CollageToPDF.Core.Services;

/// <summary>
/// Registro de impresiones en SQLite (impresiones.db, junto a settings.json).
/// </summary>
public class PrintTrackerDb
{
    /// <summary>
    /// This is the roaming ApplicationData folder, not the LocalApplicationData folder that
    /// LicenseStore uses.
    /// </summary>
    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CollageToPDF", "impresiones.db");

    // Dates are stored as sortable local text to the second, so a range ending at 23:59:59
    // includes a job printed during that last second.
    private const string DateFormat = "yyyy-MM-dd HH:mm:ss";

    private readonly string _connectionString;

    public PrintTrackerDb(string? dbPath = null)
    {
        // A relative path is resolved against the current directory here.
        dbPath = Path.GetFullPath(dbPath ?? DefaultPath);
        Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath }.ToString();

        // The table is created only if it is missing, so existing rows are kept.
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "CREATE TABLE IF NOT EXISTS print_jobs (" +
            "id INTEGER PRIMARY KEY AUTOINCREMENT, printed_at TEXT NOT NULL, mode TEXT NOT NULL, " +
            "page_count INTEGER NOT NULL, ink_cost TEXT, price_charged TEXT)";
        command.ExecuteNonQuery();
    }

    public void InsertPrintJob(PrintJob job)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText =
            "INSERT INTO print_jobs (printed_at, mode, page_count, ink_cost, price_charged) " +
            "VALUES ($printedAt, $mode, $pageCount, $inkCost, $priceCharged)";
        // Fractions of a second are dropped when the date is stored.
        command.Parameters.AddWithValue("$printedAt", job.PrintedAt.ToString(DateFormat, CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$mode", job.Mode);
        command.Parameters.AddWithValue("$pageCount", job.PageCount);
        // The cast to object lets ?? combine a decimal? and DBNull.
        command.Parameters.AddWithValue("$inkCost", (object?)job.InkCost ?? DBNull.Value);
        command.Parameters.AddWithValue("$priceCharged", (object?)job.PriceCharged ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    /// <summary>Jobs in the range, both ends included, counted by mode.</summary>
    public (int bw, int color) GetPrintJobCount(DateTime from, DateTime to)
    {
        using var connection = Open();
        // BETWEEN compares text, which orders correctly only because DateFormat is fixed-width and
        // runs from year to second.
        using var command = RangeCommand(connection, "SELECT mode, COUNT(*) FROM print_jobs", from, to, "GROUP BY mode");
        using var reader = command.ExecuteReader();
        int bw = 0, color = 0;
        while (reader.Read())
        {
            // Rows whose mode is neither of these are left out of both counts.
            if (reader.GetString(0) == "B&W") bw += reader.GetInt32(1);
            else if (reader.GetString(0) == "Color") color += reader.GetInt32(1);
        }
        return (bw, color);
    }

    /// <summary>Jobs in the range, both ends included, newest first.</summary>
    public List<PrintJob> GetPrintJobs(DateTime from, DateTime to)
    {
        using var connection = Open();
        using var command = RangeCommand(connection,
            "SELECT id, printed_at, mode, page_count, ink_cost, price_charged FROM print_jobs", from, to,
            "ORDER BY printed_at DESC, id DESC");
        using var reader = command.ExecuteReader();
        var jobs = new List<PrintJob>();
        while (reader.Read())
        {
            jobs.Add(new PrintJob
            {
                Id = reader.GetInt32(0),
                PrintedAt = DateTime.ParseExact(reader.GetString(1), DateFormat, CultureInfo.InvariantCulture),
                Mode = reader.GetString(2),
                PageCount = reader.GetInt32(3),
                InkCost = reader.IsDBNull(4) ? null : reader.GetDecimal(4),
                PriceCharged = reader.IsDBNull(5) ? null : reader.GetDecimal(5)
            });
        }
        return jobs;
    }

    public void ClearAll()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Rows are deleted, but AUTOINCREMENT ids keep counting up from the highest id used
        // before.
        command.CommandText = "DELETE FROM print_jobs";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A header row, then one row per job in the range; numbers use a dot whatever the culture.
    /// </summary>
    public void ExportCsv(string path, DateTime from, DateTime to)
    {
        // Each cost has two decimal places, and a null cost leaves its field empty.
        var lines = new List<string> { "Fecha,Modo,Páginas,Costo de tinta,Precio cobrado" };
        foreach (var job in GetPrintJobs(from, to))
        {
            lines.Add(string.Join(",",
                job.PrintedAt.ToString(DateFormat, CultureInfo.InvariantCulture),
                job.Mode,
                job.PageCount.ToString(CultureInfo.InvariantCulture),
                job.InkCost?.ToString("0.00", CultureInfo.InvariantCulture) ?? "",
                job.PriceCharged?.ToString("0.00", CultureInfo.InvariantCulture) ?? ""));
        }
        // Encoding.UTF8 writes a byte-order mark, so readers take the accented header as UTF-8.
        File.WriteAllLines(path, lines, Encoding.UTF8);
    }

    private SqliteConnection Open()
    {
        // Each call opens its own connection, and the caller's using block closes it.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static SqliteCommand RangeCommand(SqliteConnection connection, string select, DateTime from, DateTime to, string tail)
    {
        var command = connection.CreateCommand();
        // Only select and tail are interpolated into the SQL, and callers pass them as constant
        // text; the dates are bound as parameters.
        command.CommandText = $"{select} WHERE printed_at BETWEEN $from AND $to {tail}";
        command.Parameters.AddWithValue("$from", from.ToString(DateFormat, CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$to", to.ToString(DateFormat, CultureInfo.InvariantCulture));
        return command;
    }
}
