/*
 * Response models for the licensing service: System.Text.Json binds the Spanish or snake_case JSON
 * keys named in each JsonPropertyName to English-named properties. Dates are nullable, so a
 * response without an expiry leaves them null.
 */
using System.Text.Json.Serialization;

namespace CollageToPDF.Core.Models;

public class LicenseStatus
{
    [JsonPropertyName("valido")]
    public bool IsValid { get; set; }

    [JsonPropertyName("expira")]
    public DateTime? Expires { get; set; }

    [JsonPropertyName("tipo")]
    public string? LicenseType { get; set; }

    [JsonPropertyName("mensaje")]
    public string? Message { get; set; }
}

public class DemoResult
{
    /// <summary>
    /// The key "valido" is shared with LicenseStatus but binds to Success here, so one JSON key
    /// carries a different meaning per response type.
    /// </summary>
    [JsonPropertyName("valido")]
    public bool Success { get; set; }

    [JsonPropertyName("serial")]
    public string? Serial { get; set; }

    [JsonPropertyName("expira")]
    public DateTime? Expires { get; set; }

    [JsonPropertyName("mensaje")]
    public string? Message { get; set; }
}

public class LicenseResult
{
    [JsonPropertyName("exito")]
    public bool Success { get; set; }

    [JsonPropertyName("mensaje")]
    public string? Message { get; set; }

    [JsonPropertyName("serial")]
    public string? Serial { get; set; }
}

public class HealthResult
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

public class DemoRecoveryResult
{
    [JsonPropertyName("tiene_licencia")]
    public bool HasLicense { get; set; }

    [JsonPropertyName("serial")]
    public string? Serial { get; set; }

    [JsonPropertyName("tipo")]
    public string? LicenseType { get; set; }

    [JsonPropertyName("expira")]
    public DateTime? Expires { get; set; }

    /// <summary>
    /// Activo binds separately from HasLicense, so a response can report a license that exists but
    /// is inactive.
    /// </summary>
    [JsonPropertyName("activo")]
    public bool Activo { get; set; }

    /// <summary>
    /// This key is snake_case, unlike the single-word keys above, and must match the JSON exactly.
    /// </summary>
    [JsonPropertyName("activated_at")]
    public DateTime? ActivatedAt { get; set; }
}
