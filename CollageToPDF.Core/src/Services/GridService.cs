using CollageToPDF.Core.Models;

namespace CollageToPDF.Core.Services;

/// <summary>
/// Elige filas x columnas para una pagina: automatico, o una opcion fija "C×R" del menu.
/// </summary>
public static class GridService
{
    private const int MaxPerPage = 20;

    public static GridLayout CalculateGrid(int imageCount, int? perPage, string? gridOption, PageConfig config)
    {
        // A fixed option is columns × rows, width first: "3×4" is 3 columns and 4 rows. Text of
        // any other form falls through to Auto.
        var parts = gridOption?.Split('×');
        if (parts is { Length: 2 } &&
            int.TryParse(parts[0], out int fixedCols) && fixedCols > 0 &&
            int.TryParse(parts[1], out int fixedRows) && fixedRows > 0)
        {
            return new GridLayout(fixedRows, fixedCols, config);
        }

        // Auto: the portrait page takes the extra row, so 20 images give 4 columns × 5 rows.
        int n = Math.Clamp(perPage ?? imageCount, 1, MaxPerPage);
        int rows = (int)Math.Ceiling(Math.Sqrt(n));
        int cols = (int)Math.Ceiling((double)n / rows);
        return new GridLayout(rows, cols, config);
    }
}
