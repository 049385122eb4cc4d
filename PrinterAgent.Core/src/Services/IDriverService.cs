/*
 * Defines driver operations: listing installed drivers, checking one for updates, and downloading
 * from a URL, which yields a string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PrinterAgent.Core.Models;

namespace PrinterAgent.Core.Services;

public interface IDriverService
{
    Task<List<DriverInfo>> GetInstalledDriversAsync();
    Task<bool> CheckForUpdatesAsync(DriverInfo driver);
    Task<string> DownloadDriverAsync(string downloadUrl);
}
