/*
 * Reads the local printers from WMI's Win32_Printer on a thread-pool task and gives each row as a
 * PrinterInfo with a text status. It can also ping one printer by address. The full diagnostic
 * chains these steps: it scans, picks a device id and hands the whole printer list to the queue
 * service as one camelCase JSON item. Nothing is sent to the server from here.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Services;

namespace PrinterAgent.Infrastructure.Platform
{
    public class DiagnosticService : IDiagnosticService
    {
        /// <summary>
        /// The vendor API reads camelCase JSON, and QueueService posts the stored payload as it is.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new(JsonSerializerDefaults.Web);

        private readonly IQueueService _queueService;
        private readonly IConfigService _configService;
        private readonly IHardwareIdService _hardwareIdService;
        private readonly ILogger<DiagnosticService> _logger;

        public DiagnosticService(IQueueService queueService, IConfigService configService, IHardwareIdService hardwareIdService, ILogger<DiagnosticService> logger)
        {
            _queueService = queueService;
            _configService = configService;
            _hardwareIdService = hardwareIdService;
            _logger = logger;
        }

        /// <summary>
        /// WMI errors are not caught here, so callers can report a failed scan.
        /// </summary>
        public Task<List<PrinterInfo>> ScanLocalPrintersAsync()
        {
            // The WMI enumeration is synchronous, so it runs inside Task.Run; any WMI exception
            // faults the returned task instead of throwing at the call.
            return Task.Run(() =>
            {
                var printers = new List<PrinterInfo>();
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT Name, PortName, DriverName, PrinterStatus FROM Win32_Printer");
                foreach (System.Management.ManagementBaseObject obj in searcher.Get())
                {
                    // A property that is missing or null in a row becomes an empty string, so the
                    // three text fields are never null.
                    printers.Add(new PrinterInfo
                    {
                        Name = obj["Name"]?.ToString() ?? string.Empty,
                        PortName = obj["PortName"]?.ToString() ?? string.Empty,
                        DriverName = obj["DriverName"]?.ToString() ?? string.Empty,
                        Status = StatusText(obj["PrinterStatus"])
                    });
                }
                _logger.LogInformation("Found {Count} printers.", printers.Count);
                return printers;
            });
        }

        public async Task<bool> PingPrinterAsync(string address)
        {
            try
            {
                using var ping = new Ping();
                // The timeout is 2000 ms. A timeout comes back as a non-Success status, while an
                // unusable address throws and is caught below, so both unreachable and invalid
                // addresses give false.
                var reply = await ping.SendPingAsync(address, 2000);
                return reply.Status == IPStatus.Success;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Ping to {Address} failed", address);
                return false;
            }
        }

        /// <summary>
        /// Queues this machine's printers as one "Inventory" item for the background sync.
        /// </summary>
        public async Task RunFullDiagnosticAsync()
        {
            // A failed scan throws out of here before anything is queued.
            var printers = await ScanLocalPrintersAsync();
            var config = _configService.Load();
            // The device id comes from the fingerprint stored at licence activation, then a
            // freshly generated fingerprint, then the machine name, in that order.
            var payload = new InventoryPayload
            {
                DeviceId = config.MachineFingerprint ?? _hardwareIdService.GenerateFingerprint() ?? Environment.MachineName,
                Printers = printers
            };
            // The Web defaults make the property names camelCase, for example
            // {"deviceId":...,"printers":[{"name":...,"portName":...}]}.
            await _queueService.EnqueueAsync("Inventory", JsonSerializer.Serialize(payload, JsonOpts));
        }

        /// <summary>
        /// Win32_Printer.PrinterStatus as text; a missing or unlisted value is "Unknown".
        /// </summary>
        private static string StatusText(object? printerStatus)
        {
            // Convert.ToInt32 accepts whatever boxed integer type the row holds. For example, 3
            // gives "Idle", while 2 or 9 fall through to "Unknown". A value that cannot convert
            // throws and fails the whole scan.
            return printerStatus == null ? "Unknown" : Convert.ToInt32(printerStatus) switch
            {
                1 => "Other",
                3 => "Idle",
                4 => "Printing",
                5 => "Warming up",
                6 => "Stopped printing",
                7 => "Offline",
                _ => "Unknown"
            };
        }
    }
}
