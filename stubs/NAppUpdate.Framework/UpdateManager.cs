// Stands in for the NAppUpdate framework (NAppUpdate.Framework), which no package registry serves:
// its update manager, which checks the feed, downloads the updates, applies them and restarts
// the program.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using NAppUpdate.Framework.FeedReaders;
using NAppUpdate.Framework.Sources;
using NAppUpdate.Framework.Tasks;

namespace NAppUpdate.Framework
{
    /// <summary>
    /// Checks the feed for updates, prepares (downloads) and applies them. The callbacks of the
    /// asynchronous steps run on a pool thread.
    /// </summary>
    public sealed class UpdateManager
    {
        public enum UpdateProcessState
        {
            NotChecked,
            Checked,
            Prepared,
            AppliedSuccessfully,
            RolledBack
        }

        public static UpdateManager Instance { get; } = new UpdateManager();

        /// <summary>
        /// The program's file; updated files are placed in its folder.
        /// </summary>
        internal readonly string ApplicationPath;

        private List<IUpdateTask> updates = new List<IUpdateTask>();
        private readonly List<IUpdateTask> executedTasks = new List<IUpdateTask>();

        private UpdateManager()
        {
            using (Process process = Process.GetCurrentProcess())
            {
                ApplicationPath = process.MainModule.FileName;
            }
        }

        public NauXmlFeedReader UpdateFeedReader { get; set; }
        public IUpdateSource UpdateSource { get; set; }
        public string TempFolder { get; set; }
        public UpdateProcessState State { get; private set; }
        public Exception LatestError { get; private set; }

        /// <summary>
        /// Where replaced files are kept: the temp folder's "Backup" folder. Files are moved there, a
        /// rename that Windows allows for files in use if it is on the program's drive.
        /// </summary>
        public string BackupFolder
        {
            get { return Path.Combine(TempFolder, "Backup"); }
        }

        /// <summary>
        /// The feed's BaseUrl, which the files' paths are relative to; null if the feed has none.
        /// </summary>
        internal string BaseUrl { get; private set; }

        /// <summary>
        /// The feed's tasks whose conditions hold, as of the last check.
        /// </summary>
        public int UpdatesAvailable
        {
            get { return updates.Count; }
        }

        /// <summary>
        /// Reads the feed; the callback gets the number of updates, or -1 if the check failed.
        /// </summary>
        public void CheckForUpdateAsync(Action<int> callback)
        {
            Task.Run(() =>
            {
                try
                {
                    string baseUrl;
                    IList<IUpdateTask> tasks = UpdateFeedReader.Read(UpdateSource.GetUpdatesFeed(), out baseUrl);
                    BaseUrl = baseUrl;
                    updates = tasks.Where(task => task.UpdateConditions == null || task.UpdateConditions.IsMet()).ToList();
                    State = UpdateProcessState.Checked;
                }
                catch (Exception ex)
                {
                    LatestError = ex;
                    callback(-1);
                    return;
                }
                callback(UpdatesAvailable);
            });
        }

        /// <summary>
        /// Downloads the updates into the temp folder; the callback gets false if there are none or
        /// one failed.
        /// </summary>
        public void PrepareUpdatesAsync(Action<bool> callback)
        {
            Task.Run(() =>
            {
                if (UpdatesAvailable == 0)
                {
                    callback(false);
                    return;
                }
                try
                {
                    Directory.CreateDirectory(TempFolder);
                    foreach (IUpdateTask task in updates)
                    {
                        if (!task.Prepare(UpdateSource))
                        {
                            throw new UpdateProcessFailedException("Update refused: " + task.Description, null);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LatestError = ex;
                    callback(false);
                    return;
                }
                State = UpdateProcessState.Prepared;
                callback(true);
            });
        }

        /// <summary>
        /// Applies the prepared updates, then starts the program anew with the same arguments and
        /// ends this process. On failure the applied ones are rolled back and false is returned.
        /// </summary>
        public bool ApplyUpdates()
        {
            try
            {
                foreach (IUpdateTask task in updates)
                {
                    // added first, so that a task that fails halfway is rolled back too
                    executedTasks.Add(task);
                    if (!task.Execute())
                    {
                        throw new UpdateProcessFailedException("Update failed: " + task.Description, null);
                    }
                }
                State = UpdateProcessState.AppliedSuccessfully;
                Process.Start(ApplicationPath, string.Join(" ", Environment.GetCommandLineArgs().Skip(1).Select(arg => "\"" + arg + "\"")));
            }
            catch (Exception ex)
            {
                LatestError = ex;
                RollbackUpdates();
                return false;
            }
            Environment.Exit(0);
            return true;
        }

        /// <summary>
        /// Undoes the applied updates, the last one first.
        /// </summary>
        public void RollbackUpdates()
        {
            for (int i = executedTasks.Count - 1; i >= 0; i--)
            {
                executedTasks[i].Rollback();
            }
            executedTasks.Clear();
            State = UpdateProcessState.RolledBack;
        }
    }

    public class UpdateProcessFailedException : Exception
    {
        public UpdateProcessFailedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
