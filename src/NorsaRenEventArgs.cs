using System;

namespace norsaRen
{
    /// <summary>
    /// Beschreibt die notwendigen Eigenschaften einer Anfrage-URL, 
    /// die im WPF-Browser-Client angefragt werden soll.
    /// </summary>
    public class NorsaRenEventArgs : EventArgs
    {
        /// <summary>
        /// The empty default is always overwritten by the constructor, so NavigateUrl returns null
        /// when null was passed.
        /// </summary>
        private string navigateUrl = string.Empty;

        /// <summary>
        /// Initialisiert die Anfrageinstanz einer Anfrage-URL.
        /// </summary>
        /// <param name="url">Zu überreichende Anfrage-URL, die im WPF-Browser angefragt werden soll.</param>
        public NorsaRenEventArgs(string url)
        {
            // The URL is stored as given, without any check.
            this.navigateUrl = url;
        }

        /// <summary>
        /// Ruft die Anfrage-URL ab, die im WPF-Browser ausgeführt werden soll.
        /// </summary>
        public string NavigateUrl
        {
            get
            {
                return this.navigateUrl;
            }
        }
    }
}
