using System;
using System.IO;

namespace norsaRen
{
    /// <summary>
    /// Writes the program's log: one time-stamped line per entry in the user's local application
    /// data, under NorsaRen, beside the browser cache.
    /// </summary>
    public static class LogHelper
    {
        private static readonly object syncRoot = new object();

        /// <summary>
        /// Never throws: Main logs before anything else exists, so a log that cannot be written is
        /// skipped.
        /// </summary>
        public static void WriteLogEntry(string message)
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorsaRen");
                Directory.CreateDirectory(folder);
                lock (syncRoot)
                {
                    File.AppendAllText(Path.Combine(folder, "norsaRen.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }
}
