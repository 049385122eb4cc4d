/*
 * Defines printer diagnostics: scanning local printers, pinging one address, and running a full
 * diagnostic pass.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PrinterAgent.Core.Models;

namespace PrinterAgent.Core.Services;

public interface IDiagnosticService
{
    Task<List<PrinterInfo>> ScanLocalPrintersAsync();
    Task<bool> PingPrinterAsync(string address);
    Task RunFullDiagnosticAsync();
}
