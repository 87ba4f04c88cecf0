using System;
using System.Windows.Input;

namespace norsaRen
{
    /// <summary>
    /// The tray icon's left click: shows the main window.
    /// </summary>
    public class NotifyIconCommand : ICommand
    {
        private readonly MainWindow window;

        public NotifyIconCommand(MainWindow window)
        {
            this.window = window;
        }

        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            window.ShowWindow();
        }
    }
}
