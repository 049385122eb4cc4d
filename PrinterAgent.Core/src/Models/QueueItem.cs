using System;

namespace PrinterAgent.Core.Models;

/// <summary>
/// One row of the Queue table; Payload holds the item's JSON.
/// </summary>
public class QueueItem
{
    public long Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public int RetryCount { get; set; }
    public DateTime? NextRetryAt { get; set; }
    public string? Error { get; set; }
}
