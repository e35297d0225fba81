/*
 * Tests the program's own file update task through its Prepare step alone: each case sets up a new
 * temp folder and a source that writes fixed bytes, then checks whether the download is accepted.
 * A wrong checksum is refused, plain data with a matching checksum is accepted, and a native
 * executable is not accepted even when its checksum matches.
 */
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
        /// <summary>
        /// Text with no "MZ" header, standing for a downloaded file that is no executable.
        /// </summary>
        private static readonly byte[] Content = Encoding.UTF8.GetBytes("not an assembly");

        /// <summary>
        /// The start of a native executable: the "MZ" header, and no assembly.
        /// </summary>
        private static readonly byte[] NativeContent = Encoding.ASCII.GetBytes("MZ" + new string('\0', 62));

        /// <summary>
        /// Serves the given bytes as every file.
        /// </summary>
        private class BytesSource : IUpdateSource
        {
            private readonly byte[] content;

            public BytesSource(byte[] content)
            {
                this.content = content;
            }

            public string GetUpdatesFeed()
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// Ignores the requested path and base, so every task receives the same bytes at the
            /// temp path it chose.
            /// </summary>
            public bool GetData(string filePath, string basePath, ref string tempFile)
            {
                File.WriteAllBytes(tempFile, content);
                return true;
            }
        }

        /// <summary>
        /// Gives the same form as FileChecksum.GetSHA256Checksum, upper-case hex without dashes, so
        /// the strings compare equal.
        /// </summary>
        private static string Checksum(byte[] content)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                return BitConverter.ToString(sha256.ComputeHash(content)).Replace("-", "");
            }
        }

        /// <summary>
        /// Points the shared UpdateManager singleton at a new folder under the system temp path on
        /// each call, so no two tests write into the same folder.
        /// </summary>
        private static bool Prepare(string checksum, byte[] content)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            UpdateManager.Instance.TempFolder = folder;
            Beet.Update.FileUpdateTask task = new Beet.Update.FileUpdateTask { LocalPath = "readme.txt", Sha256Checksum = checksum };
            return task.Prepare(new BytesSource(content));
        }

        [Fact]
        public void WrongChecksumIsRefused()
        {
            // "00" has two digits, not the 64 of a SHA-256 hash, so no content can match it.
            Assert.False(Prepare("00", Content));
        }

        [Fact]
        public void MatchingChecksumOfAFileThatIsNoAssemblyIsAccepted()
        {
            Assert.True(Prepare(Checksum(Content), Content));
        }

        /// <summary>
        /// Its signature is checked like an assembly's; where Windows' WinVerifyTrust is missing,
        /// that check cannot run and the update is not accepted either.
        /// </summary>
        [Fact]
        public void NativeExecutableIsNotAcceptedUnlessItsSignatureIsTrusted()
        {
            bool accepted;
            try
            {
                accepted = Prepare(Checksum(NativeContent), NativeContent);
            }
            catch (DllNotFoundException)
            {
                accepted = false;
            }
            Assert.False(accepted);
        }
    }
}
