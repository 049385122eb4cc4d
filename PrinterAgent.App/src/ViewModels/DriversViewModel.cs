/*
 * Lists installed drivers and counts how many have updates, for a drivers view. LoadDriversCommand
 * replaces the Drivers collection with what the driver service returns. CheckUpdatesCommand asks
 * the service about each driver already in that collection, so updates are checked only for a list
 * loaded earlier. Both commands share IsLoading and StatusMessage for progress and results.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Services;

namespace PrinterAgent.App.ViewModels;

public partial class DriversViewModel : ObservableObject
{
    private readonly IDriverService _driverService;
    private readonly ILogger<DriversViewModel> _logger;

    public ObservableCollection<DriverInfo> Drivers { get; } = new();

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = "Ready";

    public DriversViewModel(IDriverService driverService, ILogger<DriversViewModel> logger)
    {
        _driverService = driverService;
        _logger = logger;

        LoadDriversCommand = new AsyncRelayCommand(LoadDriversAsync);
        CheckUpdatesCommand = new AsyncRelayCommand(CheckUpdatesAsync);
    }

    public IAsyncRelayCommand LoadDriversCommand { get; }
    public IAsyncRelayCommand CheckUpdatesCommand { get; }

    private async Task LoadDriversAsync()
    {
        IsLoading = true;
        StatusMessage = "Scanning for installed drivers...";
        // Cleared before the fetch, so a failed scan leaves the list empty rather than showing the
        // old drivers.
        Drivers.Clear();

        try
        {
            var installed = await _driverService.GetInstalledDriversAsync();
            foreach (var driver in installed)
            {
                Drivers.Add(driver);
            }
            StatusMessage = $"Found {Drivers.Count} drivers.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading drivers in ViewModel");
            StatusMessage = "Error scanning drivers.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task CheckUpdatesAsync()
    {
        IsLoading = true;
        StatusMessage = "Checking for updates...";

        try
        {
            int updatesFound = 0;
            // With nothing loaded the loop does not run, and the message reports all drivers as up
            // to date.
            foreach (var driver in Drivers)
            {
                if (await _driverService.CheckForUpdatesAsync(driver))
                {
                    updatesFound++;
                }
            }
            // For example, two true answers out of five drivers give Found 2 updates!.
            StatusMessage = updatesFound > 0 ? $"Found {updatesFound} updates!" : "All drivers are up to date.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking for updates");
            StatusMessage = "Error checking updates.";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
