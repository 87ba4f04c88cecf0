using System.Drawing;

namespace norsaRen
{
    /// <summary>
    /// The program's resources: the tray icon and the texts that MainWindow shows.
    /// </summary>
    internal static class ApplicationRes
    {
        /// <summary>
        /// The tray icon, a blank placeholder embedded in the build.
        /// </summary>
        internal static Icon Notify
        {
            get { return new Icon(typeof(ApplicationRes).Assembly.GetManifestResourceStream("norsaRen.Notify.ico")); }
        }

        internal const string exitConfirmation = "Do you really want to exit?";

        /// <summary>
        /// The window title while the page loads; {0} is the program's title.
        /// </summary>
        internal const string labelLoading = "{0} - Loading...";
    }
}
