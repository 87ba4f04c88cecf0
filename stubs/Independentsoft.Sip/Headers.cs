// Replacement for Independentsoft.Sip, which the registry does not serve: the header types that
// the softphone uses. Written from its calls; SIP itself is RFC 3261.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Independentsoft.Sip.Headers
{
    /// <summary>
    /// The headers the softphone names; each one's name is the header's name.
    /// </summary>
    public enum StandardHeader
    {
        Via,
        To
    }

    /// <summary>
    /// A message's header lines in their order; a name may stand more than once (Via).
    /// Names are compared without regard to case.
    /// </summary>
    public class HeaderCollection : List<KeyValuePair<string, string>>
    {
        /// <summary>
        /// The first value of the header, or null.
        /// </summary>
        public string this[StandardHeader header]
        {
            get { return this[header.ToString()]; }
        }

        public void Add(StandardHeader header, string value)
        {
            Add(header.ToString(), value);
        }

        /// <summary>
        /// Get: the first value of the header, or null. Set: the header's only value; null
        /// removes it.
        /// </summary>
        internal string this[string name]
        {
            get { return GetValues(name).FirstOrDefault(); }
            set
            {
                int index = FindIndex(h => Is(h, name));
                RemoveAll(h => Is(h, name));
                if (value != null)
                    Insert(index < 0 ? Count : index, new KeyValuePair<string, string>(name, value));
            }
        }

        internal void Add(string name, string value)
        {
            Add(new KeyValuePair<string, string>(name, value));
        }

        internal IEnumerable<string> GetValues(string name)
        {
            return this.Where(h => Is(h, name)).Select(h => h.Value);
        }

        private static bool Is(KeyValuePair<string, string> header, string name)
        {
            return string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A name and SIP address, as a From or To header holds them: "Name" &lt;sip:user@host&gt;.
    /// </summary>
    public class ContactInfo
    {
        public ContactInfo(string address)
        {
            Address = address;
        }

        internal ContactInfo(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; private set; }

        public string Address { get; private set; }

        /// <summary>
        /// Reads a From, To or Contact value; parameters after the address (tag) are left out.
        /// </summary>
        internal static ContactInfo Parse(string value)
        {
            if (value == null)
                return null;
            int open = value.IndexOf('<');
            if (open < 0)
                return new ContactInfo(null, value.Split(';')[0].Trim());
            int close = value.IndexOf('>', open);
            string name = value.Substring(0, open).Trim().Trim('"');
            return new ContactInfo(name.Length > 0 ? name : null, value.Substring(open + 1, close - open - 1));
        }

        public override string ToString()
        {
            return (Name != null ? "\"" + Name + "\" " : "") + "<" + Address + ">";
        }
    }

    /// <summary>
    /// The Contact header: the address where this side takes requests.
    /// </summary>
    public class Contact
    {
        public Contact(string address)
        {
            Address = address;
        }

        public string Address { get; private set; }

        public override string ToString()
        {
            return "<" + Address + ">";
        }
    }
}
