/*
 * Checks that ConfigService keeps its settings in config.json under the test's own data folder,
 * which TestHost sets through XDG_DATA_HOME. Also checks that an appsettings.json beside the test
 * assembly overrides the stored API endpoint, and that unreadable JSON is moved aside. The tests
 * read and write the files directly to confirm what Load and Save leave on disk.
 */
using System.Text.Json;
using PrinterAgent.Core.Services;
using PrinterAgent.Infrastructure.Configuration;

namespace PrinterAgent.Tests;

public class ConfigServiceTests
{
    [Fact]
    public void SavedSettingsLoadAgainInANewService()
    {
        using var host = new TestHost();
        var config = host.Get<IConfigService>();
        var saved = config.Load();
        saved.Theme = "Dark";
        saved.TelemetryOptIn = true;
        saved.LicenseKey = "KEY-1";
        config.Save(saved);

        // A fresh ConfigService outside the container shows that the values come from disk and not
        // from state held by the first instance.
        var loaded = new ConfigService().Load();

        Assert.Equal("Dark", loaded.Theme);
        Assert.True(loaded.TelemetryOptIn);
        Assert.Equal("KEY-1", loaded.LicenseKey);
        Assert.StartsWith(host.Root, config.GetDataDirectory());
        Assert.True(File.Exists(Path.Combine(config.GetDataDirectory(), "config.json")));
    }

    [Fact]
    public void AppSettingsBesideTheProgramOverrideTheStoredEndpoint()
    {
        using var host = new TestHost();
        var config = host.Get<IConfigService>();
        var stored = config.Load();
        stored.ApiEndpoint = "http://localhost:1/old";
        config.Save(stored);
        var appSettings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // This file lies in the shared test output folder, so the finally block deletes it; left
        // behind, it would override the endpoint in every later test.
        File.WriteAllText(appSettings, "{\"ApiEndpoint\":\"http://localhost:5080/api/v1\"}");
        try
        {
            Assert.Equal("http://localhost:5080/api/v1", config.Load().ApiEndpoint);
            var onDisk = File.ReadAllText(Path.Combine(config.GetDataDirectory(), "config.json"));
            // Load also writes the overriding endpoint back into config.json, not just into the
            // returned object.
            Assert.Contains("http://localhost:5080/api/v1", onDisk);
        }
        finally
        {
            File.Delete(appSettings);
        }
    }

    [Fact]
    public void CorruptConfigIsKeptAsideAndDefaultsReturned()
    {
        using var host = new TestHost();
        var config = host.Get<IConfigService>();
        var path = Path.Combine(config.GetDataDirectory(), "config.json");
        File.WriteAllText(path, "{ not json");

        var loaded = config.Load();

        Assert.Equal("System", loaded.Theme);
        Assert.Null(loaded.TrialStartDate);
        // The unreadable text is kept unchanged in a file with the .corrupt suffix.
        Assert.Equal("{ not json", File.ReadAllText(path + ".corrupt"));
        // Parsing succeeds only if Load replaced config.json with valid JSON; Dispose releases the
        // parsed document.
        JsonDocument.Parse(File.ReadAllText(path)).Dispose();
    }
}
