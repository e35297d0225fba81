/*
 * Starts and runs the WPF tray application. Main upgrades stored settings when flagged. StartApp
 * then lets only the first instance continue, applies any /Lang: option to the translator and runs
 * a new App, while a later launch instead reaches SignalExternalCommandLineArgs in the running
 * instance. OnStartup creates the tethering client, reads the remaining options, may run the
 * updater, builds the main window and tray icon, and decides whether the window starts hidden.
 * Settings are saved every three minutes by a timer, after certain startup changes, and on exit.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using Beet.Properties;
using Hardcodet.Wpf.TaskbarNotification;
using Microsoft.Shell;
using NLog;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;

namespace Beet
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application, ISingleInstanceApp
    {
        private static Logger logger = LogManager.GetLogger("App");
        private const string AppName = "AlsaRo";
        /// <summary>
        /// Command-line prefixes whose remaining text is the value, e.g. /Lang:DE sets the language
        /// to "de".
        /// </summary>
        private const string SERVER_BASE_OPTION = "/Server:";
        private const string LANG_OPTION = "/Lang:";


        public TaskbarIcon TaskbarIcon;
        /// <summary>
        /// A watchdog that recreates the tray icon's message window when it becomes invalid.
        /// </summary>
        private DispatcherTimer taskbarIconChecker;

        public ITetheringController Tethering { get; private set; }
        public string ServerBase { get; private set; }
        public bool DisplayConnectedDevices { get; private set; }

        /// <summary>
        /// Private, so only code in this class creates the App; StartApp does so after the
        /// single-instance check.
        /// </summary>
        private App()
        {
            this.InitializeComponent();

            // actively save application settings quite frequently
            DispatcherTimer dispatcherTimer = new DispatcherTimer();
            // The periodic save limits lost settings, such as the window position, if the process
            // ends without reaching OnExit.
            dispatcherTimer.Interval = TimeSpan.FromMinutes(3);
            dispatcherTimer.Tick += (sender, e) => { Beet.Properties.Settings.Default.Save(); };
            dispatcherTimer.Start();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Created before argument parsing; the tray icon binds to it and OnExit disposes it.
            Tethering = new TetheringClient(new TetheringService());

            // defaults
            bool startMinimized = false;
            DisplayConnectedDevices = false;
            ServerBase = "http://www.hotspot-app.example";

            bool updateCheck = true;
            // Options match exactly and case-sensitively, and unknown ones are ignored, including
            // /Lang:, which StartApp handles. A later /Server: overrides an earlier one, e.g.
            // /Server:X sets ServerBase to "X".
            foreach (string arg in e.Args)
            {
                if (arg == "/StartMinimized")
                {
                    startMinimized = true;
                }
                else if (arg == "/NoUpdate")
                {
                    updateCheck = false;
                }
                else if (arg == "/DisplayConnectedDevices")
                {
                    DisplayConnectedDevices = true;
                }
                else if (arg.StartsWith(SERVER_BASE_OPTION))
                {
                    ServerBase = arg.Substring(SERVER_BASE_OPTION.Length);
                }
            }

            // After an update-triggered restart the stored visibility wins over /StartMinimized.
            // Both flags are cleared and saved, so only this one start uses them.
            if (Beet.Properties.Settings.Default.AutoUpdateRestart)
            {
                startMinimized = !Beet.Properties.Settings.Default.AutoUpdateWindowVisible;
                Beet.Properties.Settings.Default.AutoUpdateRestart = false;
                Beet.Properties.Settings.Default.AutoUpdateWindowVisible = false;
                Beet.Properties.Settings.Default.Save();
            }

            // Skipped when /NoUpdate was given or automatic updates are off in settings.
            if (updateCheck && Beet.Properties.Settings.Default.AutomaticUpdates)
            {
                Update.UpdateClient updateClient = new Update.UpdateClient();
                // PrepareUpdateManager runs before Update, which is told whether the window will
                // be visible.
                updateClient.PrepareUpdateManager();
                
                // triggers a restart, if an update was found
                updateClient.Update(!startMinimized);
            }

            this.MainWindow = new MainWindow();
            // Restores the saved position; the LocationChanged handler keeps the settings current,
            // and they are written by the timer or on exit.
            this.MainWindow.Left = Beet.Properties.Settings.Default.MainWindowLeft;
            this.MainWindow.Top = Beet.Properties.Settings.Default.MainWindowTop;

            // remember position
            this.MainWindow.LocationChanged += (x, eva) =>
            {
                Beet.Properties.Settings.Default.MainWindowLeft = this.MainWindow.Left;
                Beet.Properties.Settings.Default.MainWindowTop = this.MainWindow.Top;
            };

            // A failure in this block is only logged, leaving TaskbarIcon and the watchdog unset.
            try
            {
                // Get a ref to the taskbar icon specified in app.xaml
                TaskbarIcon = (TaskbarIcon) FindResource("NotifyIcon");
                
                // bind the icon to a property that's updated automatically on property change
                TaskbarIcon.DataContext = Tethering;

                // if user clicks on a notification, the main window may pop up
                TaskbarIcon.TrayBalloonTipClicked += ((MainWindow) MainWindow).TheMainWindow_TrayBalloonTipClicked;

                // watchdog for taskbar icon
                taskbarIconChecker = new DispatcherTimer();
                taskbarIconChecker.Interval = TimeSpan.FromSeconds(3);
                // DispatcherTimer ticks on the UI thread, so the icon is checked there every three
                // seconds.
                taskbarIconChecker.Tick += (object sender, EventArgs eva) =>
                {
                    if (!TaskbarIcon.IsMessageWindowValid())
                        {
                        logger.Error("taskbar's message window is invalid, recreate it");
                        TaskbarIcon.RecreateMessageWindow();
                    }
                };
                taskbarIconChecker.Start();
            }
            catch (Exception exc)
            {
                logger.ErrorException("cannot connect notify icon", exc);
            }

            // When starting hidden, a balloon says the hotspot started if tethering is already
            // active. Otherwise a one-time started message is shown, and its shown flag is saved
            // at once.
            if (startMinimized)
            {
                MainWindow.Visibility = Visibility.Hidden;

                if (Tethering.Active)
                {
                    DisplaySystemMessage("SystemMessage.HotspotStarted");
                } else
                {
                    if (!Beet.Properties.Settings.Default.HotspotAppStartedMessageShown)
                    {
                        DisplaySystemMessage("SystemMessage.HotspotAppStarted");
                        Beet.Properties.Settings.Default.HotspotAppStartedMessageShown = true;
                        Beet.Properties.Settings.Default.Save();
                    }
                }
            }
            else
            {
                MainWindow.Visibility = Visibility.Visible;
            }


            // language override to ensure, that date is written correctly, e.g. in the statistic dialog 
            try
            {
                // Makes WPF elements format dates and numbers with the current culture instead of
                // the framework default; any error is only logged.
                FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage
                        .GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag))
                );
            }
            catch (Exception exc)
            {
                logger.ErrorException("cannot apply i18n fix", exc);
            }
        }

        /// <summary>
        /// Disposes the tethering client and tray icon, then saves settings before the base exit
        /// handling.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Tethering.Dispose();
            TaskbarIcon.Dispose();
            Beet.Properties.Settings.Default.Save();
            base.OnExit(e);
        }

        /// <summary>
        /// Passes the unhandled dispatcher exception to handleCrash; e.Handled is left as it is.
        /// </summary>
        private void OnCrash(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            handleCrash(e.Exception);
        }

        /// <summary>
        /// Shows the message and stack trace in a dialog, then logs them. Main also uses it for
        /// exceptions thrown anywhere in StartApp, including the run loop.
        /// </summary>
        private static void handleCrash(Exception exc)
        {
            MessageBox.Show("The reason was: " + Environment.NewLine +
                            exc.Message + Environment.NewLine +
                            exc.StackTrace + Environment.NewLine + Environment.NewLine +
                            "Please support us in fixing this bug and send us a screenshot of this message by email to team@hotspot-app.example !",
                "Sorry, it crashed!", MessageBoxButton.OK, MessageBoxImage.Hand);
            logger.ErrorException("unhandled exception", exc);
        }


        /// <summary>
        /// Process.Start with a URL opens it in the shell's default handler.
        /// </summary>
        public static void OpenInBrowser(string url)
        {
            Process.Start(url);
        }

        /// <summary>
        /// Translates the message key and shows it as a tray balloon titled with AppName.
        /// </summary>
        public void DisplaySystemMessage(String messageKey)
        {
            i18n.Translator translator = i18n.Translator.Instance;
            TaskbarIcon.ShowBalloonTip(AppName, translator.Find(messageKey), Beet.Properties.Resources.BeetIcon);
        }

        #region ISingleInstance implementation

        /// <summary>
        /// Main window is not created with the app, so we cannot ask it.
        /// </summary>
        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // The second instance's arguments are ignored; the existing window is shown and
            // brought forward, and true is always returned.
            if (this.MainWindow != null)
            {
                this.MainWindow.Visibility = Visibility.Visible;
                this.MainWindow.Activate();
            }
   
            return true;
        }

        private static void StartApp(string[] args)
        {
            // Defaults to true so that a failing single-instance check still starts the app.
            bool isFirstInstance = true;
            try
            {
                isFirstInstance = SingleInstance<App>.InitializeAsFirstInstance(AppName);
            }
            catch (Exception exc)
            {
                logger.ErrorException("single instance check failed", exc);
            }
            if (isFirstInstance)
            {
                foreach (string s in args)
                {
                    // Applied before the App exists, so the translator's language is set before
                    // any window is built.
                    if (s.StartsWith(LANG_OPTION))
                    {
                        string langStr = s.Substring(LANG_OPTION.Length).ToLower();
                        i18n.Translator.Instance.Language = langStr;
                    }
                }

                App app = new App();
                app.Run();

                // Releases the single-instance registration once Run returns.
                SingleInstance<App>.Cleanup();
            }
        }

        #endregion

        [STAThread]
        public static void Main(string[] args)
        {
            try
            {
                // Settings.Upgrade brings over previously stored user settings once; clearing the
                // flag stops it running on later starts.
                if (Beet.Properties.Settings.Default.UpgradeRequired)
                {
                    Beet.Properties.Settings.Default.Upgrade();
                    Beet.Properties.Settings.Default.UpgradeRequired = false;
                }
                StartApp(args);
            }
            catch (Exception exc)
            {
                handleCrash(exc);
            }
        }
    }
}
