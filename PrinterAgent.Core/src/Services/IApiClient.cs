/*
 * Defines the client used to call the server with typed responses for GET and POST, plus an online
 * flag and a connectivity event.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PrinterAgent.Core.Services;

public interface IApiClient
{
    Task<ApiResponse<T>> PostAsync<T>(string endpoint, object body, Dictionary<string, string>? headers = null);
    Task<ApiResponse<T>> GetAsync<T>(string endpoint, Dictionary<string, string>? queryParams = null);
    /// <summary>
    /// The ETag lets the server answer with an unchanged-resource reply instead of a full body, per
    /// standard HTTP conditional requests.
    /// </summary>
    Task<ApiResponse<T>> GetWithETagAsync<T>(string endpoint, string etag);
    bool IsOnline { get; }
    event EventHandler<bool>? ConnectivityChanged;
}
