/*
 * Stores texture and asset-group records in SQLite and soft-deletes them using an optimistic
 * concurrency check. Each insert has two parts: a Create...Command method builds a prepared INSERT
 * with its typed parameters, and an Execute...Async method fills those parameters by name, runs
 * the command, and returns a Db entity carrying the new row id and its Timestamp token. The public
 * methods open their own connection from _connectionString, start a transaction, do their work,
 * and commit only when it succeeds. Both delete methods update a row only when its Timestamp still
 * matches the one held in memory, then write the new token back to the entity.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EntityTypes.Texture;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence
    {
        /// <summary>
        /// Inserts a texture row that has no parent asset, taking every column from the given
        /// RmpTexture except the name and size. The command must come from
        /// CreateInsertRmpTexturesCommand, because the indexer lookups below expect those parameter
        /// names to already exist. pathToFile is stored as the asset name as given, with no further
        /// trimming.
        /// </summary>
        private async Task<DbRmpTexture> ExecuteInsertRmpTextureOrphanAsync(SqliteCommand dbCommand, long textureFileSize, string pathToFile, RmpTexture rmpTexture, long concurrencyTimestamp)
        {
            var assetName = pathToFile;
            var filesize = textureFileSize;

            // The same ticks value goes into the row and into the returned entity, so later
            // updates can match on it as the concurrency token.
            dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
            // team_id and scene_id are dereferenced with no null check, so callers must supply
            // them. The optional identifiers go through SafeSetValue below instead.
            dbCommand.Parameters["@teamId"].Value = rmpTexture.team_id.Value;
            dbCommand.Parameters["@sceneId"].Value = rmpTexture.scene_id.Value;

            dbCommand.Parameters
                .SafeSetValue("@assetId", rmpTexture.asset_id?.Value)
                .SafeSetValue("@name", assetName)
                .SafeSetValue("@projectId", rmpTexture.project_id?.Value)
                .SafeSetValue("@createdBy", rmpTexture.created_by?.Value)
                .SafeSetValue("@operation", rmpTexture.operation);

            dbCommand.Parameters["@lastModified"].Value = rmpTexture.last_modified;
            dbCommand.Parameters["@isDeleted"].Value = rmpTexture.is_deleted;
            dbCommand.Parameters["@createdAt"].Value = rmpTexture.created_at;
            dbCommand.Parameters["@localSyncTimestamp"].Value = rmpTexture.localSyncTimestamp;

            dbCommand.Parameters["@textureId"].Value = rmpTexture.texture_id;
            dbCommand.Parameters["@md5"].Value = rmpTexture.md5;
            dbCommand.Parameters["@file_last_modified"].Value = rmpTexture.file_last_modified;
            dbCommand.Parameters["@file_size"].Value = filesize;

            // The command text ends with SELECT last_insert_rowid(), so the scalar is the new
            // row's id. SQLite returns it as a 64-bit integer, which is why the cast to long
            // works.
            var id = (long)await dbCommand.ExecuteScalarAsync();
            var created = new DbRmpTexture(id, concurrencyTimestamp)
            {
                team_id = rmpTexture.team_id,
                project_id = rmpTexture.project_id,
                scene_id = rmpTexture.scene_id,
                asset_id = rmpTexture.asset_id,
                name = assetName,
                created_by = rmpTexture.created_by,
                last_modified = rmpTexture.last_modified,
                created_at = rmpTexture.created_at,
                operation = rmpTexture.operation,
                localSyncTimestamp = rmpTexture.localSyncTimestamp,

                md5 = rmpTexture.md5,
                texture_id = rmpTexture.texture_id,
                file_last_modified = rmpTexture.file_last_modified,
                file_size = filesize
            };

            // The deleted flag is copied through SetDeleted after the initializer, not as one of
            // its assignments.
            created.SetDeleted(rmpTexture.is_deleted);
            return created;
        }

        /// <summary>
        /// Inserts a texture row for a Texture that belongs to a parent asset. Only textureId and
        /// md5 come from the Texture; the team, scene, asset, flags, times and file_last_modified
        /// all come from parentEntityRmp.
        /// </summary>
        private async Task<DbRmpTexture> ExecuteInsertRmpTextureAsync(SqliteCommand dbCommand, Texture texture, RmpAsset parentEntityRmp, long concurrencyTimestamp)
        {
            // For example, a pathToFile of "C:\tex\wood.png" gives the stored name "wood.png".
            var assetName = Path.GetFileName(texture.pathToFile);
            // The size is read from the file on disk at insert time, so the file must exist or
            // FileInfo.Length throws.
            var filesize = new FileInfo(texture.pathToFile).Length;

            dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
            dbCommand.Parameters["@teamId"].Value = parentEntityRmp.team_id.Value;
            dbCommand.Parameters["@sceneId"].Value = parentEntityRmp.scene_id.Value;

            dbCommand.Parameters
                .SafeSetValue("@assetId", parentEntityRmp.asset_id?.Value)
                .SafeSetValue("@name", assetName)
                .SafeSetValue("@projectId", parentEntityRmp.project_id?.Value)
                .SafeSetValue("@createdBy", parentEntityRmp.created_by?.Value)
                .SafeSetValue("@operation", parentEntityRmp.operation);

            dbCommand.Parameters["@lastModified"].Value = parentEntityRmp.last_modified;
            dbCommand.Parameters["@isDeleted"].Value = parentEntityRmp.is_deleted;
            dbCommand.Parameters["@createdAt"].Value = parentEntityRmp.created_at;
            dbCommand.Parameters["@localSyncTimestamp"].Value = parentEntityRmp.localSyncTimestamp;

            dbCommand.Parameters["@textureId"].Value = texture.textureId;
            dbCommand.Parameters["@md5"].Value = texture.md5;
            // file_last_modified comes from the parent record, not from the file on disk, while
            // file_size is measured from the disk.
            dbCommand.Parameters["@file_last_modified"].Value = parentEntityRmp.file_last_modified;
            dbCommand.Parameters["@file_size"].Value = filesize;

            var id = (long)await dbCommand.ExecuteScalarAsync();
            var created = new DbRmpTexture(id, concurrencyTimestamp)
            {
                team_id = parentEntityRmp.team_id,
                project_id = parentEntityRmp.project_id,
                scene_id = parentEntityRmp.scene_id,
                asset_id = parentEntityRmp.asset_id,
                name = assetName,
                created_by = parentEntityRmp.created_by,
                last_modified = parentEntityRmp.last_modified,
                created_at = parentEntityRmp.created_at,
                operation = parentEntityRmp.operation,
                localSyncTimestamp = parentEntityRmp.localSyncTimestamp,

                md5 = texture.md5,
                texture_id = texture.textureId,
                file_last_modified = parentEntityRmp.file_last_modified,
                file_size = filesize
            };

            created.SetDeleted(parentEntityRmp.is_deleted);
            return created;
        }

        /// <summary>
        /// Creates a texture row from a record that already exists, with size and name taken from a
        /// local copy of the file. The three checks reject the record before any connection is
        /// opened. The name check uses IsNullOrWhiteSpace, so a name of only spaces also fails.
        /// </summary>
        public async Task<RmpTexture> CreateRmpTextureEntryFromRecord(RmpTexture rmpTexture, string localPathToFile)
        {
            if (string.IsNullOrEmpty(rmpTexture.md5))
            {
                throw new ArgumentException("md5 is empty or null");
            }

            if (string.IsNullOrEmpty(rmpTexture.texture_id))
            {
                throw new ArgumentException("texture_id is empty or null");
            }

            if (string.IsNullOrWhiteSpace(rmpTexture.name))
            {
                throw new ArgumentException("No filename in texture asset");
            }

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            // The insert command is bound to tx, so nothing becomes visible until Commit. If the
            // insert throws, the transaction is disposed without committing.
            await using var insertRmpTextureCommand = CreateInsertRmpTexturesCommand(dbConnection, tx);

            var concurrencyTimestamp = DateTime.UtcNow.Ticks;
            // The stored name is the file name of localPathToFile, not rmpTexture.name; for
            // "/cache/abc/wood.png" it is "wood.png". The size also comes from that local file, so
            // a missing file throws before anything is inserted.
            var created = await ExecuteInsertRmpTextureOrphanAsync(insertRmpTextureCommand, new FileInfo(localPathToFile).Length, Path.GetFileName(localPathToFile), rmpTexture, concurrencyTimestamp);
            tx.Commit();
            return created;
        }

        /// <summary>
        /// Soft-deletes an asset by setting IsDeleted and LastModified and stamping a fresh
        /// Timestamp. Only DbRmpAsset instances are accepted, because the update needs their Id and
        /// current Timestamp.
        /// </summary>
        public async Task MarkRmpAssetAsDeleted(RmpAsset rmpAsset, long lastModified)
        {
            var dbRmpAsset = rmpAsset as DbRmpAsset ?? throw new ArgumentException("Argument must be of type DbRmpAsset", nameof(rmpAsset));

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();

            await using var dbCommand = dbConnection.CreateCommand();
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;

            dbCommand.CommandType = System.Data.CommandType.Text;
            // The WHERE clause makes this a compare-and-swap. If another writer has already
            // replaced Timestamp, no row matches, and the update changes nothing.
            dbCommand.CommandText = @"UPDATE [RmpAssets] SET
                [IsDeleted] = @isDeleted,
                [LastModified] = @lastModified,
                [Timestamp] = @timestamp
              WHERE [Id] = @id AND [Timestamp] = @originalTimestamp";

            dbCommand.Parameters.AddWithValue("@isDeleted", true);
            dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
            dbCommand.Parameters.AddWithValue("@id", dbRmpAsset.Id);
            dbCommand.Parameters.AddWithValue("@originalTimestamp", dbRmpAsset.Timestamp);

            var rows = await dbCommand.ExecuteNonQueryAsync();

            // One row means the expected version was found. Zero rows means the row is missing or
            // the token is stale, and the throw leaves the transaction uncommitted.
            if (rows != 1)
            {
                throw new SQLiteOptimisticConcurrencyException();
            }

            tx.Commit();
            // The in-memory token is advanced only after a successful commit. That way a failed
            // attempt leaves the entity holding the value that still matches the database.
            dbRmpAsset.Timestamp = concurrencyTimestamp;
        }

        /// <summary>
        /// Fills the asset-group insert built by CreateInsertRmpAssetGroupCommand and returns the
        /// created entity. Unlike the texture inserts, project_id is required here and is
        /// dereferenced directly, along with team_id and scene_id.
        /// </summary>
        private async Task<DbRmpAssetGroup> ExecuteInsertRmpAssetGroupAsync(SqliteCommand dbCommand, RmpAssetGroup rmpAssetGroup, long concurrencyTimestamp)
        {
            dbCommand.Parameters["@timestamp"].Value = concurrencyTimestamp;
            dbCommand.Parameters["@teamId"].Value = rmpAssetGroup.team_id.Value;
            dbCommand.Parameters["@projectId"].Value = rmpAssetGroup.project_id.Value;
            dbCommand.Parameters["@sceneId"].Value = rmpAssetGroup.scene_id.Value;

            dbCommand.Parameters
                .SafeSetValue("@assetId", rmpAssetGroup.asset_id?.Value)
                .SafeSetValue("@name", rmpAssetGroup.name)
                .SafeSetValue("@createdBy", rmpAssetGroup.created_by?.Value)
                .SafeSetValue("@operation", rmpAssetGroup.operation);

            dbCommand.Parameters["@lastModified"].Value = rmpAssetGroup.last_modified;
            dbCommand.Parameters["@isDeleted"].Value = rmpAssetGroup.is_deleted;
            dbCommand.Parameters["@createdAt"].Value = rmpAssetGroup.created_at;
            dbCommand.Parameters["@localSyncTimestamp"].Value = rmpAssetGroup.localSyncTimestamp;

            dbCommand.Parameters["@groupId"].Value = rmpAssetGroup.group_id;
            // asset_ids is stored as one JSON text column holding only the inner values. For
            // example, two ids "a1" and "a2" become ["a1","a2"], and an empty collection becomes
            // []. A null collection makes Select throw before the insert runs.
            dbCommand.Parameters["@asset_ids"].Value = JsonConvert.SerializeObject(rmpAssetGroup.asset_ids.Select(x => x.Value));
            dbCommand.Parameters["@localLastModified"].Value = rmpAssetGroup.localLastModified;

            // As with textures, the trailing SELECT last_insert_rowid() gives the new row id.
            var id = (long)await dbCommand.ExecuteScalarAsync();
            var created = new DbRmpAssetGroup(id, concurrencyTimestamp)
            {
                team_id = rmpAssetGroup.team_id,
                project_id = rmpAssetGroup.project_id,
                scene_id = rmpAssetGroup.scene_id,
                asset_id = rmpAssetGroup.asset_id,
                name = rmpAssetGroup.name,
                created_by = rmpAssetGroup.created_by,
                last_modified = rmpAssetGroup.last_modified,
                created_at = rmpAssetGroup.created_at,
                operation = rmpAssetGroup.operation,
                localSyncTimestamp = rmpAssetGroup.localSyncTimestamp,

                group_id = rmpAssetGroup.group_id,
                asset_ids = rmpAssetGroup.asset_ids,
                localLastModified = rmpAssetGroup.localLastModified
            };

            created.SetDeleted(rmpAssetGroup.is_deleted);
            return created;
        }

        /// <summary>
        /// Builds the texture INSERT with all sixteen parameters declared in advance, so callers
        /// only assign values by name. The caller owns the returned command and must dispose it.
        /// </summary>
        private SqliteCommand CreateInsertRmpTexturesCommand(SqliteConnection dbConnection, SqliteTransaction transaction)
        {
            var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = transaction;

            dbCommand.CommandType = System.Data.CommandType.Text;
            // The two statements run in one command. The INSERT runs first, then
            // last_insert_rowid() reports the id it assigned on this connection.
            dbCommand.CommandText = @"INSERT INTO [RmpTextures] ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [texture_id], [md5], [file_last_modified], [file_size]) VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @name, @createdBy, @lastModified, @isDeleted, @createdAt, @operation, @localSyncTimestamp, @textureId, @md5, @file_last_modified, @file_size);SELECT last_insert_rowid();";

            // Integer columns hold the ticks values, the deleted flag and file_size; the
            // identifiers and names are Text.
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

            dbCommand.Parameters.Add("@textureId", SqliteType.Text);
            dbCommand.Parameters.Add("@md5", SqliteType.Text);
            dbCommand.Parameters.Add("@file_last_modified", SqliteType.Integer);
            dbCommand.Parameters.Add("@file_size", SqliteType.Integer);
            // Prepare is called after every parameter is declared, so the statement is compiled
            // once with these types.
            dbCommand.Prepare();

            return dbCommand;
        }

        /// <summary>
        /// Builds the asset-group INSERT in the same way as the texture command: its parameters are
        /// declared up front, and the caller assigns their values and disposes the command.
        /// </summary>
        private SqliteCommand CreateInsertRmpAssetGroupCommand(SqliteConnection dbConnection, SqliteTransaction transaction)
        {
            var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = transaction;

            dbCommand.CommandType = System.Data.CommandType.Text;
            // asset_ids is a single Text column, which matches the JSON string produced in
            // ExecuteInsertRmpAssetGroupAsync.
            dbCommand.CommandText = @"INSERT INTO [RmpAssetGroups]
                                      ([Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp],
                                      [GroupId], [asset_ids], [localLastModified])
                                      VALUES (@timestamp, @teamId, @projectId, @sceneId, @assetId, @name, @createdBy, @lastModified, @isDeleted, @createdAt, @operation, @localSyncTimestamp,
                                      @groupId, @asset_ids, @localLastModified);
                                      SELECT last_insert_rowid();";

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

            dbCommand.Parameters.Add("@groupId", SqliteType.Text);
            dbCommand.Parameters.Add("@asset_ids", SqliteType.Text);
            dbCommand.Parameters.Add("@localLastModified", SqliteType.Integer);
            // Prepare runs only after all fifteen parameters have been declared.
            dbCommand.Prepare();

            return dbCommand;
        }

        /// <summary>
        /// Soft-deletes a texture row. Beyond what MarkRmpAssetAsDeleted does, it also records
        /// Operation as the Delete value, using the same Timestamp compare-and-swap.
        /// </summary>
        public async Task MarkTextureAssetDeleted(TeamId teamId, RmpTexture rmpTexture, long lastModified)
        {
            // A null argument gets its own ArgumentNullException here, before the type check,
            // which would otherwise report it as a wrong type.
            if (rmpTexture == null) throw new ArgumentNullException(nameof(rmpTexture));
            var dbRmpTexture = rmpTexture as DbRmpTexture ?? throw new ArgumentException("Argument must be of type DbRmpTexture", nameof(rmpTexture));

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();

            await using var dbCommand = dbConnection.CreateCommand();
            dbCommand.CommandType = System.Data.CommandType.Text;
            dbCommand.CommandText = @"UPDATE [RmpTextures] SET
                                      [IsDeleted] = @isDeleted,
                                      [Operation] = @operation,
                                      [LastModified] = @lastModified,
                                      [Timestamp] = @timestamp
                                      WHERE [Id] = @id AND [Timestamp] = @originalTimeStamp";

            var concurrencyTimestamp = DateTime.UtcNow.Ticks;

            dbCommand.Parameters.AddWithValue("@isDeleted", true);
            // The operation is stored as the enum member's name text, which matches the Text
            // column that inserts fill from the operation field.
            dbCommand.Parameters.AddWithValue("@operation", RmpOperation.Delete.ToString());
            dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
            dbCommand.Parameters.AddWithValue("@id", dbRmpTexture.Id);
            dbCommand.Parameters.AddWithValue("@originalTimeStamp", dbRmpTexture.Timestamp);

            var rows = await dbCommand.ExecuteNonQueryAsync();
            // A count other than one means the Timestamp no longer matched, or the Id is gone. The
            // exception prevents the commit.
            if (rows != 1)
            {
                throw new SQLiteOptimisticConcurrencyException();
            }

            tx.Commit();
            // As in MarkRmpAssetAsDeleted, the entity's token changes only after the commit
            // succeeds, so a retry after a conflict still uses the old value.
            dbRmpTexture.Timestamp = concurrencyTimestamp;
        }
    }
}
