using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Beet.util;

namespace Beet {
    /// <summary>
    /// Edits the hotspot's name and password, the auto-deactivation minutes and the update and
    /// notification options. Only OK stores them.
    /// </summary>
    public partial class SettingsDialog {

        private PasswordStrengthMeter passwordStrengthMeter = new PasswordStrengthMeter();

        public App App { get { return Application.Current as App; } }

        public SettingsDialog() {
            InitializeComponent();
            var settings = Properties.Settings.Default;
            this.Ssid.Text = settings.CustomSsid;
            // Raises TextChanged, which shows the stored password's strength.
            this.Password.Text = settings.CustomPassword;
            this.AutoDeactivateMinutes.Text = settings.AutoDeactivateMinutes.ToString();
            this.AutomaticUpdates.IsChecked = settings.AutomaticUpdates;
            this.MayShareNotification.IsChecked = settings.MayShareNotificationEnabled;
        }

        private void Password_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) {
            passwordStrengthMeter.SetPassword(this.Password.Text);
            this.PasswordStrengthText.Text = passwordStrengthMeter.GetStrengthText();
            this.PasswordStrengthText.Foreground = passwordStrengthMeter.GetStrengthColor();
        }

        /// <summary>
        /// Only ASCII digits can be typed. Pasted text is not filtered, OK parses it.
        /// </summary>
        private void AutoDeactivateMinutes_PreviewTextInput(object sender, TextCompositionEventArgs e) {
            foreach (char c in e.Text) {
                if (c < '0' || c > '9') {
                    e.Handled = true;
                }
            }
        }

        private void CheckUpdatesButton_Click(object sender, RoutedEventArgs e) {
            // Forced, and with this window as the parent of the update message boxes.
            var updateClient = new Update.UpdateClient();
            updateClient.PrepareUpdateManager(true, new WindowInteropHelper(this).Handle);
            updateClient.Update(true);
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) { this.Close(); }

        private void OkButton_Click(object sender, RoutedEventArgs e) {
            var settings = Properties.Settings.Default;
            settings.CustomSsid = this.Ssid.Text;
            settings.CustomPassword = this.Password.Text;
            // Empty or out-of-range text becomes 0, that is, never.
            int minutes;
            int.TryParse(this.AutoDeactivateMinutes.Text, out minutes);
            settings.AutoDeactivateMinutes = minutes;
            settings.AutomaticUpdates = this.AutomaticUpdates.IsChecked == true;
            settings.MayShareNotificationEnabled = this.MayShareNotification.IsChecked == true;
            settings.Save();
            this.App.Tethering.Settings = new Settings {
                CustomSsid = settings.CustomSsid, CustomPassword = settings.CustomPassword
            };
            Close();
        }
    }
}
