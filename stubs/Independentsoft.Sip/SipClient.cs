// Replacement for Independentsoft.Sip, which the registry does not serve: a SIP user agent over
// UDP (RFC 3261) with digest authentication (RFC 2617), written from the softphone's calls. It
// binds LocalIPEndPoint, sends every request to domain:port and raises an event for every message
// it receives.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Independentsoft.Sip.Headers;

namespace Independentsoft.Sip
{
    public enum ProtocolType
    {
        Udp
    }

    public delegate void ReceiveRequestEventHandler(object sender, RequestEventArgs e);

    public delegate void ReceiveResponseEventHandler(object sender, ResponseEventArgs e);

    public class RequestEventArgs : EventArgs
    {
        internal RequestEventArgs(Request request)
        {
            Request = request;
        }

        public Request Request { get; private set; }
    }

    public class ResponseEventArgs : EventArgs
    {
        internal ResponseEventArgs(Response response)
        {
            Response = response;
        }

        public Response Response { get; private set; }
    }

    /// <summary>
    /// A request and the final response to it.
    /// </summary>
    public class RequestResponse
    {
        internal RequestResponse(Request request, Response response)
        {
            Request = request;
            Response = response;
        }

        public Request Request { get; private set; }

        public Response Response { get; private set; }
    }

    public class SipClient
    {
        /// <summary>
        /// How long a request is sent again, with doubling pauses, while no response comes
        /// (RFC 3261 timers A, B, E and F).
        /// </summary>
        private const int RetransmitMilliseconds = 32000;

        /// <summary>
        /// How long an INVITE that got a provisional response waits for the final one.
        /// </summary>
        private const int ProceedingMilliseconds = 180000;

        private readonly string domain;
        private readonly int port;
        private readonly string user;
        private readonly string password;
        private readonly string registerCallId = NewId();
        private readonly Dictionary<string, Transaction> transactions = new Dictionary<string, Transaction>();
        private int sequence;
        private string registeredContact;
        private volatile UdpClient socket;

        public SipClient(string domain, int port, ProtocolType protocol, string user, string password)
        {
            this.domain = domain;
            this.port = port;
            this.user = user;
            this.password = password;
        }

        public event ReceiveRequestEventHandler ReceiveRequest;

        public event ReceiveResponseEventHandler ReceiveResponse;

        public IPEndPoint LocalIPEndPoint { get; set; }

        /// <summary>
        /// Binds LocalIPEndPoint and starts receiving; a client already connected stays as it is.
        /// </summary>
        public void Connect()
        {
            lock (transactions)
            {
                if (socket != null)
                    return;
                socket = new UdpClient(LocalIPEndPoint);
                UdpClient bound = socket;
                new Thread(() => ReceiveLoop(bound)) { IsBackground = true, Name = "SIP receive" }.Start();
            }
        }

        /// <summary>
        /// Closes the socket and frees the local port.
        /// </summary>
        public void Disconnect()
        {
            lock (transactions)
            {
                if (socket != null)
                    socket.Close();
                socket = null;
            }
        }

        /// <summary>
        /// Registers contact for from at domain and waits for the final response; a challenge is
        /// answered once with the digest of user and password.
        /// </summary>
        public void Register(string domain, string from, string contact)
        {
            registeredContact = contact;
            SendRegister(domain, from, contact, null);
        }

        /// <summary>
        /// Removes the registration: REGISTER with Expires: 0.
        /// </summary>
        public void Unregister(string domain, string from)
        {
            SendRegister(domain, from, registeredContact ?? "*", "0");
        }

        /// <summary>
        /// Fills what the request needs, sends it to domain:port and waits for the final response.
        /// </summary>
        public RequestResponse SendRequest(Request request)
        {
            Fill(request);
            return new RequestResponse(request, Send(request, Server));
        }

        /// <summary>
        /// Sends the ACK of a 2xx response to an INVITE.
        /// </summary>
        public void Ack(RequestResponse requestResponse)
        {
            Request invite = requestResponse.Request;
            Response response = requestResponse.Response;
            if (response == null || response.StatusCode < 200 || response.StatusCode >= 300)
                return;
            Request ack = NewInDialog(SipMethod.Ack, response, false);
            ack.Header["CSeq"] = invite.Header["CSeq"].Split(' ')[0] + " ACK";
            Fill(ack);
            Send(Encoding.UTF8.GetBytes(ack.ToString()), Server);
        }

        /// <summary>
        /// Ends the call that response set up: a 200 this side sent when it answered, or the 200
        /// it received when it called. Waits for the final response to the BYE.
        /// </summary>
        public void Bye(Response response)
        {
            bool answered = response.Request != null;
            Request bye = NewInDialog(SipMethod.Bye, response, answered);
            Fill(bye);
            Send(bye, answered ? response.Request.RemoteEndPoint : Server);
        }

