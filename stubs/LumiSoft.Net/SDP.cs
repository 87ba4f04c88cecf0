// Replacement for LumiSoft.Net.SDP, which the registry does not serve: reads a session
// description (RFC 4566) for the connection address, media ports, formats and attributes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LumiSoft.Net.SDP
{
    public class SDP_Message
    {
        private readonly List<SDP_MediaDescription> mediaDescriptions = new List<SDP_MediaDescription>();

        /// <summary>
        /// The session's connection (c line before the first m line), or null.
        /// </summary>
        public SDP_Connection Connection { get; private set; }

        public List<SDP_MediaDescription> MediaDescriptions
        {
            get { return mediaDescriptions; }
        }

        public static SDP_Message Parse(string sdp)
        {
            SDP_Message message = new SDP_Message();
            SDP_MediaDescription media = null;
            foreach (string line in sdp.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(l => l.Length > 2 && l[1] == '='))
            {
                string value = line.Substring(2).Trim();
                string[] fields = value.Split(' ');
                switch (line[0])
                {
                    case 'c':
                        SDP_Connection connection = new SDP_Connection(fields.Last().Split('/')[0]);
                        if (media == null)
                            message.Connection = connection;
                        else
                            media.Connection = connection;
                        break;
                    case 'm':
                        media = new SDP_MediaDescription(int.Parse(fields[1].Split('/')[0]), fields.Skip(3));
                        message.mediaDescriptions.Add(media);
                        break;
                    case 'a':
                        int colon = value.IndexOf(':');
                        if (media != null)
                            media.Attributes.Add(colon < 0 ? new SDP_Attribute(value, "") : new SDP_Attribute(value.Substring(0, colon), value.Substring(colon + 1)));
                        break;
                }
            }
            return message;
        }
    }

    public class SDP_Connection
    {
        internal SDP_Connection(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }
    }

    /// <summary>
    /// One m line with the c and a lines under it.
    /// </summary>
    public class SDP_MediaDescription
    {
        private readonly List<string> mediaFormats;
        private readonly List<SDP_Attribute> attributes = new List<SDP_Attribute>();

        internal SDP_MediaDescription(int port, IEnumerable<string> mediaFormats)
        {
            Port = port;
            this.mediaFormats = mediaFormats.ToList();
        }

        public int Port { get; private set; }

        public List<string> MediaFormats
        {
            get { return mediaFormats; }
        }

        /// <summary>
        /// The medium's own connection, or null when the session's applies.
        /// </summary>
        public SDP_Connection Connection { get; internal set; }

        public List<SDP_Attribute> Attributes
        {
            get { return attributes; }
        }
    }

    /// <summary>
    /// An a line: the name before the first colon and the value after it.
    /// </summary>
    public class SDP_Attribute
    {
        internal SDP_Attribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public string Value { get; private set; }
    }
}
