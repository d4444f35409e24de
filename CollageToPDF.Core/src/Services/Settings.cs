/*
 * Keeps the user's print and pricing settings and stores them as indented camelCase JSON in a
 * per-user application-data folder. Load falls back to defaults when the file is missing, fails to
 * read or parse, or yields null; Save overwrites the file.
 */
using System.Text.Json;

namespace CollageToPDF.Core.Services;

public class Settings
{
    private static readonly string ConfigDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CollageToPDF");
    private static readonly string SettingsPath = Path.Combine(ConfigDirectory, "settings.json");
    /// <summary>
    /// Save and Load must share these options, or the camelCase property names would not match when
    /// reading back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };
    public string SelectedPrinterName { get; set; } = "Brother DCP-T720DW";
    public int MarkupPercent { get; set; } = 300;
    public decimal PaperCostPerPage { get; set; } = 0.50m;
    public double CorrectionFactor { get; set; } = 1.0;
    public string SelectedPaperSizeName { get; set; } = "A4";
    public float CustomWidthMm { get; set; } = 210f;
    public float CustomHeightMm { get; set; } = 297f;

    public void Save()
    {
        // Creates the folder on first save, since WriteAllText fails if it is absent.
        Directory.CreateDirectory(ConfigDirectory);
        var json = JsonSerializer.Serialize(this, JsonOptions);
        File.WriteAllText(SettingsPath, json);
    }

    public static Settings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new Settings();
            var json = File.ReadAllText(SettingsPath);
            return JsonSerializer.Deserialize<Settings>(json, JsonOptions) ?? new Settings();
        }
        catch
        {
            // Any error yields defaults, and the next Save then replaces the bad file.
            return new Settings();
        }
    }
}
