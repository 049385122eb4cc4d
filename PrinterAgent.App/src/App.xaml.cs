/*
 * Builds the app at launch: it registers config, logging, HTTP, licensing, queue, diagnostics,
 * driver and worker services plus the page view models in one container, exposed through the
 * static Services property, and then opens the main window. Serilog file logging is set up first,
 * under the data directory the config service reports. The stored config also sets the
 * run-at-sign-in entry and the theme. After the container exists, a thread-pool task creates the
 * queue schema and then starts the background worker.
 */
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using PrinterAgent.App.ViewModels;
using PrinterAgent.Core.Repositories;
using PrinterAgent.Core.Services;
using PrinterAgent.Infrastructure.Configuration;
using PrinterAgent.Infrastructure.Http;
using PrinterAgent.Infrastructure.Persistence;
using PrinterAgent.Infrastructure.Platform;
using PrinterAgent.Infrastructure.Services;
using Serilog;

namespace PrinterAgent.App;

public partial class App : Application
{
    private Window? m_window;

    /// <summary>
    /// Assigned in OnLaunched before MainWindow is created, because MainWindow's constructor
    /// resolves services through it.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = default!;
    /// <summary>
    /// Null until OnLaunched has created the window.
    /// </summary>
    public static Window? MainWindowInstance { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Setup DI
        var services = new ServiceCollection();

        // Core & infra
        var configService = new ConfigService();
        // The same instance is used directly below, so the data directory and stored settings are
        // read before the container exists.
        services.AddSingleton<IConfigService>(configService);
        
        var dataDir = configService.GetDataDirectory();
        var logDir = Path.Combine(dataDir, "logs");
        if (!Directory.Exists(logDir))
        {
            Directory.CreateDirectory(logDir);
        }
        
        // Files roll daily, with the date inserted into the name pattern. At most 30 files are
        // kept, each capped at 1024 × 1024 × 1024 bytes (1 GiB).
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(Path.Combine(logDir, "PrinterAgent-.log"), outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}", rollingInterval: RollingInterval.Day, retainedFileCountLimit: 30, fileSizeLimitBytes: 1024 * 1024 * 1024) 
            .CreateLogger();
        
        // Injected ILogger<T> instances write through the same static logger, so both logging
        // styles end up in the same files.
        services.AddLogging(builder => builder.AddSerilog(Log.Logger));
        var storedConfig = configService.Load();
        // Runs on every launch, so the Run entry follows the stored setting and the current
        // executable path.
        ApplyAutoStart(storedConfig.AutoStartEnabled);
        
        // Captures the dispatcher queue of the thread running OnLaunched, the UI thread.
        services.AddSingleton(Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread());
        services.AddSingleton<IHardwareIdService, HardwareIdService>();
        // Registered as a typed client, so each resolution gets an HttpClient from the factory.
        services.AddHttpClient<IApiClient, ApiClient>();
        services.AddSingleton<ILicenseService, LicenseService>();

        // Persistence
        services.AddSingleton<IQueueRepository, SqliteQueueRepository>();
        services.AddSingleton<IQueueService, QueueService>();

        // Services
        services.AddSingleton<IDiagnosticService, DiagnosticService>();
        services.AddSingleton<IDriverService, DriverService>();
        services.AddSingleton<IBackgroundWorker, BackgroundWorker>();

        // Transient, so each resolution creates a new view model.
        services.AddTransient<DashboardViewModel>();
        services.AddTransient<PrintersViewModel>();
        services.AddTransient<DriversViewModel>();
        services.AddTransient<DiagnosticsViewModel>();
        services.AddTransient<SupportViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<LicenseViewModel>();
        services.AddTransient<AboutViewModel>();
        
        // Every registration must come before this call; later ones would not reach this provider.
        Services = services.BuildServiceProvider();

        // Init SQLite Schema & Start Worker on Background thread so we don't block UI
        _ = Task.Run(async () =>
        {
            // The schema must exist before the worker starts, so both steps run in sequence inside
            // one task; a failure is logged, since nothing else observes this task.
            try
            {
                await Services.GetRequiredService<IQueueService>().ScaffoldAsync();
                Services.GetRequiredService<IBackgroundWorker>().Start();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Queue set-up failed; the background worker was not started");
            }
        });

        // Global exception handler
        this.UnhandledException += (s, e) =>
        {
            // The logger is resolved only when an exception arrives.
            var logger = Services.GetRequiredService<ILogger<App>>();
            logger.LogCritical(e.Exception, "Unhandled exception");
            e.Handled = true; // Keep process alive
        };

        m_window = new MainWindow();
        MainWindowInstance = m_window;
        // Applied after MainWindowInstance is assigned and before the window is activated.
        SettingsViewModel.ApplyTheme(storedConfig.Theme);
        m_window.Activate();
    }

    /// <summary>
    /// Sets whether Windows starts the app at sign-in, through the current user's Run key; used
    /// at launch with the stored setting and whenever the setting changes.
    /// </summary>
    public static void ApplyAutoStart(bool enabled)
    {
        try
        {
            // CreateSubKey opens the key, creating it if it is absent, and the using disposes it
            // at the end of the block.
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            if (enabled)
            {
                // The path is quoted so that a path with spaces is read as one command.
                key.SetValue("PrinterAgent", $"\"{Environment.ProcessPath}\"");
            }
            else
            {
                // Removing a value that is not there is not an error, so disabling twice does no
                // harm.
                key.DeleteValue("PrinterAgent", throwOnMissingValue: false);
            }
        }
        catch (Exception ex)
        {
            // A registry failure is only logged, so the launch or settings change carries on.
            Log.Warning(ex, "Could not update the run-at-sign-in setting");
        }
    }
}
