/*
 * Manages a "Temp" folder under an application path. Downloaded asset bytes are written there as
 * files named after their asset id. The constructor creates the folder, and ClearCache wipes it
 * and creates it again, so later saves always have a directory to write into.
 */
using System;
using System.IO;
using Entities.Abstractions.Helper.IO;
using GarmeDor;
using GarmeDor.models.ValueObjects;

namespace BeldaRel.ObjectPersistence {
    public class TempPersistence {
        private const string TEMP_FOLDER_NAME = "Temp";
        private const string FILE_EXTENSION = ".asset";

        private readonly string _tempPersistencePath;

        public string GetTempPersistencePath() => _tempPersistencePath;

        public TempPersistence(string applicationPersistentPath) {
            // Only null is rejected; an empty string is passed on to Path.Combine unchanged.
            if (applicationPersistentPath == null)
                throw new ArgumentNullException(nameof(applicationPersistentPath));

            _tempPersistencePath = Path.Combine(applicationPersistentPath, TEMP_FOLDER_NAME);
            IOHelper.CreateDirectory(GetTempPersistencePath());
        }

        public string GenerateFilePathForFilename(string filename) {
            // The filename is not checked; under Path.Combine a rooted filename replaces the temp
            // path entirely.
            return Path.Combine(GetTempPersistencePath(), filename);
        }

        public string SaveAssetLocally(byte[] asset, AssetId assetId) {
            // The asset id is turned into text by string concatenation; an id rendering as "a1"
            // gives "<path>/Temp/a1.asset".
            var filePath = GenerateFilePathForFilename(assetId + FILE_EXTENSION);
            IOHelper.WriteAllBytes(filePath, asset);
            return filePath;
        }

        public void ClearCache() {
            // The recursive delete removes every file and subfolder, and the folder is then
            // recreated for later writes.
            IOHelper.DeleteFolder(GetTempPersistencePath(), recursive: true);
            IOHelper.CreateDirectory(GetTempPersistencePath());
        }
    }
}
