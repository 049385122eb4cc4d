/*
 * Runs a staged system diagnostic and reports it through a progress value, a current-task label
 * and a newest-first log list. RunFullDiagnosticAsync scans local printers, probes the backend,
 * then queues inventory through the diagnostic service, raising Progress at fixed steps of 10, 40,
 * 70, 90 and 100. An exception at any stage is logged, added to the list and marks the task
 * Failed, leaving Progress at the last step reached. Log entries are added through the UI
 * dispatcher queue.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.UI.Dispatching;
using PrinterAgent.Core.Services;

namespace PrinterAgent.App.ViewModels;

/// <summary>
/// One row of the diagnostic log; Type is free text, and this view model writes Info, Success or
/// Error.
/// </summary>
public class DiagnosticLogEntry
{
    /// <summary>
    /// Set when the entry is constructed, which happens inside the action that AddLog dispatches.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Message { get; set; } = string.Empty;
    public string Type { get; set; } = "Info";
}

public partial class DiagnosticsViewModel : ObservableObject
{
    private readonly IDiagnosticService _diagnosticService;
    private readonly IApiClient _apiClient;
    private readonly ILogger<DiagnosticsViewModel> _logger;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string _currentTask = "Ready to start scan";

    public ObservableCollection<DiagnosticLogEntry> Logs { get; } = new();

    public DiagnosticsViewModel(
        IDiagnosticService diagnosticService,
        IApiClient apiClient,
        ILogger<DiagnosticsViewModel> logger)
    {
        _diagnosticService = diagnosticService;
        _apiClient = apiClient;
        _logger = logger;
        RunFullDiagnosticCommand = new AsyncRelayCommand(RunFullDiagnosticAsync);
    }

    public IAsyncRelayCommand RunFullDiagnosticCommand { get; }

    private async Task RunFullDiagnosticAsync()
    {
        IsRunning = true;
        Progress = 0;
        // Earlier entries are cleared here directly, while new ones arrive later through the
        // dispatcher.
        Logs.Clear();

        try
        {
            AddLog("Starting system diagnostic...", "Info");
            Progress = 10;

            CurrentTask = "Scanning local printers...";
            var printers = await _diagnosticService.ScanLocalPrintersAsync();
            AddLog($"Found {printers.Count} local printers.", "Success");
            Progress = 40;

            CurrentTask = "Testing connectivity to backend...";
            // Any answer from the API's base address counts as online; a failed request as offline.
            await _apiClient.GetAsync<object>(string.Empty);
            var online = _apiClient.IsOnline;
            AddLog(online ? "Cloud connectivity: OK" : "Cloud connectivity: the server could not be reached.", online ? "Success" : "Error");
            Progress = 70;

            CurrentTask = "Queueing inventory data...";
            await _diagnosticService.RunFullDiagnosticAsync();
            AddLog("Inventory payload queued for synchronization.", "Info");
            Progress = 90;

            AddLog(online ? "Diagnostic complete. All systems nominal." : "Diagnostic complete. The inventory stays queued until the server can be reached.", online ? "Success" : "Info");
            Progress = 100;
            CurrentTask = "Complete";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Diagnostic failed");
            AddLog($"Diagnostic failed: {ex.Message}", "Error");
            CurrentTask = "Failed";
        }
        finally
        {
            IsRunning = false;
        }
    }

    /// <summary>
    /// Resolves the DispatcherQueue from App.Services on each call and queues an insert at index 0,
    /// so the newest entry is shown first.
    /// </summary>
    private void AddLog(string message, string type)
    {
        var dispatcherQueue = App.Services.GetRequiredService<DispatcherQueue>();

        dispatcherQueue.TryEnqueue(() => Logs.Insert(0, new DiagnosticLogEntry
        {
            Message = message,
            Type = type
        }));
    }
}
