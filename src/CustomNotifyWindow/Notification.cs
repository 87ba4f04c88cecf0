using System.Drawing;
using System.Windows.Forms;

namespace norsaRen.CustomNotifyWindow
{
    /// <summary>
    /// The Windows Forms pop-up of a notification: it stands at the bottom right of the primary
    /// screen's working area, moved up by offsetY and left by offsetX, so that several can stack.
    /// </summary>
    public class Notification : Form
    {
        private readonly Label label = new Label();

        public Notification(int offsetY, int offsetX)
        {
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            Size = new Size(300, 100);
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width - offsetX, area.Bottom - Height - offsetY);

            label.Dock = DockStyle.Fill;
            label.TextAlign = ContentAlignment.MiddleCenter;
            // A click on the text counts as a click on the pop-up.
            label.Click += (sender, e) => OnClick(e);
            Controls.Add(label);
        }

        public string LabelText
        {
            get { return label.Text; }
            set { label.Text = value; }
        }
    }
}
