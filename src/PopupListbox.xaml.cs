using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace norsaRen
{
    /// <summary>
    /// klein ListBox, die als Popup für Autovervollständigung verwendet werden kann
    /// </summary>
    public partial class PopupListbox : ListBox
    {
        /// <summary>
        /// Ist in diesem Popup-Control etwas ausgewählt worden?
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores")]
        public int PopupSelectedIndex = -1;

        /// <summary>
        /// Möchte der Benutzer die Auswahl abbrechen?
        /// </summary>
        public bool Cancel = false;

        /// <summary>
        /// PopupSelectedIndex starts at -1, meaning no entry has been chosen, and Cancel starts at
        /// false.
        /// </summary>
        public PopupListbox()
        {
            this.InitializeComponent();
        }
    }
}
