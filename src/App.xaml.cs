using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;

namespace norsaRen
{
    public partial class App : Application
    {
        static AssemblyInfo info;

        /// <summary>
        /// Ermittelt und erstellt den Pfad des Anwendungsdatenverzeichnisses.
        /// </summary>
        /// <param name="basePath">Der Pfad des Speicherorts, in dem die Verzeichnishierarchie angelegt werden soll.</param>
        /// <returns>Der erstellte Verzeichnisplatz.</returns>
        static string GetDataPath(string basePath)
        {
            // vorhandene Assemblyattribute auslesen
            string companyName = App.Info.CompanyName;
            string productName = App.Info.ProductName;
            string versionString = App.Info.Version.ToString();
            // AppData-Pfad zusammenbauen
            string appDataPath = string.Format(CultureInfo.CurrentCulture, 
                @"{0}{4}{1}{4}{2}{4}{3}", 
                basePath, 
                companyName,
                productName, 
                versionString,
                Path.DirectorySeparatorChar);
            // falls kein entsprechender Ordner existiert, erstellen
            if (!Directory.Exists(appDataPath))
                Directory.CreateDirectory(appDataPath);
            // gibt den Verzeichnispfad zurück
            return appDataPath;
        }

        /// <summary>
        /// Fasst die wesentlichen Informationen der Assembly in einem Objekt zusammen.
        /// </summary>
        internal static AssemblyInfo Info
        {
            get
            {
                // Built on first access and cached, so later calls return the same instance.
                if (info == null)
                {
                    Assembly assembly = Assembly.GetEntryAssembly();
                    // GetEntryAssembly can return null, for example when code is entered from
                    // unmanaged code; the caller of this getter is used instead.
                    if (assembly == null)
                        assembly = Assembly.GetCallingAssembly();
                    info = new AssemblyInfo(assembly);
                }

                return info;
            }
        }

        /// <summary>
        /// Einstiegspunkt für die Anwendung.
        /// </summary>
        /// <param name="args">Schalter- und Namenswerte, die an die Anwendung übergeben werden.</param>
        [STAThread]
        static void Main(string[] args)
        {
            // The numbered entries show in the log how far startup got.
            LogHelper.WriteLogEntry("Start 1");
            Options.parseParameters(args);
            LogHelper.WriteLogEntry("Start 2");
            // A failure to turn on auto-start is swallowed so that startup continues.
            if (Options.IsFirstRun)
            {
                // set it to auto start on first run
                // this way newly installed versions of the tray 
                // will be started
                try
                {
                    Options.AutoStart = true;
                }
                catch { }
            }
            LogHelper.WriteLogEntry("Start 3");
            LogHelper.WriteLogEntry("Start 4");
            App app = new App();
            LogHelper.WriteLogEntry("Start 5");
            app.InitializeComponent();
            LogHelper.WriteLogEntry("Start 6");
            try
            {
                // Exceptions leaving the message loop are only logged; Main then returns and the
                // process ends.
                app.Run();
            }
            catch (Exception ex)
            {
                LogHelper.WriteLogEntry(ex.Message);
                LogHelper.WriteLogEntry(ex.StackTrace);
            }
        }
        /// <summary>
        /// The single-instance setup runs before the data folder and main window are created.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            // make this a single instance
            WPFSingleInstance.Make(SecondInstance);
            // hier wird der Datenpfad für den aktuell angemeldeten Anwender ermittelt
            string appDataPath = GetDataPath(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            // Hauptfenster instantiieren
            this.MainWindow = new MainWindow(appDataPath);
            // Hauptfenster anzeigen
            this.MainWindow.Show();
            // Eventhandler ausführen
            base.OnStartup(e);
        }

        /// <summary>
        /// Callback for another instance; MainWindow may still be null if this runs before
        /// OnStartup has assigned it.
        /// </summary>
        private void SecondInstance(object obj)
        {
            if (this.MainWindow != null)
            {
                this.MainWindow.Activate();
            }
        }
    }
}
