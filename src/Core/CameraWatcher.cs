using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Text.RegularExpressions;

namespace MxScout.Core
{
    /// <summary>
    /// Keeps MxScout true. Cameras are often on DHCP - they come back on a new address.
    /// The watcher re-finds any camera by its MAC address and points it at the right place again:
    ///   - quickly (every 3s) - is each camera still reachable, and has anything with a
    ///     Mobotix MAC shown up at a new address in this PC's network table?
    ///   - slowly (every minute) - sweeps the watch ranges and matches devices by MAC.
    /// Found cameras are never added behind your back. They simply wait in Pending until
    /// you agree. Ignore makes one stop appearing.
    /// Healing mode (opt-in) hunts for offline cameras by MAC and says what it did.
    /// </summary>
    public static class CameraWatcher
    {
        /// <summary>
        /// Found devices waiting for approval, keyed by normalized MAC, or by IP when no MAC is
        /// known, so a device seen again overwrites its entry instead of duplicating it.
        /// </summary>
        static readonly ConcurrentDictionary<string, FoundDevice> _pending = new ConcurrentDictionary<string, FoundDevice>();
        static readonly ConcurrentDictionary<string, bool>        _online  = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Last probe time per IP; Probe skips an address that was probed less than 60 seconds ago,
        /// because the fast tick sees the same table entry every 3 seconds.
        /// </summary>
        static readonly ConcurrentDictionary<string, DateTime>    _probing = new ConcurrentDictionary<string, DateTime>();
        static readonly ConcurrentDictionary<string, string>      _healNote = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Per camera: the time the next hunt is due and how many hunts have run; cleared when the
        /// camera answers again or is moved.
        /// </summary>
        static readonly ConcurrentDictionary<string, System.ValueTuple<System.DateTime, int>> _hunt = new ConcurrentDictionary<string, System.ValueTuple<System.DateTime, int>>();
        /// <summary>
        /// Cameras already asked for their MAC over the API, so the login attempt happens at most
        /// once per camera per run.
        /// </summary>
        static readonly ConcurrentDictionary<string, bool>        _askedMac = new ConcurrentDictionary<string, bool>();
        /// <summary>
        /// Shared with the UI; any reader must lock on this list, as LogHeal does.
        /// </summary>
        public  static readonly List<string>                      HealLog = new List<string>();

        [DllImport("iphlpapi.dll")]
        static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);

        /// <summary>
        /// Mirrors the native row layout: the MAC field is a fixed 8 bytes, of which only the first
        /// dwPhysAddrLen are used, and the field order must match so that PtrToStructure reads each
        /// row correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct MIB_IPNETROW
        {
            public int dwIndex, dwPhysAddrLen;
            public byte mac0, mac1, mac2, mac3, mac4, mac5, mac6, mac7;
            public int dwAddr;
            public int dwType;
        }

        public static event Action PendingChanged;
        public static event Action StatusChanged;

        public static List<FoundDevice> Pending
        {
            get
            {
                return _pending.Values.OrderBy(d =>
                {
                    IPAddress ip;
                    return Net.ToUInt(IPAddress.TryParse(d.Ip, out ip) ? ip : IPAddress.Any);
                }).ToList();
            }
        }

        public static int PendingCount { get { return _pending.Count; } }

        /// <summary>Null while the watcher doesn't know yet.</summary>
        public static bool? IsOnline(Camera c)
        {
            if (c == null) return null;
            bool v;
            return _online.TryGetValue(c.Id, out v) ? (bool?)v : null;
        }

        static System.Threading.Timer _fast, _sweep;
        static int _fastBusy, _sweepBusy, _huntBusy;

        public static void Start()
        {
            // Calling Start more than once creates no second pair of timers.
            if (_fast != null) return;
            // Fast pass after 2s, then every 3s; sweep after 8s, then every minute. Busy flags
            // keep ticks from overlapping when a pass runs longer than its period.
            _fast  = new System.Threading.Timer(delegate(object _) { FastTick(); }, null, 2000, 3000);
            _sweep = new System.Threading.Timer(delegate(object _) { SweepTick(); }, null, 8000, 60000);
        }

