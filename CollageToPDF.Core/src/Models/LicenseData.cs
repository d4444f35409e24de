namespace CollageToPDF.Core.Models;

/// <summary>
/// Datos de licencia almacenados localmente (Desktop App).
/// </summary>
public class LicenseData
{
    /// <summary>
    /// Every field is nullable except MachineId, which starts as an empty string.
    /// </summary>
    public string? Serial { get; set; }
    public string? Rfc { get; set; }
    public DateTime? ActivatedAt { get; set; }
    public string MachineId { get; set; } = "";
    public string? LicenseType { get; set; }
    public DateTime? Expires { get; set; }
    public DateTime? LastNotificationDate { get; set; }
}
