/*
 * Writes scene asset changes and asset metadata to a local SQLite database, with each public
 * method opening its own connection and transaction. Change rows go into AssetChanges through a
 * parameterized insert command that is built once per batch and refilled for each change. Asset
 * and texture rows are updated with an optimistic concurrency check that compares the stored
 * Timestamp with the one held by the in-memory object. Each write stamps rows with a fresh tick
 * count from the UTC clock. The in-memory objects receive the new Timestamp and modified times
 * only after the commit succeeds, so a failed write leaves them matching the stored row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using Entities.Persistence.Serializer;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable
    {
        #region IScenePersistence Implementation

        /// <summary>
        /// Records a batch of changes for one asset and updates that asset's modified times in one
        /// transaction. Either every change row is inserted and the asset row is updated, or, if
        /// any step throws (including the concurrency check in the update), the transaction is
        /// disposed uncommitted and nothing is kept.
        /// </summary>
        public async Task AddSceneAssetModifications(
            RmpAsset rmpAsset,
            List<SceneAssetModification> sceneAssetModifications,
            long timestampInMilliseconds)
        {
            if (rmpAsset == null) throw new ArgumentNullException(nameof(rmpAsset));
            if (sceneAssetModifications == null) throw new ArgumentNullException(nameof(sceneAssetModifications));

            // Null was rejected above; any other RmpAsset subtype is refused because the ids and
            // the concurrency Timestamp used below come from DbRmpAsset.
            if (!(rmpAsset is DbRmpAsset dbRmpAsset)) throw new ArgumentException("Argument must be of type DbRmpAsset", nameof(dbRmpAsset));

            await using (var dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();
                
                await using (var tx = dbConnection.BeginTransaction())
                {
                    // need to store these operations in the DB
                    await using (var dbCommand = CreateInsertAssetChangeCommand(dbConnection, tx))
                    {
                        // One tick value (100 ns units of the UTC clock) is shared by every change
                        // row and by the asset update, so all rows written by this call carry the
                        // same Timestamp. This column is in ticks, while the modified times passed
                        // in are milliseconds.
                        var concurrencyTimestamp = DateTime.UtcNow.Ticks;

                        // Add the asset changes
                        foreach (var sceneAssetModification in sceneAssetModifications)
                        {
                            // Awaited one at a time because every call rewrites the parameters of
                            // the same command. Each change is stored as Pending. The update below
                            // reuses this command and clears its parameters, so it must run after
                            // the last insert.
                            await ExecuteInsertAssetChangeAsync(
                                dbRmpAsset.team_id,
                                dbRmpAsset.project_id,
                                dbRmpAsset.scene_id,
                                dbRmpAsset.asset_id,
                                dbCommand,
                                concurrencyTimestamp,
                                sceneAssetModification,
                                SyncingStatus.Pending);
                        }

                        // Update the asset for sync and modified timestamp:
                        await UpdateRmpAsset(
                            dbCommand,
                            dbRmpAsset,
                            concurrencyTimestamp,
                            timestampInMilliseconds,
                            timestampInMilliseconds,
                            dbRmpAsset.localSyncTimestamp,
                            dbRmpAsset.server_sync_ts);

                        // Reached only if the update found exactly one row with the expected
                        // Timestamp; otherwise it throws and the inserts are discarded with the
                        // transaction.
                        tx.Commit();

                        // Copied to the object only after the commit, so on failure the object
                        // keeps its earlier Timestamp and still matches the stored row for the
                        // next concurrency check. Both modified fields receive the same
                        // millisecond value.
                        dbRmpAsset.last_modified = timestampInMilliseconds;
                        dbRmpAsset.localLastModified = timestampInMilliseconds;
                        dbRmpAsset.Timestamp = concurrencyTimestamp;
                    }
                }
            }
        }
 
        /// <summary>
        /// Inserts changes that may belong to different assets, all in one transaction. Unlike the
        /// single-asset overload, it leaves the RmpAssets rows and the in-memory assets unchanged.
        /// An empty list commits an empty transaction.
        /// </summary>
        public async Task AddSceneAssetModifications(List<AssetModifications> assetsModifications, long timestampInMilliseconds)
        {
            if (assetsModifications == null) throw new ArgumentNullException(nameof(assetsModifications));
            
            await using (var dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                await using (var tx = dbConnection.BeginTransaction())
                {
                    await using (var dbCommand = CreateInsertAssetChangeCommand(dbConnection, tx))
                    {
                        var concurrencyTimestamp = DateTime.UtcNow.Ticks;

                        foreach (var assetsModification in assetsModifications)
                        {
                            var rmpAsset = assetsModification.Asset;
                            // Throwing inside the loop abandons the whole batch: rows already
                            // inserted for earlier items are lost with the uncommitted
                            // transaction. A null Asset also fails this check.
                            if (!(rmpAsset is DbRmpAsset dbRmpAsset)) 
                                throw new InvalidOperationException("Asset in 'assetsModifications' must be of type DbRmpAsset");
                            
                            var sceneAssetModification = assetsModification.Modification;
                            
                            // Each entry's own asset ids key its row, and all rows share the one
                            // tick value taken above.
                            await ExecuteInsertAssetChangeAsync(
                                dbRmpAsset.team_id,
                                dbRmpAsset.project_id,
                                dbRmpAsset.scene_id,
                                dbRmpAsset.asset_id,
                                dbCommand,
                                concurrencyTimestamp,
                                sceneAssetModification,
                                SyncingStatus.Pending);
                        }

                        tx.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Moves the modified times of several assets forward. An asset whose row fails the WHERE
        /// clause built in CreateMarkRmpAssetUpdatedCommand is skipped rather than causing an
        /// exception. Example: a stored LastModified of 1000 with lastModified 900 matches no row,
        /// so that asset keeps its old values while the others are updated and committed.
        /// </summary>
        public async Task MarkRmpAssetsUpdated(List<RmpAsset> rmpAssets, long lastModified)
        {
            await using (var dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();
                
                // mark asset updated in database
                await using (var tx = dbConnection.BeginTransaction())
                {
                    await using (var dbCommand = CreateMarkRmpAssetUpdatedCommand(dbConnection, tx))
                    {
                        // Holds only the assets whose row was actually changed, so the loop after
                        // the commit leaves skipped assets alone.
                        var assetsToUpdate = new List<DbRmpAsset>();

                        var concurrencyTimestamp = DateTime.UtcNow.Ticks;
                        foreach (var rmpAsset in rmpAssets)
                        {
                            // Throwing here stops the call before the commit, so none of the
                            // earlier updates persist.
                            if (!(rmpAsset is DbRmpAsset dbRmpAsset)) 
                                throw new InvalidOperationException("Item in 'rmpAssets' must be of type DbRmpAsset");
                            
                            // The same value is written to both LastModified and
                            // localLastModified.
                            if (await ExecuteMarkRmpAssetUpdatedCommand(dbCommand, dbRmpAsset, lastModified, lastModified,
                                concurrencyTimestamp))
                            {
                                assetsToUpdate.Add(dbRmpAsset);
                            }
                        }
                        
                        tx.Commit();

                        // Done after the commit, so an exception during the updates leaves every
                        // object with its original Timestamp.
                        foreach (var dbRmpAsset in assetsToUpdate)
                        {
                            dbRmpAsset.last_modified = lastModified;
                            dbRmpAsset.localLastModified = lastModified;
                            dbRmpAsset.Timestamp = concurrencyTimestamp;       
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills the shared insert command for one change and starts it. The returned task must be
        /// awaited before the command is filled again. The result is the affected row count.
        /// </summary>
        private Task<int> ExecuteInsertAssetChangeAsync(
            TeamId teamId,
            ProjectId projectId,
            SceneId sceneId,
            AssetId assetId,
            SqliteCommand dbCommand,
            long concurrencyTimestamp,
            SceneAssetModification sceneAssetModification,
            SyncingStatus status)
        {
            // Value objects are unwrapped to their Value for the text columns.
            dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
            dbCommand.Parameters["@teamId"].Value = teamId.Value;
            dbCommand.Parameters["@projectId"].Value = projectId.Value;
            dbCommand.Parameters["@sceneId"].Value = sceneId.Value;
            dbCommand.Parameters["@assetId"].Value = assetId.Value;
            dbCommand.Parameters["@changeUId"].Value = sceneAssetModification.id;
            dbCommand.Parameters["@localTimestamp"].Value = sceneAssetModification.timestamp;
            dbCommand.Parameters["@index"].Value = sceneAssetModification.Index;
            dbCommand.Parameters["@syncTimestamp"].Value = sceneAssetModification.syncTimestamp;
            dbCommand.Parameters["@messageId"].Value = sceneAssetModification.propertyChange.messageID;
            dbCommand.Parameters["@path"].Value = sceneAssetModification.propertyChange.path;

            string serializedProperties;
            // The readable JSON copy is best effort: if serialization fails, "ERROR: " followed by
            // the exception text is stored instead, and the insert goes ahead. TimeConverter is
            // registered for this serialization.
            try
            {
                var serializerSettings = new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter>() { new TimeConverter() }
                };
                serializedProperties = JsonConvert.SerializeObject(sceneAssetModification.propertyChange.ReadValues(), Formatting.None, serializerSettings);
            }
            catch (Exception e)
            {
                serializedProperties = $"ERROR: {e}";
            }
            dbCommand.Parameters["@serializedProperties"].Value = serializedProperties;
            
            // The base64 column holds the binary form produced by _dataSerializer. Unlike the JSON
            // above, an exception here is not caught; it reaches the caller and aborts its
            // transaction.
            dbCommand.Parameters["@property_change_base64"].Value =
                Convert.ToBase64String(_dataSerializer.Serialize(sceneAssetModification.propertyChange));
            
            // Stored as the integer value of the enum.
            dbCommand.Parameters["@status"].Value = (int)status;

            return dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Builds the insert command once per transaction; callers refill its parameters for each
        /// row. The parameter names must match exactly those set in ExecuteInsertAssetChangeAsync.
        /// </summary>
        private static SqliteCommand CreateInsertAssetChangeCommand(SqliteConnection dbConnection,
            SqliteTransaction transaction)
        {
            var dbCommand = dbConnection.CreateCommand();
            // Binding the command to the transaction places every insert inside it.
            dbCommand.Transaction = transaction;
            dbCommand.CommandType = CommandType.Text;
            // A plain INSERT with no conflict clause.
            dbCommand.CommandText =
                "INSERT INTO [AssetChanges] ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [ChangeUId], [LocalTimestamp], [Index], [SyncTimestamp], [messageId], [path], [serializedProperties], [property_change_base64], [Status]) VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @changeUId, @localTimestamp, @index, @syncTimestamp, @messageId, @path, @serializedProperties, @property_change_base64, @status)";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@teamId", SqliteType.Text);
            dbCommand.Parameters.Add("@projectId", SqliteType.Text);
            dbCommand.Parameters.Add("@sceneId", SqliteType.Text);
            dbCommand.Parameters.Add("@assetId", SqliteType.Text);
            dbCommand.Parameters.Add("@changeUId", SqliteType.Text);
            dbCommand.Parameters.Add("@localTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@index", SqliteType.Integer);
            dbCommand.Parameters.Add("@syncTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@messageId", SqliteType.Text);
            dbCommand.Parameters.Add("@path", SqliteType.Text);
            dbCommand.Parameters.Add("@serializedProperties", SqliteType.Text);
            dbCommand.Parameters.Add("@property_change_base64", SqliteType.Text);
            dbCommand.Parameters.Add("@status", SqliteType.Integer);
            // Prepared once, so each row only binds new values.
            dbCommand.Prepare();
            return dbCommand;
        }
        
        /// <summary>
        /// Sets up an upsert on a command the caller has already tied to a connection and
        /// transaction; this method assigns neither. If a row with the same TeamId, ProjectId,
        /// SceneId, AssetId and ChangeUId already exists, it keeps its original content and only
        /// Timestamp, SyncTimestamp and Status are replaced. SQLite requires a unique index
        /// matching that conflict target.
        /// </summary>
        private static void PrepareInsertOrUpdateAssetChangeCommand(SqliteCommand dbCommand)
        {
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText = "INSERT INTO [AssetChanges] ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [ChangeUId], [LocalTimestamp], [Index], [SyncTimestamp], [messageId], [path], [serializedProperties], [property_change_base64], [Status]) VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @changeUId, @localTimestamp, @index, @syncTimestamp, @messageId, @path, @serializedProperties, @property_change_base64, @status) ON CONFLICT ([TeamId], [ProjectId], [SceneId], [AssetId], [ChangeUId]) DO UPDATE SET [Timestamp] = @timestamp, [SyncTimestamp] = @syncTimestamp, [Status] = @status;";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@teamId", SqliteType.Text);
            dbCommand.Parameters.Add("@projectId", SqliteType.Text);
            dbCommand.Parameters.Add("@sceneId", SqliteType.Text);
            dbCommand.Parameters.Add("@assetId", SqliteType.Text);
            dbCommand.Parameters.Add("@changeUId", SqliteType.Text);
            dbCommand.Parameters.Add("@localTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@index", SqliteType.Integer);
            dbCommand.Parameters.Add("@syncTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@messageId", SqliteType.Text);
            dbCommand.Parameters.Add("@path", SqliteType.Text);
            dbCommand.Parameters.Add("@serializedProperties", SqliteType.Text);
            dbCommand.Parameters.Add("@property_change_base64", SqliteType.Text);
            dbCommand.Parameters.Add("@status", SqliteType.Integer);
            dbCommand.Prepare();
        }
        
        /// <summary>
        /// Every call throws NotSupportedException without touching the database.
        /// </summary>
        public Task<SceneAssetSyncedModifications> SyncSceneAssetModifications(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, List<SceneAssetModification> sceneAssetModifications, long lastSyncedTimestamp)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes the texture's status fields to its row and, after the commit, gives the object
        /// the new Timestamp. A null argument fails the type check and throws ArgumentException.
        /// </summary>
        public async Task UpdateRmpTexture(RmpTexture rmpAsset)
        {
            if (!(rmpAsset is DbRmpTexture dbRmpTexture)) throw new ArgumentException("Argument must be of type DbRmpTexture", nameof(dbRmpTexture));
            
            await using (var dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();
                
                await using (var tx = dbConnection.BeginTransaction())
                {
                    await using (var dbCommand = dbConnection.CreateCommand())
                    {
                        var concurrencyTimestamp = DateTime.UtcNow.Ticks;
                        
                        // Throws SQLiteOptimisticConcurrencyException if the row's Timestamp no
                        // longer matches the object. In that case nothing is committed and the
                        // object's Timestamp stays as it was.
                        await UpdateRmpTexture(
                            dbCommand,
                            dbRmpTexture,
                            concurrencyTimestamp);
                        
                        tx.Commit();

                        dbRmpTexture.Timestamp = concurrencyTimestamp;
                    }
                }
            }
        }

        /// <summary>
        /// Persists the fields currently held on the asset object, including its own modified and
        /// sync times. AddSceneAssetModifications, by contrast, replaces the modified times with
        /// the caller's value.
        /// </summary>
        public async Task UpdateRmpAsset(RmpAsset rmpAsset)
        {
            if (!(rmpAsset is DbRmpAsset dbRmpAsset)) throw new ArgumentException("Argument must be of type DbRmpAsset", nameof(dbRmpAsset));
            
            await using (var dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();
                
                await using (var tx = dbConnection.BeginTransaction())
                {
                    await using (var dbCommand = dbConnection.CreateCommand())
                    {
                        var concurrencyTimestamp = DateTime.UtcNow.Ticks;
                        await UpdateRmpAsset(
                            dbCommand,
                            dbRmpAsset,
                            concurrencyTimestamp,
                            dbRmpAsset.last_modified,
                            dbRmpAsset.localLastModified,
                            dbRmpAsset.localSyncTimestamp,
                            dbRmpAsset.server_sync_ts);
                        
                        tx.Commit();

                        // Only Timestamp changes on the object, since every other written value
                        // was read from it.
                        dbRmpAsset.Timestamp = concurrencyTimestamp;
                    }
                }
            }
        }

        /// <summary>
        /// The row is updated only if its Timestamp still equals the object's and neither stored
        /// modified time is later than the new one, so modified times never move backwards.
        /// Parameters are bound by name, so their order here does not need to match the SQL.
        /// </summary>
        private SqliteCommand CreateMarkRmpAssetUpdatedCommand(
            SqliteConnection dbConnection,
            SqliteTransaction dbTransaction)
        {
            var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText =
                @"UPDATE [RmpAssets] SET [LastModified] = @lastModified, [localLastModified] = @localLastModified, [Timestamp] = @timestamp WHERE [Id] = @id AND [Timestamp] = @originalTimestamp AND [LastModified] <= @lastModified AND [localLastModified] <= @localLastModified";
            dbCommand.Parameters.Add("@lastModified", SqliteType.Integer);
            dbCommand.Parameters.Add("@localLastModified", SqliteType.Integer);
            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@originalTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@id", SqliteType.Integer);
            return dbCommand;
        }
        
        /// <summary>
        /// Returns true only when exactly one row was updated. A stale Timestamp, an
        /// earlier-than-stored time or an unknown Id each give false instead of an exception.
        /// </summary>
        private async Task<bool> ExecuteMarkRmpAssetUpdatedCommand(
            SqliteCommand dbCommand,
            DbRmpAsset dbRmpAsset,
            long lastModified,
            long localLastModified,
            long concurrencyTimestamp)
        {
            dbCommand.Parameters["@lastModified"].Value = lastModified;
            dbCommand.Parameters["@localLastModified"].Value = localLastModified;
            dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
            dbCommand.Parameters["@id"].Value = dbRmpAsset.Id;
            dbCommand.Parameters["@originalTimestamp"].Value = dbRmpAsset.Timestamp;

            var rows = await dbCommand.ExecuteNonQueryAsync();

            return rows == 1;
        }
        
        /// <summary>
        /// Reprograms whatever command it is given: it replaces the command text and clears the
        /// parameters, so a command prepared for inserts cannot be used for them afterwards. It
        /// throws SQLiteOptimisticConcurrencyException unless exactly one row has the expected
        /// Timestamp. For example, an object holding T0 while another write has already stored T1
        /// matches no row.
        /// </summary>
        private async Task UpdateRmpAsset(
            SqliteCommand dbCommand,
            DbRmpAsset dbRmpAsset,
            long concurrencyTimestamp,
            long lastModified,
            long localLastModified,
            long localSyncTimestamp,
            long serverSyncTimestamp)
        {
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText =
                @"UPDATE [RmpAssets] SET [Name] = @name, [LastModified] = @lastModified, [IsDeleted] = @isDeleted, [Operation] = @operation, [LocalSyncTimestamp] = @localSyncTimestamp, [asset_reference] = COALESCE(@asset_reference, [asset_reference]), [scene_asset_reference] = COALESCE(@scene_asset_reference, [scene_asset_reference]), [file_last_modified] = @file_last_modified, [thumb_size_jpg] = @thumb_size_jpg, [thumb_size_png] = @thumb_size_png, [thumb_size_entities] = @thumb_size_entities, [fbx_size] = @fbx_size, [asset_type] = @asset_type, [asset_subtype] = @asset_subtype, [team_tags] = @team_tags, [take_metadata] = @take_metadata, [clip_subtype] = @clip_subtype, [folder_id] = @folder_id, [folder_path] = @folder_path, [temp_id] = @temp_id, [server_sync_ts] = @server_sync_ts, [localLastModified] = @localLastModified, [Timestamp] = @timestamp WHERE [Id] = @id AND [Timestamp] = @originalTimestamp";
            
            dbCommand.Parameters.Clear();
            // Request fields
            dbCommand.Parameters.AddWithValue("@name", dbRmpAsset.name);
            dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
            dbCommand.Parameters.AddWithValue("@isDeleted", dbRmpAsset.is_deleted);
            // Null reference values are sent as DBNull, so the column is set to NULL.
            dbCommand.Parameters.AddWithValue("@operation", (object)dbRmpAsset.operation ?? DBNull.Value);
            dbCommand.Parameters.AddWithValue("@localSyncTimestamp", localSyncTimestamp);
            
            // The asset and scene asset references are not changed here, so null is passed and the stored values are kept
            dbCommand.Parameters.AddWithValue("@asset_reference", DBNull.Value);
            dbCommand.Parameters.AddWithValue("@scene_asset_reference", DBNull.Value);
            
            dbCommand.Parameters.AddWithValue("@file_last_modified", dbRmpAsset.file_last_modified);
            dbCommand.Parameters.AddWithValue("@thumb_size_jpg", dbRmpAsset.thumb_size_jpg);
            dbCommand.Parameters.AddWithValue("@thumb_size_png", dbRmpAsset.thumb_size_png);
            dbCommand.Parameters.AddWithValue("@thumb_size_entities", dbRmpAsset.thumb_size_entities);
            dbCommand.Parameters.AddWithValue("@fbx_size", dbRmpAsset.fbx_size);
            dbCommand.Parameters.AddWithValue("@asset_type", dbRmpAsset.asset_type);
            dbCommand.Parameters.AddWithValue("@asset_subtype", (object)dbRmpAsset.asset_subtype ?? DBNull.Value);
            // Tags are stored as a JSON string, or NULL when absent.
            dbCommand.Parameters.AddWithValue("@team_tags", (object)(dbRmpAsset.team_tags != null
                ? JsonConvert.SerializeObject(dbRmpAsset.team_tags)
                : DBNull.Value));
            dbCommand.Parameters.AddWithValue("@take_metadata", (object)dbRmpAsset.take_metadata ?? DBNull.Value);
            dbCommand.Parameters.AddWithValue("@clip_subtype", (object)dbRmpAsset.clip_subtype ?? DBNull.Value);
            // The folder id is unwrapped; a missing folder stores NULL.
            dbCommand.Parameters.AddWithValue("@folder_id", (object)dbRmpAsset.folder_id?.Value ?? DBNull.Value);
            dbCommand.Parameters.AddWithValue("@folder_path", (object)dbRmpAsset.folder_path ?? DBNull.Value);
            dbCommand.Parameters.AddWithValue("@temp_id", (object)dbRmpAsset.temp_id ?? DBNull.Value);
            dbCommand.Parameters.AddWithValue("@server_sync_ts", serverSyncTimestamp);
            dbCommand.Parameters.AddWithValue("@localLastModified", localLastModified);
            
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);

            dbCommand.Parameters.AddWithValue("@id", dbRmpAsset.Id);
            // The WHERE clause compares against the object's current Timestamp, not the new one.
            dbCommand.Parameters.AddWithValue("@originalTimestamp", dbRmpAsset.Timestamp);

            var rows = await dbCommand.ExecuteNonQueryAsync();

            // Zero rows means the row has changed since the object was read, or the Id does not
            // exist.
            if (rows != 1)
                throw new SQLiteOptimisticConcurrencyException();
        }

        /// <summary>
        /// Uses the same concurrency rule as the asset update, limited to the texture's modified
        /// time, deleted flag, operation and local sync time. The new Timestamp is written to the
        /// row but not to the object; the public overload sets it after the commit.
        /// </summary>
        private async Task UpdateRmpTexture(
            SqliteCommand dbCommand,
            DbRmpTexture dbRmpAsset,
            long concurrencyTimestamp)
        {
            dbCommand.CommandType = CommandType.Text;
            // The line breaks and spaces inside the string are only whitespace to SQL.
            dbCommand.CommandText =
                "UPDATE [RmpTextures] SET\r\n" +
                "                                     [LastModified] = @lastModified,\r\n" +
                "                                     [IsDeleted] = @isDeleted,\r\n" +
                "                                     [Operation] = @operation,\r\n" +
                "                                     [localSyncTimestamp] = @localSyncTimestamp,\r\n" +
                "                                     [Timestamp] = @timestamp\r\n" +
                "                                     WHERE [Id] = @id AND [Timestamp] = @originalTimestamp";

            dbCommand.Parameters.Clear();
            // Request fields
            dbCommand.Parameters.AddWithValue("@lastModified", dbRmpAsset.last_modified);
            dbCommand.Parameters.AddWithValue("@isDeleted", dbRmpAsset.is_deleted);
            dbCommand.Parameters.AddWithValue("@operation", (object)dbRmpAsset.operation ?? DBNull.Value);
            dbCommand.Parameters.AddWithValue("@localSyncTimestamp", dbRmpAsset.localSyncTimestamp);
            
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);

            dbCommand.Parameters.AddWithValue("@id", dbRmpAsset.Id);
            dbCommand.Parameters.AddWithValue("@originalTimestamp", dbRmpAsset.Timestamp);

            var rows = await dbCommand.ExecuteNonQueryAsync();

            if (rows != 1)
                throw new SQLiteOptimisticConcurrencyException();
        }
        
        #endregion
    }
}
