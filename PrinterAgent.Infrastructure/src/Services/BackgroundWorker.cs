/*
 * Runs a repeating loop on a thread-pool task that Start launches and Stop cancels, with a lock
 * around the cancellation source. Each pass verifies the licence, runs the diagnostic and optional
 * telemetry when they are due, and then drains the queue. The scan time is held only in memory, so
 * a new instance scans on its first pass.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PrinterAgent.Core.Services;

namespace PrinterAgent.Infrastructure.Services
{
    /// <summary>
    /// One pass a minute on a background task: the licence check (online at most once a day), a
    /// scan at start and then every ScanIntervalHours, and the queue sync. A failing pass is
    /// logged and the next one runs as usual.
    /// </summary>
    public class BackgroundWorker : IBackgroundWorker
    {
        private static readonly TimeSpan PassInterval = TimeSpan.FromMinutes(1);

        private readonly ILicenseService _licenseService;
        private readonly IDiagnosticService _diagnosticService;
        private readonly IQueueService _queueService;
        private readonly IConfigService _configService;
        private readonly IHardwareIdService _hardwareIdService;
        private readonly ILogger<BackgroundWorker> _logger;
        /// <summary>
        /// Guards _cts so that concurrent Start and Stop calls see a single state.
        /// </summary>
        private readonly object _sync = new();
        private CancellationTokenSource? _cts;
        /// <summary>
        /// Stays null until the first scan completes. Stop does not reset it, so after Stop and
        /// Start the next scan waits for the interval.
        /// </summary>
        private DateTime? _lastScan;

        public BackgroundWorker(ILicenseService licenseService, IDiagnosticService diagnosticService, IQueueService queueService, IConfigService configService, IHardwareIdService hardwareIdService, ILogger<BackgroundWorker> logger)
        {
            _licenseService = licenseService;
            _diagnosticService = diagnosticService;
            _queueService = queueService;
            _configService = configService;
            _hardwareIdService = hardwareIdService;
            _logger = logger;
        }

        /// <summary>
        /// A second Start while the loop runs does nothing.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                if (_cts != null)
                    return;

                _cts = new CancellationTokenSource();
                var token = _cts.Token;
                // The token is read here, so the loop never touches _cts, which Stop disposes and
                // clears. The task is discarded because RunAsync handles its own errors.
                _ = Task.Run(() => RunAsync(token));
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                // Cancel ends a pending delay at once. A pass already running is not interrupted,
                // since RunPassAsync takes no token, and the loop exits after that pass.
                _cts?.Cancel();
                _cts?.Dispose();
                _cts = null;
            }
        }

        private async Task RunAsync(CancellationToken token)
        {
            _logger.LogInformation("Background worker started.");
            while (!token.IsCancellationRequested)
            {
                try
                {
                    await RunPassAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Background pass failed");
                }

                try
                {
                    // The delay follows the pass, so passes never overlap and start roughly a
                    // pass's duration plus one minute apart.
                    await Task.Delay(PassInterval, token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            _logger.LogInformation("Background worker stopped.");
        }

        private async Task RunPassAsync()
        {
            // Only the resulting State is used in this pass, and only for telemetry.
            var license = await _licenseService.VerifyAsync();
            var config = _configService.Load();

            // With ScanIntervalHours 6, the first pass scans and later passes scan once at least
            // six hours have gone by. A value of 0 or less scans on every pass.
            if (_lastScan == null || DateTime.UtcNow - _lastScan.Value >= TimeSpan.FromHours(config.ScanIntervalHours))
            {
                await _diagnosticService.RunFullDiagnosticAsync();
                if (config.TelemetryOptIn)
                {
                    // Default serializer options keep these lower-case names as written, and
                    // licenseState is the enum's name, such as "Active".
                    var telemetry = new
                    {
                        deviceId = config.MachineFingerprint ?? _hardwareIdService.GenerateFingerprint() ?? Environment.MachineName,
                        licenseState = license.State.ToString(),
                        timestamp = DateTime.UtcNow
                    };
                    await _queueService.EnqueueAsync("Telemetry", JsonSerializer.Serialize(telemetry));
                }
                // The scan time is set only after the diagnostic and telemetry succeed, so a
                // failed scan is retried on the next pass.
                _lastScan = DateTime.UtcNow;
            }

            // The queue is processed on every pass, whether or not a scan was due.
            await _queueService.ProcessQueueAsync();
        }
    }
}
