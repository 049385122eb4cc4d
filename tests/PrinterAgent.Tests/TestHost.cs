using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using PrinterAgent.App.ViewModels;
using PrinterAgent.Core.Repositories;
using PrinterAgent.Core.Services;
using PrinterAgent.Infrastructure.Configuration;
using PrinterAgent.Infrastructure.Http;
using PrinterAgent.Infrastructure.Persistence;
using PrinterAgent.Infrastructure.Platform;
using PrinterAgent.Infrastructure.Services;

// Tests share process-wide settings (XDG_DATA_HOME, WMI_DATA_FILE, appsettings.json beside the
// test assembly), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrinterAgent.Tests;

/// <summary>
/// The services joined as App.OnLaunched joins them, over a data folder of this test's own and
/// an HTTP handler that stands in for the vendor server.
/// </summary>
public sealed class TestHost : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "PrinterAgentTests", Guid.NewGuid().ToString("N"));
    public TestServer Server { get; } = new();
    public ServiceProvider Services { get; }

    public TestHost()
    {
        // On Linux LocalApplicationData is $XDG_DATA_HOME, when it exists, so ConfigService puts
        // its folder here.
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        var services = new ServiceCollection();
        services.AddSingleton<IConfigService>(new ConfigService());
        services.AddLogging();
        services.AddSingleton<IHardwareIdService, HardwareIdService>();
        services.ConfigureHttpClientDefaults(builder => builder.ConfigurePrimaryHttpMessageHandler(() => Server));
        services.AddHttpClient<IApiClient, ApiClient>();
        services.AddSingleton<ILicenseService, LicenseService>();
        services.AddSingleton<IQueueRepository, SqliteQueueRepository>();
        services.AddSingleton<IQueueService, QueueService>();
        services.AddSingleton<IDiagnosticService, DiagnosticService>();
        services.AddSingleton<IDriverService, DriverService>();
        services.AddSingleton<IBackgroundWorker, BackgroundWorker>();
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<PrintersViewModel>();
        services.AddTransient<DriversViewModel>();
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// Waits up to ten seconds for work that runs on another task.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Points the WMI stand-in at a data file of this test's own.
    /// </summary>
    public void UseWmi(string json)
    {
        var path = Path.Combine(Root, "wmi.json");
        File.WriteAllText(path, json);
        Environment.SetEnvironmentVariable("WMI_DATA_FILE", path);
    }

    public string DataDirectory => Get<IConfigService>().GetDataDirectory();

    public void Dispose()
    {
        Get<IBackgroundWorker>().Stop();
        Services.Dispose();
        Environment.SetEnvironmentVariable("WMI_DATA_FILE", null);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(Root, true);
    }
}

/// <summary>
/// Records each request with its body and answers with Respond (200 and "{}" unless a test sets it).
/// </summary>
public sealed class TestServer : HttpMessageHandler
{
    public List<(string Method, string Path, string Body)> Requests { get; } = new();
    public Func<HttpRequestMessage, string, HttpResponseMessage> Respond { get; set; } = (_, _) => Json(200, "{}");

    public static HttpResponseMessage Json(int status, string json) =>
        new((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    public List<(string Method, string Path, string Body)> RequestsTo(string path)
    {
        lock (Requests) return Requests.Where(r => r.Path.EndsWith(path)).ToList();
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content == null ? string.Empty : await request.Content.ReadAsStringAsync(cancellationToken);
        lock (Requests) Requests.Add((request.Method.Method, request.RequestUri!.PathAndQuery, body));
        return Respond(request, body);
    }
}
