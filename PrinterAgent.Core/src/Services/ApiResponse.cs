namespace PrinterAgent.Core.Services;

/// <summary>
/// Success follows the HTTP status; Error holds the server's "error" text or the exception's
/// message when the request failed.
/// </summary>
public class ApiResponse<T>
{
    public bool Success { get; set; }
    public int StatusCode { get; set; }
    public T? Data { get; set; }
    public string? Error { get; set; }
    public string? ETag { get; set; }
    public bool NotModified { get; set; }
}
