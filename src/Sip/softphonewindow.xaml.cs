/*
 * Incoming-call window that lets the user answer or reject the current call on the shared
 * SoftPhone. Each button starts the phone operation on a pool task and closes the window at once.
 * While open, the window follows the phone's events: it retitles itself when the conversation
 * starts and closes when the call ends, both marshalled to the UI thread.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using System.Media;
using System.Resources;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace norsaRen.Sip
    {
    /// <summary>
    /// Interaction logic for SoftPhoneWindow.xaml
    /// </summary>
    public partial class SoftPhoneWindow : Window
        {
        public string name;

        public SoftPhoneWindow(string nm)
            {
            this.name = nm;
            InitializeComponent();
            Title = String.Format("Входящий звонок от '{0}'", name);
            }

        
        private void button1_Click(object sender, RoutedEventArgs e)
            {
            // Answer sends SIP and opens audio devices, so it runs off the UI thread; the window
            // does not wait for it.
            Task task = new Task(() => SoftPhone.Get.Answer());
            task.Start();
            this.Close();
            }

        private void button2_Click(object sender, RoutedEventArgs e)
            {
            // Bye either ends a running conversation or refuses a still-ringing call with Busy
            // Here.
            Task task = new Task(() => SoftPhone.Get.Bye());
            task.Start();
            this.Close();
            }


        /// <summary>
        /// Unsubscribing here keeps the singleton phone from holding closed windows.
        /// </summary>
        private void Window_Closing(object sender, EventArgs e)
            {
            SoftPhone.Get.OnCallOvered -= Get_OnCallOvered;
            SoftPhone.Get.OnBeginedConversation -= Get_OnBeginedConversation;
            }

        /// <summary>
        /// If the call stopped ringing before the window showed, it closes right away instead of
        /// subscribing.
        /// </summary>
        private void Window_Loaded(object sender, EventArgs e)
            {
            if (SoftPhone.Get.State != PhoneStatus.RingingIn)
                {
                this.Close();
                return;
                }
            SoftPhone.Get.OnCallOvered += Get_OnCallOvered;
            SoftPhone.Get.OnBeginedConversation += Get_OnBeginedConversation;
            }

        void Get_OnBeginedConversation()
            {
            // Phone events arrive on pool threads, so the title change is posted to the window's
            // dispatcher.
            Dispatcher.BeginInvoke(new Action(() => Title = String.Format("Идет разговор с '{0}'", name)));
            }

        void Get_OnCallOvered()
            {
            Dispatcher.BeginInvoke(new Action(() => Close()));
            }

        }
    }
