/*
 * Wraps the library's FileUpdateTask under the alias fileUpdate, forwarding its properties, cold
 * updates and rollback, but with its own Prepare and Execute. Prepare downloads the remote file to
 * a fresh temp name and checks an optional SHA-256 checksum. It then writes that path into the
 * wrapped task's private tempFile field by reflection. For executables it also requires a trusted
 * Authenticode signature whose subject names an expected organization. Prepare must succeed before
 * Execute, which prepares a backup directory and then lets the wrapped task replace the file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

using NAppUpdate.Framework;
using NAppUpdate.Framework.Common;
using NAppUpdate.Framework.Conditions;
using NAppUpdate.Framework.Sources;
using NAppUpdate.Framework.Tasks;
using NAppUpdate.Framework.Utils;

namespace Beet.Update
{
	[NAppUpdate.Framework.Tasks.UpdateTaskAlias("fileUpdate")]
	public class FileUpdateTask : NAppUpdate.Framework.Tasks.IUpdateTask, NAppUpdate.Framework.Common.INauFieldsHolder
	{
		/// <summary>
		/// All task state lives in this wrapped instance; the properties below only forward to it.
		/// </summary>
		private NAppUpdate.Framework.Tasks.FileUpdateTask delegateTask;

		public FileUpdateTask()
		{
			this.delegateTask = new NAppUpdate.Framework.Tasks.FileUpdateTask();
		}

		/// <summary>
		/// The last attribute argument is true only for localPath, matching the descriptions that
		/// call the other fields optional.
		/// </summary>
		[global::NAppUpdate.Framework.Common.NauField("localPath", "The local path of the file to update", true)]
		public string LocalPath
		{
			get { return this.delegateTask.LocalPath; }
			set { this.delegateTask.LocalPath = value; }
		}

		[global::NAppUpdate.Framework.Common.NauField("updateTo", "File name on the remote location; same name as local path will be used if left blank", false)]
		public string UpdateTo
		{
			get { return this.delegateTask.UpdateTo; }
			set { this.delegateTask.UpdateTo = value; }
		}

		[global::NAppUpdate.Framework.Common.NauField("sha256-checksum", "SHA-256 checksum to validate the file after download (optional)", false)]
		public string Sha256Checksum
		{
			get { return this.delegateTask.Sha256Checksum; }
			set { this.delegateTask.Sha256Checksum = value; }
		}

    [global::NAppUpdate.Framework.Common.NauField("hotswap", "Default update action is a cold update; check here if a hot file swap should be attempted", false)]
		public bool CanHotSwap
		{
			get { return this.delegateTask.CanHotSwap; }
			set { this.delegateTask.CanHotSwap = value; }
		}

		public string Description
		{
			get { return this.delegateTask.Description; }
			set { this.delegateTask.Description = value; }
		}

		public NAppUpdate.Framework.Conditions.BooleanCondition UpdateConditions
		{
			get { return this.delegateTask.UpdateConditions; }
			set { this.delegateTask.UpdateConditions = value; }
		}

    public bool Prepare(IUpdateSource source)
    {
      Type type = this.delegateTask.GetType();
      // Private library members are reached by reflection; if a name does not exist, GetField or
      // GetProperty returns null and the following GetValue throws.
      FieldInfo fi_tempFile = type.GetField("tempFile", BindingFlags.NonPublic | BindingFlags.Instance);
      string tempFile = (string)fi_tempFile.GetValue(this.delegateTask);

      Type updateManagerType = UpdateManager.Instance.GetType();
      PropertyInfo pi_baseUrl = updateManagerType.GetProperty("BaseUrl", BindingFlags.NonPublic | BindingFlags.Instance);
      string baseUrl = (string)pi_baseUrl.GetValue(UpdateManager.Instance, null);

      // A task with no local path has nothing to download and counts as prepared.
      if (string.IsNullOrEmpty(this.LocalPath))
        return true;
      
      string updateTo;
      if (!string.IsNullOrEmpty(this.UpdateTo))
        updateTo = this.UpdateTo;
      else
        updateTo = this.LocalPath;

      tempFile = null;
      try
      {
        // A new GUID file name under TempFolder gives each download its own file; it is passed by
        // ref, so the source may substitute another path, and the returned value is the one kept.
        string tempFileLocal = Path.Combine(UpdateManager.Instance.TempFolder, Guid.NewGuid().ToString());
        source.GetData(updateTo, baseUrl, ref tempFileLocal);

        // preserve the new temp file name to replace when Execute() is called
        tempFile = tempFileLocal;
      }
      catch (Exception ex)
      {
        throw new UpdateProcessFailedException("Couldn't get Data from source", ex);
      }

      // The checksum is compared by exact string equality, and a mismatch returns false before the
      // wrapped task learns the temp path.
      if (!string.IsNullOrEmpty(this.Sha256Checksum))
      {
        string checksum = FileChecksum.GetSHA256Checksum(tempFile);
        if (!checksum.Equals(this.Sha256Checksum))
          return false;
      }

      // Storing the path here is what makes the wrapped task's Execute use the downloaded file.
      fi_tempFile.SetValue(this.delegateTask, tempFile);

      // validate digital code signature vs. certificate subject, of assemblies and native executables alike:
      bool signatureVerified = true;
      // A loadable assembly or a FileLoadException marks the file as executable; any other failure
      // falls back to checking the MZ header, so a plain text file ends up non-executable and
      // skips the signature check.
      bool isExecutable = false;
      try { AssemblyName.GetAssemblyName(tempFile); isExecutable = true; }
      catch( FileLoadException ) { isExecutable = true; }
      catch( Exception ) // non-.Net file: a native executable or library starts with "MZ"
      {
        using (FileStream stream = File.OpenRead(tempFile))
          isExecutable = stream.ReadByte() == 'M' && stream.ReadByte() == 'Z';
      }

      if (isExecutable)
      {
        signatureVerified = AuthenticodeTools.IsTrusted( tempFile );
        if (signatureVerified)
        {
          // The subject's distinguished name must contain both the expected CN and O entries, by
          // substring match.
          X509Certificate certificate = X509Certificate.CreateFromSignedFile( tempFile );
          var cert2 = new X509Certificate2(certificate);
          signatureVerified = cert2.SubjectName.Name.Contains("CN=AlsaRo AG") &&
                                cert2.SubjectName.Name.Contains("O=AlsaRo AG");
        }
      }

      // Non-executables pass here once any checksum has matched.
      return signatureVerified;
    }

    // applicable for FileUpdateTask:
    public bool Execute()
    {
      // As in Prepare, a task without a local path succeeds without doing anything.
      if (string.IsNullOrEmpty(this.delegateTask.LocalPath))
        return true;

      Type type = UpdateManager.Instance.GetType();
      FieldInfo fi_ApplicationPath = type.GetField("ApplicationPath", BindingFlags.NonPublic | BindingFlags.Instance);
      string ApplicationPath = (string)fi_ApplicationPath.GetValue(UpdateManager.Instance);

      // The local path is resolved against the directory of the application path read from the
      // manager.
      string oldPath = Path.Combine( Path.GetDirectoryName( ApplicationPath ), this.LocalPath );

      // The backup directory structure is created only when the target file already exists, before
      // the wrapped task runs.
      if( System.IO.File.Exists( oldPath ) )
      {
        FileSystem.CreateDirectoryStructure(Path.Combine(UpdateManager.Instance.BackupFolder, this.delegateTask.LocalPath), true);
      }

      return this.delegateTask.Execute();
    }

    public IEnumerator<KeyValuePair<string, object>> GetColdUpdates()
		{
			return this.delegateTask.GetColdUpdates();
		}

		public bool Rollback()
		{
			return this.delegateTask.Rollback();
		}
  }
}
