using System.Text.Json;
using PrinterAgent.App.ViewModels;
using PrinterAgent.Core.Repositories;
using PrinterAgent.Core.Services;
using PrinterAgent.Infrastructure.Platform;

namespace PrinterAgent.Tests;

public class PrintersAndDriversTests
{
    /// <summary>
    /// PrinterStatus 3 and 7 show up in the list test as Idle and Offline. The IMAGE-class scanner
    /// is not among the two drivers found. The processor and baseboard entries feed the
    /// fingerprint.
    /// </summary>
    private const string Wmi = """
        {
          "Win32_Printer": [
            { "Name": "Office Laser", "PortName": "WSD-0001", "DriverName": "Laser PCL6", "PrinterStatus": 3 },
            { "Name": "Label Printer", "PortName": "USB001", "DriverName": "Label Driver", "PrinterStatus": 7 }
          ],
          "Win32_PnPSignedDriver": [
            { "DeviceName": "Laser PCL6", "DriverVersion": "1.2.0.0", "DriverProviderName": "Acme", "DeviceClass": "PRINTER" },
            { "DeviceName": "Label Driver", "DriverVersion": "3.0.0.0", "DriverProviderName": "Labels Inc", "DeviceClass": "PRINTER" },
            { "DeviceName": "Old Scanner", "DriverVersion": "1.0.0.0", "DriverProviderName": "Acme", "DeviceClass": "IMAGE" }
          ],
          "Win32_Processor": [ { "ProcessorId": "BFEBFBFF000906EA" } ],
          "Win32_BaseBoard": [ { "SerialNumber": "BOARD-123" } ]
        }
        """;

    /// <summary>
    /// The vendor's drivers/latest: a newer Laser PCL6, an older Label Driver, nothing else.
    /// </summary>
    private static TestHost HostWithCatalog()
    {
        var host = new TestHost();
        host.UseWmi(Wmi);
        // Catalog lookups are matched on the exact encoded query, where a space becomes '+'. The
        // download is matched by the end of its path, and anything else gets a 404 with an error
        // body.
        host.Server.Respond = (request, _) => request.RequestUri!.Query switch
        {
            "?name=Laser+PCL6" => TestServer.Json(200, "{\"name\":\"Laser PCL6\",\"version\":\"1.10.0.0\",\"downloadUrl\":\"http://localhost/files/laser-1.10.zip\"}"),
            "?name=Label+Driver" => TestServer.Json(200, "{\"name\":\"Label Driver\",\"version\":\"2.9.0.0\",\"downloadUrl\":\"http://localhost/files/label.zip\"}"),
            _ when request.RequestUri.AbsolutePath.EndsWith("/files/laser-1.10.zip") => new HttpResponseMessage { Content = new ByteArrayContent(new byte[] { 80, 75, 3, 4 }) },
            _ => TestServer.Json(404, "{\"error\":\"Unknown driver\"}")
        };
        return host;
    }

    [Fact]
    public async Task PrintersPageListsPrintersWithStatusText()
    {
        using var host = HostWithCatalog();
        var viewModel = host.Get<PrintersViewModel>();

        await viewModel.RefreshPrintersCommand.ExecuteAsync(null);

        Assert.Equal("Found 2 printers.", viewModel.StatusMessage);
        // Printers appear in the order of the WMI data.
        Assert.Equal(new[] { "Office Laser: Idle", "Label Printer: Offline" }, viewModel.Printers.Select(p => $"{p.Name}: {p.Status}"));
        Assert.Equal("WSD-0001", viewModel.Printers[0].PortName);
    }

    [Fact]
    public async Task DriversPageFindsOnlyTheNewerVersion()
    {
        using var host = HostWithCatalog();
        var viewModel = host.Get<DriversViewModel>();
        await viewModel.LoadDriversCommand.ExecuteAsync(null);
        Assert.Equal("Found 2 drivers.", viewModel.StatusMessage);
        var changed = new List<string?>();
        // The listener is attached before the check, so it records only changes that the check
        // makes.
        viewModel.Drivers[0].PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        await viewModel.CheckUpdatesCommand.ExecuteAsync(null);

        Assert.Equal("Found 1 updates!", viewModel.StatusMessage);
        Assert.True(viewModel.Drivers[0].IsUpdateAvailable);
        Assert.Equal("http://localhost/files/laser-1.10.zip", viewModel.Drivers[0].DownloadUrl);
        // Only IsUpdateAvailable raises PropertyChanged; DownloadUrl changes without a
        // notification.
        Assert.Equal(new[] { "IsUpdateAvailable" }, changed);
        Assert.False(viewModel.Drivers[1].IsUpdateAvailable);
    }

    [Fact]
    public async Task DownloadedPackageIsSavedUnderTheDataFolder()
    {
        using var host = HostWithCatalog();

        var path = await host.Get<IDriverService>().DownloadDriverAsync("http://localhost/files/laser-1.10.zip");

        // The file name is the last segment of the URL, and the file is placed in a drivers folder
        // under the data directory.
        Assert.Equal(Path.Combine(host.DataDirectory, "drivers", "laser-1.10.zip"), path);
        Assert.Equal(new byte[] { 80, 75, 3, 4 }, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task DashboardCountsPrintersDriversUpdatesAndLicence()
    {
        using var host = HostWithCatalog();
        await host.Get<IQueueService>().ScaffoldAsync();

        var viewModel = host.Get<DashboardViewModel>();
        // The view model starts loading when it is created, so the test waits until refreshing has
        // stopped and the license text has left its placeholder.
        await TestHost.Until(() => !viewModel.IsRefreshing && viewModel.LicenseStatus != "Checking...");

        Assert.Equal(2, viewModel.PrinterCount);
        Assert.Equal(2, viewModel.DriverCount);
        // The single update is the Laser PCL6 driver.
        Assert.Equal(1, viewModel.UpdateCount);
        Assert.Equal("Trial", viewModel.LicenseStatus);
    }

    [Fact]
    public async Task FullDiagnosticQueuesOneInventoryOfThePrinters()
    {
        using var host = HostWithCatalog();

        await host.Get<IDiagnosticService>().RunFullDiagnosticAsync();

        var item = Assert.Single(await host.Get<IQueueRepository>().GetPendingAsync());
        Assert.Equal("Inventory", item.Type);
        using var payload = JsonDocument.Parse(item.Payload);
        // The deviceId equals the fingerprint computed from the same WMI data.
        Assert.Equal(host.Get<IHardwareIdService>().GenerateFingerprint(), payload.RootElement.GetProperty("deviceId").GetString());
        var printers = payload.RootElement.GetProperty("printers").EnumerateArray().ToList();
        Assert.Equal(new[] { "Office Laser", "Label Printer" }, printers.Select(p => p.GetProperty("name").GetString()));
        Assert.Equal("Offline", printers[1].GetProperty("status").GetString());
    }

    [Fact]
    public void FingerprintNeedsTwoOfProcessorBoardAndMachineGuid()
    {
        using var host = new TestHost();
        host.UseWmi(Wmi);
        var fingerprint = new HardwareIdService().GenerateFingerprint();
        Assert.Matches("^[0-9A-F]{64}$", fingerprint);

        // With only the processor entry left, too few identifiers are found, and
        // GenerateFingerprint returns null.
        host.UseWmi("""{ "Win32_Processor": [ { "ProcessorId": "BFEBFBFF000906EA" } ] }""");
        Assert.Null(new HardwareIdService().GenerateFingerprint());
    }
}
