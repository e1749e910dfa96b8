/*
 * Reads and writes scene asset data in SQLite: it updates asset groups under optimistic
 * concurrency, records sync results for asset changes, changes change statuses and loads changes
 * by status or by sync timestamp. Each method opens its own connection and transaction from
 * _connectionString. Rows in AssetChanges move through statuses:
 * LoadPendingSceneAssetModifications turns NotSynced rows whose SyncTimestamp is 0 into Syncing
 * rows and returns them. LoadInProgressSceneAssetsModifications reads those Syncing rows again.
 * AddSceneAssetModifications marks the given ones Done and inserts the server's changes. Timestamp
 * columns hold UtcNow ticks as row versions, and they are copied to in-memory objects only after
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable
    {
        /// <summary>
        /// Writes every editable field of the group and stamps the row with a new version, but only
        /// if the stored version still equals the one this object was loaded with.
        /// </summary>
        public async Task UpdateRmpAssetGroup(RmpAssetGroup rmpAssetGroup)
        {
            // Only DbRmpAssetGroup carries the Id and the stored Timestamp that the WHERE clause
            // needs.
            if (!(rmpAssetGroup is DbRmpAssetGroup dbGroup))
                throw new ArgumentException("Argument must be of type DbRmpAssetGroup", nameof(rmpAssetGroup));

            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;

            dbCommand.CommandType = System.Data.CommandType.Text;
            // Matching on both Id and the old Timestamp is the concurrency check: if another write
            // changed the row since this object was read, no row matches.
            dbCommand.CommandText = "UPDATE [RmpAssetGroups] SET\r\n" +
                                      "[Name] = @name,\r\n" +
                                      "[LastModified] = @lastModified,\r\n" +
                                      "[IsDeleted] = @isDeleted,\r\n" +
                                      "[Operation] = @operation,\r\n" +
                                      "[LocalSyncTimestamp] = @localSyncTimestamp,\r\n" +
                                      "[asset_ids] = @asset_ids,\r\n" +
                                      "[localLastModified] = @localLastModified,\r\n" +
                                      "[Timestamp] = @timestamp\r\n" +
                                      "WHERE [Id] = @id AND [Timestamp] = @originalTimestamp";

            dbCommand.Parameters.AddWithValue("@name", rmpAssetGroup.name ?? (object) DBNull.Value);
            dbCommand.Parameters.AddWithValue("@lastModified", rmpAssetGroup.last_modified);
            dbCommand.Parameters.AddWithValue("@isDeleted", rmpAssetGroup.is_deleted);
            dbCommand.Parameters.AddWithValue("@operation", rmpAssetGroup.operation ?? (object) DBNull.Value);
            dbCommand.Parameters.AddWithValue("@localSyncTimestamp", rmpAssetGroup.localSyncTimestamp);
            // Stored as a JSON array of each id's Value. asset_ids must not be null here, because
            // Select is called on it directly.
            dbCommand.Parameters.AddWithValue("@asset_ids", JsonConvert.SerializeObject(rmpAssetGroup.asset_ids.Select(x=>x.Value)));
            dbCommand.Parameters.AddWithValue("@localLastModified", rmpAssetGroup.localLastModified);
            // These ticks become the row's new version. The same value is later copied into
            // dbGroup.Timestamp.
            var timestamp = DateTime.UtcNow.Ticks;
            dbCommand.Parameters.AddWithValue("@timestamp", timestamp);
            dbCommand.Parameters.AddWithValue("@id", dbGroup.Id);
            dbCommand.Parameters.AddWithValue("@originalTimestamp", dbGroup.Timestamp);

            // A count other than one means the row is gone or was changed by someone else. The
            // exception skips Commit, so disposing the transaction discards the update.
            if (await dbCommand.ExecuteNonQueryAsync() != 1)
                throw new SQLiteOptimisticConcurrencyException();

            tx.Commit();
            // Set only after a successful commit, so a failed call leaves the object with its old
            // version.
            dbGroup.Timestamp = timestamp;
        }
            
        /// <summary>
        /// Read-only: it returns changes already claimed as Syncing by
        /// LoadPendingSceneAssetModifications that have not yet been resolved. The transaction is
        /// never committed and nothing is written.
        /// </summary>
        public async Task<SceneAssetModifications> LoadInProgressSceneAssetsModifications(TeamId teamId,
            ProjectId projectId,
            SceneId sceneId,
            AssetId assetId)
        {
            var result = new SceneAssetModifications();
            
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;

            dbCommand.CommandType = System.Data.CommandType.Text;
            dbCommand.CommandText = "SELECT " +
                                    "m.[Id], " +
                                    "m.[Timestamp], " +
                                    "m.[ChangeUId], " +
                                    "m.[LocalTimestamp], " +
                                    "m.[Index], " +
                                    "m.[SyncTimestamp], " +
                                    "m.[property_change_base64]" +
                                    $" FROM [AssetChanges] AS m" +
                                    " WHERE " +
                                    "m.[TeamId] = @teamId AND " +
                                    "m.[ProjectId] = @projectId AND " +
                                    "m.[SceneId] = @sceneId AND " +
                                    "m.[AssetId] = @assetId AND " +
                                    "m.[SyncTimestamp] = @lastSyncTimestamp AND " +
                                    "m.[Status] = @status";
                                  
            dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
            dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
            dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);
            dbCommand.Parameters.AddWithValue("@assetId", assetId.Value);
            // A SyncTimestamp of 0 marks changes not yet tied to a server sync.
            // AddSceneAssetModifications later replaces it with the server timestamp.
            dbCommand.Parameters.AddWithValue("@lastSyncTimestamp", 0);
            dbCommand.Parameters.AddWithValue("@status", (int)SyncingStatus.Syncing);
            
            await using var dbReader = await dbCommand.ExecuteReaderAsync();

            // The reader yields the seven columns in the order selected above, one row per change.
            // If nothing matches, the returned list is empty.
            while (await dbReader.ReadAsync())
            {
                result.assetChanges.Add(ReadSceneAssetModification(dbReader));
            }
            return result;
        }

        /// <summary>
        /// Records a finished sync in one transaction. It updates the asset row, marks the local
        /// pending changes Done with the server timestamp, and inserts the server's changes as
        /// Done. It either does all of this or nothing.
        /// </summary>
        public async Task AddSceneAssetModifications(RmpAsset rmpAsset,
            long localSyncTimestamp,
            long serverSyncTimestamp,
            SceneAssetModifications pendingLocalAssetModifications,
            SceneAssetSyncedModifications onlineModifications)
        {
            var dbAsset = rmpAsset as DbRmpAsset;
            // Only DbRmpAsset carries the stored Timestamp used for the asset row update.
            if (dbAsset == null) throw new ArgumentException("Argument must be of type DbRmpAsset", nameof(rmpAsset));
            if (onlineModifications == null) throw new ArgumentNullException(nameof(onlineModifications));

            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            // A single tick value is shared by the asset row and every change row written in this
            // transaction, so they all carry the same version.
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;

            // Runs first on the same command object, which is then reused. Its text and parameters
            // are replaced below.
            await UpdateRmpAsset(dbCommand, dbAsset, concurrencyTimestamp, dbAsset.last_modified,
                dbAsset.localLastModified, localSyncTimestamp, serverSyncTimestamp);

            dbCommand.CommandText =
                $"UPDATE [AssetChanges] SET [Timestamp] = @timestamp,[syncTimestamp] = @syncTimestamp,[Status] = @status WHERE [changeUId] = @changeUId";
            // Clears whatever parameters UpdateRmpAsset left on the shared command before the
            // change-status update is defined.
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@syncTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@status", SqliteType.Integer);
            dbCommand.Parameters.Add("@changeUId", SqliteType.Text);
            // Prepared once and then reused for each change; only the parameter values change
            // inside the loop.
            dbCommand.Prepare();

            // Changes are matched by ChangeUId against each modification's id. An id with no row
            // updates nothing, and the affected count is not checked.
            foreach (SceneAssetModification assetModification in pendingLocalAssetModifications.assetChanges)
            {
                dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
                dbCommand.Parameters["@syncTimestamp"].Value = serverSyncTimestamp;
                dbCommand.Parameters["@status"].Value = (int)SyncingStatus.Done;
                dbCommand.Parameters["@changeUId"].Value = assetModification.id;
                await dbCommand.ExecuteNonQueryAsync();
            }

            // The same command is reconfigured for the server's changes. Team, project, scene and
            // asset ids come from rmpAsset for every inserted row.
            PrepareInsertOrUpdateAssetChangeCommand(dbCommand);
            foreach (SceneAssetModification sceneAssetModification in onlineModifications.assetChanges)
            {
                await ExecuteInsertAssetChangeAsync(rmpAsset.team_id,
                    rmpAsset.project_id,
                    rmpAsset.scene_id,
                    rmpAsset.asset_id,
                    dbCommand,
                    concurrencyTimestamp,
                    sceneAssetModification,
                    SyncingStatus.Done);
            }

            // If anything above throws, Commit is never reached and disposal discards all writes.
            // The in-memory asset is updated only after this point, so it reflects persisted state
            // only.
            tx.Commit();
            dbAsset.localSyncTimestamp = localSyncTimestamp;
            dbAsset.server_sync_ts = serverSyncTimestamp;
            dbAsset.Timestamp = concurrencyTimestamp;
        }

        /// <summary>
        /// Applies a status and a sync timestamp to each change, found by ChangeUId, all in one
        /// transaction. An empty sequence commits a transaction with no writes.
        /// </summary>
        public async Task UpdateSceneAssetsModificationsStatuses(IEnumerable<AssetModificationSyncingStatus> items)
        {
            // An existing List is used as is; any other sequence is enumerated once into a new
            // list.
            var itemsAsList = items as List<AssetModificationSyncingStatus> ?? items.ToList();
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();

            dbCommand.CommandText =
                $"UPDATE [AssetChanges] SET [Status] = @status, [SyncTimestamp] = @syncTimestamp, [Timestamp] = @timestamp WHERE [ChangeUId] = @uid";
            dbCommand.Parameters.Add("@status", SqliteType.Integer);
            dbCommand.Parameters.Add("@syncTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@uid", SqliteType.Text);
            dbCommand.Prepare();

            // A single version tick is applied to every row in the batch, so all rows updated
            // together share one Timestamp.
            var timestamp = DateTime.UtcNow.Ticks;
            foreach (var item in itemsAsList)
            {
                dbCommand.Parameters["@status"].Value = (int)item.SyncingStatus;
                dbCommand.Parameters["@syncTimestamp"].Value = item.SyncTimestamp;
                dbCommand.Parameters["@timestamp"].Value = timestamp;
                dbCommand.Parameters["@uid"].Value = item.Id;
                await dbCommand.ExecuteNonQueryAsync();
            }

            tx.Commit();
        }

        /// <summary>
        /// Returns true when the RmpAssets table has at least one row. The table name comes from
        /// nameof, so RmpAsset plus "s" gives "RmpAssets".
        /// </summary>
        public async Task<bool> HasLocalData()
        {
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;

            dbCommand.CommandType = System.Data.CommandType.Text;
            dbCommand.CommandText = $"SELECT COUNT(1) FROM [{nameof(RmpAsset)}s]";
            var result = await dbCommand.ExecuteScalarAsync();

            // SQLite returns COUNT as a 64-bit integer, hence the cast to long. The read-only
            // transaction is never committed.
            return (long) result != 0;
        }

        /// <summary>
        /// Counts the store as synced once a non-blank value is stored under SYNC_TIMESTAMP_KEY. A
        /// missing, empty or whitespace value gives false.
        /// </summary>
        public async Task<bool> IsSynced()
        {
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;
            var timestampValue = await GetInfoWithKey(dbCommand, SYNC_TIMESTAMP_KEY);
            return !string.IsNullOrWhiteSpace(timestampValue);
        }

        public async Task SetSyncTimestamp(long timestamp)
        {
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;
            // Stored as text; "F0" writes the whole number with no decimals, so 12345 is stored as
            // "12345". IsSynced tests only that some text is present.
            await AddOrUpdateInfoWithKey(dbCommand, SYNC_TIMESTAMP_KEY, timestamp.ToString("F0"));

            tx.Commit();
        }

        /// <summary>
        /// Claims pending changes. The UPDATE turns this asset's NotSynced rows with SyncTimestamp
        /// 0 into Syncing rows, and the SELECT in the same batch returns every Syncing row with
        /// SyncTimestamp 0. That includes rows claimed by earlier calls and not yet resolved.
        /// </summary>
        public async Task<SceneAssetModifications> LoadPendingSceneAssetModifications(TeamId teamId,
            ProjectId projectId,
            SceneId sceneId,
            AssetId assetId)
        {
            var result = new SceneAssetModifications();
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;

            dbCommand.CommandType = System.Data.CommandType.Text;
            dbCommand.CommandText = "UPDATE [AssetChanges] SET " +
                                       "[Status] = @status" +
                                       " WHERE " +
                                       "[TeamId] = @teamId AND " +
                                       "[ProjectId] = @projectId AND " +
                                       "[SceneId] = @sceneId AND " +
                                       "[AssetId] = @assetId AND " +
                                       "[SyncTimestamp] = @lastSyncTimestamp AND " +
                                       "[Status] = @pendingStatus; " +
                                    "SELECT " +
                                    "m.[Id], " +
                                    "m.[Timestamp], " +
                                    "m.[ChangeUId], " +
                                    "m.[LocalTimestamp], " +
                                    "m.[Index], " +
                                    "m.[SyncTimestamp], " +
                                    "m.[property_change_base64]" +
                                    $" FROM [AssetChanges] AS m" +
                                    " WHERE " +
                                    "m.[TeamId] = @teamId AND " +
                                    "m.[ProjectId] = @projectId AND " +
                                    "m.[SceneId] = @sceneId AND " +
                                    "m.[AssetId] = @assetId AND " +
                                    "m.[SyncTimestamp] = @lastSyncTimestamp AND " +
                                    "m.[Status] = @status;";
                                  
            dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
            dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
            dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);
            dbCommand.Parameters.AddWithValue("@assetId", assetId.Value);
            // Both statements share these parameters, and @status means Syncing in both: it is the
            // target of the UPDATE and the filter of the SELECT.
            dbCommand.Parameters.AddWithValue("@lastSyncTimestamp", 0);
            dbCommand.Parameters.AddWithValue("@pendingStatus", (int)SyncingStatus.NotSynced);
            dbCommand.Parameters.AddWithValue("@status", (int)SyncingStatus.Syncing);
            
            // Running the batch performs the UPDATE; the reader's rows come from the SELECT, since
            // the UPDATE returns none.
            await using var dbReader = await dbCommand.ExecuteReaderAsync();

            while (await dbReader.ReadAsync())
            {
                result.assetChanges.Add(ReadSceneAssetModification(dbReader));
            }

            // Committed after reading so the switch to Syncing persists. Without it, disposing the
            // transaction would restore NotSynced.
            tx.Commit();

            return result;
        }
        
        /// <summary>
        /// Same two-result query as the public overload, but matched on AssetId alone, without
        /// team, project or scene.
        /// </summary>
        private async Task<SceneAssetModifications> LoadSceneAssetModifications(AssetId assetId,
            long lastSyncTimestamp)
        {
            var result = new SceneAssetModifications();
            
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;

            dbCommand.CommandType = System.Data.CommandType.Text;
            // Two statements give two result sets: first the asset's server_sync_ts, then its
            // changes newer than lastSyncTimestamp.
            dbCommand.CommandText = "SELECT [server_sync_ts] FROM [RmpAssets] WHERE [AssetId] = @assetId; " +
                                  "SELECT " +
                                  "m.[Id], " +
                                  "m.[Timestamp], " +
                                  "m.[ChangeUId], " +
                                  "m.[LocalTimestamp], " +
                                  "m.[Index], " +
                                  "m.[SyncTimestamp], " +
                                  "m.[property_change_base64]" +
                                  $" FROM [AssetChanges] AS m" +
                                  " WHERE m.[AssetId] = @assetId AND m.[SyncTimestamp] > @lastSyncTimestamp";
                                  
            dbCommand.Parameters.AddWithValue("@assetId", assetId.Value);
            dbCommand.Parameters.AddWithValue("@lastSyncTimestamp", lastSyncTimestamp);
            await using var dbReader = await dbCommand.ExecuteReaderAsync();

            // With no matching asset row, lastSyncTimestamp keeps its default. If several rows
            // share the AssetId, only the first is read.
            if (await dbReader.ReadAsync())
            {
                result.lastSyncTimestamp = dbReader.GetInt64(0);
            }
            
            // Moves to the change rows. The comparison is strict: with lastSyncTimestamp 100, a
            // change at 101 is returned and one at 100 is not. Rows still at 0 are never returned
            // for a non-negative argument.
            if (await dbReader.NextResultAsync())
            {
                while (await dbReader.ReadAsync())
                {
                    result.assetChanges.Add(ReadSceneAssetModification(dbReader));
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the asset's server sync timestamp plus every change synced after
        /// lastSyncTimestamp, with both queries scoped to team, project, scene and asset. It writes
        /// nothing and never commits.
        /// </summary>
        public async Task<SceneAssetModifications> LoadSceneAssetModifications(TeamId teamId,
            ProjectId projectId,
            SceneId sceneId,
            AssetId assetId,
            long lastSyncTimestamp)
        {
            var result = new SceneAssetModifications();
            
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;

            dbCommand.CommandType = System.Data.CommandType.Text;
            dbCommand.CommandText = "SELECT [server_sync_ts]" +
                                    " FROM [RmpAssets] WHERE " +
                                    "[TeamId] = @teamId AND " +
                                    "[ProjectId] = @projectId AND " +
                                    "[SceneId] = @sceneId AND " +
                                    "[AssetId] = @assetId; " +
                                  "SELECT " +
                                  "m.[Id], " +
                                  "m.[Timestamp], " +
                                  "m.[ChangeUId], " +
                                  "m.[LocalTimestamp], " +
                                  "m.[Index], " +
                                  "m.[SyncTimestamp], " +
                                  "m.[property_change_base64]" +
                                  $" FROM [AssetChanges] AS m WHERE " +
                                  "m.[TeamId] = @teamId AND " +
                                  "m.[ProjectId] = @projectId AND " +
                                  "m.[SceneId] = @sceneId AND " +
                                  "m.[AssetId] = @assetId AND " +
                                  "m.[SyncTimestamp] > @lastSyncTimestamp";
                                  
            dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
            dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
            dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);
            dbCommand.Parameters.AddWithValue("@assetId", assetId.Value);
            dbCommand.Parameters.AddWithValue("@lastSyncTimestamp", lastSyncTimestamp);
            
            await using var dbReader = await dbCommand.ExecuteReaderAsync();

            // The first result set holds at most the asset's server_sync_ts; if the asset row is
            // missing, the default value is left in place.
            if (await dbReader.ReadAsync())
            {
                result.lastSyncTimestamp = dbReader.GetInt64(0);
            }
            
            // The second result set holds the change rows. An empty set leaves assetChanges empty
            // while lastSyncTimestamp may still be filled.
            if (await dbReader.NextResultAsync())
            {
                while (await dbReader.ReadAsync())
                {
                    result.assetChanges.Add(ReadSceneAssetModification(dbReader));
                }
            }
            return result;
        }
    }
}
