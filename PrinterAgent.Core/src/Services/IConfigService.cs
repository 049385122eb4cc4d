/*
 * Defines loading and saving AppConfig, and locating the data directory.
 */
using PrinterAgent.Core.Models;

namespace PrinterAgent.Core.Services;

public interface IConfigService
{
    AppConfig Load();
    void Save(AppConfig config);
    string GetDataDirectory();
    bool IsPortableMode();
}
