/*
 * Dialog for extending the tethering auto-deactivation timer by a number of minutes the user
 * types, starting at 15. While the dialog is open, it listens to the app-wide tethering object and
 * shows or hides the remaining-time info. OK passes the minutes to the timer, refreshes the main
 * window and closes the dialog.
 */
using Beet.i18n;
using NLog;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Beet {
    public partial class ExtendDialog {

        private static Logger logger = LogManager.GetLogger("ExtendDialog");

        public App App { get { return Application.Current as App; } }

        public ExtendDialog() {
            InitializeComponent();
            this.AutoDeactivateMinutes.Text = "15";
            PropertyChangedEventHandler onTetheringChanged = (sender, e) => {
                this.SyncAutoDeactivateInfo();
            };
            this.App.Tethering.PropertyChanged += onTetheringChanged;
            // The tethering object is shared by the whole application, so the handler is removed
            // on close; otherwise the object would keep referencing and updating the closed
            // dialog.
            this.Closed += (sender, e) => this.App.Tethering.PropertyChanged -= onTetheringChanged;
        }

        private void SyncAutoDeactivateInfo() {
            IAutoDeactivation auto = this.App.Tethering.AutoDeactivation;
            // The info section appears only when tethering is active and the timer is armed; when
            // hidden, the text is left as it was.
            bool visible = this.App.Tethering.Active && auto.Armed;
            this.SectionAutoDeactivate.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (visible) {
                this.InfoAutoDeactivate.Text = new Message("AutoDeactivate.Info", auto.MinutesToFire).ToString();
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) { this.Close(); }

        private void OkButton_Click(object sender, RoutedEventArgs e) {
            // Empty or unparsable text reaches Extend as 0, for example "" gives 0.
            this.App.Tethering.AutoDeactivation.Extend(toInt(AutoDeactivateMinutes.Text));
            MainWindow mainWindow = this.App.MainWindow as MainWindow;
            mainWindow.Refresh();
            Close();
        }

        private void ExtendDialog_Initialized(object sender, System.EventArgs e) {
            SyncAutoDeactivateInfo();
        }

        private int toInt(string str) {
            int result = 0;
            // A failed parse, including overflow such as "99999999999", leaves result at 0.
            int.TryParse(str, out result);
            return result;
        }

        private void TextBlock_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Marking the event handled stops the typed text from being inserted. Char.IsNumber
            // also accepts characters like '²', which int.TryParse rejects, so such text becomes 0
            // in toInt.
            e.Handled = !AreAllValidNumericChars(e.Text);
            base.OnPreviewTextInput(e);
        }

        private bool AreAllValidNumericChars(string str)
        {
            // An empty string counts as valid.
            foreach (char c in str)
            {
                if (!System.Char.IsNumber(c))
                    return false;
            }

            return true;
        }
    }
}
