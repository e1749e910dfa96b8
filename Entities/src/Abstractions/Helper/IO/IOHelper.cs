using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Entities.Abstractions.Helper.IO
{
    /// <summary>
    /// File system helpers. Writes create the missing folders of the target path first.
    /// </summary>
    public static class IOHelper
    {
        public static bool FileExists(string path) => File.Exists(path);

        public static void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public static void DeleteFile(string path)
        {
            // A missing file is a no-op.
            if (File.Exists(path))
                File.Delete(path);
        }

        public static void DeleteFolder(string path, bool recursive)
        {
            // Directory.Delete throws on a missing folder, hence the check.
            if (Directory.Exists(path))
                Directory.Delete(path, recursive);
        }

        public static void Copy(string sourcePath, string destinationPath, bool overwrite)
        {
            // The destination's folders are created first so a copy into a new folder does not
            // fail.
            CreateParentDirectory(destinationPath);
            File.Copy(sourcePath, destinationPath, overwrite);
        }

        public static byte[] ReadFileBytes(string path) => File.ReadAllBytes(path);

        /// <summary>
        /// Reads at most <paramref name="maximumLength"/> bytes from the start of the file; null
        /// when the file does not exist.
        /// </summary>
        public static byte[] ReadFileBytes(string path, int maximumLength)
        {
            if (!File.Exists(path))
                return null;
            using FileStream stream = File.OpenRead(path);
            // The buffer length never exceeds maximumLength, so the cast to int cannot overflow.
            byte[] buffer = new byte[(int)System.Math.Min(maximumLength, stream.Length)];
            int read = 0;
            // Stream.Read may return fewer bytes than asked, so it loops until the buffer is full
            // or the stream ends.
            while (read < buffer.Length)
            {
                int count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                    break;
                read += count;
            }
            // If the file shrank while it was read, only the bytes actually read are returned.
            return read == buffer.Length ? buffer : buffer.Take(read).ToArray();
        }

        public static Task<byte[]> ReadFileBytesAsync(string path) => File.ReadAllBytesAsync(path);

        public static string[] ReadAllLines(string path) => File.ReadAllLines(path);

        /// <summary>
        /// Goes through WriteAllBytes so that it also creates the missing folders.
        /// </summary>
        public static void WriteToFile(string path, byte[] data) => WriteAllBytes(path, data);

        public static void WriteToFile(string path, string text)
        {
            CreateParentDirectory(path);
            File.WriteAllText(path, text);
        }

        public static async Task WriteToFileAsync(string path, byte[] data)
        {
            CreateParentDirectory(path);
            await File.WriteAllBytesAsync(path, data);
        }

        public static void WriteAllBytes(string path, byte[] data)
        {
            CreateParentDirectory(path);
            File.WriteAllBytes(path, data);
        }

        public static void WriteAllLines(string path, string[] lines)
        {
            CreateParentDirectory(path);
            File.WriteAllLines(path, lines);
        }

        public static void AppendToFile(string path, string text)
        {
            CreateParentDirectory(path);
            File.AppendAllText(path, text);
        }

        /// <summary>
        /// Gives the full path with the platform's separators.
        /// </summary>
        public static string SanitizePath(string path) =>
            Path.GetFullPath(path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));

        /// <summary>
        /// The invalid set depends on the platform, so the same name can pass on one system and
        /// fail on another.
        /// </summary>
        public static bool FileNameContainsInvalidCharacters(string fileName) =>
            fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0;

        public static bool PathContainsInvalidCharacters(string path) =>
            path.IndexOfAny(Path.GetInvalidPathChars()) >= 0;

        private static void CreateParentDirectory(string path)
        {
            // The path is made absolute first so a bare file name still yields a folder; a root
            // path gives none and nothing is created.
            string directory = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
        }
    }
}
