// Replacement for Independentsoft.Sip, which the registry does not serve: the session
// description (SDP, RFC 4566) that the softphone builds for its offers and answers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Independentsoft.Sip.Sdp
{
    public class SessionDescription
    {
        private readonly List<Time> time = new List<Time>();
        private readonly List<Media> media = new List<Media>();

        public int Version { get; set; }

        public Owner Owner { get; set; }

        public string Name { get; set; }

        public Connection Connection { get; set; }

        public List<Time> Time
        {
            get { return time; }
        }

        public List<Media> Media
        {
            get { return media; }
        }

        /// <summary>
        /// The SDP text: v, o, s, c and t lines, then each medium's m and a lines.
        /// </summary>
        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            text.Append("v=").Append(Version).Append("\r\n");
            if (Owner != null)
                text.Append("o=").Append(Owner.Username).Append(' ').Append(Owner.SessionID).Append(' ').Append(Owner.Version).Append(" IN IP4 ").Append(Owner.Address).Append("\r\n");
            text.Append("s=").Append(Name).Append("\r\n");
            if (Connection != null)
                text.Append("c=IN IP4 ").Append(Connection.Address).Append("\r\n");
            foreach (Time t in time)
                text.Append("t=").Append(t.Start).Append(' ').Append(t.Stop).Append("\r\n");
            foreach (Media m in media)
            {
                text.Append("m=").Append(m.Type).Append(' ').Append(m.Port).Append(' ').Append(m.TransportProtocol);
                foreach (string format in m.MediaFormats)
                    text.Append(' ').Append(format);
                text.Append("\r\n");
                foreach (KeyValuePair<string, string> attribute in m.Attributes)
                    text.Append("a=").Append(attribute.Key).Append(attribute.Value).Append("\r\n");
            }
            return text.ToString();
        }

        /// <summary>
        /// Reads SDP text: the lines that ToString writes; an a line belongs to the medium above it,
        /// its name running to the first colon, that colon included.
        /// </summary>
        internal static SessionDescription Parse(string text)
        {
            SessionDescription sdp = new SessionDescription();
            foreach (string line in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Where(l => l.Length > 2 && l[1] == '='))
            {
                string value = line.Substring(2);
                string[] fields = value.Split(' ');
                Media last = sdp.media.LastOrDefault();
                switch (line[0])
                {
                    case 'v':
                        sdp.Version = int.Parse(value);
                        break;
                    case 'o':
                        sdp.Owner = new Owner { Username = fields[0], SessionID = long.Parse(fields[1]), Version = long.Parse(fields[2]), Address = fields.Last() };
                        break;
                    case 's':
                        sdp.Name = value;
                        break;
                    case 'c':
                        sdp.Connection = new Connection { Address = fields.Last() };
                        break;
                    case 't':
                        sdp.time.Add(new Time(long.Parse(fields[0]), long.Parse(fields[1])));
                        break;
                    case 'm':
                        Media medium = new Media { Type = fields[0], Port = int.Parse(fields[1].Split('/')[0]), TransportProtocol = fields[2] };
                        medium.MediaFormats.AddRange(fields.Skip(3));
                        sdp.media.Add(medium);
                        break;
                    case 'a':
                        if (last != null)
                            last.Attributes.Add(value.Substring(0, value.IndexOf(':') + 1), value.Substring(value.IndexOf(':') + 1));
                        break;
                }
            }
            return sdp;
        }
    }

    public class Owner
    {
        public string Username { get; set; }

        public long SessionID { get; set; }

        public long Version { get; set; }

        public string Address { get; set; }
    }

    public class Connection
    {
        public string Address { get; set; }
    }

    public class Time
    {
        public Time(long start, long stop)
        {
            Start = start;
            Stop = stop;
        }

        public long Start { get; private set; }

        public long Stop { get; private set; }
    }

    public class Media
    {
        private readonly List<string> mediaFormats = new List<string>();
        private readonly AttributeCollection attributes = new AttributeCollection();

        public string Type { get; set; }

        public int Port { get; set; }

        public string TransportProtocol { get; set; }

        public List<string> MediaFormats
        {
            get { return mediaFormats; }
        }

        public AttributeCollection Attributes
        {
            get { return attributes; }
        }
    }

    /// <summary>
    /// A medium's attributes in their order; each is written a=name value, with nothing between.
    /// </summary>
    public class AttributeCollection : List<KeyValuePair<string, string>>
    {
        public void Add(string name, string value)
        {
            Add(new KeyValuePair<string, string>(name, value));
        }
    }
}
