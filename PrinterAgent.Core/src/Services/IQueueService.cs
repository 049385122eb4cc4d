/*
 * Defines enqueueing a typed string payload, processing the queue, and a ScaffoldAsync step.
 */
using System.Threading.Tasks;
using PrinterAgent.Core.Models;

namespace PrinterAgent.Core.Services;

public interface IQueueService
{
    Task EnqueueAsync(string type, string payload);
    Task ProcessQueueAsync();
    Task ScaffoldAsync();
}
