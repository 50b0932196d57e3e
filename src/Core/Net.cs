/*
 * Provides IPv4 and MAC address helpers for finding cameras on local networks. ListNetworks turns
 * each active adapter's IPv4 addresses into scan choices with a prefix length and range, and the
 * subnet checks test an address against adapter masks. MAC helpers normalise addresses to
 * colon-separated upper-case hex and map between a MAC carrying the vendor prefix and a 10.x.y.z
 * factory address. GetMac reads the ARP cache through the Windows SendARP call, or through
 * /proc/net/arp on other systems. Failures in system calls are swallowed and yield empty results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace MxScout.Core
{
    public static class Net
    {
        /// <summary>
        /// The three-byte vendor prefix in normalised form; IsMobotixMac and FactoryIpFromMac
        /// compare against it.
        /// </summary>
        public const string MobotixOui = "00:03:C5";

        // ---- numeric IP <-> uint ----
        public static uint ToUInt(IPAddress ip)
        {
            var b = ip.GetAddressBytes();
            return (uint)(b[0] << 24 | b[1] << 16 | b[2] << 8 | b[3]);
        }
        public static IPAddress ToIp(uint v)
        {
            return new IPAddress(new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v });
        }

        // ---- which network(s) to scan ----
        public static List<NetworkChoice> ListNetworks()
        {
            var outp = new List<NetworkChoice>();
            NetworkInterface[] nics;
            try { nics = NetworkInterface.GetAllNetworkInterfaces(); }
            catch { return outp; }

            foreach (var n in nics)
            {
                try
                {
                    if (n.OperationalStatus != OperationalStatus.Up) continue;
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback
                        || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var props = n.GetIPProperties();
                    foreach (var ua in props.UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        var b = ua.Address.GetAddressBytes();
                        if (b[0] == 169 && b[1] == 254) continue; // link-local
                        int prefix;
                        // PrefixLength can throw or be out of range on some platforms. In that
                        // case the netmask is used instead, and /24 is the final fallback.
                        try { prefix = ua.PrefixLength; }
                        catch { prefix = 24; }
                        if (prefix <= 0 || prefix > 32)
                        {
                            try { prefix = MaskToPrefix(ua.IPv4Mask); } catch { prefix = 24; }
                        }
                        IPAddress gw = null;
                        try { gw = props.GatewayAddresses.Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any)); }
                        catch { }
                        outp.Add(new NetworkChoice
                        {
                            Gateway = gw,
                            AdapterName = n.Name,
                            Description = n.Description,
                            Address = ua.Address,
                            PrefixLength = prefix,
                            Range = IpRange.FromPrefix(ua.Address, prefix)
                        });
                    }
                }
                catch { }
            }
            return outp;
        }

        public static int MaskToPrefix(IPAddress mask)
        {
            uint v = ToUInt(mask);
            int count = 0;
            while ((v & 0x80000000) != 0) { count++; v <<= 1; }
            return count;
        }

        // ---- MAC helpers ----

        public static string NormalizeMac(string mac)
        {
            if (string.IsNullOrEmpty(mac)) return "";
            // Every non-hex character is dropped, so "a1-b2-c3-d4-e5-f6" and "a1b2.c3d4.e5f6" both
            // become "A1:B2:C3:D4:E5:F6". Anything that does not yield exactly 12 hex digits
            // returns "".
            var hex = new string(mac.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
            if (hex.Length != 12) return "";
            return string.Join(":", Enumerable.Range(0, 6).Select(i => hex.Substring(i * 2, 2)));
        }

        public static bool IsMobotixMac(string mac) => NormalizeMac(mac).StartsWith(MobotixOui, StringComparison.Ordinal);

        // A factory-default camera answers at 10.x.y.z, where x.y.z are the last three bytes of its MAC.
        public static string FactoryIpFromMac(string mac)
        {
            var n = NormalizeMac(mac);
            if (!n.StartsWith(MobotixOui, StringComparison.Ordinal)) return "";
            var p = n.Split(':');
            // The last three MAC bytes become decimal octets, so a MAC ending 12:34:56 maps to
            // 10.18.52.86.
            return $"10.{Convert.ToInt32(p[3], 16)}.{Convert.ToInt32(p[4], 16)}.{Convert.ToInt32(p[5], 16)}";
        }

        public static string MacFromFactoryIp(string ip)
        {
            if (!IPAddress.TryParse(ip ?? "", out var a)) return "";
            var b = a.GetAddressBytes();
            // Any IPv4 10.x.y.z address is accepted and mapped back to the vendor prefix plus x, y
            // and z in hex.
            if (b.Length != 4 || b[0] != 10) return "";
            return $"{MobotixOui}:{b[1]:X2}:{b[2]:X2}:{b[3]:X2}";
        }

        // Is this IP loopback or on the same subnet as one of our active interfaces?
        public static bool IsOnLocalSubnet(IPAddress ip)
        {
            try
            {
                if (ip == null || ip.AddressFamily != AddressFamily.InterNetwork) return false;
                if (IPAddress.IsLoopback(ip)) return true;
                uint t = ToUInt(ip);
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (n.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var ua in n.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask == null) continue;
                        uint m = ToUInt(ua.IPv4Mask);
                        // A zero mask is skipped, because it would make every address count as
                        // local.
                        if (m != 0 && (t & m) == (ToUInt(ua.Address) & m)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(uint destIp, uint srcIp, byte[] macAddr, ref int physAddrLen);

        /// <summary>The MAC for an IP, via SendARP on Windows or /proc/net/arp elsewhere. Ask after you've pinged it, so it's in the cache.</summary>
        public static string GetMac(IPAddress ip)
        {
            if (ip == null) return "";
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                try
                {
                    // BitConverter keeps the address bytes in their wire order in memory, which is
                    // the layout SendARP expects for its IPv4 argument.
                    uint dest = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
                    var mac = new byte[6];
                    int len = 6;
                    // SendARP returns 0 on success. BitConverter.ToString gives "AA-BB-..." form,
                    // which NormalizeMac turns into colon form.
                    if (SendARP(dest, 0, mac, ref len) == 0 && len >= 6) return NormalizeMac(BitConverter.ToString(mac, 0, 6));
                }
                catch { }
                return "";
            }
            try
            {
                // The first line of /proc/net/arp is the column header. The fourth column holds
                // the hardware address; flags 0x0 mark a lookup nothing answered (00:00:00:00:00:00).
                foreach (var line in System.IO.File.ReadAllLines("/proc/net/arp").Skip(1))
                {
                    var c = line.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
                    // The address must match the first column exactly as text, and column 2 is the
                    // flags field.
                    if (c.Length >= 4 && c[0] == ip.ToString() && c[2] != "0x0") return NormalizeMac(c[3]);
                }
            }
            catch { }
            return "";
        }

        public static bool IsOnLocalNetwork(IPAddress ip)
        {
            foreach (var n in ListNetworks())
            {
                // Prefix 0 is special-cased because a C# shift of a uint by 32 is taken modulo 32
                // and would leave all ones instead of zero. Otherwise prefix 24 gives 0xFFFFFF00.
                uint mask = n.PrefixLength == 0 ? 0 : uint.MaxValue << (32 - n.PrefixLength);
                // Only networks that ListNetworks accepts are considered, so down, loopback,
                // tunnel and 169.254 adapters never match.
                if ((ToUInt(n.Address) & mask) == (ToUInt(ip) & mask)) return true;
            }
            return false;
        }
    }
}
