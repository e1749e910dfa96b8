/*
 * Stores one team's dashboard projects and scenes in a SQLite file, with thumbnails as JPEG files
 * in folders beside it. Create builds the folder, opens the schema and runs pending migrations
 * before any other call. Every public operation opens its own connection and transaction, so no
 * connection is kept between calls. Rows carry a Ticks value in a Timestamp column, which the
 * update and delete methods match to detect concurrent writes. After a successful commit, those
 * methods copy the new values onto the ProjectEntity or SceneEntity passed in. Version 1.0 imports
 * a legacy DashboardData.json file once, then deletes it.
 */
using Microsoft.Data.Sqlite;
using Jalvorix.Configuration;
using GarmeDor.models;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.Syncing;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Entities.Abstractions.Generics;
using StudioRuntimes.FileAPI.Scene.Persistence;
using Entities.Persistence.Serializer;
using Entities.Abstractions.Helper.IO;

namespace StudioRuntimes.FileAPI.Dashboard.Persistence
{
    /// <summary>
    /// Persistence for a single team, keyed by the dataPath and teamId given to Create; the
    /// database file lives at dataPath/teamId/Dashboard.db3.
    /// </summary>
    public sealed class SQLiteDashboardPersistence : IDashboardPersistence, IDisposable
    {
        /// <summary>
        /// Factory that prepares a ready instance: folder first, then the tables, then migrations.
        /// The constructor is private, so going through this method is how the schema and
        /// migrations are guaranteed to be in place before use.
        /// </summary>
        public static async Task<SQLiteDashboardPersistence> Create(string dataPath, TeamId teamId,
            bool useConnectionPooling = true)
        {
            // SQLite does not create missing directories, so the team folder must exist before the
            // first connection opens the database file inside it.
            var dbPath = IOHelper.SanitizePath(Path.Combine(dataPath, teamId.Value));
            if (!Directory.Exists(dbPath))
                Directory.CreateDirectory(dbPath);

            // Pooling stays on only when both the Debug.useConnectionPooling setting and the
            // argument are true. For example, a setting of true with an argument of false gives a
            // connection string ending in ";Pooling=false".
            var instance = new SQLiteDashboardPersistence(dataPath, teamId,
                SettingsManager.Current.GetValue("Debug.useConnectionPooling", true) && useConnectionPooling);
            // Tables must exist before MigrateIfApplicable runs, because it reads the version from
            // _Info and may insert into Projects and Scenes.
            await instance.CreateTablesIfNotExists();
            await instance.MigrateIfApplicable();
            return instance;
        }

        /// <summary>
        /// Only stores paths and builds the connection string; no database access happens here.
        /// </summary>
        private SQLiteDashboardPersistence(string dataPath, TeamId teamId, bool useConnectionPooling = true)
        {
            if (string.IsNullOrWhiteSpace(dataPath))
                throw new ArgumentException("Data path should not be empty or null", nameof(dataPath));

            _dataPath = dataPath;
            _teamId = teamId;
            // The file name is fixed, so each team gets exactly one database under its own folder.
            var dbPath = IOHelper.SanitizePath(Path.Combine(dataPath, teamId.Value, "Dashboard.db3"));
            _connectionString = $"Data Source={dbPath}";

            // Appending Pooling=false makes every disposed connection actually close the file,
            // instead of returning it to the pool.
            if (!useConnectionPooling)
                _connectionString += ";Pooling=false";
        }

        /// <summary>
        /// Nothing to release: no field holds a connection, since every method opens and disposes
        /// its own.
        /// </summary>
        public void Dispose()
        { }

        /// <summary>
        /// Reads every project and scene row in one transaction, so both lists come from the same
        /// snapshot. Each scene is also grouped under its project's id.
        /// </summary>
        public async Task<DashboardData> LoadData(TeamId teamId, IProgress<float> progress)
        {
            var result = new DashboardData();
            // The reader, command, transaction and connection are disposed in reverse order when
            // the method returns. The transaction is never committed, which is harmless because it
            // only reads.
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = dbTransaction;

            // Reusing one command is possible because LoadProjects disposes its reader before
            // returning. LoadScenes then clears the parameters and replaces the text.
            result.projects.AddRange(await LoadProjects(dbCommand));

            // The flat list keeps every scene, including any whose project_id matches no loaded
            // project.
            result.projectScenesSerialized.AddRange(await LoadScenes(dbCommand));

            // For each project, a new EventList receives the matching scenes from the flat list.
            // Scenes with no matching project are left out of projectScenes. A project with no
            // scenes gets an empty list.
            foreach (var project in result.projects)
            {
                result.projectScenes.Add(project.project_id, new EventList<RmpScene>(result.projectScenesSerialized.
                    Where(x => x.project_id == project.project_id)));
            }

            return result;
        }

