namespace CollageToPDF.Core.Models;

/// <summary>
/// Matematica del grid: dado rows x cols y el PageConfig, calcula CellWidth/CellHeight.
/// </summary>
public readonly record struct GridLayout
{
    public int Rows { get; }
    public int Cols { get; }
    public float CellWidth { get; }
    public float CellHeight { get; }
    public int Capacity => Rows * Cols;

    public GridLayout(int rows, int cols, PageConfig config)
    {
        Rows = rows;
        Cols = cols;
        // Cell size in mm after removing the gaps between cells. On the default page, 3 cols gives
        // (195.9 - 6) / 3 = 63.3.
        CellWidth = (config.UsableWidth - (cols - 1) * config.SpacingMm) / cols;
        CellHeight = (config.UsableHeight - (rows - 1) * config.SpacingMm) / rows;
    }
}
