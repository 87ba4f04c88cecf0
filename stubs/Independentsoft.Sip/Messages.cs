// Replacement for Independentsoft.Sip, which the registry does not serve: SIP requests and
// responses (RFC 3261), with the members that the softphone reads and sets.
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Independentsoft.Sip.Headers;
using Independentsoft.Sip.Sdp;

namespace Independentsoft.Sip
{
    public enum SipMethod
    {
        Invite,
        Ack,
        Bye,
        Cancel,
        Register
    }

    /// <summary>
    /// A SIP request or response: the start line, the headers and the body.
    /// </summary>
    public abstract class Message
    {
        private readonly HeaderCollection header = new HeaderCollection();

        public HeaderCollection Header
        {
            get { return header; }
        }

        public string Body { get; set; }

        public string ContentType
        {
            get { return header["Content-Type"]; }
            set { header["Content-Type"] = value; }
        }

        /// <summary>
        /// For a received message: where it came from.
        /// </summary>
        internal IPEndPoint RemoteEndPoint { get; set; }

        internal abstract string StartLine { get; }

        /// <summary>
        /// The message as it goes on the wire; Content-Length is set from the body.
        /// </summary>
        public override string ToString()
        {
            string body = Body ?? "";
            header["Content-Length"] = Encoding.UTF8.GetByteCount(body).ToString();
            StringBuilder text = new StringBuilder(StartLine).Append("\r\n");
            foreach (var line in header)
                text.Append(line.Key).Append(": ").Append(line.Value).Append("\r\n");
            return text.Append("\r\n").Append(body).ToString();
        }

        /// <summary>
        /// Reads a datagram; null when it is no SIP message or a request of a method this library
        /// does not know.
        /// </summary>
        internal static Message Parse(string text)
        {
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string[] lines = (end < 0 ? text : text.Substring(0, end)).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] start = lines[0].Split(new[] { ' ' }, 3);
            if (start.Length < 3)
                return null;
            Message message;
            SipMethod method;
            if (start[0] == "SIP/2.0")
                message = new Response { StatusCode = int.Parse(start[1]), ReasonPhrase = start[2] };
            else if (Enum.TryParse(start[0], true, out method))
                message = new Request { Method = method, Uri = start[1] };
            else
                return null;
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon > 0)
                    message.header.Add(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim());
            }
            string body = end < 0 ? "" : text.Substring(end + 4);
            int length;
            if (int.TryParse(message.header["Content-Length"], out length) && length < body.Length)
                body = body.Substring(0, length);
            message.Body = body;
            return message;
        }

        /// <summary>
        /// The tag parameter of a From or To value, or null.
        /// </summary>
        internal static string Tag(string value)
        {
            Match tag = Regex.Match(value ?? "", @";\s*tag=([^;\s]+)", RegexOptions.IgnoreCase);
            return tag.Success ? tag.Groups[1].Value : null;
        }
    }

    public class Request : Message
    {
        public SipMethod Method { get; set; }

        public string Uri { get; set; }

        public ContactInfo From
        {
            get { return ContactInfo.Parse(Header["From"]); }
            set { Header["From"] = value.ToString(); }
        }

        public ContactInfo To
        {
            get { return ContactInfo.Parse(Header["To"]); }
            set { Header["To"] = value.ToString(); }
        }

        public Contact Contact
        {
            get
            {
                ContactInfo contact = ContactInfo.Parse(Header["Contact"]);
                return contact != null ? new Contact(contact.Address) : null;
            }
            set { Header["Contact"] = value.ToString(); }
        }

        /// <summary>
        /// This side's To tag in every response to this request.
        /// </summary>
        internal string LocalTag { get; set; }

        internal override string StartLine
        {
            get { return Method.ToString().ToUpperInvariant() + " " + Uri + " SIP/2.0"; }
        }
    }

    public class Response : Message
    {
        public int StatusCode { get; set; }

        /// <summary>
        /// The CSeq header's text, such as "2 REGISTER".
        /// </summary>
        public string CSeq
        {
            get { return Header["CSeq"]; }
        }

        /// <summary>
        /// The body's SDP when the body is application/sdp, else null.
        /// </summary>
        public SessionDescription SessionDescription
        {
            get
            {
                bool sdp = ContentType != null && ContentType.StartsWith("application/sdp", StringComparison.OrdinalIgnoreCase);
                return sdp && !string.IsNullOrEmpty(Body) ? SessionDescription.Parse(Body) : null;
            }
        }

        internal string ReasonPhrase { get; set; }

        /// <summary>
        /// For a response this side sent: the request it answers.
        /// </summary>
        internal Request Request { get; set; }

        internal override string StartLine
        {
            get { return "SIP/2.0 " + StatusCode + " " + (ReasonPhrase ?? DefaultReason(StatusCode)); }
        }

        private static string DefaultReason(int statusCode)
        {
            switch (statusCode)
            {
                case 180: return "Ringing";
                case 200: return "OK";
                case 486: return "Busy Here";
                case 487: return "Request Terminated";
                default: return statusCode < 300 ? "OK" : "Error";
            }
        }
    }
}

namespace Independentsoft.Sip.Methods
{
    public class Invite : Request
    {
        public Invite()
        {
            Method = SipMethod.Invite;
        }
    }
}
