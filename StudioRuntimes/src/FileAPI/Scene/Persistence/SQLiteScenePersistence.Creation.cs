/*
 * Stores scene assets in a local SQLite database, and writes each asset's serialized content to
 * its own ".data" file in the scene folder. Each public method opens its own connection and
 * transaction and commits only after every row has been handled, so a throw part-way through
 * leaves none of that call's rows stored. The creation methods check team, project and scene ids
 * against the parent asset, then insert rows through the shared CreateInsert…Command and
 * ExecuteInsert…Async helpers. The syncing queries read back RmpAssets rows that have never been
 * synced or have changed since their last sync. CreateDatabaseIfNotExists builds the schema these
 * queries rely on, in one transaction.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Entities;
using Entities.Abstractions.Helper.IO;
using Entities.Animation;
using Entities.Animation.ClipPlayer;
using Entities.Persistence.Serializer;
using EntityTypes.Folders;
using EntityTypes.Texture;
using Microsoft.Data.Sqlite;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.Syncing;
using StudioRuntimes.Syncing.Pair;

namespace StudioRuntimes.FileAPI.Scene.Persistence {
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable {
        #region ScenePersistence support
        /// <summary>
        /// Sets the Timestamp and syncTimestamp columns of each AssetChanges row whose changeUId
        /// equals a modification's id. An empty list opens the transaction and commits it without
        /// any updates.
        /// </summary>
        public async Task UpdateSyncTimestamp(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, List<SceneAssetModification> assetModifications, long syncTimestamp) {
            await using (var dbConnection = new SqliteConnection(_connectionString)) {
                await dbConnection.OpenAsync();
                await using (SqliteTransaction tx = dbConnection.BeginTransaction()) {
                    await using (SqliteCommand dbCommand = dbConnection.CreateCommand()) {
                        dbCommand.Transaction = tx;
                        dbCommand.CommandType = System.Data.CommandType.Text;
                        dbCommand.CommandText = @"UPDATE [AssetChanges] SET
                                      [Timestamp] = @timestamp,
                                      [syncTimestamp] = @syncTimestamp
                                      WHERE [changeUId] = @changeUId";

                        dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
                        dbCommand.Parameters.Add("@syncTimestamp", SqliteType.Integer);
                        dbCommand.Parameters.Add("@changeUId", SqliteType.Text);
                        // The command is prepared once and reused for every modification, so each
                        // loop pass only rebinds the parameter values.
                        dbCommand.Prepare();

                        // Read once before the loop, so every row updated in one call gets the
                        // same ticks value.
                        long timestamp = DateTime.UtcNow.Ticks;

                        foreach (var assetModification in assetModifications) {
                            dbCommand.Parameters["@timestamp"].Value = timestamp;
                            dbCommand.Parameters["@syncTimestamp"].Value = syncTimestamp;
                            // An id that matches no row updates nothing and raises no error.
                            dbCommand.Parameters["@changeUId"].Value = assetModification.id;

                            await dbCommand.ExecuteNonQueryAsync();
                        }

                        // If any update throws, this Commit is never reached and the disposed
                        // transaction keeps none of the updates.
                        tx.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// Flattens the per-material texture lists into one pass and inserts one RmpTextures row
        /// per texture under parentRmp. It returns the inserted records in input order. Empty outer
        /// or inner lists give an empty result and an empty commit.
        /// </summary>
        public async Task<List<RmpTexture>> CreateSceneAssetRmpTextures(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, RmpAsset parentRmp, List<List<Texture>> materialComponentTextures) {
            if (teamId == null) throw new ArgumentNullException(nameof(teamId));
            if (projectId == null) throw new ArgumentNullException(nameof(projectId));
            if (sceneId == null) throw new ArgumentNullException(nameof(sceneId));
            if (assetId == null) throw new ArgumentNullException(nameof(assetId));
            if (materialComponentTextures == null) throw new ArgumentNullException(nameof(materialComponentTextures));

            await using (var dbConnection = new SqliteConnection(_connectionString)) {
                await dbConnection.OpenAsync();
                await using (SqliteTransaction tx = dbConnection.BeginTransaction()) {
                    await using (SqliteCommand insertRmpTextureCommand = CreateInsertRmpTexturesCommand(dbConnection, tx)) {
                        // One value is shared by every texture insert in this call.
                        long concurrencyTimestamp = TimestampHelper.GetUnixNow();

                        var rmpTextures = new List<RmpTexture>();
                        foreach (List<Texture> textures in materialComponentTextures) {
                            foreach (Texture texture in textures) {
                                // These parent checks sit inside the inner loop, so they only run
                                // when at least one texture is present.
                                if (teamId != parentRmp.team_id) throw new InvalidOperationException("Team mismatch");
                                if (projectId != parentRmp.project_id) throw new InvalidOperationException("Project mismatch");
                                if (sceneId != parentRmp.scene_id) throw new InvalidOperationException("Scene mismatch");

                                // A texture that fails any check throws after earlier textures
                                // were inserted; because Commit is not reached, those inserts are
                                // not kept.
                                if (String.IsNullOrWhiteSpace(texture.textureId)) throw new ArgumentException("No texture id in texture asset");
                                if (String.IsNullOrWhiteSpace(texture.pathToFile)) throw new ArgumentException("No filename in texture asset");
                                if (String.IsNullOrWhiteSpace(texture.md5)) throw new ArgumentException("No md5 crc in texture asset");

                                rmpTextures.Add(await ExecuteInsertRmpTextureAsync(insertRmpTextureCommand, texture, parentRmp, concurrencyTimestamp));
                            }
                        }

                        tx.Commit();
                        return rmpTextures;
                    }
                }
            }
        }

        /// <summary>
        /// Always throws InvalidOperationException, with the asset id, texture id, name and md5
        /// joined into the message, and never returns bytes.
        /// </summary>
        public Task<byte[]> LoadTextureData(AssetId assetId, string textureId, string name, string md5) {
            throw new InvalidOperationException("Texture data should have existed locally and should not be here. Params => " + assetId.Value + ", " + textureId + ", " + name + ", " + md5);
        }

        /// <summary>
        /// Writes one data file per dependency and one for the group asset, then inserts all asset
        /// rows and a single group row in one transaction. The file writes happen outside that
        /// transaction, so a database failure does not remove files already written.
        /// </summary>
        public async Task<RmpAssetGroup> CreateSceneAssetGroupAssets(ClipGroup sceneElement, TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId, FolderId folderId, RmpAsset rmpAsset, List<RmpAsset> rmpDependencies, IProgress<float> progressCallback = null) {
            if (teamId == null) throw new ArgumentNullException(nameof(teamId));
            if (teamId != rmpAsset.team_id) throw new InvalidOperationException("Team mismatch");
            if (projectId == null) throw new ArgumentNullException(nameof(projectId));
            if (projectId != rmpAsset.project_id) throw new InvalidOperationException("Project mismatch");
            if (sceneId == null) throw new ArgumentNullException(nameof(sceneId));
            if (sceneId != rmpAsset.scene_id) throw new InvalidOperationException("Scene mismatch");
            if (String.IsNullOrWhiteSpace(groupId)) throw new ArgumentNullException(nameof(groupId));
            if (rmpAsset == null) throw new ArgumentNullException(nameof(rmpAsset));
            if (rmpDependencies == null) throw new ArgumentNullException(nameof(rmpDependencies));

            List<RmpAsset> rmpAssets = new List<RmpAsset>();

            // Position i pairs rmpDependencies[i] with sceneElement.GetClipAt(i), so the
            // dependency list must be in the same order as the group's clips. For example,
            // dependency 0 receives clip 0's bytes in "<asset_id>.data".
            for (int i = 0; i < rmpDependencies.Count; ++i) {
                RmpAsset rmpDependency = rmpDependencies[i];

                string filePath = GetSceneFileFullPath(teamId, projectId, sceneId, rmpDependency.asset_id);
                // The clip is serialized through the BaseClip type argument rather than its
                // concrete type.
                byte[] dataBytes = _sceneAssetDataSerializer.Serialize<BaseClip>(sceneElement.GetClipAt(i));

                await IOHelper.WriteToFileAsync(filePath, dataBytes);

                rmpAssets.Add(rmpDependency);
            }

            // The group asset's own file holds the serialized ClipGroup itself.
            string fullPath = GetSceneFileFullPath(teamId, projectId, sceneId, rmpAsset.asset_id);
            await IOHelper.WriteToFileAsync(fullPath, _sceneAssetDataSerializer.Serialize(sceneElement));

            // Added after the dependencies, so with two dependencies asset_ids becomes [dep0,
            // dep1, group].
            rmpAssets.Add(rmpAsset);

            var dbRmpAssets = new List<RmpAsset>();

            await using (var dbConnection = new SqliteConnection(_connectionString)) {
                await dbConnection.OpenAsync();
                await using (SqliteTransaction tx = dbConnection.BeginTransaction()) {
                    await using (SqliteCommand insertRmpAssetCommand = CreateInsertRmpAssetCommand(dbConnection, tx)) {
                        // timestamp fills the group's created_at and last_modified, while
                        // concurrencyTimestamp is in DateTime ticks and is shared by every asset
                        // insert and the group insert.
                        long timestamp = TimestampHelper.GetUnixNow();
                        long concurrencyTimestamp = DateTime.UtcNow.Ticks;

                        foreach (RmpAsset asset in rmpAssets) {
                            // Collects the records returned by the insert helper, not the input
                            // objects; these are what the caller gets back.
                            dbRmpAssets.Add(await ExecuteInsertRmpAssetAsync(insertRmpAssetCommand, asset, concurrencyTimestamp));
                        }

                        await using (SqliteCommand insertRmpAssetGroupCommand = CreateInsertRmpAssetGroupCommand(dbConnection, tx)) {
                            SQLiteScenePersistence.DbRmpAssetGroup dbRmpAssetGroup = await ExecuteInsertRmpAssetGroupAsync(insertRmpAssetGroupCommand, new RmpAssetGroup() {
                                team_id = teamId,
                                project_id = projectId,
                                scene_id = sceneId,
                                group_id = groupId,
                                name = sceneElement.name,
                                last_modified = timestamp,
                                created_at = timestamp,
                                asset_ids = rmpAssets.Select(x => x.asset_id).ToList()
                            }, concurrencyTimestamp);

                            tx.Commit();
                            // Attached after Commit, so the returned group carries the inserted
                            // asset records alongside the stored group fields.
                            dbRmpAssetGroup.assets = dbRmpAssets;
                            return dbRmpAssetGroup;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Changes the passed folderRmpAsset in place before inserting it, so the caller's object
        /// keeps the new name, path and type. folder_path is the enum member's name, a slash, then
        /// folderPath: a category named C with path "a/b" becomes "C/a/b". A value that is not a
        /// defined member gives a null name, which concatenates as empty and yields "/a/b".
        /// </summary>
        public async Task<RmpAsset> CreateFolderAsset(RmpAsset folderRmpAsset, string folderName, string folderPath, FolderCategory folderCategory) {
            await using (var dbConnection = new SqliteConnection(_connectionString)) {
                await dbConnection.OpenAsync();
                await using (SqliteTransaction tx = dbConnection.BeginTransaction()) {
                    await using (SqliteCommand dbCommand = CreateInsertRmpAssetCommand(dbConnection, tx)) {
                        folderRmpAsset.name = folderName;
                        folderRmpAsset.folder_path = Enum.GetName(typeof(FolderCategory), folderCategory) + "/" + folderPath;
                        folderRmpAsset.asset_type = "FOLDER";

                        // Uses the insert overload without a concurrency timestamp.
                        RmpAsset dbFolderRmpAsset = await ExecuteInsertRmpAssetAsync(dbCommand, folderRmpAsset);

                        tx.Commit();
                        return dbFolderRmpAsset;
                    }
                }
            }
        }

        /// <summary>
        /// Filters on the instance's _teamId, _projectId and _sceneId. It returns rows that were
        /// never synced and are not deleted, or whose LastModified is later than
        /// LocalSyncTimestamp. For example, LocalSyncTimestamp 0 with IsDeleted false is included,
        /// and LastModified 500 against LocalSyncTimestamp 400 is included. A never-synced deleted
        /// row is included only if its LastModified is above 0.
        /// </summary>
        public async Task<List<RmpSceneAssetBase>> SceneSyncing_LoadLocalModifiedSceneAssets() {
            List<RmpSceneAssetBase> result = new List<RmpSceneAssetBase>();

            await using (var dbConnection = new SqliteConnection(_connectionString)) {
                await dbConnection.OpenAsync();
                await using (SqliteTransaction tx = dbConnection.BeginTransaction()) {
                    await using (SqliteCommand dbCommand = dbConnection.CreateCommand()) {
                        dbCommand.Transaction = tx;
                        dbCommand.CommandType = System.Data.CommandType.Text;
                        dbCommand.CommandText = @"SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [asset_reference], [scene_asset_reference], [file_last_modified], [thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], [asset_type], [asset_subtype], [team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified] FROM [RmpAssets] WHERE [TeamId] = @teamId AND [ProjectId] = @projectId AND [SceneId] = @sceneId AND (([LocalSyncTimestamp] = @localSyncTimestamp AND [IsDeleted] = @isDeleted) OR ([LastModified] > [LocalSyncTimestamp]))";

                        dbCommand.Parameters.AddWithValue("@teamId", _teamId.Value);
                        dbCommand.Parameters.AddWithValue("@projectId", _projectId.Value);
                        dbCommand.Parameters.AddWithValue("@sceneId", _sceneId.Value);
                        dbCommand.Parameters.AddWithValue("@localSyncTimestamp", 0);
                        // SQLite has no separate boolean type, so false compares against the
                        // integer 0 stored in the BOOLEAN column.
                        dbCommand.Parameters.AddWithValue("@isDeleted", false);

                        await using (SqliteDataReader dbReader = await dbCommand.ExecuteReaderAsync()) {
                            while (await dbReader.ReadAsync()) {
                                result.Add(ReadDbRmpAsset(dbReader));
                            }

                            return result;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Filters only on sync state, not on team, project or scene, so it covers every row in
        /// RmpAssets, deleted rows included. Each row becomes a Pending item.
        /// </summary>
        public async Task<List<SyncingSceneItem>> GetModifiedSceneAssets(TeamId teamId, ProjectId projectId, SceneId sceneId) {
            List<SyncingSceneItem> result = new List<SyncingSceneItem>();

            await using (var dbConnection = new SqliteConnection(_connectionString)) {
                await dbConnection.OpenAsync();
                await using (SqliteTransaction tx = dbConnection.BeginTransaction()) {
                    await using (SqliteCommand dbCommand = dbConnection.CreateCommand()) {
                        dbCommand.Transaction = tx;
                        dbCommand.CommandType = System.Data.CommandType.Text;
                        // SQLite column names are case-insensitive, so [localSyncTimestamp] here
                        // is the same column as [LocalSyncTimestamp] in the schema.
                        dbCommand.CommandText = @"SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [asset_reference], [scene_asset_reference], [file_last_modified], [thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], [asset_type], [asset_subtype], [team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified] FROM [RmpAssets] WHERE [localSyncTimestamp] = @localSyncTimestamp OR [LastModified] > [localSyncTimestamp]";

                        dbCommand.Parameters.AddWithValue("@localSyncTimestamp", 0);

                        await using (SqliteDataReader dbReader = await dbCommand.ExecuteReaderAsync()) {
                            while (await dbReader.ReadAsync()) {
                                var rmpAsset = ReadDbRmpAsset(dbReader);
                                // A row with LocalSyncTimestamp 0 has never been synced and is
                                // marked New; any other matching row was synced before and then
                                // modified, so it is marked OutOfSync.
                                result.Add(new SyncingSceneItem(rmpAsset, SyncItemStatus.Pending, rmpAsset.localSyncTimestamp == 0 ? SyncPairStatus.New : SyncPairStatus.OutOfSync));
                            }

                            return result;
                        }
                    }
                }
            }
        }

        #endregion

        #region Private members
        /// <summary>
        /// Builds "&lt;scene folder&gt;/&lt;assetId&gt;.data" using the platform's path separator.
        /// </summary>
        private string GetSceneFileFullPath(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId) {
            return Path.Combine(GetSceneFolderPath(teamId.Value, projectId.Value, sceneId.Value), assetId.Value + ".data");
        }

        /// <summary>
        /// Returns _scenePath whatever ids are passed, so every scene handled by one instance
        /// shares a single folder.
        /// </summary>
        private string GetSceneFolderPath(string teamId, string projectId, string sceneId) {
            return _scenePath;
        }

        /// <summary>
        /// Creates all six tables on one command within one transaction, replacing CommandText
        /// before each step. CREATE TABLE IF NOT EXISTS makes a rerun leave existing tables as they
        /// are, including their column sets. Any failure, including a failed open, is rethrown
        /// wrapped with the original as inner exception.
        /// </summary>
        private async Task CreateDatabaseIfNotExists() {
            try {
                await using (var dbConnection = new SqliteConnection(_connectionString)) {
                    await dbConnection.OpenAsync();
                    await using (SqliteTransaction tx = dbConnection.BeginTransaction()) {
                        await using (SqliteCommand dbCommand = dbConnection.CreateCommand()) {
                            dbCommand.Transaction = tx;
                            dbCommand.CommandType = System.Data.CommandType.Text;

                            await CreateDbInfoTableIfNotExists(dbCommand);
                            await CreateDbMigrationsHistoryTableIfNotExists(dbCommand);
                            await CreateDbRmpAssetsTableIfNotExists(dbCommand);
                            await CreateDbRmpTexturesTableIfNotExists(dbCommand);
                            await CreateDbRmpAssetGroupsTableIfNotExists(dbCommand);
                            await CreateAssetsChangesTableIfNotExists(dbCommand);

                            tx.Commit();
                        }
                    }
                }
            } catch (Exception exception) {
                // The wrapped exception keeps the original error as its inner exception, so the
                // failing statement's message is still reachable.
                throw new Exception("Failed to create database tables", exception);
            }
        }

        /// <summary>
        /// A key/value table whose UNIQUE Key constraint allows at most one row per key.
        /// </summary>
        private async Task CreateDbInfoTableIfNotExists(SqliteCommand dbCommand) {
            dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [_Info] (
                  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                  [Key] TEXT UNIQUE,
                  [Value] TEXT,
                  [CreatedUtc] INTEGER,
                  [UpdatedUtc] INTEGER);";

            await dbCommand.ExecuteNonQueryAsync();
        }

        private async Task CreateDbMigrationsHistoryTableIfNotExists(SqliteCommand dbCommand) {
            dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [_MigrationsHistory] (
                 [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                 [Type] TEXT,
                 [Comments] TEXT,
                 [CreatedUtc] INTEGER);";

            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// The column order here, after Id, Timestamp and the base fields, matches the column list
        /// read by the SELECT statements above.
        /// </summary>
        private async Task CreateDbRmpAssetsTableIfNotExists(SqliteCommand dbCommand) {
            dbCommand.CommandText = GetCommandText("RmpAssets", "[asset_reference] TEXT, [scene_asset_reference] TEXT, [file_last_modified] INTEGER, [thumb_size_jpg] INTEGER, [thumb_size_png] INTEGER, [thumb_size_entities] INTEGER, [fbx_size] INTEGER, [asset_type] TEXT, [asset_subtype] TEXT, [team_tags] TEXT, [take_metadata] TEXT, [clip_subtype] TEXT, [folder_id] TEXT, [folder_path] TEXT, [temp_id] TEXT, [server_sync_ts] INTEGER, [localLastModified] INTEGER");
            await dbCommand.ExecuteNonQueryAsync();
        }

        private async Task CreateDbRmpTexturesTableIfNotExists(SqliteCommand dbCommand) {
            dbCommand.CommandText = GetCommandText("RmpTextures", "[texture_id] TEXT, [md5] TEXT, [file_last_modified] INTEGER, [file_size] INTEGER");
            await dbCommand.ExecuteNonQueryAsync();
        }

        private async Task CreateDbRmpAssetGroupsTableIfNotExists(SqliteCommand dbCommand) {
            dbCommand.CommandText = GetCommandText("RmpAssetGroups", "[GroupId] TEXT, [asset_ids] TEXT, [localLastModified] INTEGER");
            await dbCommand.ExecuteNonQueryAsync();
        }

        private async Task CreateAssetsChangesTableIfNotExists(SqliteCommand dbCommand) {
            // Built without GetCommandText, so this table has its own column set; ChangeUId is the
            // column UpdateSyncTimestamp matches on.
            dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [AssetChanges] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE, [Timestamp] INTEGER, [TeamID] TEXT, [ProjectId] TEXT, [SceneId] TEXT, [AssetId] TEXT, [ChangeUId] TEXT, [LocalTimestamp] INTEGER, [SyncTimestamp] INTEGER, [messageId] TEXT, [path] TEXT, [serializedProperties] TEXT, [property_change_base64] TEXT)";
            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Each generated table starts with Id and Timestamp, then the shared base fields, then its
        /// own fields. For example, "RmpTextures" yields Id, Timestamp, TeamId …
        /// LocalSyncTimestamp, texture_id, md5, file_last_modified, file_size.
        /// </summary>
        private string GetCommandText(string tableName, string fields) => $"CREATE TABLE IF NOT EXISTS [{tableName}] ([Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE, [Timestamp] INTEGER, {GetBaseFields()}, {fields});";

        /// <summary>
        /// These columns are shared by RmpAssets, RmpTextures and RmpAssetGroups, including the
        /// LastModified and LocalSyncTimestamp pair that the syncing queries compare.
        /// </summary>
        private string GetBaseFields() => "[TeamId] TEXT, [ProjectId] TEXT, [SceneId] TEXT, [AssetId] TEXT, [Name] TEXT, [CreatedBy] TEXT, [LastModified] INTEGER, [IsDeleted] BOOLEAN, [CreatedAt] INTEGER, [Operation] TEXT, [LocalSyncTimestamp] INTEGER";
        #endregion
    }
}
