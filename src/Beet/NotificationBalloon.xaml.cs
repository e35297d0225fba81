using NLog;
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

using Hardcodet.Wpf.TaskbarNotification;
using System.Windows.Media.Animation;

namespace Beet {
    public partial class NotificationBalloon {
        public static readonly DependencyProperty BalloonTextProperty = DependencyProperty.Register(
            "BalloonText", typeof(string), typeof(NotificationBalloon),
            new FrameworkPropertyMetadata(""));

        /// <summary>
        /// Set once closing starts and never reset, so hovering during the fade-out cannot restart
        /// the close timer.
        /// </summary>
        private bool isClosing = false;

        /// <summary>
        /// Shown under the balloon text as "Version " followed by the four-part assembly version.
        /// </summary>
        public String Version {
            get {
                return "Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            }
        }

        /// <summary>
        /// Calls InitializeComponent.
        /// </summary>
        public NotificationBalloon() {
            this.InitializeComponent();

			// Lets OnBalloonClosing cancel the immediate close. The FadeOut storyboard then closes
			// the popup in OnFadeOutCompleted.
			TaskbarIcon.AddBalloonClosingHandler(this, this.OnBalloonClosing);
        }

		#region Handlers

        private void Hyperlink_Click(object sender, RoutedEventArgs e) {
            App.OpenInBrowser((sender as Hyperlink).NavigateUri.ToString());
        }
		
		/// <summary>
		/// By subscribing to the <see cref="TaskbarIcon.BalloonClosingEvent"/>
		/// and setting the "Handled" property to true, we suppress the popup
		/// from being closed in order to display the custom fade-out animation.
		/// </summary>
        private void OnBalloonClosing(object sender, RoutedEventArgs e) {
			e.Handled = true; //suppresses the popup from being closed immediately
            isClosing = true;
		}

		/// <summary>
		/// Resolves the <see cref="TaskbarIcon"/> that displayed
		/// the balloon and requests a close action.
		/// </summary>
		private void imgClose_MouseDown(object sender, MouseButtonEventArgs e) {
			//the tray icon assigned this attached property to simplify access
			TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
			taskbarIcon.CloseBalloon();
		}
		
		/// <summary>
		/// If the user is hovering over the balloon, we want to stop the countdown
		/// to closing it.
		/// </summary>
		private void grid_MouseEnter(object sender, MouseEventArgs e) {
			if (isClosing) return; //avoids mouse-over giving the impression that the fade-out can be undone

			//the tray icon assigned this attached property to simplify access
			TaskbarIcon taskbarIcon = TaskbarIcon.GetParentTaskbarIcon(this);
			taskbarIcon.ResetBalloonCloseTimer();
		}

        #endregion

        /// <summary>
        /// Closes the popup once the fade-out storyboard has completed.
        /// </summary>
        private void OnFadeOutCompleted(object sender, EventArgs e) {
            // The balloon's Parent must be the hosting Popup, or the direct cast throws.
            var popup = (Popup)(Parent);
            popup.IsOpen = false;
        }
    }
}
