/*
 * Converts rows of the scene SQLite database into the asset, texture and asset-group models, and
 * inserts asset rows. It also defines the base for schema migrations. Each reader walks the
 * columns with a running ordinal, so the SELECT feeding it must return columns in exactly the
 * order the reader consumes them. The Db* subclasses attach the row id and concurrency timestamp
 * to a model. The insert command is built and prepared once, then `ExecuteInsertRmpAssetAsync`
 * fills its parameters for each insert and wraps the new rowid in a `DbRmpAsset`. A migration runs
 * `OnMigrate`, writes its log entry and stores its version inside one transaction, and commits
 * only after all three have run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EntityMathematics;
using EntityTypes;
using Entities;
using Entities.Connection;
using Newtonsoft.Json;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.FileAPI.Scene.Persistence;
using Microsoft.Data.Sqlite;
using System.Data.Common;
using Entities.Persistence;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable
    {

        /// <summary>
        /// Json.NET converter that writes a `Time` as its `ToString()` text instead of as an
        /// object.
        /// </summary>
        public class TimeConverter : JsonConverter
        {
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(((Time) value).ToString());
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotImplementedException();
            }

            /// <summary>
            /// Matches only the exact `Time` type, not types derived from it.
            /// </summary>
            public override bool CanConvert(Type objectType)
            {
                return objectType == typeof(Time);
            }
        }

        /// <summary>
        /// An `RmpAsset` that also carries its database row id and the concurrency timestamp stored
        /// with the row. `Id` is fixed at construction, while `Timestamp` can still be changed
        /// inside the assembly.
        /// </summary>
        private sealed class DbRmpAsset : RmpAsset
        {
            public long Id { get; }
            public long Timestamp { get; internal set; }

            public DbRmpAsset(long id, long timestamp)
            {
                Id = id;
                Timestamp = timestamp;
            }

            /// <summary>
            /// Copies every model field onto a new row-backed instance, so a field added to
            /// `RmpAsset` must also be added here or it is lost on the object returned after an
            /// insert. Unlike `ReadDbRmpAsset`, this assigns `is_deleted` directly rather than
            /// calling `SetDeleted`.
            /// </summary>
            public static DbRmpAsset FromRmpAsset(long id, long timestamp, RmpAsset rmpAsset)
            {
                return new DbRmpAsset(id, timestamp)
                {
                    team_id = rmpAsset.team_id,
                    project_id = rmpAsset.project_id,
                    scene_id = rmpAsset.scene_id,
                    asset_id = rmpAsset.asset_id,
                    name = rmpAsset.name,
                    created_by = rmpAsset.created_by,
                    last_modified = rmpAsset.last_modified,
                    is_deleted = rmpAsset.is_deleted,
                    created_at = rmpAsset.created_at,
                    operation = rmpAsset.operation,
                    localSyncTimestamp = rmpAsset.localSyncTimestamp,
                    file_last_modified =  rmpAsset.file_last_modified,
                    thumb_size_jpg =  rmpAsset.thumb_size_jpg,
                    thumb_size_png =  rmpAsset.thumb_size_png,
                    thumb_size_entities =  rmpAsset.thumb_size_entities,
                    fbx_size =  rmpAsset.fbx_size,
                    asset_type =  rmpAsset.asset_type,
                    asset_subtype =  rmpAsset.asset_subtype,
                    team_tags =  rmpAsset.team_tags,
                    take_metadata =  rmpAsset.take_metadata,
                    clip_subtype =  rmpAsset.clip_subtype,
                    folder_id =  rmpAsset.folder_id,
                    folder_path =  rmpAsset.folder_path,
                    temp_id =  rmpAsset.temp_id,
                    server_sync_ts =  rmpAsset.server_sync_ts,
                    localLastModified =  rmpAsset.localLastModified
                };
            }
        }

        /// <summary>
        /// Texture model paired with its row id and concurrency timestamp, in the same way as
        /// `DbRmpAsset`.
        /// </summary>
        private sealed class DbRmpTexture : RmpTexture
        {
            public long Id { get; }
            public long Timestamp { get; internal set; }

            public DbRmpTexture(long id, long timestamp)
            {
                Id = id;
                Timestamp = timestamp;
            }
        }

        /// <summary>
        /// Asset-group model paired with its row id and concurrency timestamp, in the same way as
        /// `DbRmpAsset`.
        /// </summary>
        private sealed class DbRmpAssetGroup : RmpAssetGroup
        {
            public long Id { get; }
            public long Timestamp { get; internal set; }

            public DbRmpAssetGroup(long id, long timestamp)
            {
                Id = id;
                Timestamp = timestamp;
            }
        }

        /// <summary>
        /// Base for one schema migration step. `Migrate` supplies the connection, transaction,
        /// logging and version bookkeeping, so a subclass only implements `OnMigrate`. The before
        /// and after hooks are no-ops unless overridden.
        /// </summary>
        private abstract class Migration : IMigration
        {
            /// <summary>
            /// Written to the info table under `VERSION_KEY` once the migration's own work has run,
            /// inside the same transaction.
            /// </summary>
            public abstract Version Version { get; }

            /// <summary>
            /// Info text about the migration.
            /// Is logged into db and used for debug.
            /// </summary>
            public virtual string Info => string.Empty;

            public virtual Task BeforeMigration(SQLiteScenePersistence persistence)
            {
                return Task.CompletedTask;
            }

            /// <summary>
            /// Opens a dedicated connection instead of sharing one. If `OnMigrate`, the log insert
            /// or the version update throws, `Commit` is never reached, and disposing the
            /// uncommitted transaction rolls the whole step back, so the stored version only
            /// advances together with the migrated data.
            /// </summary>
            public virtual async Task Migrate(SQLiteScenePersistence persistence)
            {
                await using var dbConnection = new SqliteConnection(persistence._connectionString);
                await dbConnection.OpenAsync();
                await using var dbTransaction = dbConnection.BeginTransaction();
                await using var dbCommand = dbConnection.CreateCommand();
                // Microsoft.Data.Sqlite rejects a command whose `Transaction` does not match the
                // connection's active transaction, so the log and version writes below need this
                // binding.
                dbCommand.Transaction = dbTransaction;

                // Commands that `OnMigrate` creates on `dbConnection` must likewise set their
                // `Transaction` to the one passed in.
                await OnMigrate(persistence, dbConnection, dbTransaction);

                await persistence.InsertMigrationLog(dbCommand, GetType(), Info);
                await persistence.AddOrUpdateInfoWithKey(dbCommand, VERSION_KEY, Version.ToString());

                dbTransaction.Commit();
            }

            /// <summary>
            /// Implemented by each concrete migration to perform its schema or data changes using
            /// the supplied connection and transaction.
            /// </summary>
            public abstract Task OnMigrate(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction transaction);

            public virtual Task AfterMigration(SQLiteScenePersistence persistence)
            {
                return Task.CompletedTask;
            }
        }

        private partial class FlatFilesToDbMigration : Migration
        {
            /// <summary>
            /// Recorded through `InsertMigrationLog` as this step's description.
            /// </summary>
            public override string Info => "Upgrade from flat files.";

            public override Task OnMigrate(SQLiteScenePersistence persistence, SqliteConnection dbConnection, SqliteTransaction transaction)
            {
                return MigrateSceneIfApplicable(persistence, dbConnection, transaction);
            }

            /// <summary>
            /// Runs file cleanup outside the migration transaction. Each delete swallows its own
            /// exception, so one undeletable file neither stops the remaining deletions nor fails
            /// the migration.
            /// </summary>
            public override Task AfterMigration(SQLiteScenePersistence persistence)
            {
                // cleanup old files
                var diffs = Directory.GetFiles(persistence._scenePath, "*.data.diff");
                // Removes every `*.data.diff` file in the scene folder, and the next statement
                // removes the scene's `<sceneId>.json` file.
                foreach (var f in diffs)
                    try { File.Delete(f); } catch {}
                try { File.Delete(Path.Combine(persistence._scenePath, $"{persistence._sceneId}.json")); } catch {}
                return Task.CompletedTask;
            }
        }

        #region Generic Helpers

        /// <summary>
        /// Expects 30 columns. Ordinal 0 is the row id and ordinal 1 the timestamp, followed by the
        /// 28 columns after `[Timestamp]` in the insert statement, in the same order. C# evaluates
        /// constructor arguments and initializers left to right, which keeps `index++` aligned with
        /// the column order. Nullable text columns go through `GetSafeString`.
        /// </summary>
        private RmpAsset ReadDbRmpAsset(SqliteDataReader dbReader)
        {
            var index = 0;
            var rmpAsset = new DbRmpAsset(dbReader.GetInt64(index++), dbReader.GetInt64(index++))
            {
                team_id = TeamId.FromString(dbReader.GetString(index++)),
                project_id = ProjectId.FromString(dbReader.GetString(index++)),
                scene_id = SceneId.FromString(dbReader.GetString(index++)),
                asset_id = AssetId.FromString(dbReader.GetString(index++)),
                name = dbReader.GetString(index++),
                created_by = GetSafeString(dbReader, index++) is { } created_by
                    ? UserId.FromString(created_by)
                    : (UserId?)null,
                last_modified = dbReader.GetInt64(index++)
            };
            // The deleted flag is applied through `SetDeleted` rather than the initializer, after
            // `last_modified` has been read at ordinal 8.
            rmpAsset.SetDeleted(dbReader.GetBoolean(index++));
            rmpAsset.created_at = dbReader.GetInt64(index++);
            rmpAsset.operation = GetSafeString(dbReader, index++);
            rmpAsset.localSyncTimestamp = dbReader.GetInt64(index++);
            // Ordinals 13 and 14 hold `asset_reference` and `scene_asset_reference`, which the
            // insert always writes as NULL. This moves `index` from 13 to 15.
            index += 2; // skip asset and scene reference 
            rmpAsset.file_last_modified =  dbReader.GetInt64(index++);
            rmpAsset.thumb_size_jpg =  dbReader.GetInt32(index++);
            rmpAsset.thumb_size_png =  dbReader.GetInt32(index++);
            rmpAsset.thumb_size_entities =  dbReader.GetInt32(index++);
            rmpAsset.fbx_size =  dbReader.GetInt32(index++);
            rmpAsset.asset_type =  GetSafeString(dbReader, index++);
            rmpAsset.asset_subtype =  GetSafeString(dbReader, index++);
            // `team_tags` is stored as JSON text. A NULL column yields a null list rather than an
            // empty one.
            rmpAsset.team_tags = GetSafeString(dbReader, index++) is { } teamTags
                ? JsonConvert.DeserializeObject<List<RmpTeamTag>>(teamTags)
                : null;
            rmpAsset.take_metadata =  GetSafeString(dbReader, index++);
            rmpAsset.clip_subtype =  GetSafeString(dbReader, index++);
            rmpAsset.folder_id =  FolderId.FromString(GetSafeString(dbReader, index++));
            rmpAsset.folder_path =  GetSafeString(dbReader, index++);
            rmpAsset.temp_id =  GetSafeString(dbReader, index++);
            rmpAsset.server_sync_ts =  dbReader.GetInt64(index++);
            // The last column is ordinal 29 and is read without incrementing `index`.
            rmpAsset.localLastModified =  dbReader.GetInt64(index);
            return rmpAsset;
        }

        /// <summary>
        /// Expects 17 columns: id, timestamp, the same ten common columns used for assets (ordinals
        /// 2 to 12), then `texture_id`, `md5`, `file_last_modified` and `file_size` at ordinals 13
        /// to 16. Only `project_id` and `operation` are read through the NULL-tolerant helper here.
        /// </summary>
        private RmpTexture ReadDbRmpTexture(SqliteDataReader dbReader)
        {
            var index = 0;
            var rmpTexture = new DbRmpTexture(dbReader.GetInt64(index++), dbReader.GetInt64(index++))
            {
                team_id = TeamId.FromString(dbReader.GetString(index++)),
                project_id = ProjectId.FromString(GetSafeString(dbReader, index++)),
                scene_id = SceneId.FromString(dbReader.GetString(index++)),
                asset_id = AssetId.FromString(dbReader.GetString(index++)),
                name = dbReader.GetString(index++),
                created_by = UserId.FromString(dbReader.GetString(index++)),
                last_modified = dbReader.GetInt64(index++)
            };
            rmpTexture.SetDeleted(dbReader.GetBoolean(index++));
            rmpTexture.created_at = dbReader.GetInt64(index++);
            rmpTexture.operation = GetSafeString(dbReader, index++);
            rmpTexture.localSyncTimestamp = dbReader.GetInt64(index++);
            rmpTexture.texture_id = dbReader.GetString(index++);
            rmpTexture.md5 = dbReader.GetString(index++);
            rmpTexture.file_last_modified = dbReader.GetInt64(index++);
            rmpTexture.file_size = dbReader.GetInt32(index++);
            return rmpTexture;
        }

        /// <summary>
        /// Expects 16 columns, ending with `group_id`, the asset id JSON array and
        /// `localLastModified` at ordinals 13 to 15. `assets` must already be loaded, because each
        /// group member is resolved against it rather than queried.
        /// </summary>
        private RmpAssetGroup ReadDbRmpAssetGroup(SqliteDataReader dbReader, List<RmpAsset> assets)
        {
            var index = 0;
            var rmpAssetGroup = new DbRmpAssetGroup(dbReader.GetInt64(index++), dbReader.GetInt64(index++))
            {
                team_id = TeamId.FromString(dbReader.GetString(index++)),
                project_id = ProjectId.FromString(dbReader.GetString(index++)),
                scene_id = SceneId.FromString(dbReader.GetString(index++)),
                asset_id = GetSafeString(dbReader, index++) is { } asset_id ? AssetId.FromString(asset_id) : (AssetId?)null,
                name = GetSafeString(dbReader, index++),
                created_by = GetSafeString(dbReader, index++) is { } created_by
                    ? UserId.FromString(created_by)
                    : (UserId?)null,
                last_modified = dbReader.GetInt64(index++)
            };
            rmpAssetGroup.SetDeleted(dbReader.GetBoolean(index++));
            rmpAssetGroup.created_at = dbReader.GetInt64(index++);
            rmpAssetGroup.operation = GetSafeString(dbReader, index++);
            rmpAssetGroup.localSyncTimestamp = dbReader.GetInt64(index++);
            rmpAssetGroup.group_id = dbReader.GetString(index++);
            // The column holds a JSON array of id strings, each converted with
            // `AssetId.FromString`, keeping the stored order.
            rmpAssetGroup.asset_ids =
                JsonConvert.DeserializeObject<List<string>>(dbReader.GetString(index++))
                    .Select(AssetId.FromString)
                    .ToList();
            // Resolves each id with a linear `Find`, so the cost grows with ids times assets. Ids
            // with no loaded asset are dropped from `assets` but stay in `asset_ids`. For example,
            // ids `[a, b]` with only `a` loaded gives `assets = [a]` and `asset_ids = [a, b]`.
            rmpAssetGroup.assets =
                rmpAssetGroup.asset_ids
                    .Select(assetId => assets.Find(x => x.asset_id == assetId))
                    .Where(x => x != null)
                    .ToList();
            rmpAssetGroup.localLastModified = dbReader.GetInt64(index);

            return rmpAssetGroup;
        }

        /// <summary>
        /// Uses fixed ordinals 2 to 6 and ignores ordinals 0 and 1. The text at ordinal 6 is
        /// Base64-decoded and then deserialized by `_dataSerializer` into a
        /// `SerializedPropertyChange`.
        /// </summary>
        private SceneAssetModification ReadSceneAssetModification(SqliteDataReader dbReader)
        {
            var asset = dbReader.GetString(2);
            var peak = dbReader.GetInt64(3);
            var frame = dbReader.GetInt32(4);
            var updateTime = dbReader.GetInt64(5);
            var privatePropertyPath = dbReader.GetString(6);
            return new SceneAssetModification(asset, peak, frame, updateTime, _dataSerializer.Deserialize<Entities.Connection.SerializedPropertyChange>(System.Convert.FromBase64String(privatePropertyPath)));
        }

        /// <summary>
        /// Builds a reusable, prepared insert bound to the caller's transaction. The caller owns
        /// the command's disposal and must set every parameter before each execution, as
        /// `ExecuteInsertRmpAssetAsync` does.
        /// </summary>
        private SqliteCommand CreateInsertRmpAssetCommand(SqliteConnection dbConnection, SqliteTransaction transaction)
        {
            var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = transaction;
            dbCommand.CommandType = System.Data.CommandType.Text;

            // Two statements in one batch. The trailing `SELECT last_insert_rowid()` returns the
            // rowid of this connection's latest insert, which `ExecuteScalarAsync` then yields as
            // the new `Id`.
            dbCommand.CommandText = (
                "INSERT INTO [RmpAssets] (" +
                "[Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], " +
                "[asset_reference], [scene_asset_reference], " +
                "[file_last_modified], [thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], [asset_type], [asset_subtype], [team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified]" +
                ") VALUES (" +
                "@timestamp, @teamId, @projectId, @sceneId, @assetId, @name, @createdBy, @lastModified, @isDeleted, @createdAt, @operation, @localSyncTimestamp, " +
                "@asset_reference, @scene_asset_reference, " +
                "@file_last_modified, @thumb_size_jpg, @thumb_size_png, @thumb_size_entities, @fbx_size, @asset_type, @asset_subtype, @team_tags, @take_metadata, @clip_subtype, @folder_id, @folder_path, @temp_id, @server_sync_ts, @localLastModified" +
                ");" +
                "SELECT last_insert_rowid(); "
            );

            // The parameter names here must match those looked up by name in
            // `ExecuteInsertRmpAssetAsync`. There are 29 parameters, one per listed column, and
            // the row id column is left to SQLite.
            dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@teamId", SqliteType.Text);
            dbCommand.Parameters.Add("@projectId", SqliteType.Text);
            dbCommand.Parameters.Add("@sceneId", SqliteType.Text);
            dbCommand.Parameters.Add("@assetId", SqliteType.Text);
            dbCommand.Parameters.Add("@name", SqliteType.Text);
            dbCommand.Parameters.Add("@createdBy", SqliteType.Text);
            dbCommand.Parameters.Add("@lastModified", SqliteType.Integer);
            dbCommand.Parameters.Add("@isDeleted", SqliteType.Integer);
            dbCommand.Parameters.Add("@createdAt", SqliteType.Integer);
            dbCommand.Parameters.Add("@operation", SqliteType.Text);
            dbCommand.Parameters.Add("@localSyncTimestamp", SqliteType.Integer);
            dbCommand.Parameters.Add("@asset_reference", SqliteType.Text);
            dbCommand.Parameters.Add("@scene_asset_reference", SqliteType.Text);
            dbCommand.Parameters.Add("@file_last_modified", SqliteType.Integer);
            dbCommand.Parameters.Add("@thumb_size_jpg", SqliteType.Integer);
            dbCommand.Parameters.Add("@thumb_size_png", SqliteType.Integer);
            dbCommand.Parameters.Add("@thumb_size_entities", SqliteType.Integer);
            dbCommand.Parameters.Add("@fbx_size", SqliteType.Integer);
            dbCommand.Parameters.Add("@asset_type", SqliteType.Text);
            dbCommand.Parameters.Add("@asset_subtype", SqliteType.Text);
            dbCommand.Parameters.Add("@team_tags", SqliteType.Text);
            dbCommand.Parameters.Add("@take_metadata", SqliteType.Text);
            dbCommand.Parameters.Add("@clip_subtype", SqliteType.Text);
            dbCommand.Parameters.Add("@folder_id", SqliteType.Text);
            dbCommand.Parameters.Add("@folder_path", SqliteType.Text);
            dbCommand.Parameters.Add("@temp_id", SqliteType.Text);
            dbCommand.Parameters.Add("@server_sync_ts", SqliteType.Integer);
            dbCommand.Parameters.Add("@localLastModified", SqliteType.Integer);
            
            
            // Preparing once lets repeated inserts in a batch reuse the compiled statement with
            // only the parameter values changed.
            dbCommand.Prepare();
            return dbCommand;
        }

        /// <summary>
        /// Fills every parameter of a command from `CreateInsertRmpAssetCommand`, executes it and
        /// returns a new `DbRmpAsset`. The passed-in `rmpAsset` is not modified.
        /// </summary>
        private async Task<DbRmpAsset> ExecuteInsertRmpAssetAsync(SqliteCommand dbCommand, RmpAsset rmpAsset, long? concurrencyTimestamp = null)
        {
            if (!concurrencyTimestamp.HasValue)
            {
                // Without an explicit value, the concurrency timestamp is the current UTC time in
                // 100-nanosecond ticks since 0001-01-01, so two inserts on the same tick get equal
                // timestamps.
                concurrencyTimestamp = DateTime.UtcNow.Ticks;
            }

            dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp.Value;
            dbCommand.Parameters["@teamId"].Value = rmpAsset.team_id.Value;
            dbCommand.Parameters["@projectId"].Value = rmpAsset.project_id.Value;
            dbCommand.Parameters["@sceneId"].Value = rmpAsset.scene_id.Value;
            dbCommand.Parameters["@assetId"].Value = rmpAsset.asset_id.Value;
            dbCommand.Parameters["@name"].Value = rmpAsset.name;
            dbCommand.Parameters["@lastModified"].Value = rmpAsset.last_modified;
            // The bool is bound to an integer column and read back through `GetBoolean` at ordinal
            // 9.
            dbCommand.Parameters["@isDeleted"].Value = rmpAsset.is_deleted;
            dbCommand.Parameters["@createdAt"].Value = rmpAsset.created_at;
            dbCommand.Parameters["@localSyncTimestamp"].Value = rmpAsset.localSyncTimestamp;
            // Both reference columns are always written as NULL, matching the two columns
            // `ReadDbRmpAsset` skips.
            dbCommand.Parameters["@asset_reference"].Value = DBNull.Value;
            dbCommand.Parameters["@scene_asset_reference"].Value = DBNull.Value;
            dbCommand.Parameters["@file_last_modified"].Value = rmpAsset.file_last_modified;
            dbCommand.Parameters["@thumb_size_jpg"].Value = rmpAsset.thumb_size_jpg;
            dbCommand.Parameters["@thumb_size_png"].Value = rmpAsset.thumb_size_png;
            dbCommand.Parameters["@thumb_size_entities"].Value = rmpAsset.thumb_size_entities;
            dbCommand.Parameters["@fbx_size"].Value = rmpAsset.fbx_size;
            dbCommand.Parameters["@server_sync_ts"].Value = rmpAsset.server_sync_ts;
            dbCommand.Parameters["@localLastModified"].Value = rmpAsset.localLastModified;
            // A null tag list is stored as SQL NULL, which `ReadDbRmpAsset` turns back into a null
            // list. Otherwise the list is stored as JSON.
            dbCommand.Parameters["@team_tags"].Value =
                rmpAsset.team_tags != null ? (object)JsonConvert.SerializeObject(rmpAsset.team_tags) : DBNull.Value;
            // The remaining nullable text values are assigned through `SafeSetValue` calls chained
            // on the parameter collection.
            dbCommand.Parameters
                .SafeSetValue("@createdBy", rmpAsset.created_by?.Value)
                .SafeSetValue("@operation", rmpAsset.operation)
                .SafeSetValue("@asset_type", rmpAsset.asset_type)
                .SafeSetValue("@asset_subtype", rmpAsset.asset_subtype)
                .SafeSetValue("@take_metadata", rmpAsset.take_metadata)
                .SafeSetValue("@clip_subtype", rmpAsset.clip_subtype)
                .SafeSetValue("@folder_id", rmpAsset.folder_id?.Value)
                .SafeSetValue("@folder_path", rmpAsset.folder_path)
                .SafeSetValue("@temp_id", rmpAsset.temp_id);
            
            // SQLite returns `last_insert_rowid()` as a 64-bit integer, hence the unboxing cast to
            // `long`. The result copies the model's fields and adds the new rowid and the
            // timestamp that was written.
            return DbRmpAsset.FromRmpAsset((long) await dbCommand.ExecuteScalarAsync(), concurrencyTimestamp.Value, rmpAsset);
        }
        #endregion

        /// <summary>
        /// Null-safe get string.
        /// </summary>
        /// <returns>null or string</returns>
        private static string GetSafeString(IDataRecord @this, int ordinal)
        {
            // Checks `IsDBNull` before `GetString`, so a SQL NULL comes back as a C# null instead
            // of being read as a string.
            return @this.IsDBNull(ordinal) ? null : @this.GetString(ordinal);
        }
    }

}
