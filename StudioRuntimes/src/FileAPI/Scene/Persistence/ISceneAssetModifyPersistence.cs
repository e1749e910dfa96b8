/*
 * Keeps an asset's property changes in a local text file and reads them back. The first line holds
 * a version number. Each later line is one change: id, client timestamp, sync timestamp and base64
 * serializer bytes, separated by '~' and ended with CRLF. Appending writes the header first when
 * the file is missing, loading parses the lines and merges duplicates, and updating a sync
 * timestamp rewrites matching lines in place. AssetModifications pairs one asset record with one
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Entities.Abstractions.Helper;
using Entities.Abstractions.Helper.IO;
using Entities.Connection;
using Entities.Persistence;
using Entities.Persistence.Serializer;
using GarmeDor.models.assets;
using GarmeDor.models.ValueObjects;
using StudioRuntimes.Syncing;
using Serilog;

namespace StudioRuntimes.FileAPI.Scene.Persistence
{
    public class AssetModifications
    {
        public RmpAsset Asset { get; }
        public SceneAssetModification Modification { get; }

        public AssetModifications(RmpAsset asset, SceneAssetModification modification)
        {
            Asset = asset;
            Modification = modification;
        }
    }


    public static class SceneAssetModifyPersistence
    {
        /// <summary>
        /// Every payload this class writes or reads goes through this one serializer instance.
        /// </summary>
        static readonly IDataSerializer sceneAssetSerializer = new MessagePackDataSerializer();
        /// <summary>
        /// Written as the header line; loading rejects only negative versions.
        /// </summary>
        const int FILE_VERSION = 0;
        const string LINE_ENDING = "\r\n";
        /// <summary>
        /// Base64 text has no '~', so the payload always stays in the fourth field; ids must not
        /// contain it.
        /// </summary>
        const char TIMESTAMP_SEPARATOR = '~';

        public static Task<SceneAssetModifications> LoadSceneAssetChanges(string filePath)
        {
            // A missing file gives an empty set of changes, while a read error is logged and gives
            // null, so callers see different results for the two cases.
            if (!IOHelper.FileExists(filePath))
                return Task.FromResult(new SceneAssetModifications());

            string[] lines;
            try
            {
                lines = IOHelper.ReadAllLines(filePath);
            }
            catch (Exception e)
            {
                ILogger logger = Logger.GetLogger().ForContext(typeof(SceneAssetModifyPersistence));
                logger.Error(e, "Failed LoadSceneAssetChanges SceneAssetModifications for file: " + filePath);
                return Task.FromResult(default(SceneAssetModifications));
            }

            // An existing but empty file has no header line and throws.
            if (lines.Length == 0)
                throw new Exception("File header not found. For file: " + filePath);

            var fileVersion = int.Parse(lines[0]);
            if (fileVersion < 0)
                throw new Exception("Needs backwards compatibility implementation. For file: " + filePath);

            // We have already validated the fileVersion header. No more error checking is required.
            var timestampAndProperty =
                new List<(string id, long clientTs, long serverTs, string serializedPropertyString)>();

            // Starts at 1 to skip the header; a line with fewer than four fields throws, and
            // long.Parse throws on a timestamp that is not a number.
            for (var i = 1; i < lines.Length; i++)
            {
                string[] elements = lines[i].Split(TIMESTAMP_SEPARATOR);

                var id = elements[0];
                long clientTs = long.Parse(elements[1]);
                var serverTs = long.Parse(elements[2]);
                timestampAndProperty.Add((id, clientTs, serverTs, elements[3]));
            }

            var sceneAssetModifications = new SceneAssetModifications();
            // Lines with the same client timestamp and payload text count as one change, and the
            // first-written line wins. For example, an entry appended twice with sync timestamps 0
            // and 50 loads once, with 0. Index is always 0 because the file does not store it.
            sceneAssetModifications.assetChanges.AddRange(
                timestampAndProperty.GroupBy(x => new { x.clientTs, x.serializedPropertyString }).Select(g => {
                    (string id, long clientTs, long serverTs, string serializedPropertyString) p = g.First();
                    return new SceneAssetModification(p.id, p.clientTs, 0, p.serverTs, sceneAssetSerializer.Deserialize<SerializedPropertyChange>(Convert.FromBase64String(p.serializedPropertyString)));
                })
            );
            return Task.FromResult(sceneAssetModifications);
        }

        public static Task CreateSceneAssetModificationsFile(string filePath)
        {
            // Writes only the header and only when the file is absent, so calling it again keeps
            // earlier lines.
            if (!IOHelper.FileExists(filePath))
                IOHelper.WriteToFile(filePath, $"{FILE_VERSION}{LINE_ENDING}");

            return Task.CompletedTask;
        }


        public static Task<bool> AppendSceneAssetModifications(
            string filePath, List<SceneAssetModification> sceneAssetModifications
        )
        {
            // Returns false instead of throwing when the header or the lines cannot be written. An
            // empty list still creates the file with its header and appends nothing.
            if (!IOHelper.FileExists(filePath))
            {
                try
                {
                    // Writing header since the file doesn't exist yet
                    IOHelper.WriteToFile(filePath, $"{FILE_VERSION}{LINE_ENDING}");
                }
                catch (Exception e)
                {
                    ILogger logger = Logger.GetLogger().ForContext(typeof(SceneAssetModifyPersistence));
                    logger.Error(e, "Failed reading SceneAssetModification for file: " + filePath + ".");
                    return Task.FromResult(false);
                }
            }

            var stringToWrite = new StringBuilder();
            foreach (SceneAssetModification sceneAssetModification in sceneAssetModifications)
            {
                byte[] data = sceneAssetSerializer.Serialize(sceneAssetModification.propertyChange);
                string base64String = Convert.ToBase64String(data);
                // Field order must match what the loading and timestamp-update methods split on:
                // id, client timestamp, sync timestamp, payload.
                string line = $"{sceneAssetModification.id}" +
                    $"{TIMESTAMP_SEPARATOR}{sceneAssetModification.timestamp}" +
                    $"{TIMESTAMP_SEPARATOR}{sceneAssetModification.syncTimestamp}" +
                    $"{TIMESTAMP_SEPARATOR}{base64String}{LINE_ENDING}";

                stringToWrite.Append(line);
            }

            try
            {
                // All lines go out in one append call.
                IOHelper.AppendToFile(filePath, stringToWrite.ToString());
            }
            catch (Exception e)
            {
                ILogger logger = Logger.GetLogger().ForContext(typeof(SceneAssetModifyPersistence));
                logger.Error(e, "Failed AppendSceneAssetModifications SceneAssetModification for file: " + filePath);
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }

        public static Task ModifySceneAssetChangeSyncTimestamp(string filePath, List<SceneAssetModification> assetModifications, long syncTimestamp)
        {
            // An empty list returns before the file is read.
            if (assetModifications.Count == 0)
                return Task.CompletedTask;

            string[] lines = IOHelper.ReadAllLines(filePath);

            // Starts at 0, so the header line is also matched against the ids.
            for (var i = 0; i < lines.Length; i++)
            {
                string[] elements = lines[i].Split(TIMESTAMP_SEPARATOR);
                var id = elements[0];

                // Must be a Scene Asset Modification that is not required to be synced
                if (assetModifications.Find(x => x.id == id) == null) continue;

                var clientTs = elements[1];
                var serverTs = elements[2];
                var serializedPropertyChange = elements[3];
                // Only the third field changes. The id, client timestamp and payload text stay as
                // they were, so loading still merges these lines as duplicates.
                lines[i] = $"{id}{TIMESTAMP_SEPARATOR}{clientTs}{TIMESTAMP_SEPARATOR}{syncTimestamp}{TIMESTAMP_SEPARATOR}{serializedPropertyChange}";
            }

            // The whole file is rewritten from the updated array.
            IOHelper.WriteAllLines(filePath, lines);
            return Task.CompletedTask;
        }
    }
}
