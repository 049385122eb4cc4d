namespace PrinterAgent.Core.Models;

public class PrinterInfo
{
    public string Name { get; set; } = string.Empty;
    public string PortName { get; set; } = string.Empty;
    public string DriverName { get; set; } = string.Empty;
    /// <summary>
    /// The text of WMI's PrinterStatus, such as "Idle" or "Offline".
    /// </summary>
    public string Status { get; set; } = string.Empty;
}
