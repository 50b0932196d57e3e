// STAND-IN CAMERA FOR TESTS. This is not a camera's firmware and is not based on any: it was written
// only from what MxScout's own code (src/) asks a camera and parses (see shared/CAMERA.md for the list
// of callers). One process = one camera, run inside the test LAN (stubs/testlan.sh):
//   StandInCamera.exe --ip 198.18.0.11 [--port 80] [--name Cam1] [--mac 00:03:C5:00:00:11]
//                     [--password meinsm] [--digest] [--record DIR] [--model MX-StandIn]
// Users: "admin"/<password> and "user"/"user" (not admin: 401 on /admin/...). It renders its
// pictures, keeps settings, vPTZ state, events, system messages and the web log in memory and
// answers every request from that state. Prints "listening <ip>:<port>" when it listens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace StandInCamera
{
    public class Evt { public int Id; public DateTime Time; public string Name = ""; public byte[] Jpeg, Clip; }

    public static class Camera
    {
        public static readonly object L = new object();
        public static string Ip = "", Mac = "", FactoryIp = "", Password = "meinsm", Model = "MX-StandIn", Firmware = "StandIn-1.0", RecordDir;
        public static int Port = 80;
        public static volatile bool Down;
        public static int Zoom = 1000, PanX, PanY;
        static DateTime _boot = DateTime.Now, _ledsUntil = DateTime.MaxValue;
        static string _leds = "default", _alarm = "";
        static bool _ir;
        static int _eventId, _pid = 100;
        static readonly List<Evt> Events = new List<Evt>();           // oldest first
        static readonly List<string> Messages = new List<string>(), Log = new List<string>();

        public static string Name => Get("general", "camera_name");

        // ---------------------------------------------------------------- settings
        // Each parameter: section, name, default, spec ("a..b" range, "x, y" choices, "(...)" text), label, heading, help, choice labels.
        class P { public string Sec, Name, Def, Spec, Label, Head, Help; public string[] CL = new string[0]; }
        static readonly List<P> Defs = new List<P>();
        static readonly string[] RebootSections = { "ethernet" };
        static Dictionary<string, string> Run, Stored, Booted;

        static void Def(string sec, string name, string def, string spec, string label, string head, string help, params string[] cl)
            => Defs.Add(new P { Sec = sec, Name = name, Def = def, Spec = spec, Label = label, Head = head, Help = help, CL = cl });

        static void DefineSettings(string name)
        {
            string[] modes = { "normal", "simple", "lenscorr_l11", "lenscorr_l22", "surround", "panorama", "pano_dbl", "pano_focus", "pip" };
            Def("ethernet", "ip_address", Ip, "(IPv4 address)", "IP Address", "Ethernet Interface", "The camera's fixed address. Takes effect after a reboot.");
            Def("ethernet", "netmask", "255.255.255.0", "(IPv4 address)", "Network Mask", "Ethernet Interface", "Subnet mask.");
            Def("ethernet", "gateway", "198.18.0.1", "(IPv4 address or empty)", "Default Gateway", "Ethernet Interface", "Router address.");
            Def("ethernet", "dhcp", "off", "on, off", "DHCP", "Ethernet Interface", "Get the address from a DHCP server.", "Enabled", "Disabled");
            Def("general", "camera_name", name, "(text)", "Camera Name", "General", "Shown in the picture and in recordings.");
            Def("eventcontrol", "arming", "enable", "enable, disable", "Arming", "Arming", "Events are stored only while armed.", "Enabled", "Disabled");
            Def("eventcontrol", "recording_activ", "enable", "enable, disable", "Recording", "Arming", "Record to the file server.", "Enabled", "Disabled");
            Def("eventcontrol", "event_timer", "30", "0..3600", "Timer Event", "Events", "Store a timer event every so many seconds while armed (0 = off).");
            Def("jpeg", "motionjpeg", "enable", "enable, disable", "MxPEG", "Video Codec", "MxPEG streaming.", "Enabled", "Disabled");
            Def("jpeg", "resolution", "1280x960", "640x480, 1024x768, 1280x960", "Image Size", "Video Codec", "Full picture size.", "VGA", "XGA", "MEGA");
            Def("jpeg", "quality", "60", "10..100", "JPEG Quality", "Video Codec", "Default JPEG quality (%).");
            Def("recording", "rec_fps", "4", "1..10", "Recording Frame Rate", "Recording", "Pictures a second recorded and kept for event clips.");
            Def("recording", "fileserver_share", RecordDir ?? "", "(text)", "File Server Share", "Recording", "Where the camera records to.");
            Def("vptzcontrol", "view_mode", "normal", string.Join(", ", modes), "Default View", "vPTZ", "The view when none is asked for.");
            Def("vptzcontrol", "zoom_max", "8000", "1000..16000", "Maximum Zoom", "vPTZ", "1000 = 1x.");
            Def("audio", "microphone", "enable", "enable, disable", "Microphone", "Audio", "Sound in the MxPEG stream.", "On", "Off");
            Def("audio", "tone_hz", "1000", "100..3900", "Test Tone", "Audio", "Frequency of the generated sound (Hz).");
            string[][] sb = { new[] { "LEDs Blink", "rcontrol", "action=ledson time=5", "#f2ec7a" },
                              new[] { "Arm", "set", "section=eventcontrol arming=enable", "#f08080" },
                              new[] { "Alarm Now", "rcontrol", "action=trigger event=SB", "#8ee68e" } };
            for (int i = 0; i < sb.Length; i++)
            {
                string k = "softbutton" + (i + 1) + "_";
                Def("softbuttons", k + "name", sb[i][0], "(text)", "Button " + (i + 1) + " Name", "Soft Buttons", "");
                Def("softbuttons", k + "function", sb[i][1], "rcontrol, set, path, none", "Button " + (i + 1) + " Function", "Soft Buttons", "");
                Def("softbuttons", k + "parameter", sb[i][2], "(text)", "Button " + (i + 1) + " Parameter", "Soft Buttons", "");
                Def("softbuttons", k + "color", sb[i][3], "(text)", "Button " + (i + 1) + " Color", "Soft Buttons", "");
            }
            Run = Defs.ToDictionary(p => p.Sec + "/" + p.Name, p => p.Def);
            Stored = new Dictionary<string, string>(Run); Booted = new Dictionary<string, string>(Run);
        }

        static IEnumerable<string> SectionNames => Defs.Select(p => p.Sec).Distinct();
        public static string Get(string sec, string name) { lock (L) return Run.TryGetValue(sec + "/" + name, out var v) ? v : ""; }
        public static int GetInt(string sec, string name, int def) => int.TryParse(Get(sec, name), out int v) ? v : def;
        public static (int w, int h) FullSize()
        {
            var p = Get("jpeg", "resolution").Split('x');
            return p.Length == 2 && int.TryParse(p[0], out int w) && int.TryParse(p[1], out int h) ? (w, h) : (1280, 960);
        }

        static string Check(P p, string v)
        {
            if (v.IndexOf('\n') >= 0 || v.IndexOf('\r') >= 0) return "value contains a line break";
            var parts = p.Spec.Split(new[] { ".." }, StringSplitOptions.None);
            if (parts.Length == 2 && long.TryParse(parts[0], out long lo) && long.TryParse(parts[1], out long hi))
                return long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long n) && n >= lo && n <= hi ? null : "value '" + v + "' is not a number in " + p.Spec;
            if (p.Spec.StartsWith("(IPv4"))
                return v.Length == 0 && p.Spec.Contains("or empty") ? null : IPAddress.TryParse(v, out var a) && v.Split('.').Length == 4 && a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? null : "'" + v + "' is not an IPv4 address";
            if (!p.Spec.StartsWith("(") && !p.Spec.Split(',').Select(x => x.Trim()).Contains(v)) return "'" + v + "' is not one of: " + p.Spec;
            return null;
        }

        static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        static Resp Control(Req r)
        {
            string sec = r.Arg("section");
            var sb = new StringBuilder();
            lock (L)
            {
                if (sec != null && !SectionNames.Contains(sec)) return Resp.Text("ERR: unknown section: " + sec + "\n");
                if (r.Has("list") && sec == null)
                {
                    foreach (var s in SectionNames) sb.Append("INF: ").Append(s).Append('\n');
                    return Resp.Text(sb.ToString());
                }
                if (r.Has("list"))
                {
                    sb.Append("#SECTION ").Append(sec).Append('\n');
                    foreach (var p in Defs.Where(x => x.Sec == sec))
                    {
                        sb.Append(p.Name).Append('=').Append(Run[sec + "/" + p.Name]).Append(" # ").Append(p.Spec).Append('\n');
                        sb.Append("#-P ").Append(p.Name).Append(' ').Append(Quote(p.Label));
                        if (p.CL.Length > 0) sb.Append(" : ").Append(string.Join(" ", p.CL.Select(Quote)));
                        sb.Append('\n');
                        sb.Append("#-H ").Append(p.Name).Append(' ').Append(Quote(p.Head)).Append('\n');
                        if (p.Help.Length > 0) sb.Append("#-E ").Append(p.Name).Append(' ').Append(Quote(p.Help)).Append('\n');
                    }
                    sb.Append("#ENDSECTION ").Append(sec).Append('\n');
                    return Resp.Text(sb.ToString());
                }
                if (sec == null) return Resp.Text("ERR: no section given\n");
                if (r.Has("restore"))
                {
                    foreach (var p in Defs.Where(x => x.Sec == sec)) Run[sec + "/" + p.Name] = Stored[sec + "/" + p.Name];
                    return Resp.Text("OK: section " + sec + " restored from the stored configuration\n");
                }
                if (r.Has("set"))
                {
                    foreach (var a in r.Args)
                    {
                        if (a.Key == "set" || a.Key == "section") continue;
                        var p = Defs.FirstOrDefault(x => x.Sec == sec && x.Name == a.Key);
                        string bad = p == null ? "unknown parameter" : Check(p, a.Value);
                        if (bad != null) sb.Append("ERR: ").Append(sec).Append('/').Append(a.Key).Append(": ").Append(bad).Append('\n');
                        else { Run[sec + "/" + a.Key] = a.Value; sb.Append("OK: ").Append(a.Key).Append('=').Append(a.Value).Append('\n'); }
                    }
                    return Resp.Text(sb.Length > 0 ? sb.ToString() : "OK\n");
                }
            }
            return Resp.Text("ERR: give list, set or restore\n");
        }

        // ---------------------------------------------------------------- remote configuration
        // POST /admin/remoteconfig, text/plain body: one command a line (help, view configfile,
        // write + SECTION/key=value/ENDSECTION lines, store, update, reboot_needed, reboot).
        static readonly string[] Commands = { "help", "view configfile", "write", "store", "update", "reboot_needed", "reboot" };

        static Resp RemoteConfig(Req r)
        {
            var lines = Encoding.GetEncoding("ISO-8859-1").GetString(r.Body).Replace("\r", "").Split('\n').ToList();
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            var o = new StringBuilder("#read: " + lines.Count + " lines\n");
            bool reboot = false;
            lock (L)
            {
                for (int i = 0; i < lines.Count;)
                {
                    string cmd = lines[i++].Trim();
                    if (cmd.Length == 0 || cmd.StartsWith("#")) continue;
                    if (cmd == "reboot_needed")
                    {
                        o.Append("cmd=reboot_needed\n");
                        foreach (var s in RebootSections)
                            if (Defs.Where(p => p.Sec == s).Any(p => Stored[s + "/" + p.Name] != Booted[s + "/" + p.Name])) o.Append(s).Append('\n');
                        o.Append("OK\n");
                        continue;
                    }
                    if (!Commands.Contains(cmd)) { o.Append("ERROR: unknown command: ").Append(cmd).Append('\n'); continue; }
                    o.Append("#exec: ").Append(cmd).Append('\n');
                    switch (cmd)
                    {
                        case "help":
                            o.Append("#commands: help | view configfile | write (then SECTION name / key=value / ENDSECTION name lines) | store | update | reboot_needed | reboot\n");
                            break;
                        case "view configfile":
                            foreach (var s in SectionNames)
                            {
                                o.Append("SECTION ").Append(s).Append('\n');
                                foreach (var p in Defs.Where(x => x.Sec == s)) o.Append(p.Name).Append('=').Append(Stored[s + "/" + p.Name]).Append('\n');
                                o.Append("ENDSECTION ").Append(s).Append('\n');
                            }
                            break;
                        case "write":
                            string cur = null; int n = 0;
                            for (; i < lines.Count; i++)
                            {
                                string l = lines[i].TrimEnd();
                                if (cur == null && (Commands.Contains(l.Trim()))) break;
                                if (l.Trim().Length == 0 || l.StartsWith("#")) continue;
                                if (l.StartsWith("SECTION "))
                                {
                                    cur = l.Substring(8).Trim();
                                    if (!SectionNames.Contains(cur)) o.Append("ERROR: unknown section: ").Append(cur).Append('\n');
                                    continue;
                                }
                                if (l.StartsWith("ENDSECTION")) { cur = null; continue; }
                                int eq = l.IndexOf('=');
                                if (cur == null || eq <= 0) { o.Append("ERROR: line outside a section: ").Append(l).Append('\n'); continue; }
                                if (!SectionNames.Contains(cur)) continue;
                                string key = l.Substring(0, eq), val = l.Substring(eq + 1);
                                var p = Defs.FirstOrDefault(x => x.Sec == cur && x.Name == key);
                                string bad = p == null ? "unknown key" : Check(p, val);
                                if (bad != null) o.Append("ERROR: ").Append(cur).Append('/').Append(key).Append(": ").Append(bad).Append('\n');
                                else { Run[cur + "/" + key] = val; n++; }
                            }
                            o.Append("#written: ").Append(n).Append(" values\n");
                            break;
                        case "store":
                            o.Append("#Storing configuration...\n");
                            Stored = new Dictionary<string, string>(Run);
                            Msg("CONFIG", "stored configuration (remote configuration)");
                            break;
                        case "update":
                            o.Append("#updating: the running configuration is in effect\n");
                            break;
                        case "reboot":
                            o.Append("#rebooting\n");
                            reboot = true;
                            break;
                    }
                    o.Append("OK\n");
                }
            }
            o.Append("#bye\n");
            var resp = Resp.Text(o.ToString());
            if (reboot) resp.After = StartReboot;
            return resp;
        }

        // ---------------------------------------------------------------- reboot
        public static void StartReboot() => new Thread(Reboot) { IsBackground = true, Name = "reboot" }.Start();

        static void Reboot()
        {
            Thread.Sleep(300);
            Down = true;
            lock (L) Msg("BOOT", "rebooting");
            Http.Drop();
            lock (typeof(Recorder)) Recorder.Close();
            Thread.Sleep(4000);
            string oldIp = Ip, newIp;
            lock (L)
            {
                Run = new Dictionary<string, string>(Stored); Booted = new Dictionary<string, string>(Stored);
                Zoom = 1000; PanX = PanY = 0; _leds = "default"; _ir = false; _boot = DateTime.Now;
                newIp = Run["ethernet/ip_address"];
            }
            if (newIp != oldIp)
                try
                {
                    var pr = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ip", "addr add " + newIp + "/32 dev lo") { UseShellExecute = false, RedirectStandardError = true });
                    pr.StandardError.ReadToEnd(); pr.WaitForExit(5000);
                }
                catch { }
            for (int tries = 0; ; tries++)
            {
                try { Http.Listen(newIp, Port); Ip = newIp; break; }
                catch (Exception e)
                {
                    lock (L) Msg("NETWORK", "can't use address " + newIp + ": " + e.Message);
                    if (tries > 20) Environment.Exit(3);
                    if (newIp != oldIp) newIp = oldIp; else Thread.Sleep(500);
                }
            }
            lock (L) { Msg("BOOT", "camera started (stand-in firmware " + Firmware + ")"); Msg("NETWORK", "ethernet: address " + Ip + "/" + Run["ethernet/netmask"]); }
            lock (typeof(Recorder)) Recorder.WriteErdinfo();
            Down = false;
        }

        // ---------------------------------------------------------------- logs
        public static void Msg(string service, string text) => Message(service, service.ToLowerInvariant(), text);
        public static void Message(string service, string process, string text)
        {
            lock (L)
            {
                var t = DateTime.Now;
                Messages.Add(t.ToString("yyyy-MM-dd") + "\t" + t.ToString("HH:mm:ss") + "\t" + service + "\t" + process + "[" + (_pid + Math.Abs(process.GetHashCode() % 800)) + "]\t" + text);
                if (Messages.Count > 500) Messages.RemoveAt(0);
            }
        }

        public static void WebLog(string remote, Req r, int status)
        {
            lock (L)
            {
                Log.Add(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + remote + " " + (r.User.Length > 0 ? r.User : "-") + " \"" + r.Method + " " + r.Target + "\" " + status);
                if (Log.Count > 1000) Log.RemoveAt(0);
            }
        }

        public static string LedText()
        {
            if (_leds == "on" && DateTime.Now > _ledsUntil) _leds = "default";
            return "LEDs " + _leds + (_ir ? "  IR on" : "");
        }

        /// <summary>
        /// The temperature is made up from uptime (a slow sine around 38 °C) plus 1.5 while the
        /// LEDs are on and 2 while infrared is on, unlike a real camera, which reads it from a
        /// sensor.
        /// </summary>
        static double Temperature() => Math.Round(38 + 3 * Math.Sin((DateTime.Now - _boot).TotalSeconds / 120) + (_leds == "on" ? 1.5 : 0) + (_ir ? 2 : 0), 1);

        // ---------------------------------------------------------------- events
        public static Evt StoreEvent(string name)
        {
            var (w, h) = FullSize();
            long ts = Media.NowMicros();
            var ev = new Evt { Time = DateTime.Now, Name = name };
            ev.Jpeg = Media.Render(w, h, 90, "", "EVENT " + name);
            ev.Clip = Media.Clip(ts - 4000000L, ts);
            lock (L)
            {
                ev.Id = ++_eventId;
                Events.Add(ev);
                if (Events.Count > 200) Events.RemoveAt(0);
                Msg("EVENT", "event " + name + " stored (#" + ev.Id + ")");
            }
            // the clip gets its post-alarm pictures 3 s later
            new Thread(() => { Thread.Sleep(3000); ev.Clip = Media.Clip(ts - 4000000L, ts + 3000000L); }) { IsBackground = true }.Start();
            return ev;
        }

        static Resp EventJpg(Req r)
        {
            Evt ev = null;
            List<Evt> all;
            lock (L)
            {
                all = Events.ToList();
                int back = -r.Int("offset", 0);
                if (back >= 0 && back < all.Count) ev = all[all.Count - 1 - back];
            }
            string output = r.Arg("output");
            if (output == "alarmlist")
            {
                var sb = new StringBuilder("# stored events, newest first (" + all.Count + " in all)\n");
                int i = 0;
                foreach (var e in Enumerable.Reverse(all).Take(r.Int("length", 20)))
                    sb.AppendFormat("offset={0}\t{1:yyyy-MM-dd HH:mm:ss}\tevent={2}\tid={3}\tclip={4} bytes\n", -i++, e.Time, e.Name, e.Id, e.Clip.Length);
                return Resp.Text(sb.ToString());
            }
            if (ev == null)
                return output == null && !r.Has("error") ? Resp.Text("ERR: no stored event at offset " + r.Arg("offset", "0") + "\n", 404)
                     : Resp.Bytes(new byte[0], output == null ? "image/jpeg" : "text/plain");
            if (output == "evtinfo")
                return Resp.Text(string.Format("time: {0:yyyy-MM-dd HH:mm:ss}\nevent: {1}\nid: {2}\ncamera: {3}\nip: {4}\nclip: {5} bytes\n", ev.Time, ev.Name, ev.Id, Name, Ip, ev.Clip.Length));
            if (output == "mxg") return Resp.Bytes(ev.Clip, "application/octet-stream");
            if (output != null) return Resp.Text("ERR: unknown output: " + output + "\n", 400);
            var (w, h) = ParseSize(r.Arg("size"));
            int q = r.Int("quality", 90);
            return Resp.Bytes(w > 0 || q != 90 ? Media.Rescale(ev.Jpeg, w, h, q) : ev.Jpeg, "image/jpeg");
        }

        static (int, int) ParseSize(string s)
        {
            var p = (s ?? "").ToLowerInvariant().Split('x');
            return p.Length == 2 && int.TryParse(p[0], out int w) && int.TryParse(p[1], out int h) && w > 0 && h > 0 ? (w, h) : (0, 0);
        }

        // ---------------------------------------------------------------- vPTZ
        static Resp Click(Req r)
        {
            lock (L)
            {
                if (!r.Has("query"))
                {
                    int zmax = GetIntLocked("vptzcontrol/zoom_max", 8000);
                    var nums = new Dictionary<string, int>();
                    foreach (var k in new[] { "zoom", "zoomrel", "pan_x", "pan_y", "x", "y" })
                        if (r.Has(k))
                        {
                            if (!double.TryParse(r.Arg(k), NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return Resp.Text("ERR: bad value for " + k + ": " + r.Arg(k) + "\n");
                            nums[k] = (int)Math.Round(d);
                        }
                    if (nums.Count == 0) return Resp.Text("ERR: nothing to do (zoom=, zoomrel=, pan_x=/pan_y=, moverel&x=&y=, x=&y= or query)\n");
                    if (nums.TryGetValue("zoom", out int z)) Zoom = z;
                    if (nums.TryGetValue("zoomrel", out int zr)) Zoom += zr;
                    Zoom = Math.Max(1000, Math.Min(zmax, Zoom));
                    nums.TryGetValue("x", out int x); nums.TryGetValue("y", out int y);
                    if (r.Has("moverel")) { PanX -= x; PanY += y; }   // its x runs opposite to the picture (Ptz.Move)
                    else if (r.Has("x") && r.Has("y"))
                    {
                        // center on a point of the full picture (pixels); pan is in 1280x960 scene units
                        var (w, h) = FullSizeLocked();
                        PanX += (int)Math.Round((x - w / 2.0) * 1280.0 / w / (Zoom / 1000.0));
                        PanY += (int)Math.Round((y - h / 2.0) * 960.0 / h / (Zoom / 1000.0));
                    }
                    if (nums.TryGetValue("pan_x", out int ax)) PanX = ax;
                    if (nums.TryGetValue("pan_y", out int ay)) PanY = ay;
                    PanX = Math.Max(-640, Math.Min(640, PanX)); PanY = Math.Max(-480, Math.Min(480, PanY));
                }
                return Resp.Text("zoom=" + Zoom + "\npan_x=" + PanX + "\npan_y=" + PanY + "\n");
            }
        }
        static int GetIntLocked(string key, int def) => int.TryParse(Run[key], out int v) ? v : def;
        static (int, int) FullSizeLocked() { var p = Run["jpeg/resolution"].Split('x'); return (int.Parse(p[0]), int.Parse(p[1])); }

        // ---------------------------------------------------------------- actions
        static readonly string[] AdminActions = { "errorack", "settime", "test_fileserver", "storeconfig", "delete_system_messages", "reboot" };
        static readonly (string, string)[] ActionList = {
            ("ledson", "time=N  switch the LEDs on (for N seconds)"), ("ledsoff", "switch the LEDs off"), ("ledsdefault", "LEDs back to normal"),
            ("irledson", "infrared lights on"), ("irledsoff", "infrared lights off"), ("speakip", "say the IP address"), ("gettemp", "read the temperature"),
            ("sound", "soundfile=NAME  play a sound"), ("trigger", "event=NAME  store an event now"), ("errorack", "acknowledge the error (admin)"),
            ("settime", "set the clock now (admin)"), ("test_fileserver", "test the file server (admin)"), ("storeconfig", "store the configuration (admin)"),
            ("delete_system_messages", "delete the system messages (admin)"), ("reboot", "restart the camera (admin)") };

        static Resp RControl(Req r)
        {
            string a = r.Arg("action") ?? (r.Has("list") ? "list" : "");
            bool adminPath = r.Path.StartsWith("/admin");
            if (a == "list") return Resp.Text(string.Join("", ActionList.Select(x => x.Item1 + "\t" + x.Item2 + "\n")));
            if (AdminActions.Contains(a) && !adminPath) return Resp.Text("401 Unauthorized - use /admin/rcontrol for " + a + "\n", 401);
            lock (L)
            {
                switch (a)
                {
                    case "ledson":
                        _leds = "on"; int t = r.Int("time", 0); _ledsUntil = t > 0 ? DateTime.Now.AddSeconds(t) : DateTime.MaxValue;
                        return Resp.Text("OK: LEDs on" + (t > 0 ? " for " + t + " s" : "") + "\n");
                    case "ledsoff": _leds = "off"; return Resp.Text("OK: LEDs off\n");
                    case "ledsdefault": _leds = "default"; return Resp.Text("OK: LEDs back to default\n");
                    case "irledson": _ir = true; return Resp.Text("OK: infrared lights on\n");
                    case "irledsoff": _ir = false; return Resp.Text("OK: infrared lights off\n");
                    case "speakip": Msg("AUDIO", "speaking the IP address " + Ip); return Resp.Text("OK: speaking " + Ip + "\n");
                    case "gettemp": return Resp.Text("Internal temperature: " + Temperature().ToString("0.0", CultureInfo.InvariantCulture) + " C\n");
                    case "sound": Msg("AUDIO", "playing sound " + r.Arg("soundfile", "default")); return Resp.Text("OK: playing sound " + r.Arg("soundfile", "default") + "\n");
                    case "errorack": string was = _alarm; _alarm = ""; Msg("STATUS", "error acknowledged"); return Resp.Text("OK: error acknowledged" + (was.Length > 0 ? " (" + was + ")" : "") + "\n");
                    // The clock is not changed: settime only logs a TIME message and reports this
                    // PC's current time, unlike a camera, which sets its own clock.
                    case "settime": Msg("TIME", "clock set (the stand-in runs on this PC's clock)"); return Resp.Text("OK: time set to " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
                    case "test_fileserver": return Resp.Text(TestFileServer());
                    case "storeconfig": Stored = new Dictionary<string, string>(Run); Msg("CONFIG", "stored configuration"); return Resp.Text("OK: configuration stored\n");
                    case "delete_system_messages": Messages.Clear(); return Resp.Text("OK: system messages deleted\n");
                    case "reboot": return new Resp { Body = Encoding.ASCII.GetBytes("OK: rebooting\n"), After = StartReboot };
                    case "trigger": break;
                    default: return Resp.Text("ERR: unknown action '" + a + "'\n");
                }
            }
            var ev = StoreEvent(r.Arg("event", "RC"));
            return Resp.Text("OK: event " + ev.Name + " stored (#" + ev.Id + ")\n");
        }

        static string TestFileServer()
        {
            if (RecordDir == null) { _alarm = "file server not configured"; Msg("STORAGE", "file server test failed: no file server configured"); return "ERR: no file server configured\n"; }
            try
            {
                string f = Path.Combine(RecordDir, ".standin-test");
                File.WriteAllText(f, "test"); File.Delete(f);
                var free = new DriveInfo(Path.GetFullPath(RecordDir)).AvailableFreeSpace;
                Msg("STORAGE", "file server test OK: " + RecordDir);
                return "OK: file server " + RecordDir + " is writable, " + (free >> 20) + " MB free\n";
            }
            catch (Exception e) { _alarm = "file server not reachable"; Msg("STORAGE", "file server test failed: " + e.Message); return "ERR: file server " + RecordDir + " failed: " + e.Message + "\n"; }
        }

        // ---------------------------------------------------------------- pages
        static string Info()
        {
            var up = DateTime.Now - _boot;
            return "Model: " + Model + "\nFirmware: " + Firmware + "\nName: " + Name + "\nMAC: " + Mac + "\nFactory IP: " + FactoryIp
                 + "\nIP: " + Ip + "\nNetmask: " + Get("ethernet", "netmask") + "\nGateway: " + Get("ethernet", "gateway")
                 + "\nRecording share: " + (RecordDir ?? "") + "\nUptime: " + (int)up.TotalSeconds + " s\nEvents: " + Events.Count + "\n";
        }

        static Resp Page(string path)
        {
            string o = "http://" + Ip + (Port == 80 ? "" : ":" + Port);
            var links = new[] { "/control/camerainfo", "/cgi-bin/image.jpg", "/control/faststream.jpg?stream=full&needlength&fps=5", "/control/event.jpg?sequence=head&offset=0",
                                "/control/control?list", "/control/rcontrol?list", "/admin/index.html", "/control/index.html", "/admin/systemmessages" };
            return Resp.Html("<!DOCTYPE html><html><head><title>" + WebUtility.HtmlEncode(Name) + " " + path + "</title></head><body>\n<h1>" + WebUtility.HtmlEncode(Name)
                + " (stand-in camera)</h1>\n<p>Page " + WebUtility.HtmlEncode(path) + " - " + Ip + "</p>\n<img src=\"" + o + "/cgi-bin/image.jpg?size=320x240&amp;preview\" width=\"320\" height=\"240\">\n<ul>\n"
                + string.Concat(links.Select(l => "<li><a href=\"" + o + WebUtility.HtmlEncode(l) + "\">" + WebUtility.HtmlEncode(l) + "</a></li>\n")) + "</ul>\n</body></html>\n");
        }

        static byte[] Report()
        {
            using (var ms = new MemoryStream())
            {
                using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
                using (var w = new StreamWriter(gz, new UTF8Encoding(false)))
                    lock (L)
                    {
                        w.Write("STAND-IN CAMERA SUPPORT REPORT " + DateTime.Now.ToString("s") + "\n\n== camerainfo\n" + Info());
                        w.Write("\n== running configuration\n" + string.Join("\n", Run.Select(kv => kv.Key + "=" + kv.Value)));
                        w.Write("\n\n== stored configuration\n" + string.Join("\n", Stored.Select(kv => kv.Key + "=" + kv.Value)));
                        w.Write("\n\n== system messages\n" + string.Join("\n", Messages) + "\n\n== web server log\n" + string.Join("\n", Log));
                        w.Write("\n\n== events\n" + string.Join("\n", Events.Select(e => e.Id + " " + e.Time.ToString("s") + " " + e.Name)) + "\n");
                    }
                return ms.ToArray();
            }
        }

        // ---------------------------------------------------------------- streams
        static Resp FastStream(Req r)
        {
            int fps = Math.Max(1, Math.Min(30, r.Int("fps", 8)));
            var (w, h) = FullSize();
            if (r.Has("preview")) { var (pw, ph) = ParseSize(r.Arg("previewsize") ?? r.Arg("size")); if (pw > 0) { w = pw; h = ph; } }
            int q = r.Int("quality", GetInt("jpeg", "quality", 60));
            WebLog(r.Remote, r, 200);
            var s = r.Out;
            long period = 10000000L / fps, next = DateTime.UtcNow.Ticks;
            if (string.Equals(r.Arg("stream"), "mxpeg", StringComparison.OrdinalIgnoreCase))
            {
                Http.StartStream(s, "video/x-mxpeg");
                var snd = new Media.Sound();
                while (!Down)
                {
                    long now = DateTime.UtcNow.Ticks;
                    if (now >= next)
                    {
                        var f = Media.MxFrame(Media.Render(w, h, q, ""), Media.NowMicros());
                        s.Write(f, 0, f.Length);
                        next += period; if (next < now) next = now + period;
                    }
                    foreach (var a in snd.Due(Media.NowMicros())) s.Write(a, 0, a.Length);
                    s.Flush();
                    Thread.Sleep(20);
                }
            }
            else
            {
                Http.StartStream(s, "multipart/x-mixed-replace; boundary=StandInFrame");
                while (!Down)
                {
                    var jpg = Media.Render(w, h, q, "");
                    var head = Encoding.ASCII.GetBytes("--StandInFrame\r\nContent-Type: image/jpeg\r\nContent-Length: " + jpg.Length + "\r\n\r\n");
                    s.Write(head, 0, head.Length); s.Write(jpg, 0, jpg.Length); s.Write(new byte[] { 13, 10 }, 0, 2); s.Flush();
                    next += period;
                    long wait = (next - DateTime.UtcNow.Ticks) / 10000;
                    if (wait > 0) Thread.Sleep((int)wait); else next = DateTime.UtcNow.Ticks;
                }
            }
            return new Resp { Streamed = true };
        }

        static readonly string[] ViewModes = { "", "normal", "simple", "lenscorr_l11", "lenscorr_l22", "surround", "panorama", "pano_dbl", "pano_focus", "pip" };

        static Resp Image(Req r)
        {
            string mode = r.Arg("display_mode", "");
            if (!ViewModes.Contains(mode))
                return r.Arg("error") == "empty" ? Resp.Bytes(new byte[0], "image/jpeg") : Resp.Text("ERR: unknown display_mode: " + mode + "\n", 400);
            var (w, h) = FullSize();
            var (sw, sh) = ParseSize(r.Arg("size") ?? r.Arg("previewsize"));
            if (sw > 0) { w = sw; h = sh; }
            return Resp.Bytes(Media.Render(w, h, r.Int("quality", GetInt("jpeg", "quality", 60)), mode), "image/jpeg");
        }

        // ---------------------------------------------------------------- dispatch
        static Resp Handle(Req r)
        {
            string p = r.Path;
            switch (p)
            {
                case "/control/faststream.jpg": return FastStream(r);
                case "/cgi-bin/image.jpg": case "/record/current.jpg": return Image(r);
                case "/control/camerainfo": lock (L) return Resp.Text(Info());
                case "/control/click.cgi": return Click(r);
                case "/control/rcontrol": case "/admin/rcontrol": return RControl(r);
                case "/control/control": return Control(r);
                case "/admin/remoteconfig": return r.Method == "POST" ? RemoteConfig(r) : Resp.Text("ERR: POST the commands as text/plain\n", 400);
                case "/control/event.jpg": return EventJpg(r);
                case "/admin/systemmessages": lock (L) return Resp.Text(string.Join("", Messages.Select(m => m + "\n")));
                case "/admin/webserverlog": lock (L) return Resp.Text(string.Join("", Log.Select(m => m + "\n")));
                case "/admin/temperature": lock (L) return Resp.Text("Internal temperature: " + Temperature().ToString("0.0", CultureInfo.InvariantCulture) + " C\n");
                case "/admin/systemalarm": lock (L) return Resp.Text(_alarm.Length > 0 ? "ERROR: " + _alarm + " (acknowledge with errorack)\n" : "No error.\n");
                case "/admin/storagestatus":
                    lock (L) return Resp.Text(RecordDir == null ? "Recording: no file server configured\n"
                        : "File server: " + RecordDir + "\nRecording: " + (Get("eventcontrol", "recording_activ") == "enable" ? "on" : "off") + "\nFolder: " + Recorder.CamDir
                          + "\nPieces written: " + Recorder.Pieces + "\nBytes written: " + Recorder.BytesWritten + "\nEvents stored: " + Events.Count + "\n");
                case "/admin/report.dmp": return Resp.Bytes(Report(), "application/octet-stream");
                case "/": case "/index.html": case "/admin": case "/admin/": case "/admin/index.html": case "/admin/setup.html":
                case "/control": case "/control/": case "/control/index.html": case "/control/setup.html":
                    return Page(p);
            }
            return Resp.Text("ERR: not found: " + p + "\n", 404);
        }

        public static int Main(string[] args)
        {
            string name = "Cam"; bool digest = false;
            for (int i = 0; i < args.Length; i++)
            {
                string v = i + 1 < args.Length ? args[i + 1] : "";
                switch (args[i])
                {
                    case "--ip": Ip = v; i++; break;
                    case "--port": Port = int.Parse(v); i++; break;
                    case "--name": name = v; i++; break;
                    case "--mac": Mac = v.ToUpperInvariant().Replace('-', ':'); i++; break;
                    case "--password": Password = v; i++; break;
                    case "--record": RecordDir = Path.GetFullPath(v); i++; break;
                    case "--model": Model = v; i++; break;
                    case "--digest": digest = true; break;
                    default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
                }
            }
            if (!IPAddress.TryParse(Ip, out var ipa)) { Console.Error.WriteLine("usage: StandInCamera.exe --ip A.B.C.D [--port 80] [--name N] [--mac 00:03:C5:xx:xx:xx] [--password P] [--digest] [--record DIR] [--model M]"); return 2; }
            // default MAC: the address's last byte under 00:03:C5 (198.18.0.11 -> 00:03:C5:00:00:11; 100 and up in hex)
            int last = ipa.GetAddressBytes()[3];
            if (Mac.Length == 0) Mac = "00:03:C5:00:00:" + (last < 100 ? last.ToString("D2") : last.ToString("X2"));
            var mb = Mac.Split(':');
            FactoryIp = mb.Length == 6 ? "10." + string.Join(".", mb.Skip(3).Select(x => Convert.ToInt32(x, 16))) : "";
            DefineSettings(name);
            Http.DigestOnly = digest;
            Http.PasswordOf = u => u == "admin" ? Password : u == "user" ? "user" : null;
            Http.Handler = Handle;
            Msg("BOOT", "camera started (stand-in firmware " + Firmware + ")");
            Msg("NETWORK", "ethernet: address " + Ip + "/255.255.255.0, MAC " + Mac);
            if (RecordDir != null)
            {
                Recorder.CamDir = Path.Combine(RecordDir, FactoryIp.Replace('.', '_'));
                Recorder.WriteErdinfo();
                Msg("STORAGE", "file server " + RecordDir + " mounted");
            }
            try { Http.Listen(Ip, Port); }
            catch (Exception e) { Console.Error.WriteLine("can't listen on " + Ip + ":" + Port + ": " + e.Message); return 1; }
            new Thread(Media.CaptureLoop) { IsBackground = true, Name = "capture" }.Start();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
