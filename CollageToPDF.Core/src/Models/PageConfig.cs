namespace CollageToPDF.Core.Models;

/// <summary>
/// Configuracion de la pagina PDF: tamano y margenes.
/// Folder Letter estandar = 215.9 x 279.4 mm con margen de 10mm.
/// </summary>
public sealed record PageConfig(
    float PageWidthMm = 215.9f,
    float PageHeightMm = 279.4f,
    float MarginMm = 10f,
    float SpacingMm = 3f)
{
    /// <summary>
    /// The margin is taken off both sides. The default gives 195.9 x 259.4 mm.
    /// </summary>
    public float UsableWidth => PageWidthMm - 2 * MarginMm;
    public float UsableHeight => PageHeightMm - 2 * MarginMm;
}
