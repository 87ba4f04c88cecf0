using System.Drawing;
using System.Windows.Forms;

namespace norsaRen.options
{
    /// <summary>
    /// The general options, a check box each; each box is named after its option.
    /// </summary>
    internal class GeneralOptionsPanel : UserControl, OptionsPanel
    {
        private readonly CheckBox autoStart = NewCheckBox("AutoStart", "Start with Windows", 0);
        private readonly CheckBox showInTaskBar = NewCheckBox("ShowInTaskBar", "Show in the task bar", 1);
        private readonly CheckBox hideMainWindow = NewCheckBox("HideMainWindow", "Start minimized", 2);
        private readonly CheckBox disconnectOnLock = NewCheckBox("DisconnectOnLock", "Disconnect when the session is locked", 3);
        private readonly CheckBox disconnectOnScreenSaver = NewCheckBox("DisconnectOnScreenSaver", "Disconnect while the screen saver runs", 4);

        public event ModifiedEvent PanelModified;

        public GeneralOptionsPanel()
        {
            foreach (CheckBox box in new[] { autoStart, showInTaskBar, hideMainWindow, disconnectOnLock, disconnectOnScreenSaver })
            {
                box.CheckedChanged += (sender, e) =>
                {
                    if (PanelModified != null)
                        PanelModified();
                };
                Controls.Add(box);
            }
        }

        public string getDescription()
        {
            return "General";
        }

        public void initialize()
        {
            autoStart.Checked = Options.AutoStart;
            showInTaskBar.Checked = Options.ShowInTaskBar;
            hideMainWindow.Checked = Options.HideMainWindow;
            disconnectOnLock.Checked = Options.DisconnectOnLock;
            disconnectOnScreenSaver.Checked = Options.DisconnectOnScreenSaver;
        }

        public void apply()
        {
            Options.AutoStart = autoStart.Checked;
            Options.ShowInTaskBar = showInTaskBar.Checked;
            Options.HideMainWindow = hideMainWindow.Checked;
            Options.DisconnectOnLock = disconnectOnLock.Checked;
            Options.DisconnectOnScreenSaver = disconnectOnScreenSaver.Checked;
        }

        private static CheckBox NewCheckBox(string name, string text, int row)
        {
            return new CheckBox { Name = name, Text = text, Location = new Point(10, 10 + 30 * row), AutoSize = true };
        }
    }
}
