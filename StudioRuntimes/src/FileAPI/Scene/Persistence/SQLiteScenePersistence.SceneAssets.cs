/*
 * Stores and retrieves scene assets, textures and asset groups: the rows live in SQLite tables and
 * each asset's serialized payload lives in its own file, whose path comes from
 * GetSceneFileFullPath. Every public operation opens a fresh connection from _connectionString and
 * works inside its own transaction, so nothing is shared between calls but the database and the
 * files. Loads run one multi-statement SELECT and walk its result sets in a fixed order. Creation
 * writes the payload file and then inserts the row. Deletion removes rows first, checking Id and
 * Timestamp so a row changed since it was read is not removed, and only then deletes the file.
 */
using Entities.Persistence.Serializer;
using Microsoft.Data.Sqlite;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Entities.Abstractions;
using Entities.Abstractions.Helper.IO;
using Entities;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    /// <inheritdoc />
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable
    {
        #region Methods

        /// <summary>
        /// Loads every asset, texture and asset group row with no filter, so rows from all teams,
        /// projects and scenes end up in one SceneData. The three SELECTs come back as three result
        /// sets read in that order. Groups are read last because ReadDbRmpAssetGroup is handed the
        /// asset list filled from the first result set.
        /// </summary>
        private async Task<SceneData> LoadSceneData()
        {
            SceneData result = new SceneData();
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            // All reads share one transaction on this connection. It is never committed, so
            // disposing it ends it without writing anything.
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.CommandType = CommandType.Text;
            dbCommand.Transaction = tx;
            // Each statement yields one result set. The columns listed are what the matching row
            // reader receives, so adding or reordering a column here must go together with the
            // reader that consumes it.
            dbCommand.CommandText = @"SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [asset_reference], [scene_asset_reference], [file_last_modified], [thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], [asset_type], [asset_subtype], [team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified] FROM [RmpAssets];
                                       SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [texture_id], [md5], [file_last_modified], [file_size] FROM [RmpTextures];
                                       SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [GroupId], [asset_ids], [localLastModified] FROM [RmpAssetGroups];";
            await using SqliteDataReader dbReader = await dbCommand.ExecuteReaderAsync();
            while (await dbReader.ReadAsync())
            {
                result.sceneAssets.Add(ReadDbRmpAsset(dbReader));
            }
            // NextResultAsync returns false when no further result set exists; the texture list
            // then stays empty, and the same holds for groups below.
            if (await dbReader.NextResultAsync())
            {
                while (await dbReader.ReadAsync())
                {
                    result.sceneTextures.Add(ReadDbRmpTexture(dbReader));
                }
            }
            if (await dbReader.NextResultAsync())
            {
                while (await dbReader.ReadAsync())
                {
                    // The group reader gets the assets already collected, so it can only see
                    // assets returned by the first SELECT.
                    result.sceneAssetGroups.Add(ReadDbRmpAssetGroup(dbReader, result.sceneAssets));

                }
            }

            return result;

        }

        /// <inheritdoc />
        public async Task<SceneData> LoadSceneData(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            // Same three-result-set read as the unfiltered overload, restricted to one team,
            // project and scene.
            SceneData result = new SceneData();
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.CommandType = CommandType.Text;
            dbCommand.Transaction = tx;
            // The three statements share the three parameters added below. Textures differ from
            // the other tables: a texture row whose ProjectId is NULL also matches, so such a row
            // is returned for any project of the team and scene.
            dbCommand.CommandText = @"SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [asset_reference], [scene_asset_reference], [file_last_modified], [thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], [asset_type], [asset_subtype], [team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified] FROM [RmpAssets] WHERE
                                       [TeamId] = @teamId AND [ProjectId] = @projectId AND [SceneId] = @sceneId;
                                       SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [texture_id], [md5], [file_last_modified], [file_size] FROM [RmpTextures] WHERE
                                       [TeamId] = @teamId AND ([ProjectId] = @projectId OR [ProjectId] IS NULL) AND [SceneId] = @sceneId;
                                       SELECT [Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [GroupId], [asset_ids], [localLastModified] FROM [RmpAssetGroups] WHERE
                                       [TeamId] = @teamId AND [ProjectId] = @projectId AND [SceneId] = @sceneId; ";
            dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
            dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
            dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);
            await using SqliteDataReader dbReader = await dbCommand.ExecuteReaderAsync();
            while (await dbReader.ReadAsync())
            {
                result.sceneAssets.Add(ReadDbRmpAsset(dbReader));
            }
            if (await dbReader.NextResultAsync())
            {
                while (await dbReader.ReadAsync())
                {
                    result.sceneTextures.Add(ReadDbRmpTexture(dbReader));
                }
            }
            if (await dbReader.NextResultAsync())
            {
                while (await dbReader.ReadAsync())
                {
                    // Groups are read after assets so the group reader can be given the assets of
                    // this scene only.
                    result.sceneAssetGroups.Add(ReadDbRmpAssetGroup(dbReader, result.sceneAssets));
                }
            }

            return result;
        }

        /// <inheritdoc />
        public async Task<object> LoadSceneAsset(Type type, TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, IProgress<float> progress = null)
        {
            // Load scene data
            byte[] sceneAssetBytes = await ReadAssetFileBytes(teamId, projectId, sceneId, assetId);
            // A null payload from the file read becomes an InvalidOperationException that names
            // the scene; any non-null array, even an empty one, goes to the serializer.
            if (sceneAssetBytes == null)
            {
                throw new InvalidOperationException($"No scene data found for scene RmpSceneAsset: {sceneId}");
            }

            // Deserialize
            return _sceneAssetDataSerializer.Deserialize(type, sceneAssetBytes);
        }

        /// <inheritdoc />
        public async Task<T> LoadSceneAsset<T>(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId, IProgress<float> progress = null) where T : class
        {
            // The caller's progress argument is not forwarded; null is passed on. The as cast
            // yields null rather than throwing if the deserialized object is not a T.
            return (await LoadSceneAsset(typeof(T), teamId, projectId, sceneId, assetId, null)) as T;
        }

        /// <inheritdoc />
        public Task<byte[]> ReadAssetFileBytes(TeamId teamId, ProjectId projectId, SceneId sceneId, AssetId assetId)
        {
            // The same path builder is used when an asset is created and deleted, so reads find
            // exactly the file CreateSceneAsset wrote.
            return IOHelper.ReadFileBytesAsync(GetSceneFileFullPath(teamId, projectId, sceneId, assetId));
        }

        /// <inheritdoc />
        public async Task<SceneAssetModifications> LoadAllApplicablePropertyChanges(TeamId teamId, ProjectId projectId, SceneId sceneId, long lastSynced)
        {
            if (teamId == null) throw new ArgumentNullException(nameof(teamId));
            if (projectId == null) throw new ArgumentNullException(nameof(projectId));
            if (sceneId == null) throw new ArgumentNullException(nameof(sceneId));

            SceneAssetModifications result = new SceneAssetModifications();

            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;
            dbCommand.CommandType = CommandType.Text;
            // Returns changes newer than lastSynced for assets that still exist, are not deleted
            // and are not of the Joint type; changes whose asset row is missing are dropped by the
            // inner join. The comparison is strict: with lastSynced 100, a change with
            // SyncTimestamp 100 is skipped and one with 101 is returned. Ordering by
            // LocalTimestamp, then Index, gives the changes in the order they were recorded, with
            // Index breaking ties within one timestamp.
            dbCommand.CommandText = @"SELECT m.[Id], m.[Timestamp], m.[ChangeUId], m.[LocalTimestamp], m.[Index], m.[SyncTimestamp], m.[property_change_base64]
                                       FROM [AssetChanges] AS m
                                       INNER JOIN [RmpAssets] AS a ON
                                       a.[TeamId] = m.[TeamId] AND
                                       a.[ProjectId] = m.[ProjectId] AND
                                       a.[SceneId] = m.[SceneId] AND
                                       a.[AssetId] = m.[AssetId] AND
                                       a.[IsDeleted] = @isDeleted AND
                                       a.[asset_type] <> @assetType
                                       WHERE
                                       m.[TeamId] = @teamId AND
                                       m.[ProjectId] = @projectId AND
                                       m.[SceneId] = @sceneId AND
                                       m.[SyncTimestamp] > @lastSyncTimestamp
                                       ORDER BY m.[LocalTimestamp], m.[Index]";
            dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
            dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
            dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);
            dbCommand.Parameters.AddWithValue("@isDeleted", false);
            // asset_type is compared as an upper-case string, so the excluded value is the text
            // JOINT.
            dbCommand.Parameters.AddWithValue("@assetType", RmpAssetType.Joint.ToString().ToUpperInvariant());
            dbCommand.Parameters.AddWithValue("@lastSyncTimestamp", lastSynced);
            await using SqliteDataReader dbReader = await dbCommand.ExecuteReaderAsync();
            while (await dbReader.ReadAsync())
            {
                result.assetChanges.Add(ReadSceneAssetModification(dbReader));
            }
            return result;
        }

        /// <inheritdoc />
        public async Task<RmpAsset> CreateSceneAsset<T>(T sceneElement, TeamId teamId, ProjectId projectId, SceneId sceneId, FolderId folderId, RmpAsset rmpAsset, IProgress<float> progressCallback = null) where T : class
        {
            if (sceneElement == null) throw new ArgumentNullException(nameof(sceneElement));
            if (teamId == null) throw new ArgumentNullException(nameof(teamId));
            if (projectId == null) throw new ArgumentNullException(nameof(projectId));
            if (sceneId == null) throw new ArgumentNullException(nameof(sceneId));
            // The asset must belong to the same team, project and scene as the arguments, because
            // those ids build the file path and the row's keys.
            if (teamId != rmpAsset.team_id) throw new InvalidOperationException("Team mismatch");
            if (projectId != rmpAsset.project_id) throw new InvalidOperationException("Project mismatch");
            if (sceneId != rmpAsset.scene_id) throw new InvalidOperationException("Scene mismatch");

            // Write scene asset
            string filePath = GetSceneFileFullPath(teamId, projectId, sceneId, rmpAsset.asset_id);

            // Serialize
            byte[] dataBuffer = _sceneAssetDataSerializer.Serialize<T>(sceneElement);

            // Write to file
            await IOHelper.WriteToFileAsync(filePath, dataBuffer);

            // Create asset in database
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            // The payload file has already been written at this point and outside the transaction,
            // so a failure from here on leaves the file on disk without a row.
            await dbConnection.OpenAsync();
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = CreateInsertRmpAssetCommand(dbConnection, tx);
            // The insert helper returns the stored DbRmpAsset, which is what callers later need
            // for DeleteAsset. Nothing is saved unless the commit below runs; disposing an
            // uncommitted transaction discards the insert.
            DbRmpAsset dbRmpAsset = await ExecuteInsertRmpAssetAsync(dbCommand, rmpAsset, null);
            tx.Commit();
            return dbRmpAsset;
        }

        /// <inheritdoc />
        public async Task DeleteAsset(TeamId teamId, ProjectId projectId, SceneId sceneId, RmpAsset rmpAsset)
        {
            if (teamId != rmpAsset.team_id) throw new InvalidOperationException("Team mismatch");
            if (projectId != rmpAsset.project_id) throw new InvalidOperationException("Project mismatch");
            if (sceneId != rmpAsset.scene_id) throw new InvalidOperationException("Scene mismatch");
            // Only a DbRmpAsset carries the Id and Timestamp the concurrency check needs, so a
            // plain RmpAsset is rejected.
            var dbRmpAsset = rmpAsset as DbRmpAsset;
            if (dbRmpAsset == null) throw new ArgumentException($"Argument must be of type {nameof(DbRmpAsset)}", nameof(rmpAsset));

            // Remove from the database
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;
            dbCommand.CommandType = CommandType.Text;

            // Delete asset changes
            dbCommand.CommandText = @"DELETE FROM [AssetChanges] WHERE [TeamId] = @teamId AND [ProjectId] = @projectId AND [SceneId] = @sceneId AND [AssetId] = @assetId;";
            // Change rows are removed first in the same transaction as the asset row, so if the
            // asset delete below fails its check, these deletions are rolled back too.
            dbCommand.Parameters.AddWithValue("@teamId", teamId.Value);
            dbCommand.Parameters.AddWithValue("@projectId", projectId.Value);
            dbCommand.Parameters.AddWithValue("@sceneId", sceneId.Value);
            dbCommand.Parameters.AddWithValue("@assetId", dbRmpAsset.asset_id.Value);
            await dbCommand.ExecuteNonQueryAsync();
            // The command object is reused, and clearing keeps the first statement's parameters
            // from being bound to the second.
            dbCommand.Parameters.Clear();
            
            // Delete asset
            dbCommand.CommandText = @"DELETE FROM [RmpAssets] WHERE [Id] = @id AND [Timestamp] = @timestamp;";
            dbCommand.Parameters.AddWithValue("@id", dbRmpAsset.Id);
            dbCommand.Parameters.AddWithValue("@timestamp", dbRmpAsset.Timestamp);
            // The row is deleted only if its Timestamp still equals the one read earlier. Zero
            // affected rows means it was changed or already removed, and the exception skips the
            // commit so the whole transaction is discarded.
            if (await dbCommand.ExecuteNonQueryAsync() != 1) throw new SQLiteOptimisticConcurrencyException();
            tx.Commit();

            // Remove from the disk
            try
            {
                // The file is removed only after the commit. IO and access errors are swallowed,
                // so the database delete stands even if the file stays behind.
                string fullPath = IOHelper.SanitizePath(GetSceneFileFullPath(teamId, projectId, sceneId, dbRmpAsset.asset_id));
                if (File.Exists(fullPath)) File.Delete(fullPath);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <inheritdoc />
        public async Task DeleteAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId, RmpAssetGroup rmpAssetGroup)
        {
            if (teamId != rmpAssetGroup.team_id) throw new InvalidOperationException("Team mismatch");
            if (projectId != rmpAssetGroup.project_id) throw new InvalidOperationException("Project mismatch");
            if (sceneId != rmpAssetGroup.scene_id) throw new InvalidOperationException("Scene mismatch");
            // As with assets, the Id and Timestamp of a DbRmpAssetGroup are needed for the guarded
            // delete.
            var dbRmpAssetGroup = rmpAssetGroup as DbRmpAssetGroup;
            if (dbRmpAssetGroup == null) throw new ArgumentException($"Argument must be of type {nameof(DbRmpAssetGroup)}", nameof(rmpAssetGroup));

            // Remove from the database
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;
            dbCommand.CommandType = CommandType.Text;

            // Delete asset group
            dbCommand.CommandText = @"DELETE FROM [RmpAssetGroups] WHERE [Id] = @id AND [Timestamp] = @timestamp;";
            dbCommand.Parameters.AddWithValue("@id", dbRmpAssetGroup.Id);
            dbCommand.Parameters.AddWithValue("@timestamp", dbRmpAssetGroup.Timestamp);
            // Only the group row is removed; the member assets it lists and their files are left
            // as they are. A Timestamp that no longer matches deletes nothing and throws before
            // the commit.
            if (await dbCommand.ExecuteNonQueryAsync() != 1) throw new SQLiteOptimisticConcurrencyException();
            tx.Commit();
        }

        /// <inheritdoc />
        public async Task<RmpAssetGroup> CreateSceneAssetGroup(TeamId teamId, ProjectId projectId, SceneId sceneId, string groupId,
            string name, AssetId[] assetIds, long lastModified)
        {
            if (teamId == null) throw new ArgumentNullException(nameof(teamId));
            if (projectId == null) throw new ArgumentNullException(nameof(projectId));
            if (sceneId == null) throw new ArgumentNullException(nameof(sceneId));
            // A blank or whitespace-only id or name is rejected with ArgumentNullException, the
            // same type used for null.
            if (string.IsNullOrWhiteSpace(groupId)) throw new ArgumentNullException(nameof(groupId));
            if (string.IsNullOrWhiteSpace(name)) throw new ArgumentNullException(nameof(name));

            // Create in database
            await using SqliteConnection dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using SqliteTransaction tx = dbConnection.BeginTransaction();
            await using SqliteCommand dbCommand = CreateInsertRmpAssetGroupCommand(dbConnection, tx);
            // created_at and last_modified both take lastModified, so a new group starts
            // unmodified. assetIds is copied with ToList, and a null array throws
            // ArgumentNullException there, before anything is inserted. The third argument is the
            // current UTC time in ticks, where the asset insert passes null.
            DbRmpAssetGroup result = await ExecuteInsertRmpAssetGroupAsync(dbCommand, new RmpAssetGroup
            {
                team_id = teamId,
                project_id = projectId,
                scene_id = sceneId,
                group_id = groupId,
                name = name,
                last_modified = lastModified,
                created_at = lastModified,
                asset_ids = assetIds.ToList()

            }, DateTime.UtcNow.Ticks);
            // Without this commit the inserted group is discarded when the transaction is
            // disposed.
            tx.Commit();
            return result;
        }
        #endregion
    }
}
