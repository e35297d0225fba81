/*
 * Flips the Active flag of the application's tethering controller each time the command runs,
 * reading App.Tethering anew on each call.
 */
using System.Windows;

namespace Beet.Commands
{
    public class ActiveCommand : CommandBase<ActiveCommand>
    {
        public override void Execute(object parameter)
        {
            App app = (App)Application.Current;

            ITetheringController conn = app.Tethering;

            //Invert on every change
            conn.Active = !conn.Active;
        }
    }
}
