using System;
using System.Windows.Input;
using System.Windows.Markup;

namespace Beet.Commands
{
    /// <summary>
    /// Base of the tray menu commands, which can always run. As a markup extension,
    /// {cmd:ActiveCommand} gives the one shared instance of T.
    /// </summary>
    public abstract class CommandBase<T> : MarkupExtension, ICommand where T : class, new()
    {
        private static T command;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return command ?? (command = new T());
        }

        /// <summary>
        /// Never raised: CanExecute does not change.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public abstract void Execute(object parameter);
    }
}
