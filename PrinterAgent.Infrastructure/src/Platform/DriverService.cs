/*
 * Lists the printer drivers installed on this machine from WMI's signed-driver class, asks the
 * vendor API whether a newer version of a driver exists, and downloads a driver package to local
 * disk. The methods connect through DriverInfo: the update check fills DownloadUrl on a listed
 * driver, and that URL is what the download takes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Services;

namespace PrinterAgent.Infrastructure.Platform
{
    public class DriverService : IDriverService
    {
        private readonly IApiClient _apiClient;
        private readonly IConfigService _configService;
        /// <summary>
        /// The default client from the HTTP client factory, for packages at absolute URLs.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<DriverService> _logger;

        public DriverService(IApiClient apiClient, IConfigService configService, HttpClient httpClient, ILogger<DriverService> logger)
        {
            _apiClient = apiClient;
            _configService = configService;
            _httpClient = httpClient;
            _logger = logger;
        }

        public Task<List<DriverInfo>> GetInstalledDriversAsync()
        {
            // Task.Run keeps the synchronous WMI query off the caller's thread. The WHERE clause
            // keeps only rows whose DeviceClass is 'PRINTER'.
            return Task.Run(() =>
            {
                var drivers = new List<DriverInfo>();
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT DeviceName, DriverVersion, DriverProviderName FROM Win32_PnPSignedDriver WHERE DeviceClass = 'PRINTER'");
                foreach (System.Management.ManagementBaseObject obj in searcher.Get())
                {
                    drivers.Add(new DriverInfo
                    {
                        Name = obj["DeviceName"]?.ToString() ?? string.Empty,
                        Version = obj["DriverVersion"]?.ToString() ?? string.Empty,
                        Provider = obj["DriverProviderName"]?.ToString() ?? string.Empty
                    });
                }
                return drivers;
            });
        }

        /// <summary>
        /// True only when the server knows the driver and its version is newer (System.Version
        /// order); then IsUpdateAvailable and DownloadUrl are set on the driver.
        /// </summary>
        public async Task<bool> CheckForUpdatesAsync(DriverInfo driver)
        {
            // Any unsuccessful answer, such as a 404 for an unknown name, returns false and leaves
            // the driver untouched.
            var response = await _apiClient.GetAsync<LatestDriver>("drivers/latest", new Dictionary<string, string> { ["name"] = driver.Name });
            if (!response.Success || response.Data == null)
                return false;

            // Both versions must parse as System.Version, so "1.2a" gives false. Components that
            // are not given count as lower than zero, so installed "1.2" against latest "1.2.0"
            // counts as an update. This method never sets IsUpdateAvailable back to false.
            if (!Version.TryParse(response.Data.Version, out var latest) || !Version.TryParse(driver.Version, out var installed) || latest <= installed)
                return false;

            // DownloadUrl may still be null if the answer left it out, even though
            // IsUpdateAvailable becomes true.
            driver.DownloadUrl = response.Data.DownloadUrl;
            driver.IsUpdateAvailable = true;
            _logger.LogInformation("Driver {Name} {Installed} has update {Latest}.", driver.Name, installed, latest);
            return true;
        }

        /// <summary>
        /// Saves the package under the data folder's drivers folder, named as in the URL, and
        /// returns its path.
        /// </summary>
        public async Task<string> DownloadDriverAsync(string downloadUrl)
        {
            // A relative or malformed URL throws UriFormatException here, before any folder is
            // created.
            var uri = new Uri(downloadUrl);
            var fileName = Path.GetFileName(uri.LocalPath);
            var driversDir = Path.Combine(_configService.GetDataDirectory(), "drivers");
            Directory.CreateDirectory(driversDir);
            var localPath = Path.Combine(driversDir, string.IsNullOrWhiteSpace(fileName) ? "driver-package" : fileName);

            // A non-2xx status throws before File.Create, so an existing file of that name is left
            // as it was.
            using var response = await _httpClient.GetAsync(uri);
            response.EnsureSuccessStatusCode();
            // File.Create overwrites a file of the same name. The block closes the file before the
            // path is returned, so the caller gets a complete file.
            await using (var localStream = File.Create(localPath))
            {
                await response.Content.CopyToAsync(localStream);
            }
            _logger.LogInformation("Downloaded driver package to {Path}", localPath);
            return localPath;
        }

        /// <summary>
        /// The server's answer to drivers/latest.
        /// </summary>
        private sealed class LatestDriver
        {
            public string? Name { get; set; }
            public string? Version { get; set; }
            public string? DownloadUrl { get; set; }
        }
    }
}
