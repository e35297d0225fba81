using System;
using System.ComponentModel;
using System.Windows;

namespace Beet {
    /// <summary>
    /// Lists the devices connected to the hotspot and refreshes the list whenever the tethering
    /// state changes, until it is closed.
    /// </summary>
    public partial class ConnectedDevicesWindow {

        private Action closedCallback;

        public App App { get { return Application.Current as App; } }

        public ConnectedDevicesWindow() {
            InitializeComponent();
            this.App.Tethering.PropertyChanged += OnTetheringPropertyChanged;
        }

        /// <summary>
        /// Shows the window with the current devices, or brings it forward if already shown. The
        /// callback runs once the window is closed.
        /// </summary>
        public void LoadWindow(Action closedCallback) {
            this.closedCallback = closedCallback;
            RefreshDevices();
            Show();
            Activate();
        }

        /// <summary>
        /// Items.Refresh also catches changes inside a list that is set again unchanged.
        /// </summary>
        private void RefreshDevices() {
            this.Devices.ItemsSource = ((TetheringClient)this.App.Tethering).Clients;
            this.Devices.Items.Refresh();
        }

        private void OnTetheringPropertyChanged(object sender, PropertyChangedEventArgs e) {
            RefreshDevices();
        }

        private void ConnectedDevicesWindow_Closed(object sender, EventArgs e) {
            this.App.Tethering.PropertyChanged -= OnTetheringPropertyChanged;
            closedCallback();
        }
    }
}