        /// <summary>
        /// Completes response from request (Via, From, To with this side's tag, Call-ID, CSeq,
        /// Contact) and sends it to where the request came from.
        /// </summary>
        public void SendResponse(Response response, Request request)
        {
            HeaderCollection header = response.Header;
            header["Via"] = null;
            header.InsertRange(0, request.Header.Where(h => h.Key.Equals("Via", StringComparison.OrdinalIgnoreCase)));
            header["From"] = header["From"] ?? request.Header["From"];
            string to = header["To"] ?? request.Header["To"];
            if (Message.Tag(to) == null)
            {
                request.LocalTag = request.LocalTag ?? NewId();
                to += ";tag=" + request.LocalTag;
            }
            header["To"] = to;
            header["Call-ID"] = header["Call-ID"] ?? request.Header["Call-ID"];
            header["CSeq"] = header["CSeq"] ?? request.Header["CSeq"];
            header["Contact"] = header["Contact"] ?? "<" + ContactUri + ">";
            response.Request = request;
            Send(Encoding.UTF8.GetBytes(response.ToString()), request.RemoteEndPoint);
        }

        public void SendResponseRinging(Request request)
        {
            SendResponse(new Response { StatusCode = 180 }, request);
        }

        public void SendResponseOK(Request request)
        {
            SendResponse(new Response { StatusCode = 200 }, request);
        }

        public void AcceptRequest(Request request)
        {
            SendResponseOK(request);
        }

        public void SendResponseBusyHere(Request request)
        {
            SendResponse(new Response { StatusCode = 486 }, request);
        }

        public void SendResponseRequestTerminated(Request request)
        {
            SendResponse(new Response { StatusCode = 487 }, request);
        }

        private IPEndPoint Server
        {
            get
            {
                // An empty name would resolve to this host itself.
                if (string.IsNullOrEmpty(domain))
                    throw new InvalidOperationException("No SIP domain is set.");
                IPAddress address = Dns.GetHostAddresses(domain).First(a => a.AddressFamily == LocalIPEndPoint.AddressFamily);
                return new IPEndPoint(address, port);
            }
        }

        private string ContactUri
        {
            get { return "sip:" + user + "@" + LocalIPEndPoint; }
        }

        private void SendRegister(string domain, string from, string contact, string expires)
        {
            Request register = new Request { Method = SipMethod.Register, Uri = "sip:" + domain };
            register.Header["From"] = "<" + from + ">";
            register.Header["To"] = "<" + from + ">";
            register.Header["Call-ID"] = registerCallId;
            register.Header["Contact"] = contact == "*" ? contact : "<" + contact + ">";
            register.Header["Expires"] = expires;
            Response response = SendRequest(register).Response;
            if (response.StatusCode == 401 || response.StatusCode == 407)
            {
                bool proxy = response.StatusCode == 407;
                string challenge = response.Header[proxy ? "Proxy-Authenticate" : "WWW-Authenticate"];
                register.Header[proxy ? "Proxy-Authorization" : "Authorization"] = Authorization(challenge, "REGISTER", register.Uri);
                register.Header["CSeq"] = null;
                SendRequest(register);
            }
        }

        /// <summary>
        /// A request in the dialog of response. For a response this side sent (answered), this
        /// side is its To and the peer its From; else the other way round.
        /// </summary>
        private Request NewInDialog(SipMethod method, Response response, bool answered)
        {
            Message remote = answered ? (Message)response.Request : response;
            string contact = remote.Header["Contact"];
            Request request = new Request { Method = method };
            request.Header["From"] = response.Header[answered ? "To" : "From"];
            request.Header["To"] = response.Header[answered ? "From" : "To"];
            request.Header["Call-ID"] = response.Header["Call-ID"];
            request.Uri = ContactInfo.Parse(contact ?? request.Header["To"]).Address;
            return request;
        }

        /// <summary>
        /// Sets a new Via branch and Max-Forwards, and what the request lacks: From tag, Call-ID and
        /// the next CSeq.
        /// </summary>
        private void Fill(Request request)
        {
            HeaderCollection header = request.Header;
            header["Via"] = "SIP/2.0/UDP " + LocalIPEndPoint + ";branch=z9hG4bK" + NewId();
            if (Message.Tag(header["From"]) == null)
                header["From"] += ";tag=" + NewId();
            header["Call-ID"] = header["Call-ID"] ?? NewId() + "@" + LocalIPEndPoint.Address;
            header["CSeq"] = header["CSeq"] ?? Interlocked.Increment(ref sequence) + " " + request.Method.ToString().ToUpperInvariant();
            header["Max-Forwards"] = "70";
        }

