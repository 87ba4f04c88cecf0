using System.Runtime.InteropServices;

namespace norsaRen.screensaver
{
    /// <summary>
    /// Asks Windows about the screen saver.
    /// </summary>
    public class ScreenSaver
    {
        private const uint SPI_GETSCREENSAVERRUNNING = 0x0072;

        [DllImport("user32.dll")]
        private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, ref bool pvParam, uint fWinIni);

        /// <summary>
        /// True while the screen saver runs.
        /// </summary>
        public static bool GetScreenSaverRunning()
        {
            bool running = false;
            SystemParametersInfo(SPI_GETSCREENSAVERRUNNING, 0, ref running, 0);
            return running;
        }
    }
}
