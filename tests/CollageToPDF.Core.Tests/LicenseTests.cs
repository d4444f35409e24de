/*
 * Tests the licence store and the licence service. LicenseStore keeps a licence, its last
 * notification date and a monthly count of demo calculations in the folder it is given; the count
 * is kept in calculos.json as a month and a number. LicenseService works on an HttpClient and a
 * store. FakeServer answers every request with one fixed status and JSON body and counts the
 * requests. The tests check which answers lead the service to save, change or leave the stored
 * licence, and when it makes no request at all.
 */
using System.Net;
using System.Text;
using CollageToPDF.Core.Models;
using CollageToPDF.Core.Services;

namespace CollageToPDF.Core.Tests;

public class LicenseStoreTests
{
    [Fact]
    public void SavedLicense_LoadsBack_AndKeepsItsNotificationDate()
    {
        // A new folder has no licence. The machine id for the saved licence comes from the store
        // itself.
        var store = new LicenseStore(TestFiles.NewFolder());
        Assert.False(store.HasStoredLicense());

        store.SaveLicense(new LicenseData { Serial = "ABC-123", LicenseType = "demo", MachineId = store.GetMachineId() });
        // The date is saved by its own call after the licence, yet it comes back on the loaded
        // licence.
        store.SaveNotificationDate(new DateTime(2026, 5, 1));

        var loaded = store.LoadLicense();
        Assert.True(store.HasStoredLicense());
        Assert.Equal(("ABC-123", "demo", new DateTime(2026, 5, 1)), (loaded?.Serial, loaded?.LicenseType, loaded?.LastNotificationDate));
    }

    [Fact]
    public void DemoQuota_AllowsFiftyAMonth_AndANewMonthStartsAgain()
    {
        var folder = TestFiles.NewFolder();
        var store = new LicenseStore(folder);

        // Each of the 50 calls is allowed. After the fiftieth, CanCalculate is false and no
        // calculations remain.
        for (int i = 0; i < 50; i++)
        {
            Assert.True(store.CanCalculate());
            store.IncrementCalculationCount();
        }

        Assert.False(store.CanCalculate());
        Assert.Equal(0, store.GetRemainingCalculations());

        var lastMonth = DateTime.Now.AddMonths(-1).ToString("yyyy-MM");
        // The file is rewritten with last month in the "yyyy-MM" form and a full count of 50. A
        // count kept under another month is no longer counted, so the full 50 are free again.
        File.WriteAllText(Path.Combine(folder, "calculos.json"), $"{{\"month\":\"{lastMonth}\",\"count\":50}}");
        Assert.Equal(50, store.GetRemainingCalculations());
    }
}

public class LicenseServiceTests
{
    /// <summary>Answers as the licence server would, and counts the requests.</summary>
    private sealed class FakeServer(HttpStatusCode status, string json) : HttpMessageHandler
    {
        /// <summary>
        /// Lets a test assert that no request was made.
        /// </summary>
        public int Requests { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Requests++;
            // Every request gets the same status and body, whatever its method or address.
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Each call gets its own new folder, so no two tests share a stored licence or a count.
    /// </summary>
    private static (LicenseService, LicenseStore, FakeServer) Connect(string json, HttpStatusCode status = HttpStatusCode.OK)
    {
        var server = new FakeServer(status, json);
        var store = new LicenseStore(TestFiles.NewFolder());
        return (new LicenseService(new HttpClient(server), store), store, server);
    }

    /// <summary>
    /// With no stored licence the service reports it as invalid and makes no request.
    /// </summary>
    [Fact]
    public async Task NoStoredLicense_IsReportedWithoutARequest()
    {
        var (service, _, server) = Connect("{}");

        var status = await service.CheckLicenseAsync();

        Assert.False(status.IsValid);
        Assert.Equal("No hay licencia activada", status.Message);
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public async Task AcceptedDemo_IsStoredAsDemo()
    {
        // An answer with valido true and a serial is stored with the type demo and the serial from
        // the answer.
        var (service, store, _) = Connect("""{"valido":true,"serial":"DEMO-1","expira":"2027-01-01T00:00:00Z"}""");

        var result = await service.ActivateDemoAsync(store.GetMachineId());

        Assert.True(result.Success);
        Assert.True(store.HasStoredLicense());
        Assert.Equal(("demo", "DEMO-1"), (store.LoadLicense()?.LicenseType, store.LoadLicense()?.Serial));
    }

    [Fact]
    public async Task RefusedSerial_StoresNothing_AndReturnsTheMessage()
    {
        // An answer with exito false passes its mensaje on to the result and leaves the store
        // empty.
        var (service, store, _) = Connect("""{"exito":false,"mensaje":"Código no válido"}""");

        var result = await service.ActivateSerialAsync("XYZ", "", store.GetMachineId());

        Assert.False(result.Success);
        Assert.Equal("Código no válido", result.Message);
        Assert.False(store.HasStoredLicense());
    }

    /// <summary>
    /// The stored licence starts as single. valido false turns it into expired, and valido true
    /// with tipo multi stores multi.
    /// </summary>
    [Theory]
    [InlineData("""{"valido":false,"mensaje":"Licencia vencida"}""", "expired")]
    [InlineData("""{"valido":true,"tipo":"multi"}""", "multi")]
    public async Task Validation_UpdatesTheStoredType(string answer, string storedType)
    {
        var (service, store, _) = Connect(answer);
        store.SaveLicense(new LicenseData { Serial = "ABC-123", LicenseType = "single" });

        await service.CheckLicenseAsync();

        Assert.Equal(storedType, store.LoadLicense()?.LicenseType);
    }

    [Fact]
    public async Task FailedRequest_Throws()
    {
        // A licence is stored so that a request is made, since with none the service stays
        // offline. A 500 answer makes CheckLicenseAsync throw HttpRequestException instead of
        // returning a status.
        var (service, store, _) = Connect("", HttpStatusCode.InternalServerError);
        store.SaveLicense(new LicenseData { Serial = "ABC-123" });

        await Assert.ThrowsAsync<HttpRequestException>(service.CheckLicenseAsync);
    }
}
