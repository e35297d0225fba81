using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NAppUpdate.Framework;
using NAppUpdate.Framework.Sources;
using Xunit;

namespace Beet.Tests
{
    public class FileUpdateTaskTests
    {
        private static readonly byte[] Content = Encoding.UTF8.GetBytes("not an assembly");

        /// <summary>
        /// Serves the given bytes as every file.
        /// </summary>
        private class BytesSource : IUpdateSource
        {
            public string GetUpdatesFeed()
            {
                throw new NotSupportedException();
            }

            public bool GetData(string filePath, string basePath, ref string tempFile)
            {
                File.WriteAllBytes(tempFile, Content);
                return true;
            }
        }

        private static bool Prepare(string checksum)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            UpdateManager.Instance.TempFolder = folder;
            Beet.Update.FileUpdateTask task = new Beet.Update.FileUpdateTask { LocalPath = "readme.txt", Sha256Checksum = checksum };
            return task.Prepare(new BytesSource());
        }

        [Fact]
        public void WrongChecksumIsRefused()
        {
            Assert.False(Prepare("00"));
        }

        [Fact]
        public void MatchingChecksumOfAFileThatIsNoAssemblyIsAccepted()
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                Assert.True(Prepare(BitConverter.ToString(sha256.ComputeHash(Content)).Replace("-", "")));
            }
        }
    }
}
