using System.Net.Http.Json;
using CollageToPDF.Core.Models;

namespace CollageToPDF.Core.Services;

/// <summary>
/// Cliente del servidor de licencias (JSON sobre HTTP). The address comes from
/// COLLAGETOPDF_LICENSE_URL when it is set. Successful activations are kept in the LicenseStore,
/// so the next start finds them.
/// </summary>
public class LicenseService : ILicenseService
{
    /// <summary>
    /// This address is used whenever the environment variable is unset, empty or whitespace.
    /// </summary>
    private const string DefaultServerUrl = "https://licencias.example/";

    private readonly HttpClient _httpClient;
    private readonly LicenseStore _licenseStore;
    private readonly Uri _serverUrl;

    public LicenseService(HttpClient httpClient, LicenseStore licenseStore)
    {
        _httpClient = httpClient;
        _licenseStore = licenseStore;
        var url = Environment.GetEnvironmentVariable("COLLAGETOPDF_LICENSE_URL");
        // The trailing slash makes relative paths append to the base. Without it, new Uri(base,
        // "api/...") would replace the last segment. A value that is not an absolute URI throws
        // here, in the constructor.
        _serverUrl = new Uri(string.IsNullOrWhiteSpace(url) ? DefaultServerUrl : url.TrimEnd('/') + "/");
    }

    /// <summary>
    /// Without a stored licence nothing is sent. An invalid answer marks the stored licence
    /// "expired"; a failed request throws.
    /// </summary>
    public async Task<LicenseStatus> CheckLicenseAsync()
    {
        var stored = _licenseStore.LoadLicense();
        if (stored is null)
            return new LicenseStatus { IsValid = false, Message = "No hay licencia activada" };

        // A failed request throws before the stored licence is touched.
        var status = await PostAsync<LicenseStatus>("api/licencia/validar",
            new { serial = stored.Serial, machine_id = _licenseStore.GetMachineId() });

        if (status.IsValid)
        {
            // The server's type is kept only when it sends one, and Expires is always taken as
            // sent.
            stored.LicenseType = status.LicenseType ?? stored.LicenseType;
            stored.Expires = status.Expires;
        }
        else
        {
            // The licence stays stored after this, so HasStoredLicense remains true and the next
            // check sends it again.
            stored.LicenseType = "expired";
        }
        _licenseStore.SaveLicense(stored);
        return status;
    }

    public async Task<DemoResult> ActivateDemoAsync(string machineId)
    {
        var result = await PostAsync<DemoResult>("api/demo/activar", new { machine_id = machineId });
        // A failed activation leaves any existing stored licence as it was.
        if (result.Success)
        {
            // This replaces whatever licence was stored before.
            _licenseStore.SaveLicense(new LicenseData
            {
                Serial = result.Serial,
                MachineId = machineId,
                LicenseType = "demo",
                Expires = result.Expires,
                ActivatedAt = DateTime.UtcNow
            });
        }
        return result;
    }

    public async Task<LicenseResult> ActivateSerialAsync(string serial, string rfc, string machineId)
    {
        var result = await PostAsync<LicenseResult>("api/licencia/activar",
            new { serial, rfc, machine_id = machineId });
        if (result.Success)
        {
            // Type and expiry arrive with the next check.
            _licenseStore.SaveLicense(new LicenseData
            {
                Serial = result.Serial ?? serial,
                Rfc = rfc,
                MachineId = machineId,
                ActivatedAt = DateTime.UtcNow
            });
        }
        return result;
    }

    public async Task<HealthResult> HealthCheckAsync()
    {
        // GetFromJsonAsync throws on a non-success status, and a null body is turned into the
        // exception below.
        var result = await _httpClient.GetFromJsonAsync<HealthResult>(new Uri(_serverUrl, "api/health"));
        return result ?? throw new HttpRequestException("Respuesta vacía del servidor de licencias.");
    }

    public async Task<DemoRecoveryResult> TryRecoverDemoAsync(string machineId)
    {
        var result = await PostAsync<DemoRecoveryResult>("api/demo/recuperar", new { machine_id = machineId });
        if (result.HasLicense)
        {
            _licenseStore.SaveLicense(new LicenseData
            {
                Serial = result.Serial,
                MachineId = machineId,
                LicenseType = result.LicenseType,
                Expires = result.Expires,
                ActivatedAt = result.ActivatedAt
            });
        }
        return result;
    }

    private async Task<T> PostAsync<T>(string path, object body)
    {
        using var response = await _httpClient.PostAsJsonAsync(new Uri(_serverUrl, path), body);
        // A non-success status throws before the body is read, and a JSON null body also throws.
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<T>();
        return result ?? throw new HttpRequestException("Respuesta vacía del servidor de licencias.");
    }
}
