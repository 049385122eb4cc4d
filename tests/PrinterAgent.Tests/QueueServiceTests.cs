/*
 * Checks the queue service and its SQLite repository. A processed item is posted to the endpoint
 * named by its type and then deleted. A failed post is kept, with its retry count and next due
 * time raised. A due item stays due after it is written back while the local zone is ahead of UTC.
 * One test opens queue.db directly to read the stored columns.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Repositories;
using PrinterAgent.Core.Services;

namespace PrinterAgent.Tests;

public class QueueServiceTests
{
    [Fact]
    public async Task ProcessedItemIsPostedAsAnObjectAndDeleted()
    {
        using var host = new TestHost();
        var queue = host.Get<IQueueService>();
        await queue.EnqueueAsync("Inventory", "{\"deviceId\":\"PC-1\",\"printers\":[]}");

        await queue.ProcessQueueAsync();

        var post = Assert.Single(host.Server.RequestsTo("/inventory"));
        Assert.Equal("POST", post.Method);
        using var body = JsonDocument.Parse(post.Body);
        // The stored payload string is sent as a JSON object, not as a quoted string.
        Assert.Equal(JsonValueKind.Object, body.RootElement.ValueKind);
        Assert.Equal("PC-1", body.RootElement.GetProperty("deviceId").GetString());
        Assert.Empty(await host.Get<IQueueRepository>().GetPendingAsync());
    }

    [Fact]
    public async Task FailedPostIsKeptAndNotDueForTwoMinutes()
    {
        using var host = new TestHost();
        host.Server.Respond = (_, _) => TestServer.Json(500, "{\"error\":\"down\"}");
        var queue = host.Get<IQueueService>();
        await queue.EnqueueAsync("Telemetry", "{\"deviceId\":\"PC-1\"}");

        await queue.ProcessQueueAsync();
        // The second pass finds the item not yet due, so only one telemetry request is made.
        await queue.ProcessQueueAsync();

        Assert.Single(host.Server.RequestsTo("/telemetry"));
        using var connection = new SqliteConnection($"Data Source={Path.Combine(host.DataDirectory, "queue.db")}");
        connection.Open();
        var command = connection.CreateCommand();
        command.CommandText = "SELECT RetryCount, NextRetryAt FROM Queue";
        using var reader = command.ExecuteReader();
        Assert.True(reader.Read());
        Assert.Equal(1, reader.GetInt32(0));
        var nextRetry = DateTime.Parse(reader.GetString(1)).ToUniversalTime();
        // After one failure the item is due again two minutes later; the 1.9-minute lower bound
        // allows for the time the test itself takes.
        Assert.InRange(nextRetry, DateTime.UtcNow.AddMinutes(1.9), DateTime.UtcNow.AddMinutes(2));
    }

    [Fact]
    public async Task DueItemWrittenBackStaysDueInAZoneAheadOfUtc()
    {
        var zone = Environment.GetEnvironmentVariable("TZ");
        // Tokyo is nine hours ahead of UTC. ClearCachedData makes TimeZoneInfo.Local pick up the
        // changed TZ.
        Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
        TimeZoneInfo.ClearCachedData();
        try
        {
            using var host = new TestHost();
            var repository = host.Get<IQueueRepository>();
            await repository.EnqueueAsync(new QueueItem { Type = "Telemetry", Payload = "{}", CreatedAt = DateTime.UtcNow, NextRetryAt = DateTime.UtcNow.AddMinutes(-1) });

            // If the round trip mixed up local and UTC time, NextRetryAt would move about nine
            // hours ahead, and the item would drop out of the pending list.
            await repository.UpdateAsync(Assert.Single(await repository.GetPendingAsync()));

            Assert.Single(await repository.GetPendingAsync());
        }
        finally
        {
            // Restoring TZ and clearing the cache again returns later tests to the original local
            // zone.
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
        }
    }
}
