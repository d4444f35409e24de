// Stand-in for the QuestPDF package, which is not served here. Only the members that
// CollageToPDF's PdfService calls are present.
using QuestPDF.Infrastructure;

namespace QuestPDF;

public static class Settings
{
    public static LicenseType? License { get; set; }
}