        /// <summary>
        /// Sends request, again with doubling pauses until a response comes, and waits for the
        /// final response.
        /// </summary>
        private Response Send(Request request, IPEndPoint remote)
        {
            string branch = Branch(request.Header["Via"]);
            Transaction transaction = new Transaction();
            lock (transactions)
                transactions[branch] = transaction;
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(request.ToString());
                for (int pause = 500, waited = 0; !transaction.Provisional; waited += pause, pause = Math.Min(pause * 2, 4000))
                {
                    if (waited >= RetransmitMilliseconds)
                        throw new TimeoutException(request.Method + " got no response from " + remote);
                    Send(data, remote);
                    if (transaction.Final.WaitOne(pause))
                        return transaction.Response;
                }
                if (!transaction.Final.WaitOne(ProceedingMilliseconds))
                    throw new TimeoutException(request.Method + " got no final response from " + remote);
                return transaction.Response;
            }
            finally
            {
                lock (transactions)
                    transactions.Remove(branch);
            }
        }

        private void Send(byte[] data, IPEndPoint remote)
        {
            UdpClient current = socket;
            if (current == null)
                throw new InvalidOperationException("The SIP client is not connected.");
            current.Send(data, data.Length, remote);
        }

        private void ReceiveLoop(UdpClient bound)
        {
            while (socket == bound)
            {
                IPEndPoint remote = null;
                Message message;
                try
                {
                    byte[] data = bound.Receive(ref remote);
                    message = Message.Parse(Encoding.UTF8.GetString(data));
                }
                catch (Exception)
                {
                    // A closed socket ends the loop; anything else (an unreadable datagram, an
                    // ICMP error) drops one datagram.
                    continue;
                }
                if (message == null)
                    continue;
                message.RemoteEndPoint = remote;
                Response response = message as Response;
                if (response != null)
                    OnResponse(response);
                else if (ReceiveRequest != null)
                    ReceiveRequest(this, new RequestEventArgs((Request)message));
            }
        }

        private void OnResponse(Response response)
        {
            if (ReceiveResponse != null)
                ReceiveResponse(this, new ResponseEventArgs(response));
            Transaction transaction;
            lock (transactions)
                transactions.TryGetValue(Branch(response.Header["Via"]) ?? "", out transaction);
            if (transaction == null)
                return;
            if (response.StatusCode < 200)
            {
                transaction.Provisional = true;
            }
            else
            {
                transaction.Response = response;
                transaction.Final.Set();
            }
        }

        /// <summary>
        /// The Authorization value for a Digest challenge (RFC 2617), with qop=auth where the
        /// challenge offers it.
        /// </summary>
        private string Authorization(string challenge, string method, string uri)
        {
            string realm = Parameter(challenge, "realm");
            string nonce = Parameter(challenge, "nonce");
            string opaque = Parameter(challenge, "opaque");
            string qop = Parameter(challenge, "qop");
            string ha1 = Md5(user + ":" + realm + ":" + password);
            string ha2 = Md5(method + ":" + uri);
            string value = "Digest username=\"" + user + "\", realm=\"" + realm + "\", nonce=\"" + nonce + "\", uri=\"" + uri + "\", algorithm=MD5";
            string digest;
            if (qop != null && qop.Split(',').Any(q => q.Trim() == "auth"))
            {
                string cnonce = NewId();
                digest = Md5(ha1 + ":" + nonce + ":00000001:" + cnonce + ":auth:" + ha2);
                value += ", qop=auth, nc=00000001, cnonce=\"" + cnonce + "\"";
            }
            else
            {
                digest = Md5(ha1 + ":" + nonce + ":" + ha2);
            }
            value += ", response=\"" + digest + "\"";
            return opaque != null ? value + ", opaque=\"" + opaque + "\"" : value;
        }

        private static string Parameter(string challenge, string name)
        {
            Match match = Regex.Match(challenge ?? "", @"(?<![\w-])" + name + @"\s*=\s*(?:""([^""]*)""|([^,\s]+))", RegexOptions.IgnoreCase);
            return match.Success ? match.Groups[1].Value + match.Groups[2].Value : null;
        }

        private static string Md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        private static string Branch(string via)
        {
            Match branch = Regex.Match(via ?? "", @";\s*branch=([^;,\s]+)", RegexOptions.IgnoreCase);
            return branch.Success ? branch.Groups[1].Value : null;
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 16);
        }

        private class Transaction
        {
            public readonly ManualResetEvent Final = new ManualResetEvent(false);
            public volatile bool Provisional;
            public Response Response;
        }
    }
}
