using System;
using System.Collections.Generic;
using System.IO;
using Entities.Abstractions.Helper.IO;
using EntityMathematics;
using Serilog;

namespace Entities.Persistence.Texture
{
    /// <summary>
    /// Keeps texture files under a TextureLibrary folder, keyed by the MD5 of their content. The
    /// cache maps MD5 to file path and is rebuilt from the folder on construction.
    /// </summary>
    public class LocalTextureLibrary : IDisposable
    {
        private readonly ILogger _logger;
        public string LibraryDirectory { get; }
        private readonly string _textureLibraryRelativeDirectory = "TextureLibrary";
        private readonly Dictionary<string, string> _textureLibraryCache = new();

        /// <summary>
        /// Abstraction of the Local Texture Library. This class handles how files are stored and looked up  
        /// </summary>
        /// <param name="dir">Main directory where the library will be made</param>
        public LocalTextureLibrary(string dir, ILogger logger)
        {
            _logger = logger.ForContext<LocalTextureLibrary>();
            LibraryDirectory = Path.Combine(dir, _textureLibraryRelativeDirectory);
            // The trailing separator marks LibraryDirectory as a directory path for callers that
            // append file names to it.
            LibraryDirectory += Path.DirectorySeparatorChar.ToString();
            IOHelper.CreateDirectory(LibraryDirectory);
            CacheTextureLibrary();
        }

        public void Dispose()
        {
            _textureLibraryCache.Clear();
        }

        /// <summary>
        /// Check if local texture library already contains a specific texture
        /// </summary>
        /// <param name="pathToFile">Path to the texture</param>
        /// <returns>True if found, false otherwise</returns>
        public bool LibraryContainsTextureFile(string pathToFile)
        {
            // The file is hashed on every call, so the cost of this check grows with file size.
            return IOHelper.FileExists(pathToFile) && _textureLibraryCache.ContainsKey(GetMd5(pathToFile));
        }

        /// <summary>
        /// Check if local texture library already contains a specific texture
        /// </summary>
        /// <param name="md5"></param>
        /// <returns>True if found, false otherwise</returns>
        public bool LibraryContainsTextureMd5(string md5)
        {
            if (md5 == null) return false;
            else if (!_textureLibraryCache.ContainsKey(md5)) return false;
            else if (!IOHelper.FileExists(_textureLibraryCache[md5]))
            {
                _textureLibraryCache.Remove(md5);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Get Path to local library md5'ed copy of texture
        /// </summary>
        /// <param name="md5">md5 string representing texture</param>
        /// <returns>Return path to local library md5'ed copy of texture</returns>
        public string GetLocalTexturePath(string md5)
        {
            if (!LibraryContainsTextureMd5(md5)) return null;
            return _textureLibraryCache[md5];
        }

        /// <summary>
        /// Add texture from path to local texture library 
        /// </summary>
        /// <param name="pathToFile">Path to the texture</param>
        /// <param name="copyOriginal">Copy or use original file</param>
        /// <param name="moveOriginal">Delete or leave original file</param>
        /// <returns>Path to the texture in the library</returns>
        public string AddTextureFileToLibrary(string pathToFile, bool copyOriginal = true, bool moveOriginal = false)
        {
            if (string.IsNullOrEmpty(pathToFile))
                throw new ArgumentNullException("Variable pathToFile is empty");
            if (!IOHelper.FileExists(pathToFile))
                throw new ArgumentException("You are trying to add non existing file at: " + pathToFile);

            string actualPath;
            string md5 = GetMd5(pathToFile);

            if (_textureLibraryCache.ContainsKey(md5))
            {
                actualPath = _textureLibraryCache[md5];
            }
            else
            {
                // create path to local library copy
                var nameWithoutExtension = Path.GetFileNameWithoutExtension(pathToFile);
                var extension = Path.GetExtension(pathToFile);

                // The hash is appended to the name unless the name already contains it, so adding
                // a library file again keeps its name.
                string newFileName = nameWithoutExtension.Contains(md5)
                    ? nameWithoutExtension + extension
                    : nameWithoutExtension + "_" + md5 + extension;

                actualPath = Path.Combine(LibraryDirectory, newFileName);

                // When no copy is made, or the target already exists, the original path is stored
                // instead of a library path.
                if (copyOriginal && !IOHelper.FileExists(actualPath))
                {
                    IOHelper.Copy(pathToFile, actualPath, false);
                }
                else
                {
                    actualPath = pathToFile;
                }

                // Rehashing the stored file catches a copy that wrote different bytes. Failure
                // throws before the cache is updated.
                if (md5 != GetMd5(actualPath))
                    throw new InvalidOperationException("Failed to correctly copy file: " + pathToFile);

                AddFileToLibrary(md5, actualPath);
            }

            // The original file is deleted only when a copy was requested. This also happens when
            // the hash was already cached.
            if (copyOriginal & moveOriginal)
            {
                File.Delete(pathToFile);
            }

            return actualPath;
        }

        public bool DeleteTextureFromLibrary(string md5)
        {
            if (!string.IsNullOrEmpty(md5))
            {
                if (_textureLibraryCache.ContainsKey(md5))
                {
                    IOHelper.DeleteFile(_textureLibraryCache[md5]);
                    _textureLibraryCache.Remove(md5);
                    return true;
                }
                else
                {
                    _logger.Warning("MD5 is not contained in libraryCache");
                }

                return false;
            }
            else
            {
                _logger.Information("LocalTextureLibrary: requested deletion failed, texture not in library");
                return false;
            }
        }

        public void CleanLibrary()
        {
            // The keys are iterated over a snapshot, because DeleteTextureFromLibrary removes
            // entries from the cache.
            foreach (var md5 in new List<string>(_textureLibraryCache.Keys))
            {
                DeleteTextureFromLibrary(md5);
            }

            _textureLibraryCache.Clear();
        }

        public string GetMd5(string filePath) => HashComputer.ComputeMD5String(IOHelper.ReadFileBytes(filePath));

        private void CacheTextureLibrary()
        {
            string[] tempFiles = ListAllFilesInDirectory();
            var tempMd5 = new string[tempFiles.Length];

            // temporarily save all md5 in local array to help integrity
            for (int i = 0; i < tempFiles.Length; i++)
            {
                // Every file is hashed before any cache entry is written, so a read failure leaves
                // the cache unchanged.
                tempMd5[i] = GetMd5(tempFiles[i]);
            }

            // add valid md5 pairs
            for (int i = 0; i < tempMd5.Length; i++)
            {
                // Files with the same content share one MD5 key, and the last file listed wins.
                _textureLibraryCache[tempMd5[i]] = tempFiles[i];
            }
        }

        // helper method to add md5 pair to a Library
        private void AddFileToLibrary(string md5, string fileName)
        {
            if (!_textureLibraryCache.ContainsKey(md5)) _textureLibraryCache.Add(md5, fileName);
        }

        // helper method to query all files in the library directory 
        private string[] ListAllFilesInDirectory()
        {
            return Directory.GetFiles(LibraryDirectory);
        }
    }
}
