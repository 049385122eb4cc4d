/*
 * Queues telemetry and inventory payloads in the repository and later posts them to the API,
 * deleting each item once the server accepts it. ProcessQueueAsync handles one batch of due items
 * in creation order, one request at a time. It reschedules failures with a delay that doubles on
 * each retry. ScaffoldAsync records a trial start in the saved config the first time it finds
 * none.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Repositories;
using PrinterAgent.Core.Services;

namespace PrinterAgent.Infrastructure.Services
{
    public class QueueService : IQueueService
    {
        private readonly ILogger<QueueService> _logger;
        private readonly IQueueRepository _repository;
        private readonly IApiClient _apiClient;
        private readonly IConfigService _configService;

        public QueueService(ILogger<QueueService> logger, IQueueRepository repository, IApiClient apiClient, IConfigService configService)
        {
            _logger = logger;
            _repository = repository;
            _apiClient = apiClient;
            _configService = configService;
        }

        public async Task EnqueueAsync(string type, string payload)
        {
            var item = new QueueItem
            {
                Type = type,
                Payload = payload,
                CreatedAt = DateTime.UtcNow
            };
            await _repository.EnqueueAsync(item);
            _logger.LogInformation("Enqueued {Type} item.", type);
        }

        public async Task ProcessQueueAsync()
        {
            var items = await _repository.GetPendingAsync();
            foreach (var item in items)
            {
                try
                {
                    bool success = false;
                    // Type names are matched exactly. Any other type leaves success false and is
                    // rescheduled on every pass without being sent.
                    if (item.Type == "Telemetry")
                    {
                        // The payload is parsed to a JsonElement so it is posted as JSON rather
                        // than as a quoted string; invalid JSON throws and is handled by the
                        // catch.
                        var response = await _apiClient.PostAsync<object>("telemetry", JsonSerializer.Deserialize<JsonElement>(item.Payload));
                        success = response.Success;
                    }
                    else if (item.Type == "Inventory")
                    {
                        var response = await _apiClient.PostAsync<object>("inventory", JsonSerializer.Deserialize<JsonElement>(item.Payload));
                        success = response.Success;
                    }

                    if (success)
                    {
                        await _repository.DeleteAsync(item.Id);
                    }
                    else
                    {
                        item.RetryCount++;
                        // The delay is 2^RetryCount minutes, counted after the increment: the
                        // first failure waits 2 minutes, the third 8, and the tenth about 17
                        // hours.
                        item.NextRetryAt = DateTime.UtcNow.AddMinutes(Math.Pow(2, item.RetryCount)); // Exponential backoff
                        await _repository.UpdateAsync(item);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to process queue item {Id}", item.Id);
                    item.RetryCount++;
                    item.NextRetryAt = DateTime.UtcNow.AddMinutes(Math.Pow(2, item.RetryCount));
                    item.Error = ex.Message;
                    // The exception text is saved with the item, while the failure path above
                    // leaves any earlier Error unchanged.
                    await _repository.UpdateAsync(item);
                }
            }
        }

        public async Task ScaffoldAsync()
        {
            var config = _configService.Load();
            // Trial setup runs only when no start date was ever saved, so repeated calls do not
            // restart the trial.
            if (!config.TrialStartDate.HasValue)
            {
                config.TrialStartDate = DateTime.UtcNow;
                config.TrialDays = 7; // Default trial period
                _configService.Save(config);
                _logger.LogInformation("Trial license initialized.");
            }
        }
    }
}
