/*
 * Lists local printers for the UI by asking the diagnostic service to scan them.
 * RefreshPrintersCommand empties Printers, fills it from the scan result, and reports progress and
 * outcome through IsLoading and StatusMessage. A failed scan is logged and shown as a status
 * message instead of being rethrown.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Services;

namespace PrinterAgent.App.ViewModels;

public partial class PrintersViewModel : ObservableObject
{
    private readonly IDiagnosticService _diagnosticService;
    private readonly ILogger<PrintersViewModel> _logger;

    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string _statusMessage = "Ready";

    public ObservableCollection<PrinterInfo> Printers { get; } = new();

    public PrintersViewModel(IDiagnosticService diagnosticService, ILogger<PrintersViewModel> logger)
    {
        _diagnosticService = diagnosticService;
        _logger = logger;

        // Built as an AsyncRelayCommand, which by default reports CanExecute false while a refresh
        // is still running.
        RefreshPrintersCommand = new AsyncRelayCommand(RefreshPrintersAsync);
    }

    public IAsyncRelayCommand RefreshPrintersCommand { get; }

    private async Task RefreshPrintersAsync()
    {
        IsLoading = true;
        StatusMessage = "Scanning for printers...";
        // Cleared before scanning, so a failed scan leaves the list empty rather than stale.
        Printers.Clear();

        try
        {
            var list = await _diagnosticService.ScanLocalPrintersAsync();
            foreach (var p in list) Printers.Add(p);
            
            // Counts the collection after filling it, e.g. three results give "Found 3 printers."
            StatusMessage = $"Found {Printers.Count} printers.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scanning printers in ViewModel");
            StatusMessage = "Error scanning printers.";
        }
        finally
        {
            IsLoading = false;
        }
    }
}
