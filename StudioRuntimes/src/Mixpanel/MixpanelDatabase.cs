/*
 * Stores outgoing Mixpanel events durably in a SQLite table and keeps an in-memory queue of row
 * ids that a sender drains in batches. `CreateDatabaseIfNotExists` must run first. `StoreNewEvent`
 * inserts a `PENDING` row and queues its id. `GetFirstEventsFromQueue` dequeues ids and loads
 * their rows. `RemoveEvents` either deletes sent rows or marks them `FAILED`.
 * `RefreshQueueFromDatabase` refills the queue from stored rows, oldest timestamp first. Every
 * database call opens its own connection and transaction. The concurrent queue is the only state
 * shared between calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Entities.Helper;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using GarmeDor.models.inputs;

namespace StudioRuntimes.Mixpanel
{
    public class MixpanelDatabase
    {
        /// <summary>
        /// This caps how many ids `AddEventToQueue` keeps in memory, and it is the default row
        /// limit for `RefreshQueueFromDatabase`.
        /// </summary>
        private const short MAXIMUM_QUEUE_SIZE = 200;
        private string databasePath;
        private string databaseName;
        private readonly string _connectionString;
        /// <summary>
        /// Holds only row ids. Event payloads stay in the database until a batch is requested.
        /// </summary>
        private readonly ConcurrentQueue<long> currentEventQueueIds;

        public MixpanelDatabase(string databasePath, string databaseName = "MixpanelEvents.db3", bool useConnectionPooling = true)
        {
            this.databasePath = databasePath;
            this.databaseName = databaseName;
            this._connectionString = $"Data Source={Path.Combine(this.databasePath, this.databaseName)}";
            // Appending `Pooling=false` makes each disposed connection close its underlying SQLite
            // handle instead of returning it to the pool.
            if (!useConnectionPooling)
                this._connectionString += ";Pooling=false";
                
            this.currentEventQueueIds = new ConcurrentQueue<long>();
        }

        public async Task CreateDatabaseIfNotExists()
        {
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = tx;
            // `Data` holds the JSON-serialized input, `Status` holds `PENDING` or `FAILED`, and
            // `Timestamp` holds Unix milliseconds used for queue ordering.
            dbCommand.CommandText = "CREATE TABLE IF NOT EXISTS [MixPanelEvents] (" +
                                        "[Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE," +
                                        "[Data] TEXT," +
                                        "[Status] TEXT," +
                                        "[Timestamp] INTEGER);";
            await dbCommand.ExecuteNonQueryAsync();
            
            tx.Commit();
        }

        public async Task StoreNewEvent(RmpMixpanelInput input)
        {
            long newEventId = await SaveNewEventToDatabase(input);

            // The row is written before the id is queued, so a queued id always refers to a
            // committed row.
            AddEventToQueue(newEventId);
        }

        public async Task RemoveEvents(List<RmpMixPanelInputWithUID> input, bool alsoRemoveFromDatabase)
        {
            // Passing `true` deletes the batch's rows. Passing `false` keeps them but marks them
            // `FAILED` with a fresh timestamp.
            if (alsoRemoveFromDatabase)
                await RemoveEventsFromDatabase(input);
            else
                await UpdateEventsToDatabase(input);
        }
        
        public async Task<bool> DatabaseHasEventsStored()
        {
            long numberOfEntries = await DatabaseNumberOfEntries();
            return numberOfEntries != 0;
        }

        public async Task<long> DatabaseNumberOfEntries()
        {
            long numberOfEntries = 0;
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = tx;
            dbCommand.CommandText = $"SELECT COUNT(*) FROM [MixPanelEvents]";
            // This counts every row whatever its status, so `FAILED` rows also make
            // `DatabaseHasEventsStored` return true.
            numberOfEntries = (long)await dbCommand.ExecuteScalarAsync();

            tx.Commit();
            return numberOfEntries;
        }

        private async Task<long> SaveNewEventToDatabase(RmpMixpanelInput input)
        {
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = tx;
            // The trailing `SELECT last_insert_rowid()` yields the `Id` SQLite just assigned, and
            // `ExecuteScalarAsync` returns it as a long.
            dbCommand.CommandText = $"INSERT INTO [MixPanelEvents] ([Data], [Status], [Timestamp]) VALUES (@data, @status, @timestamp); SELECT last_insert_rowid();";
            dbCommand.Parameters.AddWithValue("@data", JsonConvert.SerializeObject(input));
            dbCommand.Parameters.AddWithValue("@status", "PENDING");
            // The insert time sets the row's position in the timestamp-ordered refresh query.
            dbCommand.Parameters.AddWithValue("@timestamp", TimeHelper.NowInUnixMilliseconds());
                
            long newEntryId = (long)await dbCommand.ExecuteScalarAsync();
            tx.Commit();
            
            return newEntryId;
        }

        private async Task UpdateEventsToDatabase(List<RmpMixPanelInputWithUID> input)
        {
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = tx;
            dbCommand.CommandText = "UPDATE [MixPanelEvents] SET [Status] = @status, [Timestamp] = @timestamp WHERE [Id] = @id";
            // The parameters are declared once and their values are reset for each item, so the
            // whole batch shares one command inside one transaction.
            dbCommand.Parameters.Add("@status", SqliteType.Text);
            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@id", SqliteType.Integer);
            
            foreach (RmpMixPanelInputWithUID item in input)
            {
                dbCommand.Parameters["@id"].Value = item.Id;
                // Restamping with the current time moves a failed row behind rows with older
                // timestamps when `RefreshQueueFromDatabase` orders by `Timestamp`.
                dbCommand.Parameters["@timestamp"].Value = TimeHelper.NowInUnixMilliseconds();
                dbCommand.Parameters["@status"].Value = "FAILED";
                await dbCommand.ExecuteNonQueryAsync();
            }

            tx.Commit();
        }

        private async Task RemoveEventsFromDatabase(List<RmpMixPanelInputWithUID> input)
        {
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = tx;
            dbCommand.CommandText = "DELETE FROM [MixPanelEvents] WHERE [Id] = @id";
            dbCommand.Parameters.Add("@id", SqliteType.Integer);
            dbCommand.Prepare();
            
            foreach (RmpMixPanelInputWithUID item in input)
            {
                dbCommand.Parameters["@id"].Value = item.Id;
                await dbCommand.ExecuteNonQueryAsync();
            }

            // Nothing is committed until every delete has run. An exception partway through leaves
            // the transaction uncommitted, so it is rolled back when disposed.
            tx.Commit();
        }

        private async Task<List<RmpMixPanelInputWithUID>> GetEventsWithIdsFromDatabase(List<long> ids)
        {
            List<RmpMixPanelInputWithUID> results = new List<RmpMixPanelInputWithUID>();

            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = tx;

            string idsListString = "";
            // One named parameter is created per id, so for the ids 7, 9 and 12 the list reads
            // `@p0,@p1,@p2,` before its trailing comma is trimmed.
            for (int i = 0; i < ids.Count; i++)
            {
                idsListString += $"@p{i},";
                dbCommand.Parameters.AddWithValue($"@p{i}", ids[i]);
            }

            if (idsListString.Length > 1)
            {
                // It has items in the string.
                // We need to remove the last item, which is a ',' char
                idsListString = idsListString.Remove(idsListString.Length - 1, 1);
            }
            
            dbCommand.CommandText = $"SELECT [Id], [Data] FROM [MixPanelEvents] WHERE [Id] IN ({idsListString})";


            await using SqliteDataReader dbReader = await dbCommand.ExecuteReaderAsync();
            // Results follow the reader's row order, not the order of `ids`. An id with no
            // matching row is simply absent from the results.
            while (await dbReader.ReadAsync())
            {
                long id = dbReader.GetInt64(0);
                string data = dbReader.GetString(1);
                var result = new RmpMixPanelInputWithUID(
                    id,
                    JsonConvert.DeserializeObject<RmpMixpanelInput>(data));
                results.Add(result);
            }

            return results;
        }

        public async Task<List<RmpMixPanelInputWithUID>> GetFirstEventsFromQueue(int maxItemsToReturn)
        {
            // The capacity is only a size hint. The queue can change between this read and the
            // dequeues below.
            List<long> ids = new List<long>(Math.Min(maxItemsToReturn, currentEventQueueIds.Count));
            
            // This takes up to `maxItemsToReturn` ids from the front. With five queued and a
            // maximum of 3, three are returned and two stay queued. A failed `TryDequeue` just
            // retries while the queue still reports items.
            while (QueueHasEventsStored() && ids.Count < maxItemsToReturn)
            {
                if (currentEventQueueIds.TryDequeue(out long id))
                    ids.Add(id);
            }

            List<RmpMixPanelInputWithUID> results = await GetEventsWithIdsFromDatabase(ids);
            
            return results;
        }
        
        public async Task RefreshQueueFromDatabase(short limit = MAXIMUM_QUEUE_SIZE, CancellationToken cancellationToken = default)
        {
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync(cancellationToken);
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = tx;
            // `limit` is a short, so it is formatted straight into the SQL. Rows come back oldest
            // timestamp first.
            dbCommand.CommandText = $"SELECT [Id] FROM [MixPanelEvents] ORDER BY [Timestamp] LIMIT {limit}";

            await using SqliteDataReader dbReader = await dbCommand.ExecuteReaderAsync(cancellationToken);
            tx.Commit();
            
            while (await dbReader.ReadAsync(cancellationToken))
            {
                // Ids are enqueued directly, so this path is not bound by the `MAXIMUM_QUEUE_SIZE`
                // check in `AddEventToQueue`.
                currentEventQueueIds.Enqueue(dbReader.GetInt64(0));
            }
        }

        public bool QueueHasEventsStored()
        {
            return !currentEventQueueIds.IsEmpty;
        }

        private void AddEventToQueue(long id)
        {
            // Once 200 ids are queued, a new id is not queued. Its row stays stored as `PENDING`
            // in the database.
            if (currentEventQueueIds.Count >= MAXIMUM_QUEUE_SIZE)
                return;
            
            currentEventQueueIds.Enqueue(id);
        }
    }
}
