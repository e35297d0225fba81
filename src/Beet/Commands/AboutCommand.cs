/*
 * Command that ignores its parameter and asks the application's main window to show its about
 * dialog.
 */
using System.Windows;

namespace Beet.Commands {
    public class AboutCommand : CommandBase<AboutCommand> {

        public AboutCommand() { }

        public override void Execute(object parameter) {
            App app = (App) System.Windows.Application.Current;
            MainWindow mainWindow = app.MainWindow as MainWindow;
            mainWindow.ShowAboutDialog();
        }
    }
}
