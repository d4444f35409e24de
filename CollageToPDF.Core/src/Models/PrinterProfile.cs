namespace CollageToPDF.Core.Models;

/// <summary>
/// Perfil de impresora con sus cartuchos, usado para estimar el costo de tinta.
/// </summary>
public class PrinterProfile
{
    public string Name { get; set; } = "";
    public string Brand { get; set; } = "";
    public string Type { get; set; } = "Ink";
    public bool IsBuiltIn { get; set; }
    public List<CartridgeProfile> Cartridges { get; set; } = new();
}

/// <summary>
/// Color is one of "Negro", "Cian", "Magenta" or "Yellow"; Yield is pages at 5% coverage.
/// </summary>
public class CartridgeProfile
{
    public string Color { get; set; } = "";
    public string Sku { get; set; } = "";
    public int Yield { get; set; }
    public decimal Cost { get; set; }
}
