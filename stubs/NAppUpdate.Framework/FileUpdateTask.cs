// Stands in for the NAppUpdate framework (NAppUpdate.Framework), which no package registry serves:
// the update task interface, the task that replaces a file, and the task conditions.
using System;
using System.Collections.Generic;
using System.IO;

using NAppUpdate.Framework.Common;
using NAppUpdate.Framework.Conditions;
using NAppUpdate.Framework.Sources;
using NAppUpdate.Framework.Utils;

namespace NAppUpdate.Framework.Tasks
{
    public interface IUpdateTask
    {
        string Description { get; set; }

        /// <summary>
        /// The task is an update only while these hold.
        /// </summary>
        BooleanCondition UpdateConditions { get; set; }

        /// <summary>
        /// Downloads what Execute needs; false refuses the update.
        /// </summary>
        bool Prepare(IUpdateSource source);

        bool Execute();

        /// <summary>
        /// What is left to do once the program has ended.
        /// </summary>
        IEnumerator<KeyValuePair<string, object>> GetColdUpdates();

        bool Rollback();
    }

    /// <summary>
    /// The name a task type is known by in feeds, besides its type name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class UpdateTaskAliasAttribute : Attribute
    {
        public UpdateTaskAliasAttribute(string alias)
        {
            Alias = alias;
        }

        public string Alias { get; private set; }
    }

    /// <summary>
    /// Replaces a file in the program's folder by the downloaded one, moving the old one to the
    /// backup folder. It is an update unless the local file already has the feed's checksum.
    /// </summary>
    [UpdateTaskAlias("fileUpdate")]
    public class FileUpdateTask : IUpdateTask, INauFieldsHolder
    {
        private string tempFile;
        private string backupFile;
        private bool placed;

        public FileUpdateTask()
        {
            UpdateConditions = new BooleanCondition();
            UpdateConditions.AddCondition(() => string.IsNullOrEmpty(Sha256Checksum) || !File.Exists(LocalFile)
                                                 || !FileChecksum.GetSHA256Checksum(LocalFile).Equals(Sha256Checksum));
        }

        [NauField("localPath", "The local path of the file to update", true)]
        public string LocalPath { get; set; }

        [NauField("updateTo", "File name on the remote location; the local path if left blank", false)]
        public string UpdateTo { get; set; }

        [NauField("sha256-checksum", "SHA-256 checksum (upper-case hex) to validate the file after download", false)]
        public string Sha256Checksum { get; set; }

        /// <summary>
        /// Read from the feed but without effect: every file is swapped at once, one in use by
        /// moving it aside.
        /// </summary>
        [NauField("hotswap", "Whether a hot file swap should be attempted", false)]
        public bool CanHotSwap { get; set; }

        public string Description { get; set; }

        public BooleanCondition UpdateConditions { get; set; }

        private string LocalFile
        {
            get { return Path.Combine(Path.GetDirectoryName(UpdateManager.Instance.ApplicationPath), LocalPath); }
        }

        public bool Prepare(IUpdateSource source)
        {
            tempFile = Path.Combine(UpdateManager.Instance.TempFolder, Guid.NewGuid().ToString());
            return source.GetData(string.IsNullOrEmpty(UpdateTo) ? LocalPath : UpdateTo, UpdateManager.Instance.BaseUrl, ref tempFile)
                   && (string.IsNullOrEmpty(Sha256Checksum) || FileChecksum.GetSHA256Checksum(tempFile).Equals(Sha256Checksum));
        }

        public bool Execute()
        {
            string localFile = LocalFile;
            if (File.Exists(localFile))
            {
                string backup = Path.Combine(UpdateManager.Instance.BackupFolder, LocalPath);
                FileSystem.CreateDirectoryStructure(backup, true);
                File.Delete(backup);
                // Windows lets a file in use, such as the running program, be moved within its drive.
                File.Move(localFile, backup);
                backupFile = backup;
            }
            else
            {
                FileSystem.CreateDirectoryStructure(localFile, true);
            }
            File.Move(tempFile, localFile);
            placed = true;
            return true;
        }

        /// <summary>
        /// None: Execute replaces files in use, too.
        /// </summary>
        public IEnumerator<KeyValuePair<string, object>> GetColdUpdates()
        {
            yield break;
        }

        public bool Rollback()
        {
            if (placed)
            {
                File.Delete(LocalFile);
            }
            if (backupFile != null)
            {
                File.Move(backupFile, LocalFile);
            }
            return true;
        }
    }
}

namespace NAppUpdate.Framework.Conditions
{
    /// <summary>
    /// Tests that must all hold for a task to be an update; with none it always is.
    /// </summary>
    public class BooleanCondition
    {
        private readonly List<Func<bool>> conditions = new List<Func<bool>>();

        public void AddCondition(Func<bool> condition)
        {
            conditions.Add(condition);
        }

        public bool IsMet()
        {
            return conditions.TrueForAll(condition => condition());
        }
    }
}
