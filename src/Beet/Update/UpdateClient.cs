/*
 * Runs update checks through the NAppUpdate UpdateManager singleton as a chain of asynchronous
 * steps: check, then prepare, then apply. PrepareUpdateManager must run first; it sets up the
 * feed, the language-tagged source and the temp folder, and records forceUpdate and the window
 * that owns message boxes. Update starts the check, and each completion callback starts the next
 * step. The AutoUpdateRestart and AutoUpdateWindowVisible settings are set before the check and
 * cleared when the check fails or preparation finishes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Runtime.InteropServices;

using NLog;

using NAppUpdate.Framework;
using NAppUpdate.Framework.FeedReaders;
using NAppUpdate.Framework.Sources;

using Beet.i18n;
using Beet.Properties;

namespace Beet.Update {
/// <summary>
/// Update check facade for NAppUpdate framework
/// </summary>
internal class UpdateClient {

  private static Logger logger = LogManager.GetLogger("UpdateClient");

  /// <summary>
  /// Native Win32 MessageBox, so a box can be owned by a raw window handle; it returns the id of
  /// the pressed button.
  /// </summary>
  [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
  public static extern int MessageBox(IntPtr hWnd, string strMessage, string strCaption, uint uiType);

  /// <summary>
  /// Win32 button-style flags; ID_NO is the value MessageBox returns when No is pressed.
  /// </summary>
  public static uint MB_OK = 0x00000000;
  public static uint MB_YESNO = 0x00000004;

  public static int ID_NO = 7;

  private bool forceUpdate;
  private IntPtr parentHwnd;

  /// <summary>
  /// No forced check and no parent handle, so updates are applied without asking and no boxes
  /// appear.
  /// </summary>
  public void PrepareUpdateManager() {
    PrepareUpdateManager(false, IntPtr.Zero);
  }

  public void PrepareUpdateManager(bool forceUpdate, IntPtr parentHwnd) {
    this.forceUpdate = forceUpdate;
    this.parentHwnd = parentHwnd;
    UpdateManager manager = UpdateManager.Instance;
    NauXmlFeedReader feedReader = new NauXmlFeedReader();
    feedReader.LoadConditionsAndTasks(
      Assembly.GetExecutingAssembly());
    manager.UpdateFeedReader = feedReader;
    // With an English culture this is the UpdateSource resource followed by "?lang=en".
    manager.UpdateSource = new SimpleWebSource(Resources.UpdateSource
                                               + "?lang=" + System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
    // Downloads are staged under local application data, e.g. ...\AppData\Local\AlsaRo\Updates.
    manager.TempFolder = Path.Combine(
                           Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                           @"AlsaRo\Updates");
  }

  public void Update(bool windowVisible) {
    UpdateManager manager = UpdateManager.Instance;
    // Checks only while the manager is still in NotChecked, unless forceUpdate is set; a second
    // call after a check has run does nothing.
    if (manager.State == UpdateManager.UpdateProcessState.NotChecked || forceUpdate) {
      SaveRestartAndWindowVisible(true, windowVisible);
      logger.Info("contacting update server");
      manager.CheckForUpdateAsync(OnCheckForUpdatesCompleted);
    }
  }

  private void OnCheckForUpdatesCompleted(int succeeded) {
    UpdateManager manager = UpdateManager.Instance;
    // -1 signals a failed check; any other value goes on to preparation.
    if (-1 != succeeded) {
      logger.Info("checking for updates");
      manager.PrepareUpdatesAsync(OnPrepareUpdatesCompleted);
    } else {
      logger.Error("update check failed", manager.LatestError);
      SaveRestartAndWindowVisible(false, false);
    }
  }

  private void OnPrepareUpdatesCompleted(bool succeeded) {
    UpdateManager manager = UpdateManager.Instance;
    Translator translator = Translator.Instance;
    if (succeeded) {
      logger.Info("installing updates");

      bool applyUpdates = true;
      // Without a parent handle updates are applied silently; with one, pressing No skips
      // applying.
      if (parentHwnd != IntPtr.Zero) {
        int messageBoxResult = MessageBox(parentHwnd, translator.Find("SettingsDialog.Updates.UpdatesFound"),
                                          translator.Find("SettingsDialog.Updates.Title"), MB_YESNO);
        if (messageBoxResult == ID_NO) {
          applyUpdates = false;
        }
      }

      if (applyUpdates) {
        if (!manager.ApplyUpdates()) {
          logger.Error("update installation failed", manager.LatestError);
        }
        // Any state other than AppliedSuccessfully, including after a failed ApplyUpdates, leads
        // to a rollback.
        if (UpdateManager.UpdateProcessState.AppliedSuccessfully != manager.State) {
          manager.RollbackUpdates();
        }
      }

    } else if (0 < manager.UpdatesAvailable) {
      logger.Error("prepare updates failed", manager.LatestError);
    } else {
      logger.Info("no updates found, system is up to date");
      if (parentHwnd != IntPtr.Zero) {
        MessageBox(parentHwnd, translator.Find("SettingsDialog.Updates.NoUpdatesFound"),
                                          translator.Find("SettingsDialog.Updates.Title"), MB_OK);
      }
    }
    // Reached on every preparation outcome, clearing the flags set in Update.
    SaveRestartAndWindowVisible(false, false);
  }
  
  private void SaveRestartAndWindowVisible(bool restart, bool windowVisible) {
    // The settings are written on the application's UI thread through its dispatcher, because
    // these callbacks come from the update framework.
    Application.Current.Dispatcher.Invoke(new Action(() => {
                                            Properties.Settings.Default.AutoUpdateRestart = restart;
                                            Properties.Settings.Default.AutoUpdateWindowVisible = windowVisible;
                                            Properties.Settings.Default.Save();
                                          }));
  }
}
}
