// Stand-in for the QuestPDF package, which is not served here. Only the members that
// CollageToPDF's PdfService calls are present.
namespace QuestPDF.Infrastructure;

public enum LicenseType
{
    Community
}

public enum Unit
{
    Millimetre
}

internal static class UnitExtensions
{
    /// <summary>Converts to PDF points (1/72 inch); Millimetre is the only unit.</summary>
    public static float ToPoints(this float value, Unit unit) => value * 72f / 25.4f;
}
