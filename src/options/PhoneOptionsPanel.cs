using System.Drawing;
using System.Windows.Forms;

namespace norsaRen.options
{
    /// <summary>
    /// The phone's account, a text box each; each box is named after its option.
    /// </summary>
    internal class PhoneOptionsPanel : UserControl, OptionsPanel
    {
        private readonly TextBox sipUser = new TextBox { Name = "SipUser" };
        private readonly TextBox sipPassword = new TextBox { Name = "SipPassword", UseSystemPasswordChar = true };
        private readonly TextBox sipDomain = new TextBox { Name = "SipDomain" };
        private readonly TextBox sipPort = new TextBox { Name = "SipPort" };

        public event ModifiedEvent PanelModified;

        public PhoneOptionsPanel()
        {
            string[] labels = { "User", "Password", "Domain", "Port" };
            TextBox[] boxes = { sipUser, sipPassword, sipDomain, sipPort };
            for (int row = 0; row < boxes.Length; row++)
            {
                Controls.Add(new Label { Text = labels[row], Location = new Point(10, 13 + 30 * row), AutoSize = true });
                boxes[row].Location = new Point(100, 10 + 30 * row);
                boxes[row].Width = 240;
                boxes[row].TextChanged += (sender, e) =>
                {
                    if (PanelModified != null)
                        PanelModified();
                };
                Controls.Add(boxes[row]);
            }
        }

        public string getDescription()
        {
            return "Phone";
        }

        public void initialize()
        {
            sipUser.Text = Options.SipUser;
            sipPassword.Text = Options.SipPassword;
            sipDomain.Text = Options.SipDomain;
            sipPort.Text = Options.SipPort;
        }

        public void apply()
        {
            Options.SipUser = sipUser.Text;
            Options.SipPassword = sipPassword.Text;
            Options.SipDomain = sipDomain.Text;
            Options.SipPort = sipPort.Text;
        }
    }
}
