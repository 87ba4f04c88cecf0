// Stand-in for Hardcodet.NotifyIcon.Wpf, which the registry does not serve. The tray icon itself
// (Icon, LeftClickCommand, the context menu) comes from the served package H.NotifyIcon.Wpf; this
// adds the calls that MainWindow makes under the Hardcodet names.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using H.NotifyIcon.Core;

// H.NotifyIcon.Wpf maps the same XML namespace to its own types, and the XAML compiler takes its
// mapping first; the second namespace, compatible with the first, makes tb:TaskbarIcon the type
// below.
[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]
[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar/stand-in", "Hardcodet.Wpf.TaskbarNotification")]
[assembly: XmlnsCompatibleWith("http://www.hardcodet.net/taskbar", "http://www.hardcodet.net/taskbar/stand-in")]

namespace Hardcodet.Wpf.TaskbarNotification
{
    public enum BalloonIcon
    {
        Info = NotificationIcon.Info
    }

    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
        /// <summary>
        /// The custom balloon that holds every balloon shown by ShowCustomMultiBalloon.
        /// </summary>
        private DockPanel multiBalloonPanel;

        public void ShowBalloonTip(string title, string message, BalloonIcon symbol)
        {
            ShowNotification(title, message, (NotificationIcon)symbol);
        }

        /// <summary>
        /// Shows several custom balloons at once: each is docked into one DockPanel, which is shown
        /// as the custom balloon while it is open. A balloon leaves by removing itself from that
        /// panel.
        /// </summary>
        public void ShowCustomMultiBalloon(UIElement balloon, PopupAnimation animation, int? timeout)
        {
            if (multiBalloonPanel == null || multiBalloonPanel.Children.Count == 0 || CustomBalloon == null || !CustomBalloon.IsOpen)
            {
                multiBalloonPanel = new DockPanel { LastChildFill = false };
                ShowCustomBalloon(multiBalloonPanel, animation, timeout);
            }
            DockPanel.SetDock(balloon, Dock.Bottom);
            multiBalloonPanel.Children.Add(balloon);
        }
    }
}
