/*
 * Runs a single SIP softphone over UDP: it registers the user with a server and refreshes that
 * registration from a timer, places and answers calls, and carries the audio over RTP with PCMU or
 * PCMA. Init must come first, because it creates the SIP client and starts the timer whose
 * Register call sets the local endpoint used by the SDP offer. Incoming SIP requests and responses
 * drive the call: an INVITE makes the phone ring, and the first 200 response carrying SDP or a
 * local Answer starts RTP. BYE, CANCEL or a local Bye returns the phone to Free. Every state
 * change goes through the State property, which raises the connection events and queues
 * OnStatusChanged on pool threads; the ringtone and the JSON status read that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using Independentsoft.Sip;
using Independentsoft.Sip.Sdp;
using Independentsoft.Sip.Methods;
using LumiSoft.Net.RTP;
using LumiSoft.Net.Media;
using LumiSoft.Net.Media.Codec.Audio;
using Independentsoft.Sip.Headers;
using LumiSoft.Net.SDP;
using System.Windows;
using System.Windows.Controls;
using System.Web.Script.Serialization;
using System.Timers;

namespace norsaRen.Sip
    {
    class SoftPhone
        {
            
        public const String TraceCategoryName = "SoftPhone";
        /// <summary>
        /// Created once at type load; Get returns this shared instance, so all windows talk to the
        /// same SIP client and call state.
        /// </summary>
        static readonly SoftPhone instance = new SoftPhone();
        private Independentsoft.Sip.SipClient sipClient;
        public static SoftPhone Get 
            {
            get { return instance; }
            }
        public string User
            {
            get;
            set;
            }
        public string Password
            {
            get;
            set;
            }
        public string Realm
            {
            get;
            set;
            }
        public int Port
            {
            get;
            set;
            } 
        public bool NeedLog
            {
            get;
            set;
            }
        public bool UseRing
            {
            get;
            set;
            }

        /// <summary>
        /// Defaults the SIP port to 5060 and hooks the ringtone handler before any state change can
        /// be raised.
        /// </summary>
        public SoftPhone()
            {
            this.Port = 5060;
            this.NeedLog = true;
            OnStatusChanged += SoftPhone_OnStatusChanged;                        
            }

        

        void SoftPhone_OnStatusChanged(PhoneStatus  obj)
            {
            // Handlers run on pool threads in any order, so the ring starts only while the phone
            // is still ringing, and start and stop do not overlap.
            lock (ringtonLock)
            try
                {
                // Checking State as well skips a queued RingingIn notification that arrives after
                // the call was already answered or ended.
                if(obj == PhoneStatus.RingingIn && State == PhoneStatus.RingingIn)
                    {
                    PlayRington();
                    }
                else if(ringtonPlayer != null)
                    {
                    // Parsed as (obj == RingingIn) == false, so any other status stops a ring that
                    // is playing.
                    if(obj == PhoneStatus.RingingIn == false) StopRington();
                    }
                }
            catch (System.Exception ex)
                {
                }
            }
        private void PlayRington()
            {
            // The player is created on the first output device and kept until StopRington drops
            // it.
            if (ringtonPlayer == null)
                {
                AudioOutDevice audioOutDevice = AudioOut.Devices[0];
                Interlocked.Exchange(ref ringtonPlayer, new WavePlayer(audioOutDevice));
                }
            ringtonPlayer.Play("resources/ring.dat", 100);
            return;
            }
        private void StopRington()
            {
            if (ringtonPlayer == null) return;
            ringtonPlayer.Stop();
            // Setting the field to null makes the next ring build a new player.
            Interlocked.Exchange(ref ringtonPlayer, null);
            return;
            }

        private System.Threading.Timer timer;
        /// <summary>
        /// Runs on the timer thread; Register rethrows its errors, and they are dropped here so one
        /// failed refresh does not stop the timer.
        /// </summary>
        private void SendPulse()
            {
            try { Register(); }
            catch (Exception ex) { }
            }

        /// <summary>
        /// OnIncomingCall, OnCallOvered, OnBeginedConversation and OnStatusChanged are raised on
        /// pool threads; OnConnected and OnDisconnected run on whichever thread changed State.
        /// </summary>
        public event Action<string> OnIncomingCall;
        public event Action OnCallOvered;
        public event Action OnBeginedConversation;
        public event Action OnConnected;
        public event Action OnDisconnected;
        public event Action<PhoneStatus> OnStatusChanged;

        public void Init()
            {
            try
                {
                this.State = PhoneStatus.Authorization;

                Independentsoft.Sip.ProtocolType transport = Independentsoft.Sip.ProtocolType.Udp;
                this.sipClient = new Independentsoft.Sip.SipClient(this.Realm, this.Port, transport, this.User, this.Password);
                this.sipClient.ReceiveRequest += new Independentsoft.Sip.ReceiveRequestEventHandler(this.sipClient_ReceiveRequest);
                this.sipClient.ReceiveResponse += new Independentsoft.Sip.ReceiveResponseEventHandler(this.sipClient_ReceiveResponse);
                // Registers first after 3 seconds and then every 60 seconds, re-sending REGISTER
                // through SendPulse.
                this.timer = new System.Threading.Timer( o => this.SendPulse(), null, 3000, 60000);
                }
            catch (Exception ex)
                {
                ex.ToString();
                }
            }
        /// <summary>
        /// Same as Init() but takes the settings as strings. The port must parse as an integer;
        /// otherwise Convert throws, and the catch leaves the old client in place with the new
        /// credentials and State already at Authorization.
        /// </summary>
        public void Init(string user, string password, string domain, string port)
            {
            try
                {
                this.State = PhoneStatus.Authorization;
                this.User = user;
                this.Password = password;
                this.Realm = domain;
                this.Port = Convert.ToInt32(port);
                // A client from an earlier Init is unhooked and closed, so that it frees port 5060.
                if (this.sipClient != null)
                    {
                    this.sipClient.ReceiveRequest -= this.sipClient_ReceiveRequest;
                    this.sipClient.ReceiveResponse -= this.sipClient_ReceiveResponse;
                    this.sipClient.Disconnect();
                    }
                Independentsoft.Sip.ProtocolType transport = Independentsoft.Sip.ProtocolType.Udp;
                this.sipClient = new Independentsoft.Sip.SipClient(this.Realm, this.Port, transport, this.User, this.Password);
                this.sipClient.ReceiveRequest += new Independentsoft.Sip.ReceiveRequestEventHandler(this.sipClient_ReceiveRequest);
                this.sipClient.ReceiveResponse += new Independentsoft.Sip.ReceiveResponseEventHandler(this.sipClient_ReceiveResponse);
                // The timer survives repeated Init calls; Change restarts the schedule at 3 and
                // then 60 seconds instead of adding a second timer.
                if (timer == null)
                    this.timer = new System.Threading.Timer(o => this.SendPulse());
                this.timer.Change(3000, 60000);
                }
            catch ( Exception ex)
                {
                }
            }

        public string MyUri
            {
            get
                {
                return "sip:" + User + "@" + Realm;
                }
            }
        /// <summary>
        /// Uses port 5060 whatever Port holds, matching the local endpoint that Register binds.
        /// </summary>
        public string MyContact
            {
            get
                {
                IPEndPoint lep = new IPEndPoint(LocalIp(), 5060);
                return "sip:" + User + "@" + lep.ToString();
                }
            }
        /// <summary>
        /// Binds the client to the local address on port 5060, connects, and registers the address
        /// of record sip:User@Realm with that endpoint as contact. It is called from the timer, and
        /// it shares syncRoot with Call, so a call placed meanwhile waits.
        /// </summary>
        public void Register()
            {
            try
                {
                lock (syncRoot)
                    {
                    IPAddress localIp = this.LocalIp();
                    this.sipClient.LocalIPEndPoint = new IPEndPoint(localIp, 5060);
                    this.sipClient.Connect();
                    String contactUri = "sip:" + this.User + "@" + this.sipClient.LocalIPEndPoint.ToString();
                    this.sipClient.Register(this.Realm, "sip:" + this.User + "@" + this.Realm, contactUri);
                    }
                }
            catch(Exception ex)
                {
                throw;
                }
            }

        /// <summary>
        /// Takes the first address the resolver lists for this host name; the Contact and, through
        /// Register, the SDP connection address both use it.
        /// </summary>
        public IPAddress LocalIp() 
            {
            string dnsName = Dns.GetHostName();
            IPAddress ip = Dns.GetHostByName(dnsName).AddressList[0];
            return ip;
            }

        public void Call(string contact)
            {
            try
                {
                lock (syncRoot)
                    {
                    // The offer advertises audio on port 20000, the same port RtpCreate opens.
                    SessionDescription sdp = this.GetSDP();
                    Invite invite = new Invite();
                    invite.Uri = contact;
                    invite.From = new ContactInfo(MyUri);
                    invite.To = new ContactInfo(contact);
                    invite.Contact = new Contact(MyContact);
                    invite.ContentType = "application/sdp";
                    invite.Body = sdp.ToString();
                    // The returned response is acknowledged right here; the media itself starts
                    // when sipClient_ReceiveResponse sees the 200 with SDP.
                    RequestResponse response = this.sipClient.SendRequest(invite);
                    this.sipClient.Ack(response);
                    }
                }
            catch (Exception ex)
                {
                // Rethrown so the caller can tell that the call was not placed.
                throw;
                }
            }

        /// <summary>
        /// Builds the SDP used both for outgoing offers and for answers. It describes one audio
        /// stream on port 20000 over RTP/AVP, offering payload 0 (PCMU) and 8 (PCMA), both at 8000
        /// Hz, which matches the codecs and port in RtpCreate.
        /// </summary>
        private SessionDescription GetSDP()
            {
            SessionDescription sd = new SessionDescription();
            sd.Version = 0;

            Owner owner = new Owner();
            owner.Username = "root";
            owner.SessionID = 2980;
            owner.Version = 2980;
            owner.Address = IPAddress.Any.ToString();
            sd.Owner = owner;
            sd.Name = "SIP Call";

            Connection connection = new Connection();
            // The connection address comes from the endpoint Register sets, so a registration must
            // have run first.
            connection.Address = this.sipClient.LocalIPEndPoint.Address.ToString();
            sd.Connection = connection;

            Time time = new Time(0, 0);
            sd.Time.Add(time);

            Media media = new Media();
            media.Type = "audio";
            media.Port = 20000;
            media.TransportProtocol = "RTP/AVP";
            media.MediaFormats.Add("0");
            media.MediaFormats.Add("8");
            media.Attributes.Add("rtpmap:", "0 PCMU/8000");
            media.Attributes.Add("rtpmap:", "8 PCMA/8000");
            media.Attributes.Add("silenceSupp:", "off - - - -");
            sd.Media.Add(media);

            return sd;
            }

        /// <summary>
        /// Ends the call in whichever form it is in. A running conversation gets a BYE, using the
        /// dialog kept in mediaResponse; an INVITE still ringing gets 486 Busy Here. Cleanup and
        /// clearing the caller run even if sending fails.
        /// </summary>
        public void Bye()
            {
            try
                {
                if (conversationIs)
                    {
                    sipClient.Bye(mediaResponse);

                    }
                else
                    {
                    if (currentInvite != null)
                        sipClient.SendResponseBusyHere(currentInvite);
                    }
                }
            catch (Exception ex)
                {
                ex.ToString();
                }
            this.CleanOnCallOver();
            this.caller = null;
            }

        #region Rtp

        /// <summary>
        /// Stops the sound in and out, closes RTP, forgets the dialog and invite, ends the
        /// conversation, returns to Free and tells listeners on a pool thread so the SIP thread is
        /// not blocked by UI work.
        /// </summary>
        private void CleanOnCallOver()
            {
            try
                {
                if (audioIn != null) audioIn.Stop();
                // Locked because NewReceiveStream adds players from the RTP thread.
                lock (audioOuts)
                    {
                    foreach (AudioOut_RTP audioOut in audioOuts) audioOut.Stop();
                    audioOuts.Clear();
                    }
                if (rtpSession != null)
                    {
                    rtpSession.Close(null);
                    }
                }
            catch (Exception ex)
                {
                ex.ToString();
                }
            // The fields are reset even when stopping failed, so the next call starts from empty
            // state.
            audioIn = null;
            rtpSession = null;
            mediaResponse = null;
            currentInvite = null;
            conversationIs = false;
            // Going to Free stops a ring still playing, through the status handler.
            State = PhoneStatus.Free;
            if (OnCallOvered != null)
                {
                ThreadPool.QueueUserWorkItem(o => OnCallOvered());
                }
            }

        /// <summary>
        /// Opens the RTP session for a call from the remote SDP. Our side listens on port 20000
        /// (RTCP 20001) with an 8000 Hz clock and sends with the first payload the remote listed;
        /// for example, 'm=audio 30000 RTP/AVP 8 0' gives payload 8, PCMA. Microphone sound starts
        /// at once, while playback starts per stream when the remote begins sending.
        /// </summary>
        private void RtpCreate(SDP_Message answer)
            {
            try
                {
                // Keys are the RTP payload numbers offered in GetSDP.
                Dictionary<int, AudioCodec> audioCodecs = new Dictionary<int, AudioCodec>();
                audioCodecs.Add(0, new PCMU());
                audioCodecs.Add(8, new PCMA());
                AudioOutDevice audioOutDevice = AudioOut.Devices[0];
                AudioInDevice audioInDevice = AudioIn.Devices[0];
                RTP_MultimediaSession rtpMultimediaSession = new RTP_MultimediaSession(RTP_Utils.GenerateCNAME());
                this.rtpSession = rtpMultimediaSession.CreateSession(new RTP_Address(IPAddress.Any, 20000, 20001), new RTP_Clock(0, 8000));
                SDP_MediaDescription mediaDescription = answer.MediaDescriptions[0];
                this.rtpSession.Payload = Convert.ToInt32(mediaDescription.MediaFormats[0]);
                this.rtpSession.StreamMode = RTP_StreamMode.SendReceive;
                // Targets are cleared before the remote one is added, so only that address
                // receives our audio.
                this.rtpSession.RemoveTargets();
                // Raised for each new remote source. The first one marks the conversation as
                // started, which also records its start time through State.
                rtpSession.NewReceiveStream += (object s, RTP_ReceiveStreamEventArgs ee) =>
                    {
                    AudioOut_RTP audioOut_RTP = new AudioOut_RTP(audioOutDevice, ee.Stream, audioCodecs);
                    audioOut_RTP.Start();
                    lock (audioOuts) audioOuts.Add(audioOut_RTP);
                    conversationIs = true;
                    State = PhoneStatus.ConversationIs;
                    if (OnBeginedConversation != null)
                        {
                        ThreadPool.QueueUserWorkItem(o => OnBeginedConversation());
                        }
                    };

                string address = this.GetSdpHost(answer, mediaDescription);
                if (address != "0.0.0.0")
                    {
                    RTP_Address rtpTarget = this.GetRtpTarget(answer, mediaDescription);
                    this.rtpSession.AddTarget(rtpTarget);
                    }
                this.rtpSession.Start();
                AudioIn_RTP audioIn_RTP = new AudioIn_RTP(audioInDevice, 20, audioCodecs, this.rtpSession.CreateSendStream());
                audioIn_RTP.Start();
                audioIn = audioIn_RTP;
                }
            catch (Exception ex)
                {
                // Any failure here leaves the phone out of conversation; only the NewReceiveStream
                // handler sets conversationIs to true.
                conversationIs = false;
                }
            }

        #endregion

        private void sipClient_ReceiveResponse(object sender, ResponseEventArgs e)
            {
            try
                {
                // mediaResponse stays null until a call's media is set up, so only the first 200
                // with an SDP body starts RTP. Later 200s, including any for a call answered here,
                // are ignored.
                if (mediaResponse == null && e.Response.StatusCode == 200 && !String.IsNullOrEmpty(e.Response.Body) && e.Response.SessionDescription != null)
                    {
                    this.mediaResponse = e.Response;
                    SDP_Message answer = SDP_Message.Parse(e.Response.Body);

                    RtpCreate(answer);

                    }
                else
                    {
                    // A 200 to REGISTER moves only the first registration from Authorization to
                    // Free; refreshes during a call leave the state alone.
                    if (e.Response.StatusCode == 200 && e.Response.CSeq.IndexOf("REGISTER", StringComparison.InvariantCultureIgnoreCase) >= 0)
                        {
                        if (State == PhoneStatus.Authorization)
                            State = PhoneStatus.Free;
                        }
                    }
                }
            catch (Exception ex)
                {
                ex.ToString();
                }
            }

        /// <summary>
        /// Accepts the ringing INVITE with 200 OK carrying our SDP, copying Via and To from the
        /// request, then starts RTP toward the address in the caller's offer. mediaResponse is set
        /// before sending, so a later Bye can end the dialog and no response can start a second RTP
        /// session.
        /// </summary>
        public void Answer()
            {
            try
                {
                if (currentInvite != null)
                    {
                    SessionDescription sdp = this.GetSDP();
                    Response response = new Response();
                    response.StatusCode = 200;
                    response.Body = sdp.ToString();
                    response.Header.Add(StandardHeader.Via, currentInvite.Header[StandardHeader.Via]);
                    response.Header.Add(StandardHeader.To, currentInvite.Header[StandardHeader.To]);
                    response.ContentType = "application/sdp";
                    this.mediaResponse = response;
                    sipClient.SendResponse(response, currentInvite);
                    RtpCreate(SDP_Message.Parse(currentInvite.Body));
                    }
                }
            catch (Exception ex)
                {
                ex.ToString();
                }
            }

        /// <summary>
        /// Stops the refresh timer (-1 means never), unregisters, and always closes the socket. The
        /// client is dropped afterwards, so Init must run again before Register or Call.
        /// </summary>
        public void Disconnect()
            {
            try
                {
                if (timer != null) timer.Change(-1, -1);
                try
                    {
                    this.sipClient.Unregister(this.Realm, "sip:" + this.User + "@" + this.Realm);
                    }
                finally
                    {
                    // The socket is closed even when unregistering fails, so that the next Init
                    // can bind port 5060 again.
                    this.sipClient.Disconnect();
                    }
                // Raises OnDisconnected through the State setter.
                State = Sip.PhoneStatus.NotConnected;
                }
            catch(Exception ex)
                {
                ex.ToString();
                }
            this.sipClient = null;
            }

        /// <summary>
        /// Resolves where to send RTP. The media-level c= address wins over the session-level one,
        /// and RTCP goes to port+1 unless an a=rtcp attribute gives it; for example, m=audio 30000
        /// with no rtcp gives 30000/30001. A host name is resolved through DNS and its first
        /// address taken.
        /// </summary>
        private RTP_Address GetRtpTarget(SDP_Message sdp, SDP_MediaDescription mediaStream)
            {
            if (sdp == null)
                {
                throw new ArgumentNullException("sdp");
                }
            if (mediaStream == null)
                {
                throw new ArgumentNullException("mediaStream");
                }

            string address = (mediaStream.Connection != null ? mediaStream.Connection.Address : null);
            if (address == null)
                {
                address = sdp.Connection.Address;
                if (address == null)
                    {
                    throw new ArgumentException("Invalid SDP message, global or per media 'c'(Connection) attribute is missing.");
                    }
                }

            int rtcpPort = mediaStream.Port + 1;
            foreach (SDP_Attribute attribute in mediaStream.Attributes)
                {
                if (string.Equals(attribute.Name, "rtcp", StringComparison.InvariantCultureIgnoreCase))
                    {
                    rtcpPort = Convert.ToInt32(attribute.Value);

                    break;
                    }
                }

            return new RTP_Address(Dns.GetHostAddresses(address)[0], mediaStream.Port, rtcpPort);
            }

        private string GetSdpHost(SDP_Message sdp, SDP_MediaDescription mediaStream)
            {
            if (sdp == null)
                {
                throw new ArgumentNullException("sdp");
                }
            if (mediaStream == null)
                {
                throw new ArgumentNullException("mediaStream");
                }

            string address = (mediaStream.Connection != null ? mediaStream.Connection.Address : null);
            if (address == null)
                {
                address = sdp.Connection.Address;
                if (address == null)
                    {
                    throw new ArgumentException("Invalid SDP message, global or per media 'c'(Connection) attribute is missing.");
                    }
                }
            return address;
            }

        private RTP_Session rtpSession = null;
        private object syncRoot = new object();
        /// <summary>
        /// These are written by SIP and RTP event threads and read from UI and pool threads, hence
        /// volatile.
        /// </summary>
        private volatile Response mediaResponse = null;
        private volatile Request currentInvite = null;
        private volatile bool conversationIs = false;
        private WavePlayer ringtonPlayer = null;
        private readonly object ringtonLock = new object();
        private AudioIn_RTP audioIn = null;
        private readonly List<AudioOut_RTP> audioOuts = new List<AudioOut_RTP>();
        /// <summary>
        /// Anonymous object describing the last incoming caller, serialized into StatusJson and
        /// cleared by Bye.
        /// </summary>
        private object caller;
        volatile PhoneStatus state = PhoneStatus.NotConnected;
        private DateTime? startConversation = null;

        /// <summary>
        /// Handles requests from the server. INVITE answers 180 Ringing and records the invite for
        /// Answer or Bye. CANCEL accepts the cancel, ends the pending invite with 487 Request
        /// Terminated and returns to Free. BYE answers 200 OK and tears down the media.
        /// </summary>
        private void sipClient_ReceiveRequest(object sender, RequestEventArgs e)
            {
            try
                {
                if (e.Request.Method == SipMethod.Ack)
                    {
                    // An ACK is never answered.
                    }
                else
                    if (e.Request.Method == SipMethod.Invite)
                    {
                    sipClient.SendResponseRinging(e.Request);
                    this.currentInvite = e.Request;
                    State = PhoneStatus.RingingIn;
                    OnRecieveIncomingCall(this.currentInvite);
                    }
                else
                    if (e.Request.Method == SipMethod.Cancel)
                    {
                    sipClient.AcceptRequest(e.Request);
                    if (this.currentInvite != null)
                        {
                        sipClient.SendResponseRequestTerminated(this.currentInvite);
                        this.currentInvite = null;
                        if (OnCallOvered != null) 
                            { ThreadPool.QueueUserWorkItem(o => OnCallOvered()); }
                        }
                    State = PhoneStatus.Free;    
                    }
                else
                    if (e.Request.Method == SipMethod.Bye)
                    {
                    sipClient.SendResponseOK(e.Request);
                    CleanOnCallOver();
                    }
                }
            catch (Exception ex)
              {
              ex.ToString();
              }
            }
             
        public PhoneStatus State
            {
            get { return state; }
            // Setting the same value does nothing, so every event below marks a real change.
            set 
                {
                if (state == value)
                    return;
                var oldstate = state;
                state = value;
                if (value == PhoneStatus.ConversationIs) 
                    {
                    startConversation = DateTime.UtcNow;
                    }
                if (value == PhoneStatus.Free)
                    {
                    // OnConnected fires only when Free follows NotConnected or Authorization, that
                    // is on the first successful registration and not at the end of a call. It and
                    // OnDisconnected run synchronously on the setting thread.
                    if ((oldstate == PhoneStatus.NotConnected || oldstate == PhoneStatus.Authorization) && OnConnected != null)
                        OnConnected();    
                    startConversation = null;
                    }
                if (value == PhoneStatus.NotConnected)
                    {
                    if (OnDisconnected != null)
                        OnDisconnected();
                    }

                // Each change is queued with its value captured, so handlers see the state of that
                // change even if State moves on; their exceptions are dropped.
                if (OnStatusChanged != null)
                    ThreadPool.QueueUserWorkItem(o => 
                        {
                        try 
                            {
                            OnStatusChanged(value);
                            }
                        catch (Exception ex) { }
                        });

                }
            }

        /// <summary>
        /// Formats the time since the conversation started as mm:ss from the Minutes and Seconds
        /// parts, so hours do not appear: 1 h 2 min 5 s gives 02:05.
        /// </summary>
        private String ConversationTime
            {
            get
                {
                if(startConversation.HasValue)
                    {
                    var span = DateTime.UtcNow.Subtract(startConversation.Value);
                    return span.Minutes.ToString("D2") + ":" + span.Seconds.ToString("D2");
                    }
                return String.Empty;
                }
            }

        static System.Web.Script.Serialization.JavaScriptSerializer jsonSer = new System.Web.Script.Serialization.JavaScriptSerializer();

        /// <summary>
        /// Machine-readable state for StatusJson. Both ringing directions map to "ringing", and
        /// NotConnected maps to an empty string.
        /// </summary>
        public string StatusName
            {
            get
                {
                switch (State)
                    {
                    case PhoneStatus.NotConnected:
                        return "";
                    case PhoneStatus.Free:
                        return "free";
                    case PhoneStatus.RingingIn:
                        return "ringing";
                    case PhoneStatus.RingingOut:
                        return "ringing";
                    case PhoneStatus.ConversationIs:
                        return "talking";
                    case PhoneStatus.Authorization:
                        return "connecting";
                    default:
                        return "-";
                    }
                }
            }
        /// <summary>
        /// User-facing label for each state, in the same order as StatusName.
        /// </summary>
        public string StatusLabel
            {
            get
                {
                switch (State)
                    {
                    case PhoneStatus.NotConnected:
                        return "";
                    case PhoneStatus.Free:
                        return "Телефония готова";
                    case PhoneStatus.RingingIn:
                        return "Входящий...";
                    case PhoneStatus.RingingOut:
                        return "Исходящий...";
                    case PhoneStatus.ConversationIs:
                        return "Разговор";
                    case PhoneStatus.Authorization:
                        return "Соединение...";
                    default:
                        return "-";
                    }
                }
            }
        public string StatusJson
            {
            get
                {
                var name = this.StatusName;
                object o;
                // Example: while talking, {"state":"talking","caller":{...},"time":"00:42"}; with
                // no caller recorded, only the state is written.
                if (name == "talking")
                    o = new { state = name, caller = caller, time = this.ConversationTime,  };
                else
                    if (caller == null) 
                        o = new { state = name};
                    else
                        o = new { state = name, caller = caller};
                return jsonSer.Serialize(o);
                }
            }

        void OnRecieveIncomingCall(Request req)
            {
            try
                {
                // The caller is recorded only when someone subscribes; the JSON is built here, so
                // handlers on the pool get a ready string.
                if(OnIncomingCall != null)
                    {
                    // IndexOf returns -1 when "sip:" is missing; the index is tested before the
                    // four characters of "sip:" are skipped, so such an address gives no ext.
                    int sipStart = req.From.Address.IndexOf("sip:", StringComparison.InvariantCultureIgnoreCase);
                    int sipEnd = req.From.Address.IndexOf("@", StringComparison.InvariantCultureIgnoreCase);
                    // For sip:101@pbx, sipStart is 0 and sipEnd is 7, so the substring from 4 of
                    // length 3 gives ext 101.
                    caller = new { name = req.From.Name, ext = (sipStart >= 0 && sipEnd >= 0) ? req.From.Address.Substring(sipStart + 4, sipEnd - sipStart - 4): null, uri = req.From.Address };
                    var jo = jsonSer.Serialize(caller);
                    ThreadPool.QueueUserWorkItem(o => OnIncomingCall(jo));
                    }
                }
            catch (Exception ex)
                {

                }
            }
        

        /// <summary>
        /// Stops the timer and closes the socket when the instance is collected. After Disconnect
        /// the client is null, and that error is swallowed as well.
        /// </summary>
        ~SoftPhone()
            {
            try
                {
                if (timer != null) timer.Change(-1, -1);
                this.sipClient.Disconnect();
                }
            catch (Exception ex)
                {
                }
            }
        }

    

    }
