/*
 * Gathers printer, driver, pending-update and license figures from injected services into bindable
 * properties for a dashboard. The constructor builds RefreshCommand around RefreshAsync and also
 * starts one refresh without awaiting it, so the first load begins as soon as the view model
 * exists. A refresh fills the values in order and logs any exception rather than rethrowing it.
 * Values set before a failure keep their new numbers, and later ones keep their old ones.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PrinterAgent.Core.Services;

namespace PrinterAgent.App.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    private readonly IDiagnosticService _diagnosticService;
    private readonly IDriverService _driverService;
    private readonly ILicenseService _licenseService;
    private readonly ILogger<DashboardViewModel> _logger;

    [ObservableProperty]
    private int _printerCount;

    [ObservableProperty]
    private int _driverCount;

    [ObservableProperty]
    private int _updateCount;

    [ObservableProperty]
    private bool _isRefreshing;

    [ObservableProperty]
    private string _licenseStatus = "Checking...";

    public DashboardViewModel(
        IDiagnosticService diagnosticService,
        IDriverService driverService,
        ILicenseService licenseService,
        ILogger<DashboardViewModel> logger)
    {
        _diagnosticService = diagnosticService;
        _driverService = driverService;
        _licenseService = licenseService;
        _logger = logger;

        RefreshCommand = new AsyncRelayCommand(RefreshAsync);
        
        // Initial load
        _ = RefreshAsync();
    }

    public IAsyncRelayCommand RefreshCommand { get; }

    /// <summary>
    /// IsRefreshing stays true from the start until the finally block, whether the refresh succeeds
    /// or fails.
    /// </summary>
    private async Task RefreshAsync()
    {
        IsRefreshing = true;
        try
        {
            var printers = await _diagnosticService.ScanLocalPrintersAsync();
            PrinterCount = printers.Count;

            var drivers = await _driverService.GetInstalledDriversAsync();
            DriverCount = drivers.Count;

            // Counted locally and set once, so a repeated or overlapping refresh shows its own
            // total rather than adding to another one.
            var updateCount = 0;
            // Each driver is checked with its own awaited call, one after another; with no drivers
            // the count stays 0.
            foreach (var driver in drivers)
            {
                if (await _driverService.CheckForUpdatesAsync(driver))
                {
                    updateCount++;
                }
            }
            UpdateCount = updateCount;

            var license = await _licenseService.GetCurrentStateAsync();
            LicenseStatus = license.State.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing dashboard");
        }
        finally
        {
            IsRefreshing = false;
        }
    }
}
