using Beet.i18n;
using System.Windows;
using System.Windows.Controls;

namespace Beet.Commands
{
    /// <summary>
    /// The command executed by the user to access to the settings.
    /// </summary>
    public class SettingsCommand : CommandBase<SettingsCommand>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public SettingsCommand()
        {
        }

        /// <summary>
        /// Execute the command.
        /// </summary>
        /// <param name="parameter">Command parameter</param>
        public override void Execute(object parameter)
        {
            // The window is shown and activated first, so the click handler works on a visible,
            // focused window.
            var app = (App)Application.Current;
            app.MainWindow.Show();
            app.MainWindow.Activate();
            // The main window must define a Button named SettingsButton.
            Button settingsButton = app.MainWindow.FindName("SettingsButton") as Button;
            settingsButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        }
    }
}
