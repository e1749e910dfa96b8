// Part of the backend server stand-in (stubs/BackendServer): the team, RMP, public and
// motion-library operations the clients send, over collections held in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace BackendServer
{
    public partial class Server
    {
        private const string BasicPlan = "BasicCreator";
        private const int BasicPlanDeviceLimit = 1;

        private readonly Dictionary<string, List<JObject>> _data = new Dictionary<string, List<JObject>>();
        private readonly Dictionary<string, Func<Call, JToken>> _operations = new Dictionary<string, Func<Call, JToken>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A collection by name, made empty on first use.
        /// </summary>
        public List<JObject> Col(string name)
        {
            lock (_data)
            {
                if (!_data.TryGetValue(name, out var list)) _data[name] = list = new List<JObject>();
                return list;
            }
        }

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        private static bool Same(JToken a, JToken b) => a != null && b != null && a.Type != JTokenType.Null && (string)a == (string)b;

        private IEnumerable<JObject> Where(string col, JObject filter, params string[] keys) =>
            Col(col).Where(o => keys.All(k => filter[k] == null || filter[k].Type == JTokenType.Null || Same(o[k], filter[k])));

        private JObject Find(string col, string key, JToken value) => Col(col).FirstOrDefault(o => Same(o[key], value));

        /// <summary>
        /// Creates, updates or deletes one record keyed by key, merging the input's fields into it.
        /// A missing record on update or delete is an error with the given code; delete keeps the
        /// record with is_deleted set, as the clients sync deletions.
        /// </summary>
        private JObject Write(Call call, string col, string key, JObject input, string operation, string notFoundCode, params (string field, string[] args)[] publish)
        {
            var record = input[key] != null && input[key].Type != JTokenType.Null ? Find(col, key, input[key]) : null;
            if (record == null)
            {
                if (operation != "CREATE") throw new GraphQLException($"{notFoundCode} {col} {input[key]} not found");
                record = new JObject { [key] = input[key] != null && input[key].Type != JTokenType.Null ? input[key] : Guid.NewGuid().ToString() };
                record["created_by"] = call.UserId;
                record["created_at"] = Now();
                Col(col).Add(record);
            }
            foreach (var p in input.Properties().Where(p => p.Name != key && p.Name != "event_properties" && p.Value.Type != JTokenType.Null))
                record[p.Name] = p.Value.DeepClone();
            if (IsZero(record["created_at"])) record["created_at"] = Now();
            if (IsZero(input["last_modified"])) record["last_modified"] = Now();
            record["operation"] = operation;
            record["is_deleted"] = operation == "DELETE" || (record["is_deleted"]?.Value<bool>() ?? false);
            foreach (var (field, _) in publish)
                Publish(field, record);
            return record;
        }

        private static bool IsZero(JToken value) => value == null || value.Type == JTokenType.Null || (value.Type == JTokenType.Integer && (long)value == 0);

        private string Url(string path) => BaseUrl + path;

        private void RegisterOperations()
        {
            RegisterTeamOperations();
            RegisterRmpOperations();
            RegisterMotionLibraryOperations();
        }

        #region Team API

        private void RegisterTeamOperations()
        {
            var projectEvents = ("onProjectEvent", new string[0]);
            var sceneEvents = ("onSceneEvent", new string[0]);
            var assetEvents = new[] { ("onAssetEvent", new string[0]), ("onSceneAssetEvent", new string[0]) };

            _operations["listProjects"] = c => new JArray(Where("projects", c.Args, "team_id").Select(p =>
            {
                var withScenes = (JObject)p.DeepClone();
                withScenes["scenes"] = new JArray(Col("scenes").Where(s => Same(s["project_id"], p["project_id"])));
                return withScenes;
            }));
            _operations["listScenes"] = c => new JArray(Where("scenes", c.Args, "team_id", "project_id"));
            _operations["listSampleScenes"] = c => new JArray(Col("sample_scenes"));
            _operations["listAssets"] = c => new JArray(Where("assets", c.Args, "project_id", "scene_id"));
            _operations["listTeamAssets"] = c => new JArray(Where("assets", c.Args, "team_id").Where(a => a["scene_id"] == null || a["scene_id"].Type == JTokenType.Null));
            _operations["listAssetGroups"] = c => new JArray(Where("asset_groups", c.Args, "project_id", "scene_id").Select(WithAssets));
            _operations["listPromoTiles"] = c => new JArray(Col("promo_tiles"));
            _operations["listTeamPresets"] = c => new JArray(Where("presets", c.Args, "team_id", "preset_type"));
            _operations["listSceneTextures"] = c => new JArray(Where("textures", c.Args, "team_id", "scene_id"));
            _operations["listTeamTextures"] = c => new JArray(Where("textures", c.Args, "team_id"));
            _operations["listTeamUsersLastSeen"] = c => new JArray(Where("last_seen", c.Args, "team_id"));
            _operations["getUserAvatar"] = c => Find("avatars", "user_id", c.UserId);
            _operations["getTeamAvatars"] = c => new JArray(Col("avatars").Where(a => TeamOf((string)c.Args["team_id"])?["users"]?.Any(u => Same(u, a["user_id"])) == true));
            _operations["getTeamAvatar"] = c => Find("team_avatars", "team_id", c.Args["team_id"]);
            _operations["getTeamAssetsCount"] = c => new JObject { ["team_id"] = c.Args["team_id"], ["asset_count"] = Where("assets", c.Args, "team_id").Count(a => !(a["is_deleted"]?.Value<bool>() ?? false)) };

            // Upload and download addresses point at this server's own file store.
            _operations["getAssetUrl"] = c => Url($"/files/assets/{c.Input["asset_id"]}");
            _operations["getAssetUrlV2"] = c =>
            {
                var tempId = Guid.NewGuid().ToString();
                var parts = c.Input["multipart"]?["part_count"]?.Value<int>() ?? 0;
                return new JObject
                {
                    ["temp_id"] = tempId,
                    ["temp_asset_url"] = Url($"/files/temp/{tempId}"),
                    ["multipart_key"] = parts > 0 ? $"temp/{tempId}" : null,
                    ["multipart_upload_id"] = parts > 0 ? tempId : null,
                    ["multipart_urls"] = parts > 0 ? new JArray(Enumerable.Range(0, parts).Select(i => Url($"/files/temp/{tempId}/part/{i}"))) : null
                };
            };
            _operations["getTextureUploadUrls"] = c => new JArray((c.Input["texture_ids"] ?? new JArray()).Select(t =>
                new JObject { ["texture_id"] = t, ["url"] = Url($"/files/textures/{c.Input["asset_id"]}/{t}") }));
            _operations["getSignedUploadUrlAssetChanges"] = c => Url($"/files/changes/{c.Input["asset_id"]}/{c.Input["change_id"]}");

            _operations["createProject"] = c => Write(c, "projects", "project_id", c.Input, "CREATE", "300.003", projectEvents);
            _operations["updateProject"] = c => Write(c, "projects", "project_id", c.Input, "UPDATE", "300.003", projectEvents);
            _operations["deleteProject"] = c => Write(c, "projects", "project_id", c.Input, "DELETE", "300.003", projectEvents);
            _operations["createScene"] = c => Write(c, "scenes", "scene_id", c.Input, "CREATE", "300.004", sceneEvents);
            _operations["updateScene"] = c => Write(c, "scenes", "scene_id", c.Input, "UPDATE", "300.004", sceneEvents);
            _operations["deleteScene"] = c => Write(c, "scenes", "scene_id", c.Input, "DELETE", "300.004", sceneEvents);
            _operations["copyScene"] = c => CopyScene(c, Find("scenes", "scene_id", c.Input["scene_id"]) ?? throw new GraphQLException("300.004 scene not found"),
                (string)c.Input["target_team_id"], (string)c.Input["target_project_id"], (string)c.Input["target_scene_name"]);
            _operations["copySampleAssetsToNewScene"] = c =>
            {
                var sample = Find("sample_scenes", "scene_id", c.Input["scene_id"]) ?? throw new GraphQLException("300.004 sample scene not found");
                var project = Find("projects", "project_id", c.Input["project_id"])
                              ?? Col("projects").FirstOrDefault(p => Same(p["team_id"], c.Input["team_id"]) && Same(p["name"], "My sample scenes") && p["is_deleted"]?.Value<bool>() != true)
                              ?? Write(c, "projects", "project_id", new JObject { ["team_id"] = c.Input["team_id"], ["name"] = "My sample scenes" }, "CREATE", "300.003", projectEvents);
                var scene = CopyScene(c, sample, (string)c.Input["team_id"], (string)project["project_id"], (string)sample["name"]);
                return new JObject { ["destination_project"] = project, ["destination_scene"] = scene, ["sample_scene_to_copy"] = sample };
            };

            foreach (var name in new[] { "createAsset", "createTeamAsset", "createAssetV2" })
                _operations[name] = c => CreateAsset(c, c.Input, assetEvents);
            foreach (var name in new[] { "updateAsset", "updateTeamAsset" })
                _operations[name] = c => Write(c, "assets", "asset_id", c.Input, "UPDATE", "300.005", assetEvents);
            foreach (var name in new[] { "deleteAsset", "deleteTeamAsset" })
                _operations[name] = c => Write(c, "assets", "asset_id", c.Input, "DELETE", "300.005", assetEvents);
            foreach (var name in new[] { "createAssetGroup", "createAssetGroupV2" })
                _operations[name] = c =>
                {
                    var input = (JObject)c.Input.DeepClone();
                    var created = (input["assets"] as JArray ?? new JArray()).Select(a => CreateAsset(c, (JObject)a, assetEvents)).ToList();
                    input.Remove("assets");
                    var ids = (input["asset_ids"] as JArray ?? new JArray()).Select(t => (string)t).Concat(created.Select(a => (string)a["asset_id"]));
                    input["asset_ids"] = new JArray(ids.Distinct());
                    return WithAssets(Write(c, "asset_groups", "group_id", input, "CREATE", "300.006"));
                };
            _operations["updateAssetGroup"] = c => WithAssets(Write(c, "asset_groups", "group_id", WithoutAssets(c.Input), "UPDATE", "300.006"));
            _operations["deleteAssetGroup"] = c => WithAssets(Write(c, "asset_groups", "group_id", WithoutAssets(c.Input), "DELETE", "300.006"));

            _operations["createTeamPreset"] = c => Write(c, "presets", "preset_id", c.Input, "CREATE", "300.005");
            _operations["updateTeamPreset"] = c => Write(c, "presets", "preset_id", c.Input, "UPDATE", "300.005");
            _operations["deleteTeamPreset"] = c => Write(c, "presets", "preset_id", new JObject { ["preset_id"] = c.Args["preset_id"], ["team_id"] = c.Args["team_id"] }, "DELETE", "300.005");
            _operations["createTextureV2"] = c => Write(c, "textures", "texture_id", c.Input, "CREATE", "300.005");
            _operations["updateTexture"] = c => Write(c, "textures", "texture_id", c.Input, "UPDATE", "300.005");
            _operations["deleteTexture"] = c => Write(c, "textures", "texture_id", c.Input, "DELETE", "300.005");
            _operations["createTeamUsersLastSeen"] = c =>
            {
                var record = Col("last_seen").FirstOrDefault(l => Same(l["team_id"], c.Input["team_id"]) && Same(l["user_id"], c.Input["user_id"]));
                if (record == null) Col("last_seen").Add(record = new JObject { ["team_id"] = c.Input["team_id"], ["user_id"] = c.Input["user_id"] });
                record["last_seen"] = Now();
                return record;
            };
            _operations["deleteTeamUsersLastSeen"] = c =>
            {
                var record = Col("last_seen").FirstOrDefault(l => Same(l["team_id"], c.Input["team_id"]) && Same(l["user_id"], c.Input["user_id"]));
                if (record != null) Col("last_seen").Remove(record);
                return record;
            };
            _operations["uploadUserAvatar"] = c =>
            {
                _files[$"/files/avatars/{c.UserId}"] = Convert.FromBase64String((string)c.Args["base64_string"]);
                var avatar = Find("avatars", "user_id", c.UserId);
                if (avatar == null) Col("avatars").Add(avatar = new JObject { ["user_id"] = c.UserId });
                avatar["image_url"] = Url($"/files/avatars/{c.UserId}");
                return avatar;
            };
            _operations["uploadSceneOrProjectThumbnail"] = c =>
            {
                var image = Convert.FromBase64String((string)c.Input["base64_string"] ?? "");
                string url = null;
                if (c.Input["is_scene_thumb"]?.Value<bool>() == true)
                {
                    // Scene thumbnails are served as the base64 text sent, which the clients decode.
                    _files[url = $"/cdn-team/thumbnail/scene/{c.Input["scene_id"]}"] = System.Text.Encoding.ASCII.GetBytes((string)c.Input["base64_string"]);
                    var scene = Find("scenes", "scene_id", c.Input["scene_id"]);
                    if (scene != null) scene["thumbnail_last_modified"] = Now();
                }
                if (c.Input["is_project_thumb"]?.Value<bool>() == true)
                {
                    var stamp = Now() / 1000;
                    _files[url = $"/cdn-team/thumbnail/project/{c.Input["project_id"]}/{stamp}.jpg"] = image;
                    var project = Find("projects", "project_id", c.Input["project_id"]);
                    if (project != null) project["thumbnail_last_modified"] = stamp;
                }
                return new JObject { ["project_id"] = c.Input["project_id"], ["scene_id"] = c.Input["scene_id"], ["thumb_url"] = url == null ? null : Url(url) };
            };

            _operations["loadSceneAssetChanges"] = c =>
            {
                var since = c.Input["last_synced_timestamp"]?.Value<long>() ?? 0;
                var changes = Where("asset_changes", c.Input, "scene_id", "asset_id").Where(ch => (long)ch["server_ts"] > since).ToList();
                return new JObject
                {
                    ["scene_id"] = c.Input["scene_id"], ["asset_id"] = c.Input["asset_id"],
                    ["last_server_ts"] = changes.Count > 0 ? changes.Max(ch => (long)ch["server_ts"]) : since,
                    ["change_list"] = new JArray(changes), ["changes_s3_url"] = null
                };
            };
            // The sent changes are stored (an uploaded list is gzip-compressed JSON), and the answer
            // holds the other stored changes of the asset since the caller's last sync: the caller
            // applies each change it is answered, so the ones it just sent are left out.
            _operations["syncSceneAssetChanges"] = c =>
            {
                var list = c.Input["change_list"] as JArray;
                var s3 = (string)c.Input["changes_s3_url"];
                if (list == null && s3 != null && _files.TryGetValue(new Uri(s3).AbsolutePath, out var uploaded))
                    list = JArray.Parse(new System.IO.StreamReader(new System.IO.Compression.GZipStream(new System.IO.MemoryStream(uploaded), System.IO.Compression.CompressionMode.Decompress)).ReadToEnd());
                var serverTs = Now();
                foreach (var ch in list ?? new JArray())
                {
                    var change = (JObject)ch.DeepClone();
                    change["scene_id"] = c.Input["scene_id"];
                    change["asset_id"] = c.Input["asset_id"];
                    change["server_ts"] = serverTs;
                    change["created_by"] = c.UserId;
                    Col("asset_changes").Add(change);
                }
                var since = c.Input["last_synced_timestamp"]?.Value<long>() ?? 0;
                var sent = (list ?? new JArray()).Select(ch => (string)ch["id"]).ToHashSet();
                return new JObject
                {
                    ["scene_id"] = c.Input["scene_id"], ["asset_id"] = c.Input["asset_id"], ["last_server_ts"] = serverTs,
                    ["change_list"] = new JArray(Where("asset_changes", c.Input, "scene_id", "asset_id").Where(ch => (long)ch["server_ts"] > since && !sent.Contains((string)ch["id"]))), ["changes_s3_url"] = null
                };
            };
        }

        /// <summary>
        /// A new asset; an upload made through getAssetUrlV2 (its temp_id, and its multipart parts
        /// in order) becomes the asset's file.
        /// </summary>
        private JObject CreateAsset(Call call, JObject input, (string, string[])[] publish)
        {
            input = (JObject)input.DeepClone();
            if (input["asset_id"] == null || input["asset_id"].Type == JTokenType.Null) input["asset_id"] = Guid.NewGuid().ToString();
            var tempId = (string)input["temp_id"];
            if (tempId != null)
            {
                var parts = input["multipart_parts"] as JArray;
                byte[] file = null;
                if (parts != null && parts.Count > 0)
                    file = Enumerable.Range(0, parts.Count).SelectMany(i => _files.TryGetValue($"/files/temp/{tempId}/part/{i}", out var b) ? b : Array.Empty<byte>()).ToArray();
                else
                    _files.TryGetValue($"/files/temp/{tempId}", out file);
                if (file != null) _files[$"/files/assets/{input["asset_id"]}"] = file;
            }
            foreach (var transient in new[] { "multipart_parts", "multipart_key", "multipart_upload_id", "asset_upload_url" }) input.Remove(transient);
            return Write(call, "assets", "asset_id", input, "CREATE", "300.005", publish);
        }

        private JObject CopyScene(Call call, JObject source, string teamId, string projectId, string name)
        {
            var copy = new JObject
            {
                ["team_id"] = teamId ?? source["team_id"], ["project_id"] = projectId ?? source["project_id"], ["name"] = name ?? source["name"],
                ["source_team_id"] = source["team_id"], ["source_project_id"] = source["project_id"], ["source_scene_id"] = source["scene_id"]
            };
            var scene = Write(call, "scenes", "scene_id", copy, "CREATE", "300.004", ("onSceneEvent", new string[0]));
            foreach (var asset in Col("assets").Where(a => Same(a["scene_id"], source["scene_id"])).ToList())
            {
                var assetCopy = (JObject)asset.DeepClone();
                assetCopy["asset_id"] = Guid.NewGuid().ToString();
                assetCopy["scene_id"] = scene["scene_id"];
                assetCopy["project_id"] = scene["project_id"];
                assetCopy["team_id"] = scene["team_id"];
                if (_files.TryGetValue($"/files/assets/{asset["asset_id"]}", out var file)) _files[$"/files/assets/{assetCopy["asset_id"]}"] = file;
                Col("assets").Add(assetCopy);
            }
            return scene;
        }

        private JObject WithAssets(JObject group)
        {
            var result = (JObject)group.DeepClone();
            result["assets"] = new JArray((group["asset_ids"] ?? new JArray()).Select(id => Find("assets", "asset_id", id)).Where(a => a != null));
            return result;
        }

        private static JObject WithoutAssets(JObject input)
        {
            var copy = (JObject)input.DeepClone();
            copy.Remove("assets");
            return copy;
        }

        #endregion
    }
}
