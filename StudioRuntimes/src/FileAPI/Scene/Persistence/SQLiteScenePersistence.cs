/*
 * Stores one scene in its own SQLite file, found under a team/project/scene folder path, and gives
 * the static entry points that open, copy or import such scenes. Create builds the connection
 * string, creates the database when needed, and then runs every registered migration newer than
 * the version in the _Info table. CopyScene and ImportScene both read rows and per-asset
 * modifications from a source store. They then pass them to InsertSceneData on a freshly created
 * destination, which gives every record new ids, writes everything in one transaction and copies
 * the matching data files. A failed copy or import deletes the destination folder.
 */
using Entities.Abstractions.Helper.IO;
using StudioRuntimes.Syncing;
using GarmeDor.models;
using GarmeDor.models.ValueObjects;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public partial class SQLiteScenePersistence : IScenePersistence, IDisposable
    {
        /// <summary>
        /// Keys of rows in the _Info key/value table; VERSION holds a string that
        /// System.Version.Parse must accept.
        /// </summary>
        private const string VERSION_KEY = "VERSION";
        private const string CREATED_TIMESTAMP_KEY = "CREATED_TIMESTAMP";
        private const string UPDATED_TIMESTAMP_KEY = "UPDATED_TIMESTAMP";
        private const string SYNC_TIMESTAMP_KEY = "SYNC_TIMESTAMP";

        private readonly string _scenePath;
        private readonly TeamId _teamId;
        private readonly ProjectId _projectId;
        private readonly SceneId _sceneId;
        private readonly string _connectionString;
        private readonly Entities.Persistence.Serializer.IDataSerializer _dataSerializer;
        /// <summary>
        /// Always this fixed header-plus-LZ4 MessagePack serializer, whatever serializer the caller
        /// passed for _dataSerializer.
        /// </summary>
        private readonly Entities.Persistence.Serializer.IDataSerializer _sceneAssetDataSerializer = new Entities.Persistence.Serializer.HeaderLZ4MessagePackDataSerializer();

        /// <summary>
        /// Column lists for SELECT statements on the asset, texture and asset group tables, in the
        /// order the row readers expect.
        /// </summary>
        private const string READ_DBRMPASSET_FIELDS = "[Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [asset_reference], [scene_asset_reference], [file_last_modified], [thumb_size_jpg], [thumb_size_png], [thumb_size_entities], [fbx_size], [asset_type], [asset_subtype], [team_tags], [take_metadata], [clip_subtype], [folder_id], [folder_path], [temp_id], [server_sync_ts], [localLastModified]";
        private const string READ_DBRMPTEXTURE_FIELDS = "[Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [texture_id], [md5], [file_last_modified], [file_size]";
        private const string READ_DBRMPASSETGROUP_FIELDS = "[Id], [Timestamp], [TeamId], [ProjectId], [SceneId], [AssetId], [Name], [CreatedBy], [LastModified], [IsDeleted], [CreatedAt], [Operation], [LocalSyncTimestamp], [GroupId], [asset_ids], [localLastModified]";
        /// <summary>
        /// Every column here is prefixed with the alias m, so any query that uses this list must
        /// alias the modification table as m.
        /// </summary>
        private const string READ_SCENE_ASSET_MODIFICATION_FIELDS = "m.[Id], m.[Timestamp], m.[ChangeUId], m.[LocalTimestamp], m.[Index], m.[SyncTimestamp], m.[property_change_base64]";

        /// <summary>
        /// List order does not matter, because MigrateIfApplicable sorts by Version before running
        /// them.
        /// </summary>
        private readonly List<IMigration> _migrations = new List<IMigration>
        {
            new FlatFilesToDbMigration(),
            new Version_1_1(),
            new Version_1_2(),
            new Version_1_3(),
            new Version_1_4(),
        };

        /// <summary>
        /// Private so that callers go through Create, which also prepares and migrates the
        /// database; ImportScene is the one path that calls it directly.
        /// </summary>
        private SQLiteScenePersistence(string scenePath, string sceneDbFilename, TeamId teamId, ProjectId projectId, SceneId sceneId, bool useConnectionPooling, Entities.Persistence.Serializer.IDataSerializer dataSerializer)
        {
            if (dataSerializer == null)
                throw new ArgumentNullException(nameof(dataSerializer));

            if (string.IsNullOrWhiteSpace(scenePath))
                throw new ArgumentException("Root path should not be empty or null", nameof(scenePath));

            _scenePath = scenePath;
            _teamId = teamId;
            _projectId = projectId;
            _sceneId = sceneId;
            // The database file is scenePath combined with sceneDbFilename and passed through
            // IOHelper.SanitizePath, for example "<root>/t/p/s" and "s.db3" give "Data
            // Source=<root>/t/p/s/s.db3".
            _connectionString = $"Data Source={IOHelper.SanitizePath(Path.Combine(_scenePath, sceneDbFilename))}";
            // With pooling off the string becomes "...;Pooling=false", so Microsoft.Data.Sqlite
            // does not keep closed connections, and their open file, in its pool.
            if (!useConnectionPooling)
                _connectionString += ";Pooling=false";
            _dataSerializer = dataSerializer;
        }

        public static async Task<SQLiteScenePersistence> Create(string persistencePath, TeamId teamId, ProjectId projectId, SceneId sceneId, bool useConnectionPooling = true, Entities.Persistence.Serializer.IDataSerializer dataSerializer = null)
        {
            // For example, root "/data" with ids t, p and s gives "/data/t/p/s"; CreateDirectory
            // also makes any missing parent folders.
            var dbPath = Path.Combine(persistencePath, teamId.Value, projectId.Value, sceneId.Value);
            if (!Directory.Exists(dbPath))
                Directory.CreateDirectory(dbPath);

            var dbPersistence = new SQLiteScenePersistence(
                dbPath,
                $"{sceneId}.db3",
                teamId,
                projectId,
                sceneId,
                Jalvorix.Configuration.SettingsManager.Current.GetValue<bool>("Debug.useConnectionPooling", true) & useConnectionPooling,
                dataSerializer ?? new Entities.Persistence.Serializer.MessagePackDataSerializer()
            );

            // MigrateIfApplicable queries the _Info table, so the database setup runs first.
            await dbPersistence.CreateDatabaseIfNotExists();
            await dbPersistence.MigrateIfApplicable();

            return dbPersistence;
        }

        private async Task MigrateIfApplicable()
        {
            // A missing or blank VERSION value leaves 0.0, so every migration with a version above
            // 0.0 runs.
            Version dbVersion = new Version(0, 0);
            await using (var dbConnection = new SqliteConnection(_connectionString))
            {
                await dbConnection.OpenAsync();

                await using (var dbCommand = dbConnection.CreateCommand())
                {
                    // The version is read on a connection that is disposed before any migration
                    // starts, so each migration opens its own connections through this instance.
                    var versionValue = await GetInfoWithKey(dbCommand, VERSION_KEY);
                    if (!string.IsNullOrWhiteSpace(versionValue))
                        dbVersion = System.Version.Parse(versionValue);
                }
            }

            // Only migrations newer than the stored version run, in ascending order; a database at
            // 1.2 runs Version_1_3 and then Version_1_4. An exception in any step stops the loop,
            // and later migrations do not run.
            foreach (var migration in _migrations.Where(migration => migration.Version > dbVersion).OrderBy(x => x.Version))
            {
                await migration.BeforeMigration(this);
                await migration.Migrate(this);
                await migration.AfterMigration(this);
            }
        }

        /// <summary>
        /// Gives 0.0 when no VERSION value is stored; a malformed value makes Version.Parse throw.
        /// </summary>
        public async Task<Version> GetVersionInfo()
        {
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();

            await using var tx = dbConnection.BeginTransaction();

            await using var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;

            var versionValue = await GetInfoWithKey(dbCommand, VERSION_KEY);
            return string.IsNullOrWhiteSpace(versionValue) ? new Version() : Version.Parse(versionValue);
        }

        /// <summary>
        /// Resets the text and parameters of the command it is given, so one command can serve
        /// several lookups in a row.
        /// </summary>
        private async Task<string> GetInfoWithKey(SqliteCommand dbCommand, string key)
        {
            dbCommand.CommandType = System.Data.CommandType.Text;
            dbCommand.CommandText = @"SELECT [Value] FROM [_Info] WHERE [Key] = @key";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.AddWithValue("@key", key);

            var objectValue = await dbCommand.ExecuteScalarAsync();
            // A missing row and a stored NULL both come back as null. A non-null value must be
            // stored as text, or the cast below throws InvalidCastException.
            if (objectValue == null || objectValue == DBNull.Value)
                return null;

            return (string) objectValue;
        }

        /// <summary>
        /// A plain UPDATE, so it changes nothing when the key has no row yet;
        /// AddOrUpdateInfoWithKey is the path that creates rows.
        /// </summary>
        private async Task UpdateInfoWithKey(SqliteCommand dbCommand, string key, string value)
        {
            dbCommand.CommandType = System.Data.CommandType.Text;
            dbCommand.CommandText = "UPDATE [_Info] SET [Value] = @value, [UpdatedUtc] = @timestamp WHERE [Key] = @key";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.AddWithValue("@value", value);
            dbCommand.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.Ticks);
            dbCommand.Parameters.AddWithValue("@key", key);
            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// An upsert on [Key]: a new row gets the same UTC tick value for CreatedUtc and
        /// UpdatedUtc, while a conflict keeps CreatedUtc and only replaces Value and UpdatedUtc.
        /// </summary>
        private async Task AddOrUpdateInfoWithKey(SqliteCommand dbCommand, string key, string value)
        {
            dbCommand.CommandText = @"INSERT INTO [_Info]
                                     ([Key], [Value], [CreatedUtc], [UpdatedUtc])
                                     VALUES(@key, @value, @timestamp, @timestamp)
                                     ON CONFLICT ([Key]) DO UPDATE SET
                                     [Value] = @value, [UpdatedUtc] = @timestamp;";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.AddWithValue("@key", key);
            // A null value is stored as a database NULL, which GetInfoWithKey later returns as
            // null.
            dbCommand.Parameters.AddWithValue("@value", value ?? (object) DBNull.Value);
            dbCommand.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.Ticks);
            await dbCommand.ExecuteNonQueryAsync();
        }

        private async Task InsertMigrationLog(SqliteCommand dbCommand, Type type, string comments)
        {
            dbCommand.CommandText = @"INSERT INTO [_MigrationsHistory]
                                      ([Type], [Comments], [CreatedUtc])
                                      VALUES(@type, @comments, @timestamp);";
            dbCommand.Parameters.Clear();
            // Records the type's full name as given by Type.ToString, with the time in UTC
            // DateTime ticks.
            dbCommand.Parameters.AddWithValue("@type", type.ToString());
            dbCommand.Parameters.AddWithValue("@comments", comments);
            dbCommand.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.Ticks);
            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Opening the source through Create also creates or migrates its database when needed.
        /// </summary>
        public static async Task CopyScene(string persistencePath, RmpScene sourceScene, RmpScene copiedScene)
        {
            string srcDirectory = Path.Combine(persistencePath, sourceScene.team_id.Value, sourceScene.project_id.Value, sourceScene.scene_id.Value);
            string dstDirectory = Path.Combine(persistencePath, copiedScene.team_id.Value, copiedScene.project_id.Value, copiedScene.scene_id.Value);
            try
            {
                if (!Directory.Exists(dstDirectory))
                    Directory.CreateDirectory(dstDirectory);

                var src = await Create(persistencePath, sourceScene.team_id, sourceScene.project_id, sourceScene.scene_id);
                var srcSceneData = await src.LoadSceneData(sourceScene.team_id, sourceScene.project_id, sourceScene.scene_id);
                var dataToCopy = new SceneData();
                // Only rows not marked deleted are copied.
                dataToCopy.sceneAssets.AddRange(srcSceneData.sceneAssets.Where(x => !x.is_deleted));
                dataToCopy.sceneTextures.AddRange(srcSceneData.sceneTextures.Where(x => !x.is_deleted));
                dataToCopy.sceneAssetGroups.AddRange(srcSceneData.sceneAssetGroups.Where(x => !x.is_deleted));
                var sceneModifications = new List<(AssetId AssetId, List<SceneAssetModification> Changes)>();
                foreach (var rmpAsset in dataToCopy.sceneAssets)
                {
                    // Modifications are loaded one asset at a time and kept together with the old
                    // asset id, because InsertSceneData maps them to new ids.
                    var modifications = await src.LoadSceneAssetModifications(sourceScene.team_id, sourceScene.project_id, sourceScene.scene_id, rmpAsset.asset_id,-1);
                    sceneModifications.Add((rmpAsset.asset_id, modifications.assetChanges));
                }
                // The destination is opened with pooling off.
                var dst = await Create(persistencePath, copiedScene.team_id, copiedScene.project_id, copiedScene.scene_id, false);
                await dst.InsertSceneData(srcDirectory, dstDirectory, dataToCopy, sceneModifications, copiedScene.team_id, copiedScene.project_id, copiedScene.scene_id, copiedScene.created_by);
            }
            catch
            {
                // Any failure deletes the whole destination directory recursively, including
                // anything it held before the call, and then rethrows the original exception.
                if (Directory.Exists(dstDirectory))
                    Directory.Delete(dstDirectory, true);
                throw;
            }
        }

        public static async Task ImportScene(string persistencePath, string sceneSourcePath, TeamId toTeamId, ProjectId toProjectId, SceneId toSceneId, UserId createdByUserId)
        {
            var dstDirectory = Path.Combine(persistencePath, toTeamId.Value, toProjectId.Value, toSceneId.Value);
            try
            {
                if (!Directory.Exists(dstDirectory))
                    Directory.CreateDirectory(dstDirectory);

                // The source store gets fixed team and project ids from string literals. Its scene
                // id, and so its database file name "<folder>.db3", come from the last segment of
                // sceneSourcePath.
                var fromTeamId = TeamId.FromString("FROM_TEAM_ID");
                var fromProjectId = ProjectId.FromString("FROM_PROJECT_ID");
                var fromSceneId = SceneId.FromString(Path.GetFileName(sceneSourcePath));
                var src = new SQLiteScenePersistence(sceneSourcePath, $"{fromSceneId}.db3", fromTeamId, fromProjectId, fromSceneId, false, dataSerializer: new Entities.Persistence.Serializer.MessagePackDataSerializer());
                // Creation and migration run against the source file itself, so an import can
                // upgrade the database at sceneSourcePath in place.
                await src.CreateDatabaseIfNotExists();
                await src.MigrateIfApplicable();
                // Unlike CopyScene, rows are not filtered by is_deleted here.
                var sceneData = await src.LoadSceneData();
                var sceneModifications = new List<(AssetId AssetId, List<SceneAssetModification> Changes)>();
                foreach (var rmpAsset in sceneData.sceneAssets)
                {
                    var modifications = await src.LoadSceneAssetModifications(rmpAsset.asset_id, -1);
                    sceneModifications.Add((rmpAsset.asset_id, modifications.assetChanges));
                }
                var dst = await Create(persistencePath, toTeamId, toProjectId, toSceneId, false);
                await dst.InsertSceneData(sceneSourcePath, dstDirectory, sceneData, sceneModifications, toTeamId, toProjectId, toSceneId, createdByUserId);
            }
            catch
            {
                if (Directory.Exists(dstDirectory))
                    Directory.Delete(dstDirectory, true);
                throw;
            }

        }

        /// <summary>
        /// Changes the objects in data and in assetsModifications in place, so after the call they
        /// carry the new destination ids and timestamps.
        /// </summary>
        private async Task InsertSceneData(string srcDirectory, string dstDirectory, SceneData data, List<(AssetId AssetId, List<SceneAssetModification> Changes)> assetsModifications, TeamId teamId, ProjectId projectId, SceneId sceneId, UserId createdByUserId)
        {
            // Two clocks are used: UTC DateTime ticks for the concurrency column, and
            // TimestampHelper's value for the record timestamps.
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;
            var timestamp = TimestampHelper.GetUnixNow();
            var dbConnection = new SqliteConnection(_connectionString);
            try
            {
                await dbConnection.OpenAsync();
                var dbTransaction = dbConnection.BeginTransaction();
                try
                {
                    
                    var filesToCopy = new List<(string Src, string Dst)>();
                    // Every asset gets a new AssetId. ToDictionary throws on duplicate source ids
                    // before anything is written.
                    var assetsMap = data.sceneAssets.ToDictionary(x => x.asset_id.Value, _ => AssetId.New());
                    var texturesMap = data.sceneTextures.ToDictionary(x => x.texture_id, _ => System.Guid.NewGuid().ToString());
                    var assetGroupsMap = data.sceneAssetGroups.ToDictionary(x => x.group_id, _ => System.Guid.NewGuid().ToString());

                    // Commands are created once and reused for every row. The nested finally
                    // blocks dispose them in reverse order of creation, then the transaction, then
                    // the connection.
                    var insertRmpAssetCommand = CreateInsertRmpAssetCommand(dbConnection, dbTransaction);
                    try
                    {
                        var insertRmpAssetGroupCommand = CreateInsertRmpAssetGroupCommand(dbConnection, dbTransaction);
                        try
                        {
                            foreach (var rmpAsset in data.sceneAssets)
                            {
                                var oldAssetId = rmpAsset.asset_id;

                                rmpAsset.team_id = teamId;
                                rmpAsset.project_id = projectId;
                                rmpAsset.scene_id = sceneId;
                                rmpAsset.asset_id = assetsMap[rmpAsset.asset_id.Value];
                                // Folder ids are looked up in the asset map, so a non-empty
                                // folder_id must be the id of an asset in the same data; otherwise
                                // KeyNotFoundException aborts the insert.
                                rmpAsset.folder_id = rmpAsset.folder_id == FolderId.EmptyFolderId
                                    ? FolderId.EmptyFolderId
                                    : FolderId.FromString(assetsMap[rmpAsset.folder_id.Value].Value);

                                rmpAsset.last_modified = timestamp;
                                rmpAsset.localLastModified = timestamp;
                                rmpAsset.created_at = timestamp;
                                rmpAsset.created_by = createdByUserId;
                                rmpAsset.server_sync_ts = 0;
                                rmpAsset.localSyncTimestamp = 0;

                                await ExecuteInsertRmpAssetAsync(insertRmpAssetCommand, rmpAsset, concurrencyTimestamp);
                                // The data file is named after the asset id, so the old name is
                                // kept to copy it to a file named after the new id.
                                filesToCopy.Add((Src: Path.Combine(srcDirectory, $"{oldAssetId.Value}.data"), Dst: Path.Combine(dstDirectory, $"{rmpAsset.asset_id.Value}.data")));
                            }
                            
                            var insertAssetChangesCommand = CreateInsertAssetChangeCommand(dbConnection, dbTransaction);
                            try
                            {
                                foreach (var assetModifications in assetsModifications)
                                {
                                    foreach (var modification in assetModifications.Changes)
                                    {
                                        // Each copied modification gets a new id and a zero sync
                                        // timestamp. It is stored against its asset's new id with
                                        // Pending status.
                                        modification.id = System.Guid.NewGuid().ToString();
                                        modification.syncTimestamp = 0;
                                        await ExecuteInsertAssetChangeAsync(teamId, projectId, sceneId, assetsMap[assetModifications.AssetId.Value], insertAssetChangesCommand, concurrencyTimestamp, modification, SyncingStatus.Pending);
                                    }
                                }

                                foreach (var rmpAssetGroup in data.sceneAssetGroups)
                                {
                                    var oldGroupId = rmpAssetGroup.group_id;

                                    rmpAssetGroup.team_id = teamId;
                                    rmpAssetGroup.project_id = projectId;
                                    rmpAssetGroup.scene_id = sceneId;
                                    rmpAssetGroup.asset_id = rmpAssetGroup.asset_id == null ? null : assetsMap[rmpAssetGroup.asset_id.Value];
                                    rmpAssetGroup.group_id = assetGroupsMap[rmpAssetGroup.group_id];
                                    // Every member id must be in assetsMap; one missing asset
                                    // throws, and the transaction is never committed.
                                    rmpAssetGroup.asset_ids = rmpAssetGroup.asset_ids.Select(x => assetsMap[x.Value]).ToList();

                                    rmpAssetGroup.last_modified = timestamp;
                                    rmpAssetGroup.localLastModified = timestamp;
                                    rmpAssetGroup.created_at = timestamp;
                                    rmpAssetGroup.created_by = createdByUserId;
                                    rmpAssetGroup.localSyncTimestamp = 0;

                                    await ExecuteInsertRmpAssetGroupAsync(insertRmpAssetGroupCommand, rmpAssetGroup, concurrencyTimestamp);

                                    // Group data files follow the same rename rule as assets, from
                                    // the old group id to the new one.
                                    filesToCopy.Add((Src: Path.Combine(srcDirectory, $"{oldGroupId}.data"), Dst: Path.Combine(dstDirectory, $"{rmpAssetGroup.group_id}.data")));
                                }

                                var insertTextureCommand = CreateInsertRmpTexturesCommand(dbConnection, dbTransaction);
                                try
                                {
                                    foreach (var rmpTexture in data.sceneTextures)
                                    {
                                        rmpTexture.team_id = teamId;
                                        rmpTexture.project_id = projectId;
                                        rmpTexture.scene_id = sceneId;
                                        // Textures keep their texture_id; only the owning asset
                                        // id, the scope ids and the timestamps are rewritten.
                                        rmpTexture.asset_id = rmpTexture.asset_id == null ? null : assetsMap[rmpTexture.asset_id.Value];


                                        rmpTexture.last_modified = timestamp;
                                        rmpTexture.created_at = timestamp;
                                        rmpTexture.created_by = createdByUserId;
                                        rmpTexture.localSyncTimestamp = 0;

                                        await ExecuteInsertRmpTextureOrphanAsync(insertTextureCommand, rmpTexture.file_size, rmpTexture.name, rmpTexture, concurrencyTimestamp);
                                    }

                                    // Files are copied only after the commit succeeds, so a failed
                                    // insert leaves no copied files.
                                    dbTransaction.Commit();

                                    foreach (var (src, dst) in filesToCopy)
                                    {
                                        // Missing source files are skipped, and existing
                                        // destination files are overwritten.
                                        if (File.Exists(src))
                                            File.Copy(src, dst, true);
                                    }
                                    
                                    var thumbnailSrcPath = Path.Combine(srcDirectory, "thumbnail.jpg");
                                    if (File.Exists(thumbnailSrcPath))
                                    {
                                        File.Copy(thumbnailSrcPath, Path.Combine(dstDirectory, "thumbnail.jpg"), true);
                                    }
                                }
                                finally
                                {
                                    if (insertTextureCommand != null) await insertTextureCommand.DisposeAsync();
                                }
                            }
                            finally
                            {
                                if (insertAssetChangesCommand != null) await insertAssetChangesCommand.DisposeAsync();
                            }
                        }
                        finally
                        {
                            if (insertRmpAssetGroupCommand != null) await insertRmpAssetGroupCommand.DisposeAsync();
                        }
                    }
                    finally
                    {
                        if (insertRmpAssetCommand != null) await insertRmpAssetCommand.DisposeAsync();
                    }
                }
                finally
                {
                    if (dbTransaction != null) await dbTransaction.DisposeAsync();
                }
            }
            finally
            {
                if (dbConnection != null) await dbConnection.DisposeAsync();
            }
        }

        public void Dispose()
        {
          
        }
    }
}
