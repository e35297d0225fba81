// Stands in for the NAppUpdate framework (NAppUpdate.Framework), which no package registry serves:
// its file helpers.
using System;
using System.IO;
using System.Security.Cryptography;

namespace NAppUpdate.Framework.Utils
{
    public static class FileChecksum
    {
        /// <summary>
        /// The file's SHA-256 as upper-case hex, the form feeds give it in.
        /// </summary>
        public static string GetSHA256Checksum(string file)
        {
            using (SHA256 sha256 = SHA256.Create())
            using (FileStream stream = File.OpenRead(file))
            {
                return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
            }
        }
    }

    public static class FileSystem
    {
        /// <summary>
        /// Creates the folder path, or the folder of the file path.
        /// </summary>
        public static void CreateDirectoryStructure(string path, bool isFilePath)
        {
            Directory.CreateDirectory(isFilePath ? Path.GetDirectoryName(path) : path);
        }
    }
}
