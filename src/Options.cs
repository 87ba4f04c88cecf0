using System;
using System.Globalization;
using System.Reflection;
using Microsoft.Win32;

namespace norsaRen
{
    /// <summary>
    /// The program's settings, stored per user in the registry under Software\Company\Product.
    /// </summary>
    public static class Options
    {
        /// <summary>
        /// The operator tracker page that the browser loads at start and on Refresh.
        /// </summary>
        public const string DEFAULT_SERVER = "http://login.example/operator/tracker.php";

        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static readonly AssemblyInfo info = new AssemblyInfo(typeof(Options).Assembly);

        private static readonly string keyPath = @"Software\" + info.CompanyName + @"\" + info.ProductName;

        /// <summary>
        /// Runs on the first use of Options, which is the start of the program (Main parses the
        /// command line first): the settings key is made here, so only the first run finds none.
        /// </summary>
        static Options()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                IsFirstRun = key == null;
            }
            Registry.CurrentUser.CreateSubKey(keyPath).Close();
        }

        /// <summary>
        /// True when the settings key did not exist when the program started.
        /// </summary>
        public static bool IsFirstRun { get; private set; }

        /// <summary>
        /// The current user's Run entry for this exe, so that Windows starts it at logon.
        /// </summary>
        public static bool AutoStart
        {
            get
            {
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKeyPath))
                {
                    return run != null && ExeCommand.Equals(run.GetValue(info.ProductName) as string, StringComparison.OrdinalIgnoreCase);
                }
            }
            set
            {
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKeyPath))
                {
                    if (value)
                        run.SetValue(info.ProductName, ExeCommand);
                    else
                        run.DeleteValue(info.ProductName, false);
                }
            }
        }

        public static bool ShowInTaskBar
        {
            get { return bool.Parse(Get("ShowInTaskBar", "True")); }
            set { Set("ShowInTaskBar", value); }
        }

        public static bool HideMainWindow
        {
            get { return bool.Parse(Get("HideMainWindow", "False")); }
            set { Set("HideMainWindow", value); }
        }

        public static bool DisconnectOnLock
        {
            get { return bool.Parse(Get("DisconnectOnLock", "False")); }
            set { Set("DisconnectOnLock", value); }
        }

        public static bool DisconnectOnScreenSaver
        {
            get { return bool.Parse(Get("DisconnectOnScreenSaver", "False")); }
            set { Set("DisconnectOnScreenSaver", value); }
        }

        public static string SipUser
        {
            get { return Get("SipUser", ""); }
            set { Set("SipUser", value); }
        }

        public static string SipPassword
        {
            get { return Get("SipPassword", ""); }
            set { Set("SipPassword", value); }
        }

        public static string SipDomain
        {
            get { return Get("SipDomain", ""); }
            set { Set("SipDomain", value); }
        }

        public static string SipPort
        {
            get { return Get("SipPort", "5060"); }
            set { Set("SipPort", value); }
        }

        /// <summary>
        /// Reads the command line: "Name=value" sets the option of that name, a bare "/Name" sets
        /// a yes/no option to true. An unknown name, or a value the option cannot take, is written
        /// to the log and skipped.
        /// </summary>
        public static void parseParameters(string[] args)
        {
            foreach (string arg in args)
            {
                string name = arg.TrimStart('/', '-');
                string value = null;
                int equals = name.IndexOf('=');
                if (equals >= 0)
                {
                    value = name.Substring(equals + 1);
                    name = name.Substring(0, equals);
                }
                PropertyInfo option = typeof(Options).GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase);
                if (option != null && option.GetSetMethod() != null && (value != null || option.PropertyType == typeof(bool)))
                {
                    try
                    {
                        option.SetValue(null, value == null ? true : Convert.ChangeType(value, option.PropertyType, CultureInfo.InvariantCulture));
                        continue;
                    }
                    catch (FormatException)
                    {
                    }
                }
                LogHelper.WriteLogEntry("Option skipped: " + arg);
            }
        }

        private static string ExeCommand
        {
            get { return "\"" + typeof(Options).Assembly.Location + "\""; }
        }

        private static string Get(string name, string defaultValue)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath))
            {
                object value = key != null ? key.GetValue(name) : null;
                return value != null ? value.ToString() : defaultValue;
            }
        }

        private static void Set(string name, object value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath))
            {
                key.SetValue(name, value.ToString());
            }
        }
    }
}