        static bool Enabled { get { return ConfigStore.Config.Settings.WatchForCameras; } }
        static bool Healing { get { return ConfigStore.Config.Settings.HealingMode; } }

        // Healing is not gated by Enabled: it works on the configured cameras that have a
        // MAC address and have gone offline. WatchForCameras gates only discovery - probing
        // new devices and the slow sweep.

        /// <summary>Fires when a camera is moved to a new address.</summary>
        public static event Action<Camera, string, string> Healed;
        public static event Action<Camera, string> HealNews;

        public static string HealNote(Camera c)
        {
            string n;
            return c != null && _healNote.TryGetValue(c.Id, out n) ? n : "";
        }

        // Everything healing did, kept in memory (the last 200 lines) for the log dialog.
        static void LogHeal(Camera c, string text)
        {
            lock (HealLog)
            {
                HealLog.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + c.Display + ": " + text);
                // Keeps only the newest 200 lines by dropping the oldest.
                if (HealLog.Count > 200) HealLog.RemoveAt(0);
            }
            // Raised outside the lock, so handlers cannot hold up other writers.
            if (HealNews != null) HealNews(c, text);
        }

        public static void Remove(FoundDevice d)
        {
            // Removes by reference under any key, because the same device may be stored under a
            // MAC key or an IP key.
            foreach (var kv in _pending.Where(kv => kv.Value == d).ToList()) { FoundDevice f; _pending.TryRemove(kv.Key, out f); }
            if (PendingChanged != null) PendingChanged();
        }

        public static void Ignore(FoundDevice d)
        {
            string mac = Net.NormalizeMac(d.Mac);
            var list = ConfigStore.Config.Settings.IgnoredCameras;
            // Ignores by MAC when there is one, so the device stays ignored after an address
            // change; otherwise it falls back to the IP.
            string key = mac.Length > 0 ? mac : d.Ip;
            if (!list.Contains(key)) list.Add(key);
            ConfigStore.NotifyChanged("settings");
            Remove(d);
        }

        static bool IsIgnored(string mac, string ip)
        {
            var list = ConfigStore.Config.Settings.IgnoredCameras;
            // Always matches on the IP, even when a MAC is given, so entries ignored by IP still
            // apply.
            return mac.Length > 0 && list.Contains(mac) || list.Contains(ip);
        }

        static void FastTick()
        {
            // Healing works on its own cameras, so the fast pass must run when EITHER is on
            // (while skipping the discovery-only parts when watching is off).
            if ((!Enabled && !Healing) || Interlocked.Exchange(ref _fastBusy, 1) == 1) return;
            try
            {
                var cfg = ConfigStore.Config;
                bool changedAnything = false;
                var arp = ReadArpTable();

                // This PC's network table shows where devices with a Mobotix MAC really are.
                foreach (var kv in arp)
                {
                    string ip = kv.Key, mac = kv.Value;
                    if (!Net.IsMobotixMac(mac)) continue;
                    var known = cfg.FindCameraByMac(mac);
                    if (known != null)
                    {
                        // Only move it if the new address actually answers.
                        if (known.Host != ip && !IsHostName(known.Host) && Reachable(ip, known.Port, 800))
                        { MoveCamera(known, ip, "found in this PC's network table"); changedAnything = true; }
                        continue;
                    }
                    // Checking the MAC key alone does not catch a device that is pending under its
                    // IP key; Probe's own checks cover that case.
                    if (Enabled && !IsIgnored(mac, ip) && !_pending.ContainsKey(mac))
                        Probe(ip, mac);
                }

                // The live cameras get their reachability checked.
                var checkable = cfg.Cameras.Where(c => c.IsLive).ToList();

                // All cameras checked in PARALLEL - a couple of seconds total however many
                // there are, so a slow camera can never hold up the ONLINE/OFFLINE light.
                var results = new ConcurrentDictionary<string, bool>();
                // One thread per camera; each check times out after 1.5s and each join waits at
                // most 2.5s, so ten slow cameras take about 2.5s, not 15s.
                var ts = checkable.Select(c => new Thread(delegate()
                {
                    results[c.Id] = Reachable(c.Host, c.Port, 1500);
                }) { IsBackground = true }).ToList();
                ts.ForEach(t => t.Start());
                ts.ForEach(t => t.Join(2500));

                foreach (var c in checkable)
                {
                    bool now;
                    // A camera whose thread has not finished keeps its previous state instead of
                    // being marked offline.
                    if (!results.TryGetValue(c.Id, out now)) continue;
                    bool before;
                    if (!_online.TryGetValue(c.Id, out before) || before != now) changedAnything = true;
                    _online[c.Id] = now;

                    if (now)
                    {
                        System.ValueTuple<System.DateTime, int> hunt;
                        _hunt.TryRemove(c.Id, out hunt);
                        string hn; _healNote.TryRemove(c.Id, out hn);
                        string gotMac;
                        // The table is keyed by IP, so this lookup only succeeds when Host is an
                        // address, not a name.
                        if (string.IsNullOrEmpty(c.Mac) && arp.TryGetValue(c.Host, out gotMac) && Net.IsMobotixMac(gotMac))
                        {
                            c.Mac = gotMac;               // learn it the moment we see one
                            ConfigStore.NotifyChanged("cameras");
                        }
                        else if (string.IsNullOrEmpty(c.Mac) && _askedMac.TryAdd(c.Id, true))
                        {
                            // No MAC in the network table: ask the camera itself, once,
                            // in the background.
                            var cam = c;
                            new Thread(delegate()
                            {
                                try
                                {
                                    var info = CameraApi.ReadInfo(cam.Host, cam.Port, cam.User, Secrets.Unprotect(cam.PasswordProtected));
                                    // Checked again inside the thread because another path may
                                    // have set the MAC in the meantime.
                                    if (string.IsNullOrEmpty(cam.Mac) && info.Mac.Length > 0)
                                    { cam.Mac = info.Mac; ConfigStore.NotifyChanged("cameras"); }
                                }
                                catch { /* wrong login or no MAC on the page */ }
                            }) { IsBackground = true, Name = "Learn MAC" }.Start();
                        }
                    }
                }

                // Offline cameras get hunted for by their MAC address.
                if (Healing) StartHunts(checkable.Where(c => { bool on; return _online.TryGetValue(c.Id, out on) && !on; }).ToList());

                // A camera unplugged since we found it is no longer "found".
                FoundDevice gone;
                // Costs up to 800ms for each pending device that does not answer, all within the
                // fast tick.
                if (Enabled) foreach (var kv in _pending.ToList())
                {
                    if (!Reachable(kv.Value.Ip, kv.Value.Port, 800))
                    { _pending.TryRemove(kv.Key, out gone); if (PendingChanged != null) PendingChanged(); }
                }

                // ...and one that is already a known camera, by MAC or by host, is not
                // waiting to be added either.
                if (Enabled) foreach (var kv in _pending.ToList())
                {
                    if (cfg.FindCameraByMac(kv.Value.Mac) != null || cfg.FindCameraByHost(kv.Value.Ip, kv.Value.Port) != null)
                    { _pending.TryRemove(kv.Key, out gone); if (PendingChanged != null) PendingChanged(); }
                }

                if (changedAnything && StatusChanged != null) StatusChanged();
            }
            catch { }
            finally { Interlocked.Exchange(ref _fastBusy, 0); }
        }

        /// <summary>
        /// Point a camera at its new address, remember it and log the move.
        /// </summary>
        static void MoveCamera(Camera cam, string newIp, string how)
        {
            string old = cam.Host;
            cam.Host = newIp;
            System.ValueTuple<System.DateTime, int> junk;
            _hunt.TryRemove(cam.Id, out junk);
            string junk2; _healNote.TryRemove(cam.Id, out junk2);
            ConfigStore.NotifyChanged("cameras");
            LogHeal(cam, "healed - moved from " + old + " to " + newIp + " (" + how + "); reconnected.");
            if (Healed != null) Healed(cam, old, newIp);
        }

        /// <summary>Starts a hunt for the offline cameras that are due. Retries back off
        /// from 30 seconds to two minutes, then five minutes.</summary>
        static void StartHunts(List<Camera> offline)
        {
            var due = new List<Camera>();
            foreach (var c in offline)
            {
                // A hunt needs a MAC to match on and an IP host to replace. Cameras on ports other
                // than 80 are skipped, because discovery probes port 80.
                if (string.IsNullOrEmpty(c.Mac) || IsHostName(c.Host)) continue;
                if (c.Port > 0 && c.Port != 80) continue;
                // A new entry is due at once; the first hunt is logged with a try count of 1.
                var h = _hunt.GetOrAdd(c.Id, _ => new System.ValueTuple<System.DateTime, int>(System.DateTime.Now, 0));
                if (System.DateTime.Now >= h.Item1) due.Add(c);
            }
            // Only one hunt runs at a time. Due cameras are skipped while one is running, and
            // since their schedule has not advanced yet, they are picked up on a later tick.
            if (due.Count == 0 || Interlocked.Exchange(ref _huntBusy, 1) == 1) return;

            foreach (var c in due)
            {
                // Backoff: the first retry is due 30s later, the second 120s later, and every
                // retry after that 300s later. The sweep may have moved the camera meanwhile and
                // taken its entry away; it is then not rescheduled.
                System.ValueTuple<System.DateTime, int> h;
                if (!_hunt.TryGetValue(c.Id, out h)) continue;
                int tries = h.Item2 + 1;
                _hunt[c.Id] = new System.ValueTuple<System.DateTime, int>(
                    System.DateTime.Now.AddSeconds(tries == 1 ? 30 : tries == 2 ? 120 : 300), tries);
                if (tries == 1)
                    LogHeal(c, "stopped answering at " + c.Host + " - looking for it by its MAC address " + c.Mac + "...");
            }
            new Thread(delegate()
            {
                try { Hunt(due); }
                catch { }
                finally { Interlocked.Exchange(ref _huntBusy, 0); }
            }) { IsBackground = true, Name = "Healing" }.Start();
        }

        /// <summary>The healing pass: one sweep of the watch ranges, matching devices by
        /// MAC, and stopping once all missing cameras are found. Mobotix devices that show
        /// no MAC are tried with the missing cameras' logins.</summary>
        public static void Hunt(List<Camera> missing)
        {
            var ranges = WatchRanges();
            var left = new ConcurrentDictionary<string, Camera>(
                missing.ToDictionary(c => Net.NormalizeMac(c.Mac), c => c));
            var cts = new CancellationTokenSource();
            var tried = new ConcurrentDictionary<string, bool>();
            var disc = new Discovery { TryFactoryLogin = false };

            Action<FoundDevice> found = delegate(FoundDevice d)
            {
                if (d.State == DeviceState.Available) return;

                // Each address is tried at most once, with each missing camera's login in turn,
                // stopping as soon as one login reveals a MAC.
                if (string.IsNullOrEmpty(d.Mac) && d.IsMobotix && tried.TryAdd(d.Ip + ":" + d.Port, true))
                    foreach (Camera c in left.Values.ToList())
                        if (!string.IsNullOrEmpty(c.User))
                        {
                            d.User = c.User; d.Password = Secrets.Unprotect(c.PasswordProtected);
                            disc.TryLogins(d, null);
                            if (!string.IsNullOrEmpty(d.Mac)) break;
                        }

                if (string.IsNullOrEmpty(d.Mac)) return;
                Camera cam;
                if (!left.TryGetValue(Net.NormalizeMac(d.Mac), out cam)) return;

                // A camera on another subnet cannot be reached by changing its address alone, so
                // it only gets a note and stays in the hunt.
                if (d.State == DeviceState.DifferentSubnet)
                {
                    // Still needs a set of eyes - logged only when the note changes.
                    string n = "Found at " + d.Ip + " on a different subnet - use Scan for Cameras > Set Network Address to bring it back.";
                    if (HealNote(cam) != n) { _healNote[cam.Id] = n; LogHeal(cam, n); if (StatusChanged != null) StatusChanged(); }
                    return;
                }

                // found, but not where we left it...
                if (d.Ip == cam.Host) return;    // it is at the address we have
                Camera junk;
                left.TryRemove(Net.NormalizeMac(d.Mac), out junk);
                MoveCamera(cam, d.Ip, "found by its MAC address");
                if (StatusChanged != null) StatusChanged();
                // Stops the sweep early once every missing camera has been found.
                if (left.IsEmpty) cts.Cancel();
            };

            try
            {
                disc.Found   += found;
                disc.Updated += found;
                // With no watch ranges, no scan runs, and every missing camera just gets a note.
                if (ranges.Count > 0) disc.Run(ranges, cts.Token);
            }
            finally { cts.Dispose(); }

            // The ones still missing get a note.
            foreach (var c in left.Values)
                if (HealNote(c).Length == 0)
                {
                    _healNote[c.Id] = "Not found on the network yet (looked for MAC " + c.Mac + "). MxScout keeps looking.";
                    if (StatusChanged != null) StatusChanged();
                }
        }

        static bool IsHostName(string host)
        {
            IPAddress ip;
            // A null host counts as a host name, so it is never moved or hunted.
            return !IPAddress.TryParse(host ?? "", out ip);
        }

        static void Probe(string ip, string mac)
        {
            DateTime last;
            if (_probing.TryGetValue(ip, out last) && (DateTime.Now - last).TotalSeconds < 60) return;
            _probing[ip] = DateTime.Now;

            new Thread(delegate()
            {
                try
                {
                    var d = new Discovery { TryFactoryLogin = ConfigStore.Config.Settings.TryFactoryLogin };
                    var found = d.CheckSingle(ip, 80, CancellationToken.None);
                    if (found == null || !found.IsMobotix) return;
                    // Falls back to the MAC from the network table when the camera page shows
                    // none.
                    if (found.Mac.Length == 0) found.Mac = mac;

                    string key = Net.NormalizeMac(found.Mac).Length > 0 ? Net.NormalizeMac(found.Mac) : found.Ip;
                    if (ConfigStore.Config.FindCameraByMac(found.Mac) != null) return;
                    if (IsIgnored(Net.NormalizeMac(found.Mac), found.Ip)) return;

                    _pending[key] = found;
                    if (PendingChanged != null) PendingChanged();
                }
                catch { }
            }) { IsBackground = true, Name = "Probe " + ip }.Start();
        }

        // ------- the slow sweep (full subnet, matched by MAC) -------

        static void SweepTick()
        {
            if (!Enabled || Interlocked.Exchange(ref _sweepBusy, 1) == 1) return;
            try
            {
                var ranges = WatchRanges();
                if (ranges.Count == 0) return;

                var d = new Discovery { TryFactoryLogin = ConfigStore.Config.Settings.TryFactoryLogin };
                d.Found   += delegate(FoundDevice f) { Consider(f); };
                d.Updated += delegate(FoundDevice f) { Consider(f); };
                d.Run(ranges, System.Threading.CancellationToken.None);
            }
            catch { }
            finally { Interlocked.Exchange(ref _sweepBusy, 0); }
        }

        static void Consider(FoundDevice d)
        {
            if (!d.IsMobotix || d.State == DeviceState.Available) return;
            var cfg = ConfigStore.Config;

            // Matches by MAC first, then by host; a host match with a different MAC is never moved
            // and never added to Pending.
            var known = cfg.FindCameraByMac(d.Mac) ?? cfg.FindCameraByHost(d.Ip, d.Port);
            if (known != null)
            {
                // a camera we already have, found at the wrong address -> move it
                if (Net.NormalizeMac(known.Mac) == Net.NormalizeMac(d.Mac)
                    && known.Host != d.Ip && !IsHostName(known.Host)
                    && d.State != DeviceState.DifferentSubnet)
                {
                    MoveCamera(known, d.Ip, "found by the background sweep");
                    if (StatusChanged != null) StatusChanged();
                }
                return;
            }

            // A camera we know nothing about: it waits in Pending until you agree.
            string key = Net.NormalizeMac(d.Mac);
            if (IsIgnored(key, d.Ip)) return;

            // An existing entry is replaced by the newer sighting, also one kept under the IP
            // before the MAC was known.
            if (key.Length > 0) { FoundDevice was; _pending.TryRemove(d.Ip, out was); }
            _pending[key.Length > 0 ? key : d.Ip] = d;
            if (PendingChanged != null) PendingChanged();
        }

        public static List<IpRange> WatchRanges()
        {
            var list = ConfigStore.Config.Settings.WatchRanges
                .Select(IpRange.Parse).Where(r => r != null && r.Count <= 4096).ToList();

            // With no configured ranges, the local networks are used, skipping virtual and VPN
            // adapters by name.
            if (list.Count == 0)
                list = Net.ListNetworks()
                    .Where(n => !Regex.IsMatch(n.Description + n.AdapterName,
                        "Hyper-V|VirtualBox|VMware|vEthernet|TAP|VPN|WSL|Docker", RegexOptions.IgnoreCase))
                    .Select(n => n.Range)
                    .ToList();
            return list;
        }

        // ------- plumbing -------

        public static bool Reachable(string host, int port, int timeoutMs)
        {
            try
            {
                using (var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                {
                    IPAddress ip;
                    if (!IPAddress.TryParse(host, out ip))
                        ip = Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (ip == null) return false;

                    // A non-blocking connect followed by Poll enforces the timeout; a blocking
                    // Connect would wait for the OS timeout instead.
                    client.Blocking = false;
                    // Port 0 or below means the default, port 80.
                    try { client.Connect(ip, port <= 0 ? 80 : port); return true; }
                    catch (SocketException ex)
                    {
                        if (ex.SocketErrorCode != SocketError.WouldBlock &&
                            ex.SocketErrorCode != SocketError.InProgress) return false;
                    }
                    if (!client.Poll(timeoutMs * 1000, SelectMode.SelectWrite)) return false;
                    // A writable socket can still mean the connection was refused; SO_ERROR 0 is
                    // what confirms success.
                    return (int)client.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error) == 0;
                }
            }
            catch { return false; }
        }

        public static Dictionary<string, string> ReadArpTable()
        {
            var table = new Dictionary<string, string>();   // ip -> mac

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                int size = 0;
                // The first call passes no buffer just to learn the size needed.
                GetIpNetTable(IntPtr.Zero, ref size, false);
                // A table that grows between the two calls makes the second call fail, and an
                // empty table is returned.
                if (size <= 0) return table;
                IntPtr buf = Marshal.AllocHGlobal(size);
                try
                {
                    if (GetIpNetTable(buf, ref size, false) != 0) return table;
                    int count = Marshal.ReadInt32(buf);
                    // The buffer starts with a 4-byte entry count, followed by the rows.
                    IntPtr row = buf + 4;
                    int rowSize = Marshal.SizeOf(typeof(MIB_IPNETROW));
                    for (int i = 0; i < count; i++)
                    {
                        var r = (MIB_IPNETROW)Marshal.PtrToStructure(row, typeof(MIB_IPNETROW));
                        if (r.dwPhysAddrLen == 6 && r.dwType != 2)   // 2 = invalid/incomplete
                        {
                            // dwAddr is in network byte order, so its bytes are used in order as
                            // they are.
                            string ip  = new IPAddress(BitConverter.GetBytes(r.dwAddr)).ToString();
                            string mac = Net.NormalizeMac(string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}",
                                r.mac0, r.mac1, r.mac2, r.mac3, r.mac4, r.mac5));
                            table[ip] = mac;
                        }
                        row += rowSize;
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
                return table;
            }

            try
            {
                // Used on non-Windows systems: /proc/net/arp columns are IP, HW type, flags, MAC,
                // and the header line is skipped.
                foreach (var line in File.ReadAllLines("/proc/net/arp").Skip(1))
                {
                    var p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                    if (p.Length >= 4 && Net.NormalizeMac(p[3]).Length > 0)
                        table[p[0]] = Net.NormalizeMac(p[3]);
                }
            }
            catch { }
            return table;
        }
    }
}
