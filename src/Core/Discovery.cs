using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MxScout.Core
{
    /// <summary>
    /// Finds cameras: tries every address of the given ranges (or every port of one remote
    /// host), several at a time, and logs in to each camera that answers.
    /// </summary>
    public class Discovery
    {
        public const string FactoryUser = "admin", FactoryPassword = "meinsm";

        public bool IncludeNonMobotix;
        public bool TryFactoryLogin;

        /// <summary>A device seen for the first time (still Checking when it is a camera).</summary>
        public event Action<FoundDevice> Found;
        /// <summary>The same object as Found gave, now with its login tried.</summary>
        public event Action<FoundDevice> Updated;
        public event Action<int, int> Progress;

        // Short, so a /24 takes seconds; addresses that don't exist never answer at all.
        const int ConnectMs = 700, AskMs = 4000, Parallel = 32, ParallelPorts = 16;

        /// <summary>Probes every address of the ranges; returns when done or cancelled.</summary>
        public void Run(List<IpRange> ranges, CancellationToken ct)
        {
            var hosts = new List<string>();
            var seen = new HashSet<uint>();
            // Overlapping ranges name some addresses twice; each is probed once.
            foreach (var r in ranges)
                for (long v = r.First; v <= r.Last; v++)
                    if (seen.Add((uint)v)) hosts.Add(Net.ToIp((uint)v).ToString());
            RunAll(hosts.Select(h => (h, 80)).ToList(), Parallel, ConnectMs, ct);
        }

        /// <summary>Every port of one host (a remote site's forwarded cameras). "" or why it
        /// couldn't be done.</summary>
        public string RunPorts(string host, int firstPort, int lastPort, CancellationToken ct)
        {
            try
            {
                IPAddress ip;
                if (!IPAddress.TryParse(host, out ip) && Dns.GetHostAddresses(host).All(a => a.AddressFamily != AddressFamily.InterNetwork))
                    return "Can't find the address of " + host + ".";
            }
            catch (Exception e) { return "Can't find " + host + ": " + e.Message; }
            var targets = new List<(string, int)>();
            for (int p = firstPort; p <= lastPort; p++) targets.Add((host, p));
            // Across the internet an answer takes longer than on the LAN.
            RunAll(targets, ParallelPorts, 2000, ct);
            return "";
        }

        void RunAll(List<(string Host, int Port)> targets, int parallel, int connectMs, CancellationToken ct)
        {
            int next = -1, done = 0, total = targets.Count;
            Progress?.Invoke(0, total);
            var threads = Enumerable.Range(0, Math.Min(parallel, total)).Select(_ => new Thread(() =>
            {
                int i;
                while (!ct.IsCancellationRequested && (i = Interlocked.Increment(ref next)) < total)
                {
                    try { Probe(targets[i].Host, targets[i].Port, connectMs, true, ct); } catch { }
                    Progress?.Invoke(Interlocked.Increment(ref done), total);
                }
            }) { IsBackground = true, Name = "Discovery" }).ToList();
            threads.ForEach(t => t.Start());
            threads.ForEach(t => t.Join());
        }

        /// <summary>One address (or DNS name): a new device, or null when nothing answers.</summary>
        public FoundDevice CheckSingle(string host, int port, CancellationToken ct)
        {
            return Probe(host, port, 3000, false, ct);
        }

        // Connects, tells a camera from other web devices, and logs in to cameras. When
        // scanning, a device that isn't listed raises nothing.
        FoundDevice Probe(string host, int port, int connectMs, bool scanning, CancellationToken ct)
        {
            if (ct.IsCancellationRequested || !CameraWatcher.Reachable(host, port, connectMs)) return null;
            IPAddress ip;
            bool isName = !IPAddress.TryParse(host, out ip);
            if (isName) ip = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            bool local = Net.IsOnLocalSubnet(ip);
            // The network table knows the MAC only on this PC's own networks (after the connect).
            string mac = local ? Net.GetMac(ip) : "";
            var d = new FoundDevice { Ip = host, Port = port, Mac = mac, Hostname = isName ? host : "",
                                      FactoryIp = Net.FactoryIpFromMac(mac), State = DeviceState.Checking };

            // A camera has its still-picture page, behind a login or not; other web devices
            // don't.
            var r = CameraApi.Get(host, port, "/cgi-bin/image.jpg", "", "", AskMs, 64 * 1024);
            if (r.Status == 0 && !Net.IsMobotixMac(mac)) return null;    // open port, but no web server
            d.IsMobotix = Net.IsMobotixMac(mac) || r.Ok || r.NeedsLogin;
            if (!d.IsMobotix)
            {
                d.State = DeviceState.NotMobotix;
                d.Note = r.Server.Length > 0 ? "Web server: " + r.Server : "A web device (answered " + r.Status + ")";
                if (scanning && !IncludeNonMobotix) return null;
                if (scanning) Found?.Invoke(d);
                return d;
            }
            if (scanning) Found?.Invoke(d);
            TryLogins(d, null);
            // A camera still on its factory address outside this PC's subnets needs a new
            // address before this PC can work with it (Set Network Address).
            if (!local && d.FactoryIp.Length > 0 && d.FactoryIp == ip?.ToString()) d.State = DeviceState.DifferentSubnet;
            if (scanning) Updated?.Invoke(d);
            return d;
        }

        /// <summary>Logs in with d.User/d.Password (else the saved camera's login, then the
        /// factory login when allowed) and fills in what the camera tells. <paramref name="unused"/>
        /// is always null.</summary>
        public void TryLogins(FoundDevice d, object unused)
        {
            var logins = new List<(string User, string Pass)>();
            if (d.User.Length > 0) logins.Add((d.User, d.Password));
            else
            {
                var known = FindKnown(d);
                if (known != null && known.User.Length > 0) logins.Add((known.User, Secrets.Unprotect(known.PasswordProtected)));
            }
            if (TryFactoryLogin && !logins.Contains((FactoryUser, FactoryPassword))) logins.Add((FactoryUser, FactoryPassword));
            // Without any login, a camera that needs none still answers.
            if (logins.Count == 0) logins.Add(("", ""));

            string err = "";
            int status = 0;
            foreach (var l in logins)
            {
                var shot = CameraApi.TrySnapshot(d.Ip, d.Port, l.User, l.Pass, out status, out err);
                if (status == 401) continue;
                if (shot == null) break;
                d.User = l.User; d.Password = l.Pass;
                d.Snapshot = shot;
                d.State = DeviceState.Ready;
                d.Note = l.User == FactoryUser && l.Pass == FactoryPassword
                    ? "Still has the factory password (admin / meinsm) - change it" : "";
                var info = CameraApi.ReadInfo(d.Ip, d.Port, l.User, l.Pass);
                if (info.Mac.Length > 0) d.Mac = info.Mac;
                if (info.Model.Length > 0) d.Model = info.Model;
                if (info.Firmware.Length > 0) d.Firmware = info.Firmware;
                if (info.Name.Length > 0) d.Name = info.Name;
                if (info.RecordingShare.Length > 0) d.RecordingShare = info.RecordingShare;
                d.FactoryIp = info.FactoryIp.Length > 0 ? info.FactoryIp : Net.FactoryIpFromMac(d.Mac);
                if (Net.IsMobotixMac(d.Mac)) d.IsMobotix = true;
                return;
            }
            d.State = status == 401 ? DeviceState.NeedsPassword : DeviceState.Error;
            d.Note = status == 401 ? (d.User.Length > 0 ? "The login didn't work" : "Needs its password") : err;
        }

        /// <summary>The saved camera for a found device: by MAC, then by host and port.
        /// Recordings match by their files only (a folder's MAC comes from its name).</summary>
        public static Camera FindKnown(FoundDevice d)
        {
            if (d.IsRecording || d.SourceKind.Length > 0) return RecordingSources.FindKnown(d);
            var cfg = ConfigStore.Config;
            return cfg.FindCameraByMac(d.Mac) ?? cfg.FindCameraByHost(d.Ip, d.Port);
        }
    }
}
