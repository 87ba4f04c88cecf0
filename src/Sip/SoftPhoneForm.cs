using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace norsaRen.Sip
{
    /// <summary>
    /// The window for calling out: the address to call, Call and Hang up. The phone's network work
    /// runs off the UI thread.
    /// </summary>
    public class SoftPhoneForm : Form
    {
        private readonly TextBox addressBox = new TextBox { Location = new Point(12, 12), Width = 296 };

        public SoftPhoneForm(string address)
        {
            Text = "Call";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ClientSize = new Size(320, 80);
            addressBox.Text = address;

            Button call = new Button { Text = "Call", Location = new Point(12, 45) };
            call.Click += (sender, e) =>
            {
                string contact = addressBox.Text;
                Task.Run(() => SoftPhone.Get.Call(contact)).ContinueWith(
                    placing => MessageBox.Show(placing.Exception.InnerException.Message, Text), TaskContinuationOptions.OnlyOnFaulted);
            };
            Button hangUp = new Button { Text = "Hang up", Location = new Point(233, 45) };
            hangUp.Click += (sender, e) => Task.Run(() => SoftPhone.Get.Bye());
            Controls.AddRange(new Control[] { addressBox, call, hangUp });
        }
    }
}
