/*
 * Shows a notification text bound to the Message dependency property and reports user actions
 * through events: a mouse press on the border raises Click, and the close button raises FormClose.
 * Neither event removes the control. The host calls Close, which acts only when the parent is a
 * DockPanel, removing the control and detaching every handler of both events.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;

using System.Runtime.CompilerServices;

namespace norsaRen.CustomNotifyWindow
    {
    /// <summary>
    /// Interaction logic for NotificationWPF.xaml
    /// </summary>
    public partial class NotificationWPF : UserControl
        {
        /// <summary>
        /// A control whose Message is never set shows the default text from this metadata.
        /// </summary>
        public static System.Windows.DependencyProperty MessageProperty = DependencyProperty.Register(
            name: nameof(Message),
            propertyType: typeof(string),
            ownerType: typeof(NotificationWPF),
            typeMetadata: new PropertyMetadata { DefaultValue = "You've got email", });

        public event System.EventHandler Click;

        public event System.EventHandler FormClose;

        public string Message
            {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
            }

        public NotificationWPF()
            {
            System.Console.WriteLine("Before init");
            InitializeComponent();
            System.Console.WriteLine("After init");
            }

        /// <summary>
        /// Only raises FormClose; removing the control is left to the handler, for example by
        /// calling Close.
        /// </summary>
        private void Button_Click_1(object sender, System.Windows.RoutedEventArgs e)
            {
            if (FormClose != null)
                {
                FormClose(this, e);
                }
            }

        public void Close()
            {
            DockPanel dp = this.Parent as DockPanel;
            if (dp != null)
                {
                dp.Children.Remove(this);

                if (this.Click != null)
                    {
                    // The invocation list is a snapshot array, so removing handlers while looping
                    // over it does not disturb the loop; afterwards the event is null.
                    System.Delegate[] dlist = this.Click.GetInvocationList();
                    foreach (System.Delegate d in dlist)
                        {
                        this.Click -= (System.EventHandler)d;
                        }
                    }

                if (this.FormClose != null)
                    {
                    System.Delegate[] dlist2 = this.FormClose.GetInvocationList();
                    foreach (System.Delegate d in dlist2)
                        {
                        this.FormClose -= (System.EventHandler)d;
                        }
                    }
                }
            }

        /// <summary>
        /// Any mouse button counts, and the original mouse arguments are forwarded as the event
        /// data.
        /// </summary>
        private void Border_MouseDown_1(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
            if (this.Click != null)
                {
                this.Click(this, e);
                }
            }
        }
    }
