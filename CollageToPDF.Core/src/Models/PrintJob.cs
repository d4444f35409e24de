namespace CollageToPDF.Core.Models;

/// <summary>
/// Impresion registrada para los reportes. Mode is the estimate's DetectedMode, "Color" or "B&W".
/// </summary>
public class PrintJob
{
    public int Id { get; set; }
    public DateTime PrintedAt { get; set; }
    public string Mode { get; set; } = "Color";
    public int PageCount { get; set; }
    public decimal? InkCost { get; set; }
    public decimal? PriceCharged { get; set; }
}
