/*
 * Runs the background worker against a WMI data file of its own and the recording server, and
 * checks what the worker sends and when. The queue is scaffolded and the telemetry choice saved
 * before Start, so the first pass sees them. The loop runs on another task, so the tests poll with
 * TestHost.Until until the inventory request arrives and the pending queue is empty.
 */
using System.Text.Json;
using PrinterAgent.Core.Repositories;
using PrinterAgent.Core.Services;

namespace PrinterAgent.Tests;

public class BackgroundWorkerTests
{
    /// <summary>
    /// One printer record is enough here, because the inventory test reads back only its Name from
    /// the posted JSON.
    /// </summary>
    private const string Wmi = """
        { "Win32_Printer": [ { "Name": "Office Laser", "PortName": "USB001", "DriverName": "Laser PCL6", "PrinterStatus": 3 } ] }
        """;

    [Fact]
    public async Task StartSendsThisMachinesInventoryAndStopEndsTheLoop()
    {
        using var host = new TestHost();
        host.UseWmi(Wmi);
        await host.Get<IQueueService>().ScaffoldAsync();
        var worker = host.Get<IBackgroundWorker>();

        worker.Start();
        // A second Start while the loop runs is expected not to begin another loop; the test later
        // asserts that only one inventory request was seen.
        worker.Start();
        await TestHost.Until(() => host.Server.RequestsTo("/inventory").Count == 1);
        // Until takes a synchronous Func<bool>, so the pending list is read with .Result inside
        // the condition.
        await TestHost.Until(() => !host.Get<IQueueRepository>().GetPendingAsync().Result.Any());

        using var inventory = JsonDocument.Parse(host.Server.RequestsTo("/inventory")[0].Body);
        Assert.Equal("Office Laser", inventory.RootElement.GetProperty("printers")[0].GetProperty("name").GetString());

        // A loop that Stop ended lets a new Start run a pass at once, which sends this item.
        worker.Stop();
        await host.Get<IQueueService>().EnqueueAsync("Telemetry", "{\"deviceId\":\"after-stop\"}");
        worker.Start();
        await TestHost.Until(() => host.Server.RequestsTo("/telemetry").Count == 1);
        Assert.Single(host.Server.RequestsTo("/inventory"));
    }

    [Theory]
    [InlineData(false, 0)]
    [InlineData(true, 1)]
    public async Task TelemetryIsQueuedOnlyWhileOptedIn(bool optIn, int expected)
    {
        using var host = new TestHost();
        host.UseWmi(Wmi);
        var configService = host.Get<IConfigService>();
        var config = configService.Load();
        config.TelemetryOptIn = optIn;
        configService.Save(config);

        host.Get<IBackgroundWorker>().Start();
        await TestHost.Until(() => host.Server.RequestsTo("/inventory").Count == 1);
        // Waiting for the queue to drain makes sure any telemetry item that the pass queued has
        // been posted before the requests are counted.
        await TestHost.Until(() => !host.Get<IQueueRepository>().GetPendingAsync().Result.Any());

        var telemetry = host.Server.RequestsTo("/telemetry");
        Assert.Equal(expected, telemetry.Count);
        // The body is read only when one request was sent, because telemetry[0] would otherwise be
        // out of range.
        if (expected == 1)
            Assert.Contains("\"licenseState\":\"Unlicensed\"", telemetry[0].Body);
    }
}
