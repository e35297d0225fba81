/*
 * Presents the tethering state in the main window and keeps it current by running a full Refresh
 * on every PropertyChanged from App.Tethering. Refresh toggles between the info text and an
 * auto-deactivation countdown. It also opens a "may share" popup for ten seconds when sharing
 * status newly reaches Ok. Once loaded, a thread-pool timer runs LoadNews at once and then hourly;
 * LoadNews probes the server's check page and points the embedded browser either at the news page
 * or at a local per-language HTML file, switching to the UI thread to do so. Closing only hides
 * the window, and a Windows+H hotkey shows it again. The connectedDevices field holds at most one
 * child window, created on demand and dropped when sharing stops or its LoadWindow callback runs.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Drawing;
using System.Threading;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Navigation;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using System.Runtime.InteropServices;

using Microsoft.Win32;

using Beet.i18n;
using Beet.ui;

using MessageBox = System.Windows.Forms.MessageBox;

using Brush = System.Windows.Media.Brush;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Control = System.Windows.Controls.Control;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Binding = System.Windows.Data.Binding;
using Application = System.Windows.Application;
using Window = System.Windows.Window;

using NLog;
using Message = Beet.i18n.Message;

namespace Beet {
// Suppress message 'CA1601 : Do not use timer parameters' because we do not have 
// UI widgets that could be used instead
[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1601")]
public partial class MainWindow : Window {
  private static Logger logger = LogManager.GetLogger("MainWindow");

  /// <summary>
  /// Paths appended to App.ServerBase; NEWS_URI is also the only http address the embedded browser
  /// may load in place, as webBrowser_Navigating checks.
  /// </summary>
  public const string CHECK_URI = "/app/check.html";
  public const string NEWS_URI = "/app/news.html";
  public const string HELP_URI = "/app/help.html";

  /// <summary>
  /// Kept in a field so the hourly news timer stays referenced, and so is not collected, for as
  /// long as the window lives.
  /// </summary>
  private Timer timer;
  /// <summary>
  /// Level seen by the previous Refresh, so the popup opens only on a change into Ok and not on
  /// every property change.
  /// </summary>
  private StatusLevel lastSharingStatus;
  private HotKey hotkey;
  /// <summary>
  /// The single connected-devices window, or null when none exists; reused by
  /// ShowConnectedDevicesLink_Click.
  /// </summary>
  private ConnectedDevicesWindow connectedDevices;

  public App App { get { return Application.Current as App; } }
  public Layout Layout { get; private set; }
  public string Test { get { return "TEST"; } }

  // Hotkeys ---------------------------------------------------------------------------------------
  [DllImport("user32.dll", SetLastError=true)]
  private static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vlc);
  [DllImport("user32.dll", SetLastError=true)]
  private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

  /// <summary>
  /// ChooseLayout runs before InitializeComponent so Layout already has a value while the XAML is
  /// loaded.
  /// </summary>
  public MainWindow() {
    ChooseLayout();
    InitializeComponent();
    App.Tethering.PropertyChanged += OnTetheringPropertyChanged;
  }
  
  public void ShowWindow() {
    Visibility = Visibility.Visible;
    Show();
    Activate();
  }
  
  private void ChooseLayout() {
    // Primary monitor height in pixels: a 1024x600 screen gives 600, which is below 700, so it
    // gets NetbookLayout; a 1366x768 screen gets StandardLayout.
    int screenHeight = System.Windows.Forms.SystemInformation.PrimaryMonitorSize.Height;
    if (screenHeight < 700)
      Layout = new NetbookLayout();
    else
      Layout = new StandardLayout();
  }
  
  /// <summary>
  /// The property name is ignored, so any change to the controller redraws everything in Refresh.
  /// </summary>
  private void OnTetheringPropertyChanged(object sender, PropertyChangedEventArgs eventArgs) {
    Refresh();
  }

  public void Refresh() {
    ITetheringController tethering = App.Tethering;
    
    // The countdown replaces the info text only while tethering is active and auto-deactivation is
    // armed; in every other case the info text is shown and the countdown hidden.
    if (tethering.Active && tethering.AutoDeactivation.Armed) {
      Info.Visibility = Visibility.Hidden;
      AutoDeactivateInfoWrapper.Visibility = Visibility.Visible;
      AutoDeactivateInfo.Text = Message.Format("AutoDeactivate.ShortInfo",
                                               tethering.AutoDeactivation.MinutesToFire);
    } else {
      Info.Visibility = Visibility.Visible;
      AutoDeactivateInfoWrapper.Visibility = Visibility.Hidden;
    }

    // Show 'may share' notification
    StatusLevel sharingStatus = tethering.SharingStatus.Level;
    // All four conditions must hold: the level changed to Ok since the last Refresh, the window is
    // active, the user setting allows the popup, and it is not already open. For example, None
    // then Ok opens it, but a later Ok then Ok refresh does not.
    if (sharingStatus != lastSharingStatus
        && sharingStatus == StatusLevel.Ok
        && IsActive
        && Properties.Settings.Default.MayShareNotificationEnabled
        && !MaySharePopup.IsOpen) {
      MaySharePopup.IsOpen = true;
      logger.Info("showing 'may share' notification");
      // Closes the popup after 10 s; if it was already closed by one of the window events below,
      // this only sets IsOpen to false again.
      After(TimeSpan.FromSeconds(10), () => {
                                        MaySharePopup.IsOpen = false;
                                        logger.Info("hiding 'may share' notification");
                                      });
    }
    // Hide connected devices window
    if (sharingStatus == StatusLevel.None && connectedDevices != null) {
      connectedDevices.Close();
      connectedDevices = null;
    }
    // Stored last so the comparison above always sees the level from the previous call.
    lastSharingStatus = sharingStatus;
  }
  
  /// <summary>
  /// One-shot timer on the calling thread's dispatcher, so the action runs on the UI thread when
  /// called from it. The timer stops itself before invoking, so it fires once. Earlier timers are
  /// never cancelled: clicking "show password" twice five seconds apart hides the password ten
  /// seconds after the first click.
  /// </summary>
  private static void After(TimeSpan timespan, Action action) {
    var timer = new DispatcherTimer();
    timer.Interval = timespan;
    timer.Tick += delegate(object sender, EventArgs e) {
      timer.Stop();
      action.Invoke();
    };
    timer.Start();
  }

  private string GetUserAgent() {
    string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
    string osVersion = Environment.OSVersion.VersionString;
    return "AlsaRo Hotspot/" + version + " (" + osVersion + ")";
  }
  
  /// <summary>
  /// Runs on a thread-pool thread through the Timer; dummy is the null timer state. Any exception,
  /// including the 10000 ms timeout or a body without the expected phrase, falls through to the
  /// local page.
  /// </summary>
  private void LoadNews(object dummy) {
    try {
      var uri = new Uri(App.ServerBase + CHECK_URI);
      var request = (HttpWebRequest)WebRequest.Create(uri);
      var cookies = new CookieContainer();
      request.CookieContainer = cookies;
      request.UserAgent = GetUserAgent();
      request.Headers.Add(HttpRequestHeader.AcceptLanguage, Translator.Instance.Language);
      request.Timeout = 10000;
      // Device token cookie: a stored token is sent with the request; if none is stored, one taken
      // from the response is persisted.
      const string deviceTokenName = "dt";
      string deviceToken = Properties.Settings.Default.DeviceToken;
      bool deviceTokenIsSet = !String.IsNullOrEmpty(deviceToken);
      if (deviceTokenIsSet) {
        cookies.Add(new Cookie(deviceTokenName, deviceToken) {Domain = uri.Host});
      }
      logger.Info("looking if news server is up and running @ " + uri);
      using (var response = (HttpWebResponse)request.GetResponse()) {
        if (!deviceTokenIsSet) {
          deviceToken = FindCookie(response.Cookies, deviceTokenName);
          if (!String.IsNullOrEmpty(deviceToken)) {
            // Settings are written and saved on the UI thread; Invoke blocks this timer thread
            // until that finishes.
            Dispatcher.Invoke(new Action(delegate {
                                Properties.Settings.Default.DeviceToken = deviceToken;
                                Properties.Settings.Default.Save();
                              }));
          }
        }
        using (var stream = response.GetResponseStream()) {
          StreamReader reader = new StreamReader(stream);
          string responseText = reader.ReadToEnd();
          // The server counts as up only when the body contains this phrase; anything else is
          // thrown into the catch below.
          if (!responseText.Contains("up and running")) {
            throw new Exception("unexpected response");
          }
          logger.Info("news server reachable");
        }
      }
      SafeSetWebBrowserUri(App.ServerBase + NEWS_URI);
    } catch (Exception ex) {
      logger.Info("server not reachable: " + ex.Message);
      SafeSetWebBrowserUri(GetStaticUri());
    }
  }

  /// <summary>
  /// Returns the value of the first cookie whose name matches exactly, comparing case-sensitively,
  /// or null when none does.
  /// </summary>
  private static string FindCookie(CookieCollection cookies, string name) {
    foreach (Cookie cookie in cookies) {
      if (cookie.Name == name)
        return cookie.Value;
    }
    return null;
  }

  /// <summary>
  /// Language "de" gives html\info_de.html, made absolute against the process's current directory.
  /// </summary>
  private string GetStaticUri() {
    string language = Translator.Instance.Language;
    string uri = @"html\info_" + language + @".html";
    return System.IO.Path.GetFullPath(uri);
  }
  
  // WebBrowser.Source is a dependency property so it can only be set via Dispatcher.Invoke
  private void SafeSetWebBrowserUri(string uri) {
    // Errors are caught inside the delegate, so a failed navigation is only logged and never
    // reaches the fallback in LoadNews. The browser becomes visible 3 s after Source is set.
    Dispatcher.Invoke(new Action(() => {
                        try {
                          webBrowser.Source = new Uri(uri);
                          After(TimeSpan.FromSeconds(3),
                                delegate { webBrowser.Visibility = Visibility.Visible; });
                        } catch (Exception ex) {
                          logger.ErrorException("cannot navigate", ex); 
                        }
                      }));
  }
  
  /// <summary>
  /// Shows the window first so the dialog has a visible owner; no dialog opens while a modal one is
  /// already running on this thread, the same guard Settings_Click uses.
  /// </summary>
  public void ShowAboutDialog() {
    ShowWindow();
    if (!ComponentDispatcher.IsThreadModal) {
      var dialog = new AboutDialog {Owner = this};
      dialog.ShowDialog();
    }
  }
  
  private void Settings_Click(object sender, RoutedEventArgs e) {
    if (!ComponentDispatcher.IsThreadModal) {
      var dialog = new SettingsDialog {Owner = this};
      dialog.ShowDialog();
    }
  }
  
  private void ResetVolume_Click(object sender, RoutedEventArgs e) {
    App.Tethering.ResetVolume();
  }
  
  private void Image_MouseDown(object sender, MouseButtonEventArgs e) {
    ShowAboutDialog();
  }
  
  private void ShowPasswordLink_Click(object sender, RoutedEventArgs e) {
    ShowPasswordLinkBlock.Visibility = Visibility.Collapsed;
    PasswordBlock.Visibility = Visibility.Visible;
    // The password stays revealed for 10 s, then the link comes back.
    After(TimeSpan.FromSeconds(10), () => {
                                      ShowPasswordLinkBlock.Visibility = Visibility.Visible;
                                      PasswordBlock.Visibility = Visibility.Collapsed;
                                    });
  }

  private void ShowConnectedDevicesLink_Click(object sender, RoutedEventArgs e) {
    if (!ComponentDispatcher.IsThreadModal) {
      if (connectedDevices == null) {
        connectedDevices = new ConnectedDevicesWindow();
        connectedDevices.Owner = this;
      }
      // The callback only clears the field, so a later click builds a new window instead of
      // reusing a closed one.
      connectedDevices.LoadWindow(delegate { HideConnectedDevices(); });
    }
  }
  
  private void HideConnectedDevices() {
    connectedDevices = null;
  }
  
  private void ShowHelpLink_Click(object sender, RoutedEventArgs e) {
    App.OpenInBrowser(App.ServerBase + HELP_URI);
  }
  
  private void ShareLink_Click(object sender, RoutedEventArgs e) {
    MaySharePopup.IsOpen = false;
    string ssid = App.Tethering.Settings.CustomSsid;
    string password = App.Tethering.Settings.CustomPassword;
    // SSID and password are percent-escaped, for example "My Net" becomes "My%20Net". The whole
    // string is then UTF-8 encoded and Base64-encoded into the path after /sh/.
    string content = "name=" + Uri.EscapeDataString(ssid)
      + "&password=" + Uri.EscapeDataString(password)
      + "&dt=" + Properties.Settings.Default.DeviceToken;
    byte[] encoded = new UTF8Encoding().GetBytes(content);
    string uri = App.ServerBase + "/sh/" + Convert.ToBase64String(encoded);
    App.OpenInBrowser(uri);
  }

  private void webBrowser_Navigating(object sender, NavigatingCancelEventArgs e) {
    string uri = e.Uri.AbsoluteUri;
    // Any http or https link that does not end with NEWS_URI opens in the external browser and is
    // cancelled here; local file pages and the news page load in place.
    if (uri.StartsWith("http") && !uri.EndsWith(NEWS_URI)) {
      App.OpenInBrowser(uri);
      e.Cancel = true;
    }
  }

  private void Window_Loaded(object sender, RoutedEventArgs e) {
    // A due time of zero runs LoadNews immediately on the thread pool, then every hour.
    timer = new Timer(LoadNews, null, TimeSpan.FromMilliseconds(0), TimeSpan.FromHours(1));
  }

  private void Window_Initialized(object sender, EventArgs e) {
    try {
      // A registration failure is only logged; the window still works without the hotkey.
      hotkey = new HotKey(ModifierKeys.Windows, System.Windows.Forms.Keys.H, this);
      hotkey.RegisterHotKey();
      hotkey.HotKeyPressed += delegate { ShowWindow(); };
    } catch (Exception ex) {
      logger.Error("cannot register hotkey", ex);
    }
  }

  /// <summary>
  /// Cancelling the close turns it into a hide, so the window and its state survive. The devices
  /// window is hidden too, and IsVisibleChanged shows it again.
  /// </summary>
  private void Window_Closing(object sender, CancelEventArgs e) {
    MaySharePopup.IsOpen = false;
    Hide();
    if (connectedDevices != null) {
      connectedDevices.Hide();
    }
    e.Cancel = true;
  }

  private void TheMainWindow_LocationChanged(object sender, EventArgs e) {
    // This handler and the next four close the popup so it does not float detached from a moved,
    // minimized, unfocused or deactivated window.
    MaySharePopup.IsOpen = false;
  }

  private void TheMainWindow_LostFocus(object sender, RoutedEventArgs e) {
    MaySharePopup.IsOpen = false;
  }

  private void TheMainWindow_StateChanged(object sender, EventArgs e) {
    MaySharePopup.IsOpen = false;
  }

  private void TheMainWindow_MouseDown(object sender, MouseButtonEventArgs e) {
    MaySharePopup.IsOpen = false;
  }

  private void TheMainWindow_Deactivated(object sender, EventArgs e) {
    MaySharePopup.IsOpen = false;
  }

  private void TheMainWindow_IsVisibleChanged(object sender,
                                                 DependencyPropertyChangedEventArgs e) {
    // Brings back the devices window that Window_Closing hid.
    if (IsVisible && connectedDevices != null) {
      connectedDevices.Show();
    }
  }

  public void TheMainWindow_TrayBalloonTipClicked(object sender, EventArgs e) {
    ShowWindow();
  }

  private void ExtendLink_Click(object sender, RoutedEventArgs e) {
    var dialog = new ExtendDialog { Owner = this };
    dialog.ShowDialog();
  }
}
}