        /// <summary>
        /// Inserts a new project row and returns it as a ProjectEntity that carries the generated
        /// Id and the initial Timestamp. Later updates and deletes of that project require this
        /// returned entity.
        /// </summary>
        public async Task<RmpProject> CreateProject(TeamId teamId, RmpProject project)
        {
            if (project.project_id == null)
                throw new ArgumentNullException(nameof(project.project_id));
            // The team on the project must match the caller's team. Otherwise a row would be
            // written under a team other than the one requested.
            if (teamId != project.team_id)
                throw new InvalidOperationException("Team mismatch");

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            // DateTime ticks are 100-nanosecond counts and serve as the row's concurrency token.
            // The same value is written here and handed to the returned entity.
            var timestamp = DateTime.UtcNow.Ticks;

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            // The trailing SELECT last_insert_rowid() in the same command returns the
            // AUTOINCREMENT Id of the row just inserted. A second project with the same TeamId and
            // ProjectId breaks the UNIQUE constraint, and the insert throws.
            dbCommand.CommandText = @"INSERT INTO [Projects]
                                      ([Timestamp], [TeamId], [ProjectId], [name], [created_at], [created_by], [is_deleted], [operation], [thumbnail_last_modified], [last_modified], [localSyncTimestamp])
                                      VALUES (@timestamp, @teamId, @projectId, @name, @createdAt, @createdBy, @isDeleted, @operation, @thumbnailLastModified, @lastModified, @localSyncTimestamp);
                                      SELECT last_insert_rowid();";
            dbCommand.Parameters.AddWithValue("@timestamp", timestamp);
            dbCommand.Parameters.AddWithValue("@teamId", project.team_id.Value);
            dbCommand.Parameters.AddWithValue("@projectId", project.project_id.Value);
            dbCommand.Parameters.AddWithValue("@name", project.name);
            dbCommand.Parameters.AddWithValue("@createdAt", project.created_at);
            dbCommand.Parameters.AddWithValue("@createdBy", project.created_by.Value);
            dbCommand.Parameters.AddWithValue("@isDeleted", project.is_deleted);
            dbCommand.Parameters.AddWithValue("@operation", project.operation ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@thumbnailLastModified", project.thumbnail_last_modified);
            dbCommand.Parameters.AddWithValue("@lastModified", project.last_modified);
            dbCommand.Parameters.AddWithValue("@localSyncTimestamp", project.localSyncTimestamp);

            // SQLite integers come back as Int64, so the scalar is unboxed straight to long. If
            // the insert throws, the transaction is disposed uncommitted, and nothing is stored.
            var id = (long)await dbCommand.ExecuteScalarAsync();

            // The row only becomes visible to other connections after this commit.
            dbTransaction.Commit();

            // The caller must use this entity from now on: the original RmpProject lacks the Id
            // and Timestamp that the update and delete methods need.
            return ProjectEntity.FromRmpProject(id, timestamp, project);
        }

        /// <summary>
        /// Overwrites every stored column except Id, TeamId and ProjectId with the entity's values,
        /// using optimistic concurrency on Timestamp.
        /// </summary>
        public async Task UpdateProject(TeamId teamId, RmpProject rmpProject)
        {
            if (teamId != rmpProject.team_id)
                throw new InvalidOperationException("Team mismatch");
            // A plain RmpProject has no Id or Timestamp, so only entities from CreateProject,
            // LoadData or CreateFromDataReader are accepted.
            if (!(rmpProject is ProjectEntity projectEntity))
                throw new ArgumentException("Argument must be of type ProjectEntity", nameof(rmpProject));

            // A fresh token, taken before the write; the entity's Timestamp only receives it after
            // the commit succeeds.
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            // The WHERE matches the Timestamp the entity was read with. Example: the entity holds
            // T1, and another writer has since stored T2. The clause then matches zero rows, and
            // the update changes nothing.
            dbCommand.CommandText = @"UPDATE [Projects] SET
                                      [name] = @name, [created_at] = @createdAt, [created_by] = @createdBy, [is_deleted] = @isDeleted, [operation] = @operation,
                                      [thumbnail_last_modified] = @thumbnailLastModified, [last_modified] = @lastModified, [localSyncTimestamp] = @localSyncTimestamp,
                                      [Timestamp] = @new_timestamp
                                      WHERE [Id] = @id AND [Timestamp] = @old_timestamp;";
            dbCommand.Parameters.AddWithValue("@name", projectEntity.name);
            dbCommand.Parameters.AddWithValue("@createdAt", projectEntity.created_at);
            dbCommand.Parameters.AddWithValue("@createdBy", projectEntity.created_by.Value);
            dbCommand.Parameters.AddWithValue("@isDeleted", projectEntity.is_deleted);
            dbCommand.Parameters.AddWithValue("@operation", projectEntity.operation ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@thumbnailLastModified", projectEntity.thumbnail_last_modified);
            dbCommand.Parameters.AddWithValue("@lastModified", projectEntity.last_modified);
            dbCommand.Parameters.AddWithValue("@localSyncTimestamp", projectEntity.localSyncTimestamp);
            dbCommand.Parameters.AddWithValue("@new_timestamp", concurrencyTimestamp);
            dbCommand.Parameters.AddWithValue("@id", projectEntity.Id);
            dbCommand.Parameters.AddWithValue("@old_timestamp", projectEntity.Timestamp);

            // Exactly one row must change. Zero means the row was deleted or its Timestamp moved
            // on; the transaction is then disposed uncommitted.
            if (await dbCommand.ExecuteNonQueryAsync() != 1)
                throw new SQLiteOptimisticConcurrencyException();

            dbTransaction.Commit();

            // Set only after the commit. A failed attempt therefore leaves the entity with its old
            // token, and it can be reloaded and retried.
            projectEntity.Timestamp = concurrencyTimestamp;
        }

        /// <summary>
        /// Removes the project row outright, unlike MarkProjectDeleted, which only sets is_deleted.
        /// Only the Projects table is touched; scene rows are left as they are.
        /// </summary>
        public async Task DeleteProject(TeamId teamId, RmpProject rmpProject)
        {
            if (teamId != rmpProject.team_id)
                throw new InvalidOperationException("Team mismatch");
            if (!(rmpProject is ProjectEntity projectEntity))
                throw new ArgumentException("Argument must be of type ProjectEntity", nameof(rmpProject));

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            // The Timestamp match means a project changed by someone else since it was read is not
            // deleted.
            dbCommand.CommandText = @"DELETE FROM [Projects] WHERE [Id] = @id AND [Timestamp] = @timestamp";
            dbCommand.Parameters.AddWithValue("@id", projectEntity.Id);
            dbCommand.Parameters.AddWithValue("@timestamp", projectEntity.Timestamp);

            // Zero rows means the project was already removed or changed since it was read, and
            // the transaction is discarded.
            if (await dbCommand.ExecuteNonQueryAsync() != 1)
                throw new SQLiteOptimisticConcurrencyException();

            dbTransaction.Commit();
        }

        /// <summary>
        /// Inserts a scene row and returns a SceneEntity with the generated Id and Timestamp. Team,
        /// project and scene ids are all taken from rmpScene itself.
        /// </summary>
        public async Task<RmpScene> CreateScene(TeamId teamId, ProjectId projectId, RmpScene rmpScene)
        {
            if (teamId != rmpScene.team_id)
                throw new InvalidOperationException("Team mismatch");

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            // Initial concurrency token for the new row, also passed into the returned entity.
            var timestamp = DateTime.UtcNow.Ticks;

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText = @"INSERT INTO [Scenes]
                                      ([Timestamp], [TeamId], [ProjectId], [SceneId], [SourceTeamId], [SourceProjectId], [SourceSceneId], [name], [created_at], [created_by], [is_deleted], [operation], [thumbnail_last_modified], [last_modified], [localSyncTimestamp])
                                      VALUES (@timestamp, @teamId, @projectId, @sceneId, @sourceTeamId, @sourceProjectId, @sourceSceneId, @name, @createdAt, @createdBy, @isDeleted, @operation, @thumbnailLastModified, @lastModified, @localSyncTimestamp);
                                      SELECT last_insert_rowid();";
            dbCommand.Parameters.AddWithValue("@timestamp", timestamp);
            dbCommand.Parameters.AddWithValue("@teamId", rmpScene.team_id.Value);
            dbCommand.Parameters.AddWithValue("@projectId", rmpScene.project_id.Value);
            dbCommand.Parameters.AddWithValue("@sceneId", rmpScene.scene_id.Value);
            // The three source ids are optional value objects. A null one is stored as SQL NULL,
            // and SceneEntity.CreateFromDataReader later reads NULL back as null.
            dbCommand.Parameters.AddWithValue("@sourceTeamId", rmpScene.source_team_id?.Value ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@sourceProjectId", rmpScene.source_project_id?.Value ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@sourceSceneId", rmpScene.source_scene_id?.Value ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@name", rmpScene.name);
            dbCommand.Parameters.AddWithValue("@createdAt", rmpScene.created_at);
            dbCommand.Parameters.AddWithValue("@createdBy", rmpScene.created_by.Value);
            dbCommand.Parameters.AddWithValue("@isDeleted", rmpScene.is_deleted);
            dbCommand.Parameters.AddWithValue("@operation", rmpScene.operation ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@thumbnailLastModified", rmpScene.thumbnail_last_modified);
            dbCommand.Parameters.AddWithValue("@lastModified", rmpScene.last_modified);
            dbCommand.Parameters.AddWithValue("@localSyncTimestamp", rmpScene.localSyncTimestamp);

            // The trailing SELECT last_insert_rowid() yields the new Id. An insert that repeats an
            // existing TeamId, ProjectId and SceneId triple throws here, and nothing is stored.
            var id = (long)await dbCommand.ExecuteScalarAsync();

            dbTransaction.Commit();

            return SceneEntity.FromRmpScene(id, timestamp, rmpScene);
        }

        /// <summary>
        /// Overwrites the scene's mutable columns, including the source ids, under the same
        /// optimistic-concurrency rule as UpdateProject. Id, TeamId, ProjectId and SceneId are not
        /// changed.
        /// </summary>
        public async Task UpdateScene(RmpScene rmpScene)
        {
            if (!(rmpScene is SceneEntity sceneEntity))
                throw new ArgumentException("Argument must be of type SceneEntity", nameof(rmpScene));
            var timestamp = DateTime.UtcNow.Ticks;

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            // The match on both Id and Timestamp ensures a write that follows a concurrent change
            // affects zero rows rather than replacing the other writer's values.
            dbCommand.CommandText = @"UPDATE [Scenes] SET
                                      [SourceTeamId] = @sourceTeamId, [SourceProjectId] = @sourceProjectId, [SourceSceneId] = @sourceSceneId,
                                      [name] = @name, [created_at] = @createdAt, [created_by] = @createdBy, [is_deleted] = @isDeleted, [operation] = @operation,
                                      [thumbnail_last_modified] = @thumbnailLastModified, [last_modified] = @lastModified, [localSyncTimestamp] = @localSyncTimestamp,
                                      [Timestamp] = @new_timestamp
                                      WHERE [Id] = @id AND [Timestamp] = @old_timestamp";
            dbCommand.Parameters.AddWithValue("@name", sceneEntity.name);
            dbCommand.Parameters.AddWithValue("@sourceTeamId", sceneEntity.source_team_id?.Value ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@sourceProjectId", sceneEntity.source_project_id?.Value ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@sourceSceneId", sceneEntity.source_scene_id?.Value ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@createdAt", sceneEntity.created_at);
            dbCommand.Parameters.AddWithValue("@createdBy", sceneEntity.created_by.Value);
            dbCommand.Parameters.AddWithValue("@isDeleted", sceneEntity.is_deleted);
            dbCommand.Parameters.AddWithValue("@operation", sceneEntity.operation ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@thumbnailLastModified", sceneEntity.thumbnail_last_modified);
            dbCommand.Parameters.AddWithValue("@lastModified", sceneEntity.last_modified);
            dbCommand.Parameters.AddWithValue("@localSyncTimestamp", sceneEntity.localSyncTimestamp);
            dbCommand.Parameters.AddWithValue("@new_timestamp", timestamp);
            dbCommand.Parameters.AddWithValue("@id", sceneEntity.Id);
            dbCommand.Parameters.AddWithValue("@old_timestamp", sceneEntity.Timestamp);

            // A count other than 1 aborts before the commit, so the database and the entity's
            // Timestamp both stay unchanged.
            if (await dbCommand.ExecuteNonQueryAsync() != 1)
                throw new SQLiteOptimisticConcurrencyException();

            dbTransaction.Commit();

            // The entity's token is updated only after a successful commit, keeping it equal to
            // the stored row.
            sceneEntity.Timestamp = timestamp;
        }

        /// <summary>
        /// Physically deletes one scene row, guarded by the Timestamp it was read with;
        /// MarkSceneDeleted is the soft alternative.
        /// </summary>
        public async Task DeleteScene(TeamId teamId, RmpScene rmpScene)
        {
            if (teamId != rmpScene.team_id)
                throw new InvalidOperationException("Team mismatch");
            if (!(rmpScene is SceneEntity sceneEntity))
                throw new ArgumentException("Argument must be of type SceneEntity", nameof(rmpScene));

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            // Both Id and Timestamp must match for the row to be removed.
            dbCommand.CommandText = @"DELETE FROM [Scenes] WHERE [Id] = @id AND [Timestamp] = @timestamp";
            dbCommand.Parameters.AddWithValue("@id", sceneEntity.Id);
            dbCommand.Parameters.AddWithValue("@timestamp", sceneEntity.Timestamp);

            if (await dbCommand.ExecuteNonQueryAsync() != 1)
                throw new SQLiteOptimisticConcurrencyException();

            dbTransaction.Commit();
        }

        public Task<RmpCopySampleAssetsResult> CopySampleScene(TeamId teamId, RmpScene scene)
        {
            throw new System.NotSupportedException();
        }
        public Task<RmpCopySampleAssetsResult> CopySampleSceneToProject(TeamId teamId, ProjectId targetProjectId, RmpScene scene)
        {
            throw new System.NotSupportedException();
        }

        /// <summary>
        /// Returns a local file path, not a web URL: dataPath/team/project/scene/thumbnail.jpg. It
        /// is the same path that UploadSceneThumbnailAsync writes and DownloadFileFromUrlAsync
        /// reads.
        /// </summary>
        public string GetThumbnailURLForScene(TeamId teamId, ProjectId projectId, SceneId sceneId)
        {
            return Path.Combine(_dataPath, teamId.Value, projectId.Value, sceneId.Value, "thumbnail.jpg");
        }

        /// <summary>
        /// Reads a local thumbnail file and returns it as Base64 text encoded in UTF-8 bytes. A
        /// missing file gives a completed task holding null, not an exception.
        /// </summary>
        public Task<byte[]> DownloadFileFromUrlAsync(string thumbnailUrl, CancellationToken cancellationToken)
        {
            if (!File.Exists(thumbnailUrl))
                return Task.FromResult<byte[]>(null);

            // The whole file is read at once, synchronously, even though the method returns a
            // Task.
            var bytes = File.ReadAllBytes(thumbnailUrl);
            // Base64 turns every 3 bytes into 4 characters. For example, a 3-byte file becomes 4
            // ASCII characters, so 4 bytes are returned, and a 300-byte file yields 400.
            var base64 = Convert.ToBase64String(bytes);
            var base64Bytes = Encoding.UTF8.GetBytes(base64);
            return Task.FromResult(base64Bytes);
        }

        /// <summary>
        /// Writes the thumbnail bytes to the scene's folder and returns a result holding the
        /// written path. A null buffer throws; an empty buffer writes a zero-length file.
        /// </summary>
        public Task<RmpProjectSceneThumbnail> UploadSceneThumbnailAsync(TeamId teamId, ProjectId projectId, SceneId sceneId, byte[] buffer)
        {
            if (buffer == null)
                throw new ArgumentNullException(nameof(buffer));

            var directoryPath = Path.Combine(_dataPath, teamId.Value, projectId.Value, sceneId.Value);
            var sceneThumbnailPath = Path.Combine(directoryPath, "thumbnail.jpg");
            
            // Creates any missing parent folders and does nothing if they already exist.
            // WriteAllBytes then replaces any earlier thumbnail.
            Directory.CreateDirectory(directoryPath);
            File.WriteAllBytes(sceneThumbnailPath, buffer);
            
            return Task.FromResult(new RmpProjectSceneThumbnail(projectId, sceneId, sceneThumbnailPath));
        }

        /// <summary>
        /// Changes only the name and last_modified of a stored project, then mirrors both onto the
        /// entity. The team is checked against the instance's own _teamId, since no teamId
        /// parameter is taken.
        /// </summary>
        public async Task RenameProject(RmpProject project, string projectName)
        {
            if (_teamId != project.team_id)
                throw new InvalidOperationException("Team mismatch");
            if (!(project is ProjectEntity projectEntity))
                throw new ArgumentException("Argument must be of type ProjectEntity", nameof(project));

            // Two clocks are used. last_modified takes its value from TimestampHelper.GetUnixNow,
            // while the concurrency token takes DateTime ticks, like every other Timestamp write.
            var lastModified = TimestampHelper.GetUnixNow();
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            // The WHERE uses Id alone, so this rename applies whatever Timestamp the row currently
            // holds, and then moves the token to a new value.
            dbCommand.CommandText = @"UPDATE [Projects] SET [name] = @name, [last_modified] = @lastModified, [Timestamp] = @timestamp WHERE [Id] = @id;";
            dbCommand.Parameters.AddWithValue("@name", projectName);
            dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
            dbCommand.Parameters.AddWithValue("@id", projectEntity.Id);

            // With Id as the only condition, a count other than 1 here means no row has that Id.
            if (await dbCommand.ExecuteNonQueryAsync() != 1)
                throw new SQLiteOptimisticConcurrencyException();

            dbTransaction.Commit();

            // The in-memory entity is brought in line with the stored row only after the commit.
            projectEntity.name = projectName;
            projectEntity.last_modified = lastModified;
            projectEntity.Timestamp = concurrencyTimestamp;
        }


        /// <summary>
        /// Soft delete: the row stays, with is_deleted set to true, and last_modified and Timestamp
        /// refreshed.
        /// </summary>
        public async Task MarkProjectDeleted(RmpProject project)
        {
            if (_teamId != project.team_id)
                throw new InvalidOperationException("Team mismatch");
            if (!(project is ProjectEntity projectEntity))
                throw new ArgumentException("Argument must be of type ProjectEntity", nameof(project));

            var lastModified = TimestampHelper.GetUnixNow();
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            // As in RenameProject, the row is found by Id only, and the new Timestamp replaces
            // whatever token it had.
            dbCommand.CommandText = @"UPDATE [Projects] SET [is_deleted] = @isDeleted, [last_modified] = @lastModified, [Timestamp] = @timestamp WHERE [Id] = @id;";
            dbCommand.Parameters.AddWithValue("@isDeleted", true);
            dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
            dbCommand.Parameters.AddWithValue("@id", projectEntity.Id);

            if (await dbCommand.ExecuteNonQueryAsync() != 1)
                throw new SQLiteOptimisticConcurrencyException();

            dbTransaction.Commit();

            // is_deleted is changed through SetDeleted rather than by assignment; the entity is
            // updated only after the commit.
            projectEntity.SetDeleted(true);
            projectEntity.last_modified = lastModified;
            projectEntity.Timestamp = concurrencyTimestamp;
        }

        /// <summary>
        /// Scene counterpart of RenameProject: name, last_modified and Timestamp change, with the
        /// team checked against _teamId.
        /// </summary>
        public async Task RenameScene(RmpScene scene, string sceneName)
        {
            if (_teamId != scene.team_id)
                throw new InvalidOperationException("Team mismatch");
            if (!(scene is SceneEntity sceneEntity))
                throw new ArgumentException("Argument must be of type SceneEntity", nameof(scene));

            var lastModified = TimestampHelper.GetUnixNow();
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            // The row is matched by Id only, and its token is replaced by the new ticks value.
            dbCommand.CommandText = @"UPDATE [Scenes] SET [name] = @name, [last_modified] = @lastModified, [Timestamp] = @timestamp WHERE [Id] = @id;";
            dbCommand.Parameters.AddWithValue("@name", sceneName);
            dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
            dbCommand.Parameters.AddWithValue("@id", sceneEntity.Id);

            if (await dbCommand.ExecuteNonQueryAsync() != 1)
                throw new SQLiteOptimisticConcurrencyException();

            dbTransaction.Commit();

            sceneEntity.name = sceneName;
            sceneEntity.last_modified = lastModified;
            sceneEntity.Timestamp = concurrencyTimestamp;
        }

        /// <summary>
        /// Marks a project and one of its scenes as modified with the same last_modified and
        /// Timestamp values, in one transaction. Either both rows change or neither does.
        /// </summary>
        public async Task MarkProjectAndSceneAsModified(RmpProject project, RmpScene scene)
        {
            if (_teamId != scene.team_id)
                throw new InvalidOperationException("Team mismatch");
            if (!(project is ProjectEntity projectEntity))
                throw new ArgumentException("Argument must be of type ProjectEntity", nameof(project));
            if (!(scene is SceneEntity sceneEntity))
                throw new ArgumentException("Argument must be of type SceneEntity", nameof(scene));

            var lastModified = TimestampHelper.GetUnixNow();
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            // The two shared values are bound once and used by both UPDATE statements below. Only
            // @id changes between them.
            dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
            // @id is declared with its type and no value. Each statement then assigns the Id it
            // needs before it runs.
            dbCommand.Parameters.Add("@id", SqliteType.Integer);
            dbCommand.CommandText = @"UPDATE [Projects] SET [last_modified] = @lastModified, [Timestamp] = @timestamp WHERE [Id] = @id;";
            dbCommand.Parameters["@id"].Value = projectEntity.Id;

            if (await dbCommand.ExecuteNonQueryAsync() != 1)
                throw new SQLiteOptimisticConcurrencyException();

            // The scene update only runs after the project update changed exactly one row. A
            // missing project therefore stops the call before the Scenes table is touched.
            dbCommand.CommandText = @"UPDATE [Scenes] SET [last_modified] = @lastModified, [Timestamp] = @timestamp WHERE [Id] = @id;";
            dbCommand.Parameters["@id"].Value = sceneEntity.Id;

            if (await dbCommand.ExecuteNonQueryAsync() != 1)
                throw new SQLiteOptimisticConcurrencyException();

            // One commit covers both updates. An exception from either count check discards both.
            dbTransaction.Commit();

            // Both entities receive identical values, matching what was just stored in both rows.
            projectEntity.last_modified = lastModified;
            projectEntity.Timestamp = concurrencyTimestamp;
            sceneEntity.last_modified = lastModified;
            sceneEntity.Timestamp = concurrencyTimestamp;
        }

        /// <summary>
        /// Soft-deletes a scene by setting is_deleted and refreshing last_modified and Timestamp,
        /// matching the row by Id.
        /// </summary>
        public async Task MarkSceneDeleted(RmpScene scene)
        {
            if (_teamId != scene.team_id)
                throw new InvalidOperationException("Team mismatch");
            if (!(scene is SceneEntity sceneEntity))
                throw new ArgumentException("Argument must be of type SceneEntity", nameof(scene));

            var lastModified = TimestampHelper.GetUnixNow();
            var concurrencyTimestamp = DateTime.UtcNow.Ticks;

            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var dbTransaction = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = dbTransaction;
            dbCommand.CommandType = CommandType.Text;
            // The row is located by Id alone, and its token is replaced by the new value.
            dbCommand.CommandText = @"UPDATE [Scenes] SET [is_deleted] = @isDeleted, [last_modified] = @lastModified, [Timestamp] = @timestamp WHERE [Id] = @id;";
            dbCommand.Parameters.AddWithValue("@isDeleted", true);
            dbCommand.Parameters.AddWithValue("@lastModified", lastModified);
            dbCommand.Parameters.AddWithValue("@timestamp", concurrencyTimestamp);
            dbCommand.Parameters.AddWithValue("@id", sceneEntity.Id);

            if (await dbCommand.ExecuteNonQueryAsync() != 1)
                throw new SQLiteOptimisticConcurrencyException();

            dbTransaction.Commit();

            sceneEntity.SetDeleted(true);
            sceneEntity.last_modified = lastModified;
            sceneEntity.Timestamp = concurrencyTimestamp;
        }

        /// <summary>
        /// Reads the schema version that the migrations store in _Info under VERSION_KEY.
        /// </summary>
        public async Task<Version> GetVersionInfo()
        {
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();
            dbCommand.Transaction = tx;
            var versionValue = await GetInfoWithKey(dbCommand, VERSION_KEY);
            // A missing key gives a null scalar, and a blank value is treated the same way. Both
            // return new Version(), which is 0.0; otherwise the stored text, such as "1.0", is
            // parsed.
            return string.IsNullOrWhiteSpace(versionValue) ? new Version() : Version.Parse(versionValue);
        }

        /// <summary>
        /// Reads every Projects row, in no set order, through the caller's command and transaction.
        /// SELECT_COMMAND_TEXT lists columns in the order that CreateFromDataReader consumes them.
        /// </summary>
        private async Task<List<ProjectEntity>> LoadProjects(SqliteCommand dbCommand)
        {
            var result = new List<ProjectEntity>();
            // The command is shared, so parameters left from an earlier query are cleared before
            // the new text is set.
            dbCommand.Parameters.Clear();
            dbCommand.CommandText = ProjectEntity.SELECT_COMMAND_TEXT;

            // The reader is disposed when this method returns, which frees the command for the
            // next query in LoadData.
            await using var dbReader = await dbCommand.ExecuteReaderAsync();
            while (await dbReader.ReadAsync())
            {
                result.Add(ProjectEntity.CreateFromDataReader(dbReader));
            }

            return result;
        }
        
        /// <summary>
        /// Same pattern as LoadProjects, applied to the Scenes table and SceneEntity.
        /// </summary>
        private async Task<List<SceneEntity>> LoadScenes(SqliteCommand dbCommand)
        {
            var result = new List<SceneEntity>();
            dbCommand.Parameters.Clear();
            dbCommand.CommandText = SceneEntity.SELECT_COMMAND_TEXT;

            await using var dbReader = await dbCommand.ExecuteReaderAsync();
            while (await dbReader.ReadAsync())
            {
                result.Add(SceneEntity.CreateFromDataReader(dbReader));
            }

            return result;
        }

        /// <summary>
        /// Turns SQL NULL into a C# null. Calling GetString on a NULL column would throw instead.
        /// </summary>
        private static string GetSafeString(IDataRecord @this, int ordinal)
        {
            return @this.IsDBNull(ordinal) ? null : @this.GetString(ordinal);
        }

        /// <summary>
        /// Appends one row to _MigrationsHistory, using the caller's command and therefore the
        /// caller's transaction.
        /// </summary>
        private async Task InsertMigrationLog(SqliteCommand dbCommand, Type type, string comments)
        {
            dbCommand.CommandText =
                @"INSERT INTO [_MigrationsHistory]
                                      ([Type], [Comments], [CreatedUtc])
                                      VALUES(@type, @comments, @timestamp);";
            dbCommand.Parameters.Clear();
            // Type.ToString gives the full type name. For a nested class, that name joins the
            // outer and inner names with '+'.
            dbCommand.Parameters.AddWithValue("@type", type.ToString());
            dbCommand.Parameters.AddWithValue("@comments", comments ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.Ticks);

            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Upserts one key in _Info, again through the caller's command and transaction.
        /// </summary>
        private async Task AddOrUpdateInfoWithKey(SqliteCommand dbCommand, string key, string value)
        {
            // Relies on the UNIQUE constraint on [Key]. A new key gets the same ticks in
            // CreatedUtc and UpdatedUtc. An existing key keeps its CreatedUtc, and only Value and
            // UpdatedUtc change.
            dbCommand.CommandText = @"INSERT INTO [_Info]
                                     ([Key], [Value], [CreatedUtc], [UpdatedUtc])
                                     VALUES(@key, @value, @timestamp, @timestamp)
                                     ON CONFLICT ([Key]) DO UPDATE SET
                                     [Value] = @value, [UpdatedUtc] = @timestamp;";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.AddWithValue("@key", key);
            dbCommand.Parameters.AddWithValue("@value", value ?? (object)DBNull.Value);
            dbCommand.Parameters.AddWithValue("@timestamp", DateTime.UtcNow.Ticks);

            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Creates all four tables in one transaction, so a failure leaves none of them
        /// half-created. Every statement uses IF NOT EXISTS, so a later run against an existing
        /// database changes nothing.
        /// </summary>
        private async Task CreateTablesIfNotExists()
        {
            await using var dbConnection = new SqliteConnection(_connectionString);
            await dbConnection.OpenAsync();
            await using var tx = dbConnection.BeginTransaction();
            await using var dbCommand = dbConnection.CreateCommand();

            dbCommand.Transaction = tx;
            dbCommand.CommandType = CommandType.Text;

            // The _Info and _MigrationsHistory tables come first, since the migration step reads
            // and writes them right after this method.
            await CreateDbInfoTableIfNotExists(dbCommand);
            await CreateDbMigrationsHistoryTableIfNotExists(dbCommand);
            await CreateProjectsTableIfNotExists(dbCommand);
            await CreateScenesTableIfNotExists(dbCommand);

            // Without this commit, the disposed transaction would roll back the CREATE statements.
            tx.Commit();
        }

        /// <summary>
        /// The project schema. The UNIQUE pair stops one team from storing the same ProjectId
        /// twice, and Id is the rowid that entities carry.
        /// </summary>
        private Task CreateProjectsTableIfNotExists(SqliteCommand dbCommand)
        {
            // Ticks and time values are INTEGER columns. is_deleted is declared BOOLEAN and holds
            // the 0/1 value written from a bool.
            dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [Projects] (
                  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                  [Timestamp] INTEGER NOT NULL,
                  [TeamId] TEXT NOT NULL,
                  [ProjectId] TEXT NOT NULL,
                  [name] TEXT NOT NULL,
                  [created_at] INTEGER NOT NULL,
                  [created_by] TEXT NOT NULL,
                  [is_deleted] BOOLEAN NOT NULL,
                  [operation] TEXT,
                  [thumbnail_last_modified] INTEGER,
                  [last_modified] INTEGER,
                  [localSyncTimestamp] INTEGER,
                  UNIQUE([TeamId], [ProjectId]));";
            return dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// The scene schema. A scene is unique per team, project and scene id, and its three source
        /// columns are the only nullable id columns.
        /// </summary>
        private Task CreateScenesTableIfNotExists(SqliteCommand dbCommand)
        {
            // Column order here need not match SceneEntity.SELECT_COMMAND_TEXT, since that query
            // names its columns explicitly.
            dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [Scenes] (
                  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                  [Timestamp] INTEGER NOT NULL,
                  [TeamId] TEXT NOT NULL,
                  [ProjectId] TEXT NOT NULL,
                  [SceneId] TEXT NOT NULL,
                  [SourceTeamId] TEXT,
                  [SourceProjectId] TEXT,
                  [SourceSceneId] TEXT,
                  [name] TEXT NOT NULL,
                  [created_at] INTEGER NOT NULL,
                  [created_by] TEXT NOT NULL,
                  [is_deleted] BOOLEAN NOT NULL,
                  [operation] TEXT,
                  [thumbnail_last_modified] INTEGER,
                  [last_modified] INTEGER,
                  [localSyncTimestamp] INTEGER,
                  UNIQUE([TeamId], [ProjectId], [SceneId]));";
            return dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Key/value table. It holds the schema version under VERSION_KEY, written by the upsert in
        /// AddOrUpdateInfoWithKey.
        /// </summary>
        private async Task CreateDbInfoTableIfNotExists(SqliteCommand dbCommand)
        {
            dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [_Info] (
                  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                  [Key] TEXT UNIQUE,
                  [Value] TEXT,
                  [CreatedUtc] INTEGER,
                  [UpdatedUtc] INTEGER);";
            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Append-only log, with one row per migration that has run.
        /// </summary>
        private async Task CreateDbMigrationsHistoryTableIfNotExists(SqliteCommand dbCommand)
        {
            dbCommand.CommandText = @"CREATE TABLE IF NOT EXISTS [_MigrationsHistory] (
                 [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                 [Type] TEXT,
                 [Comments] TEXT,
                 [CreatedUtc] INTEGER);";
            await dbCommand.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Finds the stored schema version and runs, in ascending order, every migration newer than
        /// it.
        /// </summary>
        private async Task MigrateIfApplicable()
        {
            // A fresh database has no version row, so 0.0 stands for the starting point, and every
            // migration counts as newer.
            var dbVersion = new Version(0, 0);

            //fetch current version from db
            {
                // The read happens on a connection of its own and without a transaction. That
                // connection is disposed at the end of this block, before any migration opens its
                // own.
                await using var dbConnection = new SqliteConnection(_connectionString);
                await dbConnection.OpenAsync();
                await using var dbCommand = dbConnection.CreateCommand();
                var versionValue = await GetInfoWithKey(dbCommand, VERSION_KEY);
                if (!string.IsNullOrWhiteSpace(versionValue))
                    dbVersion = Version.Parse(versionValue);
            }

            // Example: a stored version of 0.0 selects Version_1_0. A stored 1.0 selects nothing,
            // since the comparison is strictly greater. Sorting makes the order in s_migrations
            // irrelevant.
            var migrations = s_migrations.Where(migration => migration.Version > dbVersion).OrderBy(x => x.Version).ToArray();

            // Each migration runs its three steps in sequence. An exception stops the loop, so
            // later migrations do not run.
            foreach(var migration in migrations)
            {
                await migration.BeforeMigration(this);
                await migration.Migrate(this);
                await migration.AfterMigration(this);
            }
        }

        /// <summary>
        /// Returns the Value stored for a key, or null when no row matches, because ExecuteScalar
        /// then yields null and the cast leaves it null.
        /// </summary>
        private async Task<string> GetInfoWithKey(SqliteCommand dbCommand, string key)
        {
            dbCommand.CommandType = CommandType.Text;
            dbCommand.CommandText = @"SELECT [Value] FROM [_Info] WHERE [Key] = @key";
            dbCommand.Parameters.Clear();
            dbCommand.Parameters.AddWithValue("@key", key);
            // The command's transaction, if any, is whatever the caller set. GetVersionInfo sets
            // one; MigrateIfApplicable does not.
            return (string)await dbCommand.ExecuteScalarAsync();
        }

        /// <summary>
        /// Contract for one schema step: Migrate does the database work, and the hooks around it
        /// run outside its transaction.
        /// </summary>
        private interface IMigration
        {
            Version Version { get; }
            Task BeforeMigration(SQLiteDashboardPersistence dataContext);
            Task Migrate(SQLiteDashboardPersistence dataContext);
            Task AfterMigration(SQLiteDashboardPersistence dataContext);
        }

        /// <summary>
        /// Base for migrations. It wraps OnMigrate in one transaction together with the history row
        /// and the version update.
        /// </summary>
        private abstract class Migration : IMigration
        {
            public abstract Version Version { get; }

            public virtual Task BeforeMigration(SQLiteDashboardPersistence dataContext) => Task.CompletedTask;

            /// <summary>
            /// Opens a new connection and transaction for this migration. The data changes, the log
            /// entry and the version bump all commit together, or none of them do.
            /// </summary>
            public async Task Migrate(SQLiteDashboardPersistence dataContext)
            {
                await using var dbConnection = new SqliteConnection(dataContext._connectionString);
                await dbConnection.OpenAsync();
                await using var dbTransaction = dbConnection.BeginTransaction();
                await using var dbCommand = dbConnection.CreateCommand();

                dbCommand.Transaction = dbTransaction;
                // The subclass gets the connection and transaction rather than this command, so it
                // can create and prepare its own commands, which must enlist in the same
                // transaction.
                await OnMigrate(dataContext, dbConnection, dbTransaction);
                // The log and version writes run only after OnMigrate returns. If OnMigrate
                // throws, neither is recorded, and the next Create tries this migration again.
                await dataContext.InsertMigrationLog(dbCommand, GetType(), Info);
                await dataContext.AddOrUpdateInfoWithKey(dbCommand, VERSION_KEY, Version.ToString());
                // After this commit, the stored version equals this migration's Version, so
                // MigrateIfApplicable will skip it from now on.
                dbTransaction.Commit();
            }

            /// <summary>
            /// The second parameter is a SqliteConnection despite its name; implementations create
            /// commands on it and attach the transaction passed alongside.
            /// </summary>
            protected abstract Task OnMigrate(SQLiteDashboardPersistence dataContext, SqliteConnection dbCommand,
                SqliteTransaction dbTransaction);

            /// <summary>
            /// Optional text for the Comments column of the history row; null is stored as SQL
            /// NULL.
            /// </summary>
            public virtual string Info => null;

            public virtual Task AfterMigration(SQLiteDashboardPersistence dataContext) => Task.CompletedTask;
        }

        /// <summary>
        /// First schema version. It imports any DashboardData.json found in the team folder into
        /// the new tables.
        /// </summary>
        private sealed class Version_1_0 : Migration
        {
            public override Version Version { get; } = new Version(1, 0);

            /// <summary>
            /// Missing JSON means there is nothing to import. The migration still completes, and
            /// base Migrate then records version 1.0.
            /// </summary>
            protected override async Task OnMigrate(SQLiteDashboardPersistence dataContext, SqliteConnection dbConnection, SqliteTransaction dbTransaction)
            {
                var dataFilePath = IOHelper.SanitizePath(Path.Combine(dataContext._dataPath, dataContext._teamId.Value, "DashboardData.json"));
                // The return leaves the transaction open and empty. The caller's log and version
                // writes still run and commit.
                if (!File.Exists(dataFilePath))
                    return;

                var dataSerializer = new JsonDataSerializer(Newtonsoft.Json.Formatting.Indented, false);
                var dataBytes = await IOHelper.ReadFileBytesAsync(dataFilePath);
                var dashboardData = dataSerializer.Deserialize<DashboardData>(dataBytes);

                // Every imported row receives the same ticks value as its initial concurrency
                // token.
                var concurrencyTimestamp = DateTime.UtcNow.Ticks;
                
                // Projects are inserted before scenes, inside the migration transaction. A
                // duplicate id in the JSON breaks a UNIQUE constraint and rolls back the whole
                // import.
                await AddProjects(dbConnection, dbTransaction, dashboardData.projects, concurrencyTimestamp);
                await AddScenes(dbConnection, dbTransaction, dashboardData.projectScenesSerialized, concurrencyTimestamp);
            }

            /// <summary>
            /// Runs only after Migrate has committed, so the JSON file is removed only once its
            /// rows are stored. If the import fails, the file stays for the next attempt.
            /// </summary>
            public override Task AfterMigration(SQLiteDashboardPersistence dataContext)
            {
                var dataFilePath = IOHelper.SanitizePath(Path.Combine(dataContext._dataPath, dataContext._teamId.Value, "DashboardData.json"));
                // If deleting fails here, the version has already been recorded as 1.0, so the
                // leftover file is not imported again.
                if (File.Exists(dataFilePath))
                    File.Delete(dataFilePath);

                return base.AfterMigration(dataContext);
            }

            /// <summary>
            /// Inserts projects with one prepared command. Parameters are declared once with their
            /// types, then given new values for each row.
            /// </summary>
            private static async Task AddProjects(SqliteConnection dbConnection, SqliteTransaction dbTransaction,
                List<RmpProject> projects, long timestamp)
            {
                await using var dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = dbTransaction;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.CommandText = @"INSERT INTO [Projects]
                                          ([Timestamp], [TeamId], [ProjectId], [name], [created_at], [created_by], [is_deleted], [operation], [thumbnail_last_modified], [last_modified], [localSyncTimestamp])
                                          VALUES (@timestamp, @teamId, @projectId, @name, @createdAt, @createdBy, @isDeleted, @operation, @thumbnailLastModified, @lastModified, @localSyncTimestamp)";
                // Declaring every parameter before Prepare lets the statement be compiled once and
                // reused for every project.
                dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
                dbCommand.Parameters.Add("@teamId", SqliteType.Text);
                dbCommand.Parameters.Add("@projectId", SqliteType.Text);
                dbCommand.Parameters.Add("@name", SqliteType.Text);
                dbCommand.Parameters.Add("@createdAt", SqliteType.Integer);
                dbCommand.Parameters.Add("@createdBy", SqliteType.Text);
                dbCommand.Parameters.Add("@isDeleted", SqliteType.Integer);
                dbCommand.Parameters.Add("@operation", SqliteType.Text);
                dbCommand.Parameters.Add("@thumbnailLastModified", SqliteType.Integer);
                dbCommand.Parameters.Add("@lastModified", SqliteType.Integer);
                dbCommand.Parameters.Add("@localSyncTimestamp", SqliteType.Integer);
                // Prepare requires the command text and parameters to be set, which they are by
                // this point.
                dbCommand.Prepare();

                // Every parameter is reassigned on every pass, so no value carries over from the
                // previous project. An empty list inserts nothing.
                foreach (var project in projects)
                {
                    dbCommand.Parameters["@timestamp"].Value = timestamp;
                    dbCommand.Parameters["@teamId"].Value = project.team_id.Value;
                    dbCommand.Parameters["@projectId"].Value = project.project_id.Value;
                    dbCommand.Parameters["@name"].Value = project.name;
                    dbCommand.Parameters["@createdAt"].Value = project.created_at;
                    dbCommand.Parameters["@createdBy"].Value = project.created_by.Value;
                    dbCommand.Parameters["@isDeleted"].Value = project.is_deleted;
                    dbCommand.Parameters["@operation"].Value = project.operation ?? (object)DBNull.Value;
                    dbCommand.Parameters["@thumbnailLastModified"].Value = project.thumbnail_last_modified;
                    dbCommand.Parameters["@lastModified"].Value = project.last_modified;
                    dbCommand.Parameters["@localSyncTimestamp"].Value = project.localSyncTimestamp;
                    await dbCommand.ExecuteNonQueryAsync();
                }
            }

            /// <summary>
            /// Scene version of AddProjects. It adds the three optional source ids, which may be
            /// null.
            /// </summary>
            private static async Task AddScenes(SqliteConnection dbConnection, SqliteTransaction dbTransaction,
                List<RmpScene> scenes, long timestamp)
            {
                await using var dbCommand = dbConnection.CreateCommand();
                dbCommand.Transaction = dbTransaction;
                dbCommand.CommandType = CommandType.Text;
                dbCommand.CommandText = @"INSERT INTO [Scenes]
                                          ([Timestamp],
                                           [TeamId], [ProjectId], [SceneId], [SourceTeamId], [SourceProjectId], [SourceSceneId],
                                           [name], [created_at], [created_by], [is_deleted], [operation],
                                           [thumbnail_last_modified], [last_modified], [localSyncTimestamp])
                                          VALUES (@timestamp,
                                          @teamId, @projectId, @sceneId, @sourceTeamId, @sourceProjectId, @sourceSceneId,
                                          @name, @createdAt, @createdBy, @isDeleted, @operation,
                                          @thumbnailLastModified, @lastModified, @localSyncTimestamp)";
                dbCommand.Parameters.Add("@timestamp", SqliteType.Integer);
                dbCommand.Parameters.Add("@teamId", SqliteType.Text);
                dbCommand.Parameters.Add("@projectId", SqliteType.Text);
                dbCommand.Parameters.Add("@sceneId", SqliteType.Text);
                dbCommand.Parameters.Add("@sourceTeamId", SqliteType.Text);
                dbCommand.Parameters.Add("@sourceProjectId", SqliteType.Text);
                dbCommand.Parameters.Add("@sourceSceneId", SqliteType.Text);
                dbCommand.Parameters.Add("@name", SqliteType.Text);
                dbCommand.Parameters.Add("@createdAt", SqliteType.Integer);
                dbCommand.Parameters.Add("@createdBy", SqliteType.Text);
                dbCommand.Parameters.Add("@isDeleted", SqliteType.Integer);
                dbCommand.Parameters.Add("@operation", SqliteType.Text);
                dbCommand.Parameters.Add("@thumbnailLastModified", SqliteType.Integer);
                dbCommand.Parameters.Add("@lastModified", SqliteType.Integer);
                dbCommand.Parameters.Add("@localSyncTimestamp", SqliteType.Integer);
                dbCommand.Prepare();

                foreach (var scene in scenes)
                {
                    dbCommand.Parameters["@timestamp"].Value = timestamp;
                    dbCommand.Parameters["@teamId"].Value = scene.team_id.Value;
                    dbCommand.Parameters["@projectId"].Value = scene.project_id.Value;
                    dbCommand.Parameters["@sceneId"].Value = scene.scene_id.Value;
                    dbCommand.Parameters["@name"].Value = scene.name;
                    dbCommand.Parameters["@createdAt"].Value = scene.created_at;
                    dbCommand.Parameters["@createdBy"].Value = scene.created_by.Value;
                    dbCommand.Parameters["@isDeleted"].Value = scene.is_deleted;
                    dbCommand.Parameters["@thumbnailLastModified"].Value = scene.thumbnail_last_modified;
                    dbCommand.Parameters["@lastModified"].Value = scene.last_modified;
                    dbCommand.Parameters["@localSyncTimestamp"].Value = scene.localSyncTimestamp;
                    // The optional source ids and operation go through the chained SafeSetValue
                    // calls, while every non-optional value above is assigned directly.
                    dbCommand.Parameters.SafeSetValue("@sourceTeamId", scene.source_team_id?.Value)
                        .SafeSetValue("@sourceProjectId", scene.source_project_id?.Value)
                        .SafeSetValue("@sourceSceneId", scene.source_scene_id?.Value)
                        .SafeSetValue("@operation", scene.operation);


                    await dbCommand.ExecuteNonQueryAsync();
                }
            }
        }

        /// <summary>
        /// An RmpProject that also carries its database row Id and its Timestamp concurrency token;
        /// the update and delete methods require this type.
        /// </summary>
        public sealed class ProjectEntity : RmpProject
        {
            public const string CREATE_TABLE_COMMAND_TEXT = @"CREATE TABLE IF NOT EXISTS [Projects] (
                  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                  [Timestamp] INTEGER NOT NULL,
                  [TeamId] TEXT NOT NULL,
                  [ProjectId] TEXT NOT NULL,
                  [name] TEXT NOT NULL,
                  [created_at] INTEGER NOT NULL,
                  [created_by] TEXT NOT NULL,
                  [is_deleted] BOOLEAN NOT NULL,
                  [operation] TEXT,
                  [thumbnail_last_modified] INTEGER,
                  [last_modified] INTEGER,
                  [localSyncTimestamp] INTEGER,
                  UNIQUE([TeamId], [ProjectId]));";

            /// <summary>
            /// Column order is the contract with CreateFromDataReader, which reads by position.
            /// Adding or moving a column here means changing the reader too.
            /// </summary>
            public const string SELECT_COMMAND_TEXT = @"SELECT [Id], [Timestamp], [TeamId], [ProjectId], [name], [created_at], [created_by], [is_deleted], [operation], [thumbnail_last_modified], [last_modified], [localSyncTimestamp]
                  FROM [Projects]";

            /// <summary>
            /// The Projects rowid. It is fixed at construction and used by every WHERE clause.
            /// </summary>
            public long Id { get; }
            /// <summary>
            /// The token last seen in the database. The update methods compare against it, then
            /// replace it after a successful commit.
            /// </summary>
            public long Timestamp { get; set; }

            /// <summary>
            /// Copies each project field onto a new entity, then attaches the Id and Timestamp
            /// produced by CreateProject.
            /// </summary>
            public static ProjectEntity FromRmpProject(long id, long timestamp, RmpProject rmpProject)
            {
                var result = new ProjectEntity(id, timestamp)
                {
                    team_id = rmpProject.team_id,
                    project_id = rmpProject.project_id,
                    name = rmpProject.name,
                    created_at = rmpProject.created_at,
                    created_by = rmpProject.created_by,
                    is_deleted = rmpProject.is_deleted,
                    operation = rmpProject.operation,
                    thumbnail_last_modified = rmpProject.thumbnail_last_modified,
                    last_modified = rmpProject.last_modified,
                    localSyncTimestamp = rmpProject.localSyncTimestamp
                };
                return result;
            }
            
            public ProjectEntity(long id, long timestamp)
            {
                Id = id;
                Timestamp = timestamp;
            }

            /// <summary>
            /// Reads one row in SELECT_COMMAND_TEXT column order, advancing an ordinal counter from
            /// 0 (Id) to 11 (localSyncTimestamp).
            /// </summary>
            public static ProjectEntity CreateFromDataReader(SqliteDataReader dbReader)
            {
                // The post-increment hands out 0, 1, 2 and so on in source order, so each read
                // below takes the next column.
                var ordinal = 0;
                var id = dbReader.GetInt64(ordinal++);
                var timestamp = dbReader.GetInt64(ordinal++);

                var entity = new ProjectEntity(id, timestamp)
                {
                    team_id = TeamId.FromString(dbReader.GetString(ordinal++)),
                    project_id = ProjectId.FromString(dbReader.GetString(ordinal++)),
                    name = dbReader.GetString(ordinal++),
                    created_at = dbReader.GetInt64(ordinal++),
                    created_by = UserId.FromString(dbReader.GetString(ordinal++))
                };
                // Ordinals 7 and 8 hold is_deleted and operation; operation may be NULL, and
                // GetSafeString turns that into null.
                entity.SetDeleted(dbReader.GetBoolean(ordinal++));
                entity.operation = GetSafeString(dbReader, ordinal++);
                entity.thumbnail_last_modified = dbReader.GetInt64(ordinal++);
                entity.last_modified = dbReader.GetInt64(ordinal++);
                entity.localSyncTimestamp = dbReader.GetInt64(ordinal++);
                return entity;
            }
        }

        /// <summary>
        /// An RmpScene that also carries its row Id and Timestamp, required by the scene update and
        /// delete methods.
        /// </summary>
        public sealed class SceneEntity : RmpScene
        {
            public const string CREATE_TABLE_COMMAND_TEXT = @"CREATE TABLE IF NOT EXISTS [Scenes] (
                  [Id] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL UNIQUE,
                  [Timestamp] INTEGER NOT NULL,
                  [TeamId] TEXT NOT NULL,
                  [ProjectId] TEXT NOT NULL,
                  [SceneId] TEXT NOT NULL,
                  [SourceTeamId] TEXT,
                  [SourceProjectId] TEXT,
                  [SourceSceneId] TEXT,
                  [name] TEXT NOT NULL,
                  [created_at] INTEGER NOT NULL,
                  [created_by] TEXT NOT NULL,
                  [is_deleted] BOOLEAN NOT NULL,
                  [operation] TEXT,
                  [thumbnail_last_modified] INTEGER,
                  [last_modified] INTEGER,
                  [localSyncTimestamp] INTEGER,
                  UNIQUE([TeamId], [ProjectId], [SceneId]));";

            /// <summary>
            /// Sixteen columns in the order SceneEntity.CreateFromDataReader reads them: Id and
            /// Timestamp first, then ids, name, flags and times.
            /// </summary>
            public const string SELECT_COMMAND_TEXT = @"SELECT [Id], [Timestamp],
                  [TeamId], [ProjectId], [SceneId], [SourceTeamId], [SourceProjectId], [SourceSceneId],
                  [name], [created_at], [created_by], [is_deleted], [operation],
                  [thumbnail_last_modified], [last_modified], [localSyncTimestamp]
                  FROM [Scenes]";

            /// <summary>
            /// Builds an entity from one Scenes row, reading columns by position from 0 to 15.
            /// </summary>
            public static SceneEntity CreateFromDataReader(SqliteDataReader dbReader)
            {
                var ordinal = 0;
                // C# evaluates constructor arguments left to right, so the first GetInt64 reads Id
                // at 0 and the second reads Timestamp at 1. Ordinals 5 to 7 are the nullable
                // source ids, each giving null when the column is NULL.
                var entity = new SceneEntity(dbReader.GetInt64(ordinal++), dbReader.GetInt64(ordinal++))
                {
                    team_id = TeamId.FromString(dbReader.GetString(ordinal++)),
                    project_id = ProjectId.FromString(dbReader.GetString(ordinal++)),
                    scene_id = SceneId.FromString(dbReader.GetString(ordinal++)),
                    source_team_id = GetSafeString(dbReader, ordinal++) is string sourceTeamId ? TeamId.FromString(sourceTeamId) : (TeamId?)null,
                    source_project_id = GetSafeString(dbReader, ordinal++) is string sourceProjectId ? ProjectId.FromString(sourceProjectId) : (ProjectId?)null,
                    source_scene_id = GetSafeString(dbReader, ordinal++) is string sourceSceneId ? SceneId.FromString(sourceSceneId) : (SceneId?)null,
                    name = dbReader.GetString(ordinal++),
                    created_at = dbReader.GetInt64(ordinal++),
                    created_by = UserId.FromString(dbReader.GetString(ordinal++))
                };
                entity.SetDeleted(dbReader.GetBoolean(ordinal++));
                entity.operation = GetSafeString(dbReader, ordinal++);
                entity.thumbnail_last_modified = dbReader.GetInt64(ordinal++);
                entity.last_modified = dbReader.GetInt64(ordinal++);
                entity.localSyncTimestamp = dbReader.GetInt64(ordinal++);

                return entity;
            }

            public long Id { get; }
            public long Timestamp { get; set; }

            /// <summary>
            /// Copies every scene field, the source ids included, onto a new entity with the Id and
            /// Timestamp produced by CreateScene.
            /// </summary>
            public static SceneEntity FromRmpScene(long id, long timestamp, RmpScene rmpScene)
            {
                var result = new SceneEntity(id, timestamp)
                {
                    team_id = rmpScene.team_id,
                    project_id = rmpScene.project_id,
                    scene_id = rmpScene.scene_id,
                    source_team_id = rmpScene.source_team_id,
                    source_project_id = rmpScene.source_project_id,
                    source_scene_id = rmpScene.source_scene_id,
                    name = rmpScene.name,
                    created_at = rmpScene.created_at,
                    created_by = rmpScene.created_by,
                    is_deleted = rmpScene.is_deleted,
                    operation = rmpScene.operation,
                    thumbnail_last_modified = rmpScene.thumbnail_last_modified,
                    last_modified = rmpScene.last_modified,
                    localSyncTimestamp = rmpScene.localSyncTimestamp
                };


                return result;
            }

            /// <summary>
            /// Sets only the row identity and the token; every other field is filled by the
            /// caller's object initializer.
            /// </summary>
            public SceneEntity(long id, long timestamp)
            {
                Id = id;
                Timestamp = timestamp;
            }
        }

        /// <summary>
        /// The root folder under which the team folder, the database and the thumbnails live.
        /// </summary>
        private readonly string _dataPath;
        /// <summary>
        /// The team this instance was created for. The rename and mark methods check against it,
        /// and migrations use it to build file paths.
        /// </summary>
        private readonly TeamId _teamId;
        /// <summary>
        /// Built once in the constructor and used by every connection this class opens, migrations
        /// included.
        /// </summary>
        private readonly string _connectionString;
        /// <summary>
        /// The _Info key under which the schema version is stored as text, such as "1.0".
        /// </summary>
        const string VERSION_KEY = "VERSION";
        
        /// <summary>
        /// All known migrations. A new one needs a higher Version than any listed;
        /// MigrateIfApplicable sorts them, so position in the list does not matter.
        /// </summary>
        private static readonly List<IMigration> s_migrations = new List<IMigration>
        {
            new Version_1_0()
        };
    }
}
