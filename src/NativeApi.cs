using System;
using System.Runtime.InteropServices;

namespace norsaRen
{
    /// <summary>
    /// Encapsulated native (user32) API functions.
    /// </summary>
    public class NativeApi
    {
        /// <summary>
        /// Gets the handle to the currently active window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        /// <summary>
        /// Gets a handle to top window for a given parent window.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern IntPtr GetTopWindow(IntPtr parent);
    }
}
