using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using norsaRen.options;
using norsaRen.screensaver;
using Microsoft.Win32;
using norsaRen.Sip;
using norsaRen.CustomNotifyWindow;
using CefSharp;

namespace norsaRen
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Object exposed to page script as "norsaRen" through the legacy JavaScript binding; the
        /// page calls createNotification to raise a tray balloon.
        /// </summary>
        public class BoundObject
        {
            public delegate void MethodContainer();
            public event MethodContainer onNoty;
            private readonly object notyLock = new object();

            public void OnFrameLoadEnd(object sender, FrameLoadEndEventArgs e)
            {
                if(e.Frame.IsMain) {
                }

            }

            /// <summary>
            /// Called from page script on a CefSharp thread, not the UI thread. Only the first text
            /// argument is used: it is parked in MyStaticValues.ntext and then onNoty fires. If no
            /// handler is attached, onNoty is null and the call throws.
            /// </summary>
            public void createNotification(object sender, string a, string b, string c, string q)
            {
                Console.WriteLine("!!!!!!!!!?????????????????NOTY");
                Console.WriteLine(a);
                Console.WriteLine(b);
                Console.WriteLine(c);
                Console.WriteLine(q);

                // The text goes through a static slot rather than the event; the lock keeps a second
                // notification from replacing it before the first one is shown.
                lock (notyLock)
                {
                    MyStaticValues.ntext = a;
                    onNoty();
                }

            }

            public void OnSelected(string selected)
            {
            }
        }

        /// <summary>
        /// Static holder that carries the notification text from the bound object to
        /// show_notification.
        /// </summary>
        public static class MyStaticValues
        {
            public static string ntext { get; set; }
        }
        /// <summary>
        /// WM_WTSSESSION_CHANGE. The wParam values 0x7 and 0x8 are WTS_SESSION_LOCK and
        /// WTS_SESSION_UNLOCK. A flag of 0 asks for events of this session only.
        /// </summary>
        const int SessionChangeMessage = 0x02B1;
        const int SessionLockParam = 0x7;
        const int SessionUnlockParam = 0x8;
        const int NotifyForThisSession = 0;

        [DllImport("wtsapi32.dll")]
        static extern bool WTSRegisterSessionNotification(IntPtr hWnd, [In] int dwFlags);

        [DllImport("wtsapi32.dll")]
        static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);


        /// <summary>
        /// Immutable payload kept in a notification's Tag. When JS is non-null, a click does not
        /// navigate to URL.
        /// </summary>
        private class NotificationInfo
        {
            private string url;
            private string js;
            private string onCloseJS;

            public NotificationInfo(string url, string js, string onCloseJS)
            {
                this.url = url;
                this.js = js;
                this.onCloseJS = onCloseJS;
            }

            public string URL { get { return url; } }

            public string JS { get { return js; } }

            public string OnCloseJS { get { return onCloseJS; } }
        }
        private AutoResetEvent jsWaitLoad = new AutoResetEvent(false);

        private static MainWindow instance = null;

        /// <summary>
        /// Never read.
        /// </summary>
        private System.DateTime lastPopupClose = DateTime.MinValue;

        private System.Windows.Threading.DispatcherTimer onlineSyncTimer = null;

        private System.Windows.Threading.DispatcherTimer timerScreenSaverCheck = null;

        private WindowState previousState = WindowState.Normal;

        private States state = States.Init;
        private bool jsLoaded = false;
        private bool registered = false;

        /// <summary>
        /// Never read.
        /// </summary>
        private int itemSelected = -1;

        private const int MARGIN = 10;

        /// <summary>
        /// Keyed by the caller's id, so the same id shows at most one pop-up per list until it is
        /// removed.
        /// </summary>
        private Dictionary<string, Notification> _listNotifications = new Dictionary<string, Notification>();
        private Dictionary<string, NotificationWPF> _listNotificationsWPF = new Dictionary<string, NotificationWPF>();

        private Timer timerSoftPhoneStatus = null;



        private PopupListbox CurrentPopup { get; set; }
        /// <summary>
        /// DataPath is not used. Cef.Initialize must run before InitializeComponent, because the
        /// XAML creates the ChromiumWebBrowser. Cef can be initialized only once per process, so a
        /// second MainWindow would fail here: a failure is shown in a message box and passed on, so
        /// that no half-built window is shown.
        /// </summary>
        public MainWindow(string DataPath = null)
        {
            
            try { 
                CefSettings settings = new CefSettings();

                // The browser cache lives in per-user local app data, so cookies and session
                // persist across runs.
                settings.CachePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+"\\NorsaRen";

                Cef.Initialize(settings);

                InitializeComponent();

                InitializeTimers();
                norsaRen.Sip.SoftPhone.Get.Init(Options.SipUser, Options.SipPassword, Options.SipDomain, Options.SipPort);
               PostInitialize();

                MyNotifyIcon.Icon = ApplicationRes.Notify;
                MyNotifyIcon.LeftClickCommand = new NotifyIconCommand(this);

                // This must be set before RegisterJsObject, because newer CefSharp rejects legacy
                // binding otherwise.
                CefSharpSettings.LegacyJavascriptBindingEnabled = true;
                System.Console.WriteLine("Dashboard init");

                BoundObject b = new BoundObject();

                browser.RegisterJsObject("norsaRen", b);
                // The handler is attached after registration but before any page script can call
                // in, in the normal case. A call that arrives earlier would hit a null event.
                b.onNoty += show_notification;

                // The instance is published last, so Instance stays null if construction threw
                // part way through.
                instance = this;




            } catch (Exception e) { MessageBox.Show(e.Message); throw; }
        }

        /// <summary>
        /// Reached from the CEF thread through onNoty. ShowBalloonTip is called without marshalling
        /// to the Dispatcher.
        /// </summary>
        public void show_notification()
        {
            MyNotifyIcon.ShowBalloonTip("Zallavex Dashboard", MyStaticValues.ntext, Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);


        }

        private void notitest()
        {

            NotificationWPF n2 = new NotificationWPF();

            n2.Message = "msg";

            MyNotifyIcon.ShowCustomMultiBalloon(n2, System.Windows.Controls.Primitives.PopupAnimation.Slide,new int?());
        }

        public string AssemblyTitle
        {
            get
            {
                object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (attributes.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)attributes[0];
                    // An empty title is treated the same as a missing attribute, and both give "".
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                return "";
            }
        }

        public static MainWindow Instance
        {
            get
            {
                return instance;
            }
        }

        public bool Registered
        {
            get { return registered; }
        }

        public WindowState PreviousState
        {
            get { return previousState; }
        }

        public bool SessionLocked { get; private set; }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
        }

        /// <summary>
        /// Session notifications need a real HWND, so registration waits until the source exists.
        /// An OS older than Windows XP (NT 5.1) is skipped and Registered stays false.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            source.AddHook(WndProc);
            // Example: XP is 5.1, which passes; Windows 2000 is 5.0, which fails; Vista and later
            // are major 6 or higher, which pass.
            bool osSupported = Environment.OSVersion.Platform == System.PlatformID.Win32NT &&
                (Environment.OSVersion.Version.Major > 5 || Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1);
            if (osSupported)
                this.registered = WTSRegisterSessionNotification(new WindowInteropHelper(this).Handle, NotifyForThisSession);
        }

        /// <summary>
        /// onlineSyncTimer is created disabled and nothing enables it. The screen-saver check
        /// starts at once, every 5 s.
        /// </summary>
        private void InitializeTimers()
        {


            onlineSyncTimer = new System.Windows.Threading.DispatcherTimer();
            onlineSyncTimer.IsEnabled = false;
            onlineSyncTimer.Interval = TimeSpan.FromMilliseconds(2000);
            onlineSyncTimer.Tick += new EventHandler(onlineSyncTimer_Tick);

            timerScreenSaverCheck = new System.Windows.Threading.DispatcherTimer();
            timerScreenSaverCheck.IsEnabled = true;
            timerScreenSaverCheck.Interval = TimeSpan.FromMilliseconds(5000);
            timerScreenSaverCheck.Tick += new EventHandler(timerScreenSaverCheck_Tick);


            // SoftPhone events arrive off the UI thread, so each handler below marshals through
            // Dispatcher.BeginInvoke.
            norsaRen.Sip.SoftPhone.Get.OnIncomingCall += Get_OnSipIncomingCall;
            norsaRen.Sip.SoftPhone.Get.OnConnected += Get_OnSipConnected;
            norsaRen.Sip.SoftPhone.Get.OnDisconnected += Get_OnSipDisconnected;
            norsaRen.Sip.SoftPhone.Get.OnBeginedConversation += Get_OnBeginedConversation;
            norsaRen.Sip.SoftPhone.Get.OnCallOvered += Get_OnCallOvered;

            // This is a thread-pool timer: first tick after 500 ms, then every 1000 ms. The status
            // is read on the pool thread, but UI controls are only touched inside BeginInvoke.
            timerSoftPhoneStatus = new Timer(new TimerCallback((object o) =>
            {
                string status = norsaRen.Sip.SoftPhone.Get.StatusLabel;
                Dispatcher.BeginInvoke(new Action(() => SoftPhoneStatus.Text = status));

                // Hang up is enabled only while a conversation is in progress.
                Dispatcher.BeginInvoke(new Action(() => menuItemPhoneHungUp.IsEnabled = norsaRen.Sip.SoftPhone.Get.State == norsaRen.Sip.PhoneStatus.ConversationIs));

            }), null, 500, 1000);

        }

        private void Get_OnCallOvered()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                }
                catch (Exception ex)
                {

                }
            }));
        }

        private void Get_OnBeginedConversation()
        {
             Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                }
                catch (Exception ex)
                {

                }
            }));
        }

        private void Get_OnSipDisconnected()
        {
             Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                }
                catch (Exception ex)
                {

                }
            }));
        }

        private void Get_OnSipConnected()
        {
             Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                }
                catch (Exception ex)
                {

                }
            }));
        }

        private void Get_OnSipIncomingCall(string name)
        {
         
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                            {
                                try
                                {
                                    ShowIncommingCallDialog(name);
                                }
                                catch (Exception ex)
                                {

                                }
                            }));
            }
            catch(Exception exx)
            {
                exx.ToString();
            }
        }

        /// <summary>
        /// If the window is not active, a tray pop-up is shown first, and the phone dialog opens
        /// when the pop-up is clicked or closed. Otherwise the dialog opens directly.
        /// </summary>
        private void ShowIncommingCallDialog(string name)
        {
            try
            {
                if (!IsActive)
                {
                    NotificationWPF notification = new NotificationWPF();
                    notification.Message = "Входящий звонок";
                    // A click also closes the pop-up. If that close raises FormClose,
                    // ShowPhoneDialog may be reached twice; the RingingIn check in ShowPhoneDialog
                    // limits the effect.
                    notification.Click += (sender, arg) =>
                    {
                        try
                        {
                            notificationWPF_Click(sender, arg);
                            notification.Close();

                            ShowPhoneDialog(name);
                        }
                        catch (Exception exx)
                        {
                        }
                    };
                    notification.FormClose += (sender, arg) =>
                    {
                        try
                        {
                            notificationWPF_FormClosed(sender, arg);

                            ShowPhoneDialog(name);
                        }
                        catch (Exception exx)
                        {
                        }
                    };

                    MyNotifyIcon.ShowCustomMultiBalloon(notification, System.Windows.Controls.Primitives.PopupAnimation.Slide, null);
                }
                else
                {
                    ShowPhoneDialog(name);
                }
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        private void ShowPhoneDialog(string name)
        {
            // The dialog opens only while the call is still ringing. If the caller already hung up
            // before the pop-up was answered, nothing opens.
            if (norsaRen.Sip.SoftPhone.Get.State == PhoneStatus.RingingIn)
            {
                SoftPhoneWindow phone = new SoftPhoneWindow(name);
                phone.Owner = this;

                // ShowDialog is modal and blocks this handler until the phone window closes.
                phone.ShowDialog();
            }
        }

        /// <summary>
        /// State machine. Unlisted state/action pairs leave nextState as NONE, so the state stays
        /// unchanged. Locked only leaves on Unlock, which returns to Init, not Connected.
        /// </summary>
        private void process(Actions action, params object[] parameters)
        {
            States nextState = States.NONE;

            switch (state)
            {
                #region States.Init or States.Connected

                case States.Init:
                case States.Connected:
                    switch (action)
                    {
                        case Actions.OnlineSyncTimer:
                            // The caller must pass a bool as the first parameter for
                            // OnlineSyncTimer; otherwise indexing or the cast throws.
                            bool hasToConnect = (bool)parameters[0];

                            if (hasToConnect)
                            {
                                connected();
                                nextState = States.Connected;
                            }
                            else
                            {
                                disconnected();
                                nextState = States.Disconnected;
                            }
                            break;
                        case Actions.Lock:
                            nextState = States.Locked;
                            break;
                        case Actions.Disconnect:
                            disconnected();
                            nextState = States.Disconnected;
                            break;
                    }
                    break;
                #endregion

                #region States.Disconnected

                case States.Disconnected:
                    switch (action)
                    {
                        case Actions.OnlineSyncTimer:
                            bool hasToConnect = (bool)parameters[0];

                            if (hasToConnect)
                            {
                                connected();
                                nextState = States.Connected;
                            }
                            else
                            {
                                disconnected();
                                nextState = States.Disconnected;
                            }
                            break;
                        case Actions.Connect:
                            tryToConnect();
                            connected();
                            nextState = States.Connected;
                            break;
                    }
                    break;
                #endregion

                #region States.Locked

                case States.Locked:
                    switch (action)
                    {
                        case Actions.Unlock:
                            nextState = States.Init;
                            break;
                    }
                    break;
                    #endregion
            }

            // NONE means "no transition", so handling an action never sets the state to NONE.
            if (nextState != States.NONE)
            {
                state = nextState;

            }


        }

        private void Navigate(string url)
        {
            browser.Load(url);
        }

        private void PostInitialize()
        {

            previousState = this.WindowState;

            if (Options.ShowInTaskBar)
                this.ShowInTaskbar = true;

            if (Options.HideMainWindow)
                this.WindowState = System.Windows.WindowState.Minimized;

            Microsoft.Win32.SystemEvents.PowerModeChanged += new PowerModeChangedEventHandler(SystemEvents_PowerModeChanged);

            this.NavigateThere();

            // Gives the default proxy the logged-on user's credentials when it has none, so
            // WebRequest calls can pass an authenticating proxy.
            if (System.Net.WebRequest.DefaultWebProxy != null)
            {
                if (System.Net.WebRequest.DefaultWebProxy.Credentials == null)
                {
                    System.Net.WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
                }
            }
        }

        private void NavigateThere()
        {
            Navigate(Options.DEFAULT_SERVER);

            this.Title = String.Format(ApplicationRes.labelLoading, this.AssemblyTitle);
        }

        /// <summary>
        /// The message is never marked handled and always returns zero, so other hooks and the
        /// default processing still see it.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == SessionChangeMessage)
            {
                if (wParam.ToInt32() == SessionLockParam)
                    OnSessionLock();
                else if (wParam.ToInt32() == SessionUnlockParam)
                    OnSessionUnlock();
            }
            return IntPtr.Zero;
        }

        private void UpdateShowHideMenuItems()
        {
            this.showNotifyIconCtxMenu.IsEnabled = !this.IsVisible;
            this.hideNotifyIconCtxMenu.IsEnabled = this.IsVisible;
        }

        public void HideWindow()
        {
            this.Hide();
            UpdateShowHideMenuItems();
        }

        public void ShowWindow()
        {
            this.Show();
            this.Activate();
            // This restores the last non-minimized state recorded by Window_StateChanged.
            this.WindowState = this.previousState;
            UpdateShowHideMenuItems();

        }
   
        protected void OnSessionLock()
        {
            this.SessionLocked = true;
            LogHelper.WriteLogEntry("calling abortReq, Locked");

            
            // Lock and unlock are forwarded only when the option is set, while SessionLocked is
            // tracked either way.
            if (Options.DisconnectOnLock)
            {
                process(Actions.Lock);
            }
        }

        protected void OnSessionUnlock()
        {
            this.SessionLocked = false;
            LogHelper.WriteLogEntry("calling nextChanges, Unlocked");
            if (Options.DisconnectOnLock)
            {
                process(Actions.Unlock);
            }
        }

        private void connected()
        {
            LogHelper.WriteLogEntry("connect start");

            this.connectNotifyIconCtxMenu.IsEnabled = false;
            this.disconectNotifyIconCtxMenu.IsEnabled = true;
        }

        private void disconnected()
        {
            this.connectNotifyIconCtxMenu.IsEnabled = true;
            this.disconectNotifyIconCtxMenu.IsEnabled = false;

            this.Title = this.AssemblyTitle;
        }

        private void tryToConnect()
        {
            NavigateThere();
        }

        private void abuotMenuItem_Click(object sender, RoutedEventArgs e)
        {
            AboutBox ab = new AboutBox();
            ab.ShowDialog();
        }

        private void softphone_Click(object sender, RoutedEventArgs e)
        {
            SoftPhoneForm sphone = new SoftPhoneForm("sip:6666@c2c.example");
            sphone.Show();
        }

        private void exitMenuItem_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void setBlurToControl()
        {
            if (jsLoaded == true)
            {
            }

        }

        private void setFocusToControl()
        {
            if (jsLoaded == true)
            {
            }
        }


        /// <summary>
        /// A minimized state is not stored, so ShowWindow never restores into Minimized.
        /// </summary>
        void Window_StateChanged(object sender, EventArgs e)
        {
            if (this.WindowState != System.Windows.WindowState.Minimized)
            {
                this.previousState = this.WindowState;
            }
        }

        void Window_Deactivated(object sender, EventArgs e)
        {
            setBlurToControl();
        }

        void Window_Activated(object sender, EventArgs e)
        {
            setFocusToControl();
        }

        private void showNotifyIconCtxMenu_Click(object sender, RoutedEventArgs e)
        {
            ShowWindow();
        }

        private void hideNotifyIconCtxMenu_Click(object sender, RoutedEventArgs e)
        {
            HideWindow();
        }

        private void connectNotifyIconCtxMenu_Click(object sender, RoutedEventArgs e)
        {
            process(Actions.Connect);
        }

        private void disconectNotifyIconCtxMenu_Click(object sender, RoutedEventArgs e)
        {
            process(Actions.Disconnect);
        }

 
        private void exitNotifyIconCtxMenu_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

 
        /// <summary>
        /// Suspend and resume drive the same Lock/Unlock actions as a session lock, regardless of
        /// DisconnectOnLock.
        /// </summary>
        private void SystemEvents_PowerModeChanged(object sender, PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case PowerModes.Suspend:
                    process(Actions.Lock);
                    break;

                case PowerModes.Resume:
                    process(Actions.Unlock);
                    break;
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && this.IsVisible)
            {
                HideWindow();
            }
        }


        /// <summary>
        /// Every close route (menu, tray, system) asks for confirmation; answering No cancels the
        /// close.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            MessageBoxResult res = MessageBox.Show(this, ApplicationRes.exitConfirmation, this.AssemblyTitle, MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (res == MessageBoxResult.No)
            {
                e.Cancel = true;
            }
            // Session notifications must be unregistered before the window is destroyed.
            else if (registered)
                WTSUnRegisterSessionNotification(new WindowInteropHelper(this).Handle);
        }

        private bool screenSaverStarted = false;



        /// <summary>
        /// This polls every 5 s. While the screen saver runs, Lock is sent on each tick. Unlock is
        /// sent once, on the first tick after it ended, so a lock from the session stays.
        /// </summary>
        private void timerScreenSaverCheck_Tick(object sender, EventArgs e)
        {
            if (Options.DisconnectOnScreenSaver)
            {
                bool screenSaverRunning = ScreenSaver.GetScreenSaverRunning();

                if (screenSaverRunning)
                {
                    LogHelper.WriteLogEntry("screensaver started");
                    screenSaverStarted = true;

                    process(Actions.Lock);
                }
                else
                {
                    if (screenSaverStarted)
                    {
                        LogHelper.WriteLogEntry("screensaver ended");
                        screenSaverStarted = false;

                        process(Actions.Unlock);
                    }
                }

            }
        }

        private void onlineSyncTimer_Tick(object sender, EventArgs e)
        {
            try
            {
            }
            catch
            { 
            
            }
        }


        private void timerReconnect_Tick(object sender, EventArgs e)
        {
            process(Actions.ReconnectTimer);
        }

        private void refreshMenuItem_Click(object sender, RoutedEventArgs e)
        {
            browser.Address = "http://login.example/operator/tracker.php";

            NavigateThere();
        }

        private void settingsMenuItem_Click(object sender, RoutedEventArgs e)
        {
            OptionsDialog od = new OptionsDialog();
            System.Windows.Forms.DialogResult res = od.ShowDialog();

            if (res == System.Windows.Forms.DialogResult.OK)
            {  
                if (Options.ShowInTaskBar != ShowInTaskbar)
                    ShowInTaskbar = Options.ShowInTaskBar;

                // The old client unregisters and frees its port before the phone starts with the new account.
                ThreadPool.QueueUserWorkItem(new WaitCallback((object o) =>
                {
                    norsaRen.Sip.SoftPhone.Get.Disconnect();
                    norsaRen.Sip.SoftPhone.Get.Init(Options.SipUser, Options.SipPassword, Options.SipDomain, Options.SipPort);
                }));
            }
        }

 
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateShowHideMenuItems();
        }

        public string Cookie
        {
            get
            {
                return null;
            }
        }


        void closeAllNotifications()
        {
            if (_listNotifications == null)
                return;
            foreach (var n in _listNotifications)
            {
                n.Value.Close();
            }
            _listNotifications.Clear();
        }


        void closeAllNotificationsWPF()
        {
            if (_listNotificationsWPF == null)
                return;
            foreach (var n in _listNotificationsWPF)
            {
                n.Value.Close();
            }
            _listNotificationsWPF.Clear();
        }

        /// <summary>
        /// A duplicate id is ignored. Each new pop-up is offset by one slot (size + MARGIN) times
        /// i, where i is the first gap in the stack that is at least one pop-up tall.
        /// </summary>
        void showBalloonTipText(string text, string url, string js, string onCloseJS, string id)
        {
            if (_listNotifications.ContainsKey(id))
            {
                return;
            }
            int offsetY = 0;
            int offsetX = 0;
            int i = 1;

            if (_listNotifications.Count > 0)
            {

                var currNotifies = new List<Notification>(_listNotifications.Values);

                for (; i < currNotifies.Count; i++)
                {
                    if (currNotifies[i - 1].Top - currNotifies[i].Bottom >= currNotifies[0].Height) break;
                }

                // If there is no gap and the first pop-up sits more than 112 px above the bottom
                // of the work area, the base slot is free, so the stack starts over at offset 0.
                if (i == 1 && System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Height - currNotifies[0].Top > 112)
                    i = 0;

                // Example: a 100x80 pop-up with i = 2 gives offsetY = (80+10)*2 = 180 and offsetX
                // = (100+10)*2 = 220.
                offsetY = (currNotifies[0].Height + MARGIN) * i;
                offsetX = (currNotifies[0].Width + MARGIN) * i;

            }

            Notification n = new Notification(offsetY, offsetX);
            n.Tag = new NotificationInfo(url, js, onCloseJS);
            n.LabelText = text;
            n.Click += notification_Click;
            n.FormClosed += notification_FormClosed;
            n.Disposed += notification_Disposed;
            n.Show();
            _listNotifications.Add(id, n);
        }

        void showBalloonTipTextWPF(string text, string url, string js, string onCloseJS, string id)
        {
            if (_listNotificationsWPF.ContainsKey(id))
            {
                return;
            }

            NotificationWPF n = new NotificationWPF();         
            n.Tag = new NotificationInfo(url, js, onCloseJS);
            n.Message = text;
            n.Click += notificationWPF_Click;
            n.FormClose += notificationWPF_FormClosed;


            MyNotifyIcon.ShowCustomMultiBalloon(n, System.Windows.Controls.Primitives.PopupAnimation.Slide, null);
            
            _listNotificationsWPF.Add(id, n);
        }

        void notificationWPF_Click(object sender, EventArgs e)
        {
            NotificationWPF notify = sender as NotificationWPF;
            this.ShowWindow();
            navigateToNotificationWPFUrl(notify);
            // Clicking one pop-up closes and forgets all of them, not just this one.
            closeAllNotificationsWPF();
            
        }

        void notificationWPF_FormClosed(object sender, EventArgs e)
        {
            NotificationWPF curNitify = (NotificationWPF)sender;
            curNitify.Close();
            // Forgotten as well, so that a later notification with the same id shows.
            foreach (string key in new List<string>(_listNotificationsWPF.Keys))
                if (_listNotificationsWPF[key] == curNitify)
                    _listNotificationsWPF.Remove(key);
        }

        /// <summary>
        /// Removes every key mapped to the disposed pop-up. Keys are collected first because a
        /// Dictionary cannot be changed while it is being enumerated.
        /// </summary>
        void notification_Disposed(object sender, EventArgs args)
        {
            lock (_listNotifications)
            {
                IList<string> keys = new List<string>();

                foreach (var n in _listNotifications)
                {
                    if (sender == n.Value)
                    {
                        keys.Add(n.Key);
                    }
                }

                foreach (string key in keys)
                {
                    _listNotifications.Remove(key);
                }
            }

        }

        void notification_Click(object sender, EventArgs args)
        {

            Notification send = (Notification)sender;
            // The pop-up is hidden before closeAllNotifications closes it, so it vanishes at once.
            send.Visible = false;
            ShowWindow();
            navigateToNotifycationUrl(send);
            closeAllNotifications();
        }

        void notification_FormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
        }



        private void navigateToNotifycationUrl(Notification send)
        {
            if (send.Tag == null)
            {
                return;
            }

            NotificationInfo ni = (NotificationInfo)send.Tag;

            if (ni.JS != null)
            {
                return;
            }

            this.Navigate(ni.URL);
        }

        private void navigateToNotificationWPFUrl(NotificationWPF send)
        {
            if (send.Tag == null)
            {
                return;
            }

            NotificationInfo ni = (NotificationInfo)send.Tag;

            if (ni.JS != null)
            {
                return;
            }

            this.Navigate(ni.URL);
        }

        /// <summary>
        /// Entries are not removed here; the Disposed handler removes them from the list.
        /// </summary>
        void hideNotification(string id)
        {
            if (!_listNotifications.ContainsKey(id))
            {
                return;
            }
            Notification n = _listNotifications[id];
            if (n != null)
            {
                n.Dispose();
            }
        }


        /// <summary>
        /// The entry is removed before Close, so a FormClose handler that comes back in finds no
        /// entry.
        /// </summary>
        void hideNotificationWPF(string id)
        {
            if (!_listNotificationsWPF.ContainsKey(id))
            {
                return;
            }

            NotificationWPF n = _listNotificationsWPF[id];

            if (n != null)
            {
                _listNotificationsWPF.Remove(id);
                n.Close();
            }
        }

        private void PopupLB_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            PopupListbox listBox = sender as PopupListbox;
            if (listBox == null)
            {
                return;
            }

            // The hit test walks up from the visual that was hit to the enclosing ListBoxItem,
            // selects it, and mirrors the index into PopupSelectedIndex.
            Point pt = e.GetPosition((UIElement)sender);
            VisualTreeHelper.HitTest(listBox, null,
                new HitTestResultCallback(
                    delegate(HitTestResult hitTestResult)
                    {
                        UIElement elResult = hitTestResult.VisualHit as UIElement;
                        while (true)
                        {
                            if (elResult == null)
                            {
                                return HitTestResultBehavior.Continue;
                            }

                            ListBoxItem itemLBI = elResult as ListBoxItem;
                            if (itemLBI != null)
                            {
                                itemLBI.IsSelected = true;
                                listBox.PopupSelectedIndex = listBox.SelectedIndex;

                                return HitTestResultBehavior.Stop;
                            }
                            else
                            {
                                elResult = VisualTreeHelper.GetParent(elResult) as UIElement;
                            }
                        }
                    }),
            new PointHitTestParameters(pt));

        }

        private void PopupLB_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            ListBox listBox = sender as ListBox;
            if (listBox == null)
            {
                return;
            }

            Point pt = e.GetPosition((UIElement)sender);
            VisualTreeHelper.HitTest(listBox, null,
                new HitTestResultCallback(
                    delegate(HitTestResult hitTestResult)
                    {
                        UIElement elResult = hitTestResult.VisualHit as UIElement;
                        while (true)
                        {
                            if (elResult == null)
                            {
                                return HitTestResultBehavior.Continue;
                            }

                            ListBoxItem itemLBI = elResult as ListBoxItem;
                            if (itemLBI != null)
                            {
                                itemLBI.IsSelected = true;
                                return HitTestResultBehavior.Stop;
                            }
                            else
                            {
                                elResult = VisualTreeHelper.GetParent(elResult) as UIElement;
                            }
                        }
                    }),
            new PointHitTestParameters(pt));

        }

        /// <summary>
        /// Any resize cancels an open popup list, since its position would no longer match.
        /// </summary>
        private void Window_SizeChanged_1(object sender, SizeChangedEventArgs e)
        {
            if (CurrentPopup != null)
            {
                CurrentPopup.Cancel = true;
            }

        }

        private void Window_Closed(object sender, EventArgs e)
        {
            timerSoftPhoneStatus.Dispose();
            Microsoft.Win32.SystemEvents.PowerModeChanged -= SystemEvents_PowerModeChanged;
            MyNotifyIcon.Dispose();
            Cef.Shutdown();
        }

        /// <summary>
        /// Bye runs on the thread pool so the UI does not block while the call is torn down. The
        /// status timer updates the button afterwards.
        /// </summary>
        private void menuItemPhoneHungUp_Click_1(object sender, RoutedEventArgs e)
        {
            ThreadPool.QueueUserWorkItem(new WaitCallback((object o) =>
            {
                norsaRen.Sip.SoftPhone.Get.Bye();
            }));
        }        
    }
}
