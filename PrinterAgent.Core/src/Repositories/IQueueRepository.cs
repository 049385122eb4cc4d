/*
 * Defines storage for queued items: add one, fetch pending items in batches, update or delete by
 * ID, or clear everything.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PrinterAgent.Core.Models;

namespace PrinterAgent.Core.Repositories;

public interface IQueueRepository
{
    Task EnqueueAsync(QueueItem item);
    /// <summary>
    /// The limit parameter caps the batch size and defaults to ten.
    /// </summary>
    Task<IEnumerable<QueueItem>> GetPendingAsync(int limit = 10);
    Task DeleteAsync(long id);
    Task UpdateAsync(QueueItem item);
    Task ClearAsync();
}
