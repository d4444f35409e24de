using System.Text.Json;
using CollageToPDF.Core.Models;

namespace CollageToPDF.Core.Services;

/// <summary>
/// Perfiles de impresora guardados en JSON (impresoras.json, junto a settings.json).
/// </summary>
public class PrinterDatabase
{
    private static readonly string DefaultPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CollageToPDF", "impresoras.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true };

    private readonly string _path;
    private readonly List<PrinterProfile> _profiles;

    public PrinterDatabase(string? path = null)
    {
        _path = path ?? DefaultPath;
        _profiles = Load();
    }

    public List<PrinterProfile> GetAllProfiles() => _profiles.ToList();

    public PrinterProfile? GetProfile(string name) => _profiles.FirstOrDefault(p => p.Name == name);

    public void AddProfile(PrinterProfile profile)
    {
        _profiles.Add(profile);
        Save();
    }

    /// <summary>
    /// Keyed on the original name, so a rename replaces the old entry in its place.
    /// </summary>
    public void EditProfile(string originalName, PrinterProfile profile)
    {
        int index = _profiles.FindIndex(p => p.Name == originalName);
        if (index < 0) return;
        _profiles[index] = profile;
        Save();
    }

    public void DeleteProfile(string name)
    {
        _profiles.RemoveAll(p => p.Name == name);
        Save();
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, JsonSerializer.Serialize(_profiles, JsonOptions));
    }

    /// <summary>
    /// Until the file exists, the list holds the built-in profile of the printer that Settings
    /// selects by default. An unreadable file falls back to it too, as Settings does.
    /// </summary>
    private List<PrinterProfile> Load()
    {
        if (!File.Exists(_path)) return [BuiltInProfile()];
        try
        {
            return JsonSerializer.Deserialize<List<PrinterProfile>>(File.ReadAllText(_path), JsonOptions) ?? [];
        }
        catch
        {
            return [BuiltInProfile()];
        }
    }

    private static PrinterProfile BuiltInProfile() => new()
    {
        Name = "Brother DCP-T720DW",
        Brand = "Brother",
        Type = "Ink",
        IsBuiltIn = true,
        Cartridges =
        [
            new CartridgeProfile { Color = "Negro", Sku = "BTD60BK", Yield = 6500, Cost = 199m },
            new CartridgeProfile { Color = "Cian", Sku = "BT5001C", Yield = 5000, Cost = 179m },
            new CartridgeProfile { Color = "Magenta", Sku = "BT5001M", Yield = 5000, Cost = 179m },
            new CartridgeProfile { Color = "Yellow", Sku = "BT5001Y", Yield = 5000, Cost = 179m }
        ]
    };
}
