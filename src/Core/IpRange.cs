using System;
using System.Net;

namespace MxScout.Core
{
    /// <summary>A run of IPv4 addresses to scan; First and Last in host order (Net.ToUInt).</summary>
    public class IpRange
    {
        public uint First, Last;

        public long Count { get { return (long)Last - First + 1; } }

        public bool Contains(IPAddress ip)
        {
            uint v = Net.ToUInt(ip);
            return v >= First && v <= Last;
        }

        /// <summary>a.b.c.d, a.b.c.d/nn, a.b.c.d-e.f.g.h or a.b.c.d-N; null when not understood.</summary>
        public static IpRange Parse(string text)
        {
            text = (text ?? "").Trim();
            IPAddress a, b;
            int slash = text.IndexOf('/'), dash = text.IndexOf('-');
            if (slash > 0)
            {
                int prefix;
                if (!TryV4(text.Substring(0, slash), out a) || !int.TryParse(text.Substring(slash + 1), out prefix) || prefix < 0 || prefix > 32) return null;
                uint mask = prefix == 0 ? 0 : uint.MaxValue << (32 - prefix);
                uint net = Net.ToUInt(a) & mask;
                return new IpRange { First = net, Last = net | ~mask };
            }
            if (dash > 0)
            {
                if (!TryV4(text.Substring(0, dash), out a)) return null;
                string end = text.Substring(dash + 1).Trim();
                uint first = Net.ToUInt(a), last;
                int n;
                if (TryV4(end, out b)) last = Net.ToUInt(b);
                else if (int.TryParse(end, out n) && n >= 0 && n <= 255) last = (first & 0xFFFFFF00) | (uint)n;
                else return null;
                // A range whose end lies below its start is not understood.
                return last < first ? null : new IpRange { First = first, Last = last };
            }
            if (!TryV4(text, out a)) return null;
            return new IpRange { First = Net.ToUInt(a), Last = Net.ToUInt(a) };
        }

        /// <summary>The network around the address; on networks larger than 1,024 addresses only
        /// the 1,024 around it.</summary>
        public static IpRange FromPrefix(IPAddress address, int prefix)
        {
            // Prefixes above 32 count as 32, and 0 or less as the whole address space.
            uint mask = prefix <= 0 ? 0 : uint.MaxValue << (32 - Math.Min(prefix, 32));
            uint ip = Net.ToUInt(address), first = ip & mask, last = first | ~mask;
            if ((long)last - first + 1 > 1024)
            {
                first = Math.Max(first, (ip & 0xFFFFFC00));
                last = first + 1023;
            }
            return new IpRange { First = first, Last = last };
        }

        public override string ToString()
        {
            return First == Last ? Net.ToIp(First).ToString() : Net.ToIp(First) + "-" + Net.ToIp(Last);
        }

        static bool TryV4(string s, out IPAddress ip)
        {
            // IPAddress.TryParse also accepts short forms such as "10.1", so exactly four dotted
            // parts are required as well.
            return IPAddress.TryParse(s.Trim(), out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && s.Trim().Split('.').Length == 4;
        }
    }

    /// <summary>One of this PC's networks, as offered for scanning (Net.ListNetworks).</summary>
    public class NetworkChoice
    {
        public IPAddress Gateway;
        public string AdapterName = "", Description = "";
        public IPAddress Address;
        public int PrefixLength;
        public IpRange Range;

        /// <summary>
        /// Prefix 0 needs its own case for the same shift-by-32 reason as in IpRange.Parse.
        /// </summary>
        public string Mask { get { return Net.ToIp(PrefixLength <= 0 ? 0 : uint.MaxValue << (32 - PrefixLength)).ToString(); } }

        public override string ToString()
        {
            return AdapterName + "  -  " + Address + "/" + PrefixLength + "  (" + Description + ")";
        }
    }
}
