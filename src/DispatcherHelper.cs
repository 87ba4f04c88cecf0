using System.Windows.Threading;

namespace norsaRen
{
    /// <summary>
    /// Hilfsmethoden für den Zugriff auf Klassenobjekte 
    /// des Applikationsthreads.
    /// </summary>
    public class DispatcherHelper
    {
        /// <summary>
        /// Cached so that each DoEvents call reuses one delegate.
        /// </summary>
        private static DispatcherOperationCallback exitFrameCallback = new DispatcherOperationCallback(ExitFrame);

        /// <summary>
        /// Führt Ereignisse aus, die im Ereignisoperator des Applikationsthreads wartend sind.
        /// </summary>
        public static void DoEvents()
        {
            //DispatcherFrame externe Warteschlange (Ereignisliste) erstellen
            DispatcherFrame frame = new DispatcherFrame();
            //darin in die Background-Schicht ein Event eintragen, zum Beenden der DispatcherFrame - Warteliste
            //von ExitFrame() ausführen lassen
            DispatcherOperation exitOp = Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, exitFrameCallback, frame);
            //Externe DispatcherFrame - Warteschlange aufrufen und gleichzeitig starten, 
            //dadurch werden auch alle anderen Ereignisse im Ereignislistenoperator, Externe DispatcherFrame - Wartelisten, etc. mit 
            //normaler Priorität od. höher ausgeführt, bis DispatcherOperationen gestoppt werden
            Dispatcher.PushFrame(frame);
            // If the frame ended some other way, such as a dispatcher shutdown, the pending exit
            // operation is aborted so it cannot run later.
            if (exitOp.Status != DispatcherOperationStatus.Completed)
            {
                exitOp.Abort();
            }
        }

        /// <summary>
        /// Beendet die aktuell aufgerufene Ereignisliste (DispatcherFrame - Warteschlange)
        /// </summary>
        /// <param name="state">Container, der die DispatcherOperation - Warteliste enthält plus Status</param>
        /// <returns>Nullwert, falls Operator nicht vorhanden</returns>
        private static object ExitFrame(object state)
        {
            // The state is always the frame passed in by DoEvents; setting Continue to false makes
            // PushFrame return.
            DispatcherFrame frame = state as DispatcherFrame;
            frame.Continue = false;
            return null;
        }
    }
}
