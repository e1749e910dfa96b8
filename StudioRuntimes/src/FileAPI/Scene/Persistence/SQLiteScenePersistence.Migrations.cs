/*
 * Schema migrations for a scene's SQLite store, each a nested class that reports a Version from
 * 1.0 to 1.4. The 1.0 step reads the scene's flat JSON file and per-asset diff files from the
 * scene folder. It copies them into the RmpAssets, AssetChanges and RmpAssetGroups tables through
 * three prepared insert commands, each created once, rebound for every row and awaited one row at
 * a time. The later steps run raw SQL inside the transaction they are given. They add a Status
 * column, rebuild AssetChanges with a uniqueness key, record the highest sync timestamp as an info
 * entry, and add an Index column.
 */
using System;
using System.Data;
using GarmeDor.models;
using Polly;
using Serilog;
using System.IO;
using GarmeDor.models.ValueObjects;
using System.Data.Common;
using Newtonsoft.Json;
using GarmeDor.models.assets;
using Entities.Persistence.Serializer;
using Microsoft.Data.Sqlite;
using StudioRuntimes.FileAPI.Scene.Persistence;
using Entities.Connection;
using TaskManagement;
using System.Threading.Tasks;
using EntitiesExporters;
using static StudioRuntimes.FileAPI.Scene.Persistence.SQLiteScenePersistence;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable
    {
        private partial class FlatFilesToDbMigration : Migration
        {
            /// <summary>
            /// Version 1.0 of the chain. Its AssetChanges inserts carry no Status or Index value,
            /// because Version_1_1 and Version_1_4 add those columns later.
            /// </summary>
            public override Version Version { get; } = new Version(1, 0);

            /// <summary>
            /// Copies one scene from its flat files into the database on the connection and
            /// transaction it is given, so every insert commits or rolls back with that
            /// transaction. The order is each asset followed by its own changes, then all groups.
            /// </summary>
            private async Task MigrateSceneIfApplicable(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction tx)
            {
                // Taken once so that every row written by this run carries the same Timestamp
                // value, in 100-nanosecond ticks since year 1 UTC. The asset, change and group
                // inserts all receive it explicitly.
                var concurrencyTimestamp = DateTime.UtcNow.Ticks;
                string sceneFilePath = Path.Combine(persistence._scenePath, $"{persistence._sceneId}.json");
                // With no <sceneId>.json in the scene folder there is nothing to migrate. The
                // method returns before any command is created and leaves the tables untouched.
                if (!File.Exists(sceneFilePath))
                {
                    return;
                }

                JsonDataSerializer jsonDataSerializer = new JsonDataSerializer(Formatting.Indented, false);
                var sceneDataBytes = await Entities.Abstractions.Helper.IO.IOHelper.ReadFileBytesAsync(sceneFilePath);
                // The file must yield non-null sceneAssets and sceneAssetGroups lists, because a
                // foreach over a null list throws and fails the migration.
                SceneData data = jsonDataSerializer.Deserialize<SceneData>(sceneDataBytes);

                // Each command is built and prepared once here and reused for every row of its
                // table. await using disposes all three when the method returns or throws.
                await using var insertRmpAssetCommand = CreateInsertRmpAssetCommand(dbConnection, tx);
                await using var assetChangeCommand = CreateAssetChangeCommand(dbConnection, tx);
                await using var insertRmpAssetGroupCommand = CreateInsertRmpAssetGroupCommand(dbConnection, tx);

                // Inserts are awaited one by one because every call overwrites the parameter
                // values on the same shared command. Overlapping calls would bind one row's values
                // into another row's insert.
                foreach (var rmpAsset in data.sceneAssets)
                {
                    // patch rmp assets' teamID, projectID and sceneID before insert into Db
                    rmpAsset.team_id = persistence._teamId;
                    rmpAsset.project_id = persistence._projectId;
                    rmpAsset.scene_id = persistence._sceneId;

                    // Passing the shared timestamp overrides the method's fallback to the current
                    // time, so assets match their changes and groups.
                    await ExecuteInsertRmpAssetAsync(insertRmpAssetCommand, rmpAsset, concurrencyTimestamp);

                    // Changes for an asset live in a separate file named after the asset id with a
                    // .data.diff suffix. An asset without such a file gets no change rows, and the
                    // loop moves on to the next asset.
                    string assetFilePath = Path.Combine(persistence._scenePath, $"{rmpAsset.asset_id}.data.diff");
                    if (!File.Exists(assetFilePath))
                    {
                        continue;
                    }

                    var fileAssetsModifications = await SceneAssetModifyPersistence.LoadSceneAssetChanges(assetFilePath);
                    // Each loaded modification becomes one AssetChanges row, keyed by the
                    // persistence's team, project and scene ids and this asset's id.
                    foreach (var sceneAssetModification in fileAssetsModifications.assetChanges)
                    {
                        // The persistence's own serializer is passed in to produce the base64 copy
                        // of each property change.
                        await ExecuteInsertAssetChangeAsync(
                            persistence._teamId,
                            persistence._projectId,
                            persistence._sceneId,
                            rmpAsset.asset_id,
                            assetChangeCommand,
                            concurrencyTimestamp,
                            sceneAssetModification,
                            persistence._dataSerializer
                            );
                    }
                }

                // Groups are written only after all assets and their changes, with the same shared
                // timestamp.
                foreach (var rmpAssetGroup in data.sceneAssetGroups)
                {
                    // patch rmp group's teamID, projectID and sceneID before insert into Db
                    rmpAssetGroup.team_id = persistence._teamId;
                    rmpAssetGroup.project_id = persistence._projectId;
                    rmpAssetGroup.scene_id = persistence._sceneId;

                    await ExecuteInsertRmpAssetGroupAsync(
                        insertRmpAssetGroupCommand,
                        rmpAssetGroup,
                        concurrencyTimestamp);
                }
            }

            /// <summary>
            /// Builds the parameterized RmpAssets insert with 29 columns and 29 matching named
            /// parameters. ExecuteInsertRmpAssetAsync sets these parameters by name through the
            /// indexer, which fails for any name not added here, so the two lists must stay in
            /// step.
            /// </summary>
            private SqliteCommand CreateInsertRmpAssetCommand(
                SqliteConnection dbConnection,
                SqliteTransaction transaction
                )
            {
                SqliteCommand insertRmpAssetDbCommand = dbConnection.CreateCommand();
                // Microsoft.Data.Sqlite refuses to execute a command on a connection with a
                // pending transaction unless the command carries that transaction, so this
                // assignment is required.
                insertRmpAssetDbCommand.Transaction = transaction;

                insertRmpAssetDbCommand.CommandType = CommandType.Text;
                insertRmpAssetDbCommand.CommandText = @"INSERT INTO [RmpAssets] 
                                                        ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], 
                                                        [asset_reference], [scene_asset_reference], [file_last_modified], [thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], 
                                                        [asset_type], [asset_subtype], [team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified]) 
                                                        VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @name, @createdBy, @lastModified, @isDeleted, @createdAt, @operation, @localSyncTimestamp, 
                                                        @asset_reference, @scene_asset_reference, @file_last_modified, @thumb_size_jpg, @thumb_size_png, @thumb_size_entities, @fbx_size, 
                                                        @asset_type, @asset_subtype, @team_tags, @take_metadata, @clip_subtype, @folder_id, @folder_path, @temp_id, @server_sync_ts, @localLastModified);";

                // timestamp
                insertRmpAssetDbCommand.Parameters.Add("@timestamp", SqliteType.Integer);

                // rmp properties
                insertRmpAssetDbCommand.Parameters.Add("@teamId", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@projectId", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@sceneId", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@assetId", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@name", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@createdBy", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@lastModified", SqliteType.Integer);
                insertRmpAssetDbCommand.Parameters.Add("@isDeleted", SqliteType.Integer);
                insertRmpAssetDbCommand.Parameters.Add("@createdAt", SqliteType.Integer);
                insertRmpAssetDbCommand.Parameters.Add("@operation", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@localSyncTimestamp", SqliteType.Integer);

                // rmp props
                insertRmpAssetDbCommand.Parameters.Add("@asset_reference", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@scene_asset_reference", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@file_last_modified", SqliteType.Integer);
                insertRmpAssetDbCommand.Parameters.Add("@thumb_size_jpg", SqliteType.Integer);
                insertRmpAssetDbCommand.Parameters.Add("@thumb_size_png", SqliteType.Integer);
                insertRmpAssetDbCommand.Parameters.Add("@thumb_size_entities", SqliteType.Integer);
                insertRmpAssetDbCommand.Parameters.Add("@fbx_size", SqliteType.Integer);

                insertRmpAssetDbCommand.Parameters.Add("@asset_type", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@asset_subtype", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@team_tags", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@take_metadata", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@clip_subtype", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@folder_id", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@folder_path", SqliteType.Text);
                insertRmpAssetDbCommand.Parameters.Add("@temp_id", SqliteType.Text);

                insertRmpAssetDbCommand.Parameters.Add("@server_sync_ts", SqliteType.Integer);
                insertRmpAssetDbCommand.Parameters.Add("@localLastModified", SqliteType.Integer);

                // Prepare compiles the statement once, so each per-row execution only rebinds
                // values.
                insertRmpAssetDbCommand.Prepare();

                return insertRmpAssetDbCommand;
            }

            /// <summary>
            /// Builds the AssetChanges insert with 12 columns and 12 parameters. It supplies no Id,
            /// Status or Index value.
            /// </summary>
            private SqliteCommand CreateAssetChangeCommand(SqliteConnection dbConnection, SqliteTransaction tx)
            {
                SqliteCommand dbCommand;
                dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = tx;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.CommandText = @"INSERT INTO [AssetChanges] ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [ChangeUId], 
                                        [LocalTimestamp], [SyncTimestamp], [messageId], [path], [serializedProperties], [property_change_base64]) 
                                        VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @changeUId, 
                                        @localTimestamp, @syncTimestamp, @messageId, @path, @serializedProperties, @property_change_base64)";

                dbCommand.Parameters.Clear();
                dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
                dbCommand.Parameters.Add("@teamId", SqliteType.Text);
                dbCommand.Parameters.Add("@projectId", SqliteType.Text);
                dbCommand.Parameters.Add("@sceneId", SqliteType.Text);
                dbCommand.Parameters.Add("@assetId", SqliteType.Text);
                dbCommand.Parameters.Add("@changeUId", SqliteType.Text);
                dbCommand.Parameters.Add("@localTimestamp", SqliteType.Integer);
                dbCommand.Parameters.Add("@syncTimestamp", SqliteType.Integer);
                dbCommand.Parameters.Add("@messageId", SqliteType.Text);
                dbCommand.Parameters.Add("@path", SqliteType.Text);
                dbCommand.Parameters.Add("@serializedProperties", SqliteType.Text);
                dbCommand.Parameters.Add("@property_change_base64", SqliteType.Text);

                dbCommand.Prepare();
                return dbCommand;
            }

            /// <summary>
            /// Builds the RmpAssetGroups insert. It has the same 12 leading columns as the asset
            /// insert plus GroupId, asset_ids and localLastModified, 15 in all, with one parameter
            /// per column.
            /// </summary>
            private SqliteCommand CreateInsertRmpAssetGroupCommand(
                SqliteConnection dbConnection,
                SqliteTransaction transaction
                )
            {
                SqliteCommand insertRmpAssetGroupDbCommand = dbConnection.CreateCommand();
                insertRmpAssetGroupDbCommand.Transaction = transaction;

                insertRmpAssetGroupDbCommand.CommandType = CommandType.Text;
                insertRmpAssetGroupDbCommand.CommandText = @"INSERT INTO [RmpAssetGroups] 
                                                        ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], 
                                                        [GroupId], [asset_ids], [localLastModified]) 
                                                        VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @name, @createdBy, @lastModified, @isDeleted, @createdAt, @operation, @localSyncTimestamp, 
                                                        @groupId, @asset_ids, @localLastModified);";

                // timestamp
                insertRmpAssetGroupDbCommand.Parameters.Add("@timestamp", SqliteType.Integer);

                // rmp properties
                insertRmpAssetGroupDbCommand.Parameters.Add("@teamId", SqliteType.Text);
                insertRmpAssetGroupDbCommand.Parameters.Add("@projectId", SqliteType.Text);
                insertRmpAssetGroupDbCommand.Parameters.Add("@sceneId", SqliteType.Text);
                insertRmpAssetGroupDbCommand.Parameters.Add("@assetId", SqliteType.Text);
                insertRmpAssetGroupDbCommand.Parameters.Add("@name", SqliteType.Text);
                insertRmpAssetGroupDbCommand.Parameters.Add("@createdBy", SqliteType.Text);
                insertRmpAssetGroupDbCommand.Parameters.Add("@lastModified", SqliteType.Integer);
                insertRmpAssetGroupDbCommand.Parameters.Add("@isDeleted", SqliteType.Integer);
                insertRmpAssetGroupDbCommand.Parameters.Add("@createdAt", SqliteType.Integer);
                insertRmpAssetGroupDbCommand.Parameters.Add("@operation", SqliteType.Text);
                insertRmpAssetGroupDbCommand.Parameters.Add("@localSyncTimestamp", SqliteType.Integer);
                
                // rmp group properties
                insertRmpAssetGroupDbCommand.Parameters.Add("@groupId", SqliteType.Text);
                insertRmpAssetGroupDbCommand.Parameters.Add("@asset_ids", SqliteType.Text);
                insertRmpAssetGroupDbCommand.Parameters.Add("@localLastModified", SqliteType.Integer);

                insertRmpAssetGroupDbCommand.Prepare();

                return insertRmpAssetGroupDbCommand;
            }

            /// <summary>
            /// Binds one asset's fields onto the prepared command and starts the insert, returning
            /// its task unawaited. The caller must await it before rebinding the command. The
            /// result is the affected row count, 1 for a successful insert. A null
            /// concurrencyTimestamp falls back to the current UTC ticks.
            /// </summary>
            private Task<int> ExecuteInsertRmpAssetAsync(
                SqliteCommand dbCommand, 
                RmpAsset rmpAsset,
                long? concurrencyTimestamp = null
                )
            {
                concurrencyTimestamp = concurrencyTimestamp ?? DateTime.UtcNow.Ticks;
                dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp.Value;

                // rmp properties
                dbCommand.Parameters["@teamId"].Value = rmpAsset.team_id.Value;
                dbCommand.Parameters["@projectId"].Value = rmpAsset.project_id.Value;
                dbCommand.Parameters["@sceneId"].Value = rmpAsset.scene_id.Value;
                dbCommand.Parameters["@assetId"].Value = rmpAsset.asset_id.Value;
                dbCommand.Parameters["@name"].Value = rmpAsset.name;
                // created_by may be null: the ?. operator hands SafeSetValue a null instead of
                // throwing. The four identifiers above are dereferenced directly and must be set.
                dbCommand.Parameters.SafeSetValue("@createdBy", rmpAsset.created_by?.Value);
                dbCommand.Parameters["@lastModified"].Value = rmpAsset.last_modified;
                dbCommand.Parameters["@isDeleted"].Value = rmpAsset.is_deleted;
                dbCommand.Parameters["@createdAt"].Value = rmpAsset.created_at;
                dbCommand.Parameters.SafeSetValue("@operation", rmpAsset.operation);
                dbCommand.Parameters["@localSyncTimestamp"].Value = rmpAsset.localSyncTimestamp;

                // rmp props
                dbCommand.Parameters["@asset_reference"].Value = DBNull.Value;
                // These two reference columns are written as NULL for every asset, whatever the
                // object holds.
                dbCommand.Parameters["@scene_asset_reference"].Value = DBNull.Value;
                dbCommand.Parameters["@file_last_modified"].Value = rmpAsset.file_last_modified;
                dbCommand.Parameters["@thumb_size_jpg"].Value = rmpAsset.thumb_size_jpg;
                dbCommand.Parameters["@thumb_size_png"].Value = rmpAsset.thumb_size_png;
                dbCommand.Parameters["@thumb_size_entities"].Value = rmpAsset.thumb_size_entities;
                dbCommand.Parameters["@fbx_size"].Value = rmpAsset.fbx_size;
                dbCommand.Parameters.SafeSetValue("@asset_type", rmpAsset.asset_type);
                dbCommand.Parameters.SafeSetValue("@asset_subtype", rmpAsset.asset_subtype);

                // team_tags is stored as JSON text, or as a database NULL when the list is null.
                dbCommand.Parameters["@team_tags"].Value = rmpAsset.team_tags != null ? (object)JsonConvert.SerializeObject(rmpAsset.team_tags) : DBNull.Value;

                dbCommand.Parameters.SafeSetValue("@take_metadata", rmpAsset.take_metadata);
                dbCommand.Parameters.SafeSetValue("@clip_subtype", rmpAsset.clip_subtype);

                // folder_id is optional like created_by, so a missing folder reaches SafeSetValue
                // as null.
                dbCommand.Parameters.SafeSetValue("@folder_id", rmpAsset.folder_id?.Value);
                dbCommand.Parameters.SafeSetValue("@folder_path", rmpAsset.folder_path);

                dbCommand.Parameters.SafeSetValue("@temp_id", rmpAsset.temp_id);

                dbCommand.Parameters["@server_sync_ts"].Value = rmpAsset.server_sync_ts;
                dbCommand.Parameters["@localLastModified"].Value = rmpAsset.localLastModified;
                return dbCommand.ExecuteNonQueryAsync();
            }

            /// <summary>
            /// Binds one modification onto the AssetChanges command and starts its insert, again
            /// returning the unawaited task. The row keeps two copies of the property change:
            /// readable JSON of its values and a base64 blob from the supplied serializer.
            /// </summary>
            private Task<int> ExecuteInsertAssetChangeAsync(
                TeamId teamId,
                ProjectId projectId,
                SceneId sceneId,
                AssetId assetId,
                SqliteCommand dbCommand,
                long concurrencyTimestamp,
                SceneAssetModification sceneAssetModification,
                IDataSerializer dataSerializer)
            {
                dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
                dbCommand.Parameters["@teamId"].Value = teamId.Value;
                dbCommand.Parameters["@projectId"].Value = projectId.Value;
                dbCommand.Parameters["@sceneId"].Value = sceneId.Value;
                dbCommand.Parameters["@assetId"].Value = assetId.Value;

                // The change id, both timestamps and the message id and path come straight from
                // the loaded modification; only the four scope ids come from the caller.
                dbCommand.Parameters["@changeUId"].Value = sceneAssetModification.id;
                dbCommand.Parameters["@localTimestamp"].Value = sceneAssetModification.timestamp;
                dbCommand.Parameters["@syncTimestamp"].Value = sceneAssetModification.syncTimestamp;
                dbCommand.Parameters["@messageId"].Value = sceneAssetModification.propertyChange.messageID;
                dbCommand.Parameters["@path"].Value = sceneAssetModification.propertyChange.path;

                // serialize read values to json without type info
                string serializedProperties;
                // A failure to serialize the values does not stop the row. The column instead gets
                // the text ERROR: followed by the exception's full text, and the insert still
                // runs.
                try
                {
                    // Only TimeConverter is registered, and Formatting.None keeps the JSON on a
                    // single line.
                    serializedProperties = JsonConvert.SerializeObject(sceneAssetModification.propertyChange.ReadValues(), Formatting.None, new JsonSerializerSettings()
                    {
                        Converters = { new TimeConverter() }
                    });
                }
                catch (Exception ex)
                {
                    serializedProperties = string.Format("ERROR: {0}", ex);
                }
                dbCommand.Parameters["@serializedProperties"].Value = serializedProperties;
                // Base64 turns the serializer's bytes into text for the Text column; for example,
                // the bytes 01 02 03 become AQID. Exceptions from this serializer are not caught,
                // so they fail the insert.
                dbCommand.Parameters["@property_change_base64"].Value = Convert.ToBase64String(dataSerializer.Serialize(sceneAssetModification.propertyChange));
                return dbCommand.ExecuteNonQueryAsync();
            }

            /// <summary>
            /// Binds one group onto the group command and starts its insert, returning the task for
            /// the caller to await. Unlike assets, a group's asset_id and name may be null.
            /// </summary>
            private Task<int> ExecuteInsertRmpAssetGroupAsync(
                SqliteCommand dbCommand,
                RmpAssetGroup rmpAssetGroup,
                long concurrencyTimestamp
                )
            {
                dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;

                // rmp properties
                dbCommand.Parameters["@teamId"].Value = rmpAssetGroup.team_id.Value;
                dbCommand.Parameters["@projectId"].Value = rmpAssetGroup.project_id.Value;
                dbCommand.Parameters["@sceneId"].Value = rmpAssetGroup.scene_id.Value;
                dbCommand.Parameters.SafeSetValue("@assetId", rmpAssetGroup.asset_id?.Value);
                dbCommand.Parameters.SafeSetValue("@name", rmpAssetGroup.name);
                dbCommand.Parameters.SafeSetValue("@createdBy", rmpAssetGroup.created_by?.Value);
                dbCommand.Parameters["@lastModified"].Value = rmpAssetGroup.last_modified;
                dbCommand.Parameters["@isDeleted"].Value = rmpAssetGroup.is_deleted;
                dbCommand.Parameters["@createdAt"].Value = rmpAssetGroup.created_at;
                dbCommand.Parameters.SafeSetValue("@operation", rmpAssetGroup.operation);
                dbCommand.Parameters["@localSyncTimestamp"].Value = rmpAssetGroup.localSyncTimestamp;

                // rmp group properties
                dbCommand.Parameters["@groupId"].Value = rmpAssetGroup.group_id;
                // asset_ids becomes JSON text. A null list is written as the text null, not as the
                // database NULL that a null team_tags gets.
                dbCommand.Parameters["@asset_ids"].Value = Newtonsoft.Json.JsonConvert.SerializeObject(rmpAssetGroup.asset_ids);
                dbCommand.Parameters["@localLastModified"].Value = rmpAssetGroup.localLastModified;
                return dbCommand.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Adds a Status column to AssetChanges and fills it from the two timestamps already stored
        /// on each row.
        /// </summary>
        private class Version_1_1 : Migration
        {
            public override Version Version { get; } = new Version(1, 1);

            public override async Task OnMigrate(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction transaction)
            {
                SqliteCommand dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = transaction;
                dbCommand.CommandType = CommandType.Text;
                // Rows whose SyncTimestamp is at least LocalTimestamp get 1000, and earlier ones
                // get 0. For example, Sync 50 with Local 40 gives 1000, while Sync 30 with Local
                // 40 gives 0. A row with either timestamp NULL matches neither comparison and
                // keeps a NULL Status.
                dbCommand.CommandText = @"ALTER TABLE [AssetChanges] ADD COLUMN [Status] INTEGER;
                                           UPDATE [AssetChanges] SET Status = 1000 WHERE [SyncTimestamp] >= [LocalTimestamp];
                                           UPDATE [AssetChanges] SET Status = 0 WHERE [SyncTimestamp] < [LocalTimestamp];";
                // The three statements are one script and run in a single call, inside the
                // caller's transaction.
                await dbCommand.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Rebuilds AssetChanges so that each combination of team, project, scene, asset and change
        /// id can appear only once.
        /// </summary>
        private class Version_1_2 : Migration
        {
            public override Version Version { get; } = new Version(1, 2);

            public override async Task OnMigrate(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction transaction)
            {
                SqliteCommand dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = transaction;
                dbCommand.CommandType = CommandType.Text;
                // SQLite's ALTER TABLE cannot add a UNIQUE constraint, so the table is renamed,
                // recreated with the constraint and refilled. SELECT * copies columns by position,
                // so the old table must have exactly these 14 columns in this order. If old rows
                // repeat a key, the INSERT fails on the constraint and the migration fails.
                dbCommand.CommandText = @"PRAGMA foreign_keys = off;
                                         ALTER TABLE [AssetChanges] RENAME TO [AssetChanges_OLD];
                                         CREATE TABLE [AssetChanges] (
                                            [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                                            [Timestamp] INTEGER,
                                            [TeamID] TEXT,
                                            [ProjectId] TEXT,
                                            [SceneId] TEXT,
                                            [AssetId] TEXT,
                                            [ChangeUId] TEXT,
                                            [LocalTimestamp] INTEGER,
                                            [SyncTimestamp] INTEGER,
                                            [messageId] TEXT,
                                            [path] TEXT,
                                            [serializedProperties] TEXT,
                                            [property_change_base64] TEXT,
                                            [Status] INTEGER,
                                            UNIQUE([TeamID], [ProjectId], [SceneId], [AssetId], [ChangeUId])
                                         );
                                         INSERT INTO [AssetChanges] SELECT * FROM [AssetChanges_OLD];
                                         DROP TABLE [AssetChanges_OLD];
                                         PRAGMA foreign_keys = on; ";
                await dbCommand.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Records the highest sync timestamp found in either table as the info entry stored under
        /// SYNC_TIMESTAMP_KEY.
        /// </summary>
        private class Version_1_3 : Migration
        {
            public override Version Version { get; } = new Version(1, 3);

            public override async Task OnMigrate(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction transaction)
            {
                SqliteCommand dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = transaction;
                dbCommand.CommandType = CommandType.Text;
                // Each inner SELECT yields one row holding its table's MAX, or NULL when the table
                // is empty. UNION merges the two rows into one when they are equal, and the outer
                // MAX ignores NULLs. For example, 500 in RmpAssets and 700 in AssetChanges give
                // 700, and two empty tables give NULL.
                dbCommand.CommandText = @"SELECT MAX(sync_ts) FROM (
                                          SELECT MAX([server_sync_ts]) AS sync_ts FROM [RmpAssets]
                                          UNION
                                          SELECT MAX([SyncTimestamp]) AS sync_ts FROM [AssetChanges])";

                // ExecuteScalarAsync returns DBNull for a NULL result, and the entry is then
                // written with a null value. An integer maximum arrives as long and is written as
                // plain digits by F0, so 700 becomes the text 700. The same transaction-bound
                // command is reused for the info write.
                var result = await dbCommand.ExecuteScalarAsync();
                await persistence.AddOrUpdateInfoWithKey(dbCommand, SYNC_TIMESTAMP_KEY,
                    result != null && result != DBNull.Value ? ((long)result).ToString("F0") : null);
            }
        }

        /// <summary>
        /// Adds an Index column to AssetChanges and sets it to 0 on every existing row. ALTER TABLE
        /// ADD COLUMN without a default leaves existing rows NULL, which the UPDATE replaces.
        /// </summary>
        private class Version_1_4 : Migration
        {
            public override Version Version { get; } = new Version(1, 4);

            public override async Task OnMigrate(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction transaction)
            {
                SqliteCommand dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = transaction;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.CommandText = @"ALTER TABLE [AssetChanges] ADD COLUMN [Index] INTEGER;
                                          UPDATE [AssetChanges] SET [Index] = 0;";
                await dbCommand.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Declares a version and three hooks that take only the persistence instance, without the
        /// connection and transaction that OnMigrate receives.
        /// </summary>
        private interface IMigration
        {
            Version Version { get; }

            Task BeforeMigration(SQLiteScenePersistence persistence);

            Task Migrate(SQLiteScenePersistence persistence);

            Task AfterMigration(SQLiteScenePersistence persistence);
        }
    }
}
