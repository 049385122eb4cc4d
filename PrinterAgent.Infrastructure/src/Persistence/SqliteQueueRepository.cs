/*
 * Stores outbound work items in a SQLite file, queue.db, inside the config data directory. The
 * constructor creates the Queue table if it is missing. Each method opens its own connection, runs
 * one statement and closes it, so no connection or transaction is shared between calls. Dates are
 * stored as round-trip "o" strings, and due items are selected by comparing those strings as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using System.Threading.Tasks;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Repositories;
using PrinterAgent.Core.Services;

namespace PrinterAgent.Infrastructure.Persistence
{
    public class SqliteQueueRepository : IQueueRepository
    {
        private readonly string _connectionString;

        public SqliteQueueRepository(IConfigService configService)
        {
            var dbPath = Path.Combine(configService.GetDataDirectory(), "queue.db");
            // Microsoft.Data.Sqlite creates the file the first time it is opened if it does not
            // already exist.
            _connectionString = $"Data Source={dbPath}";
            InitializeDatabase();
        }

        private void InitializeDatabase()
        {
            using var connection = new SqliteConnection(_connectionString);
            connection.Open();
            var command = connection.CreateCommand();
            // GetPendingAsync reads columns by position after SELECT *, so it relies on this
            // column order; a new column must go at the end.
            command.CommandText = @"
                CREATE TABLE IF NOT EXISTS Queue (
                    Id INTEGER PRIMARY KEY AUTOINCREMENT,
                    Type TEXT NOT NULL,
                    Payload TEXT NOT NULL,
                    CreatedAt TEXT NOT NULL,
                    RetryCount INTEGER DEFAULT 0,
                    NextRetryAt TEXT,
                    Error TEXT
                );
            ";
            command.ExecuteNonQuery();
        }

        public async Task EnqueueAsync(QueueItem item)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = @"
                INSERT INTO Queue (Type, Payload, CreatedAt, RetryCount, NextRetryAt, Error)
                VALUES ($type, $payload, $createdAt, $retryCount, $nextRetryAt, $error);
            ";
            command.Parameters.AddWithValue("$type", item.Type);
            command.Parameters.AddWithValue("$payload", item.Payload);
            // Format "o" keeps the DateTimeKind suffix, so the value parses back with the same
            // kind in GetPendingAsync.
            command.Parameters.AddWithValue("$createdAt", item.CreatedAt.ToString("o"));
            command.Parameters.AddWithValue("$retryCount", item.RetryCount);
            // Null is stored as SQL NULL, which GetPendingAsync treats as due at once.
            command.Parameters.AddWithValue("$nextRetryAt", item.NextRetryAt?.ToString("o") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$error", item.Error ?? (object)DBNull.Value);
            await command.ExecuteNonQueryAsync();
        }

        public async Task<IEnumerable<QueueItem>> GetPendingAsync(int limit = 10)
        {
            var items = new List<QueueItem>();
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // NextRetryAt <= $now is a text comparison. It orders correctly only while both sides
            // are fixed-width "o" strings of UTC times ending in Z, which holds for values taken
            // from DateTime.UtcNow. Due items come out oldest CreatedAt first.
            command.CommandText = @"
                SELECT * FROM Queue 
                WHERE NextRetryAt IS NULL OR NextRetryAt <= $now
                ORDER BY CreatedAt ASC 
                LIMIT $limit;
            ";
            command.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
            // The default of 10 caps one processing pass, and any remaining due items wait for the
            // next call.
            command.Parameters.AddWithValue("$limit", limit);

            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                items.Add(new QueueItem
                {
                    Id = reader.GetInt64(0),
                    Type = reader.GetString(1),
                    Payload = reader.GetString(2),
                    CreatedAt = DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    RetryCount = reader.GetInt32(4),
                    NextRetryAt = reader.IsDBNull(5) ? null : DateTime.Parse(reader.GetString(5), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    Error = reader.IsDBNull(6) ? null : reader.GetString(6)
                });
            }
            return items;
        }

        public async Task UpdateAsync(QueueItem item)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // Only the retry state changes, and Type, Payload and CreatedAt stay as they were
            // enqueued. An unknown Id updates no row and raises no error.
            command.CommandText = @"
                UPDATE Queue 
                SET RetryCount = $retryCount, NextRetryAt = $nextRetryAt, Error = $error
                WHERE Id = $id;
            ";
            command.Parameters.AddWithValue("$retryCount", item.RetryCount);
            command.Parameters.AddWithValue("$nextRetryAt", item.NextRetryAt?.ToString("o") ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$error", item.Error ?? (object)DBNull.Value);
            command.Parameters.AddWithValue("$id", item.Id);
            await command.ExecuteNonQueryAsync();
        }

        public async Task DeleteAsync(long id)
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM Queue WHERE Id = $id;";
            command.Parameters.AddWithValue("$id", id);
            await command.ExecuteNonQueryAsync();
        }

        public async Task ClearAsync()
        {
            using var connection = new SqliteConnection(_connectionString);
            await connection.OpenAsync();
            var command = connection.CreateCommand();
            // Removes every item, whether due or not. AUTOINCREMENT does not reset here, so new
            // Ids keep rising.
            command.CommandText = "DELETE FROM Queue;";
            await command.ExecuteNonQueryAsync();
        }
    }
}
