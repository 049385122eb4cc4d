/*
 * Carries one device's printer list, stamped with the time it was built.
 */
using System;
using System.Collections.Generic;

namespace PrinterAgent.Core.Models;

public class InventoryPayload
{
    public string DeviceId { get; set; } = string.Empty;
    public List<PrinterInfo> Printers { get; set; } = new();
    /// <summary>
    /// Set in UTC when the object is constructed unless a caller overwrites it.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
