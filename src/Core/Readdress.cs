using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace MxScout.Core
{
    /// <summary>Changes a camera's IP address through the camera's own remote configuration
    /// facility (download the settings file, change the address lines, upload, store), then
    /// makes it restart so it comes up on the new address.</summary>
    public static class Readdress
    {
        /// <summary>Sections of the settings file: [["Name", [[key, value]...]]....].</summary>
        public static List<(string Name, List<KeyValuePair<string, string>> Pairs)> Parse(string cfg)
        {
            // Lines before the first SECTION and lines after an ENDSECTION are ignored. A SECTION
            // that never gets its ENDSECTION is dropped, and so is its content.
            var sections = new List<(string, List<KeyValuePair<string, string>>)>();
            List<KeyValuePair<string, string>> cur = null;
            string name = null;
            foreach (var raw in (cfg ?? "").Replace("\r", "").Split('\n'))
            {
                // Only trailing whitespace is removed, so values keep any leading spaces. Plan
                // trims before comparing; WriteLines writes values back unchanged.
                var line = raw.TrimEnd();
                if (line.StartsWith("SECTION "))
                {
                    // The name is everything after "SECTION " (8 characters), trimmed.
                    name = line.Substring(8).Trim();
                    cur = new List<KeyValuePair<string, string>>();
                }
                else if (line.StartsWith("ENDSECTION"))
                {
                    if (cur != null) sections.Add((name, cur));
                    cur = null;
                }
                else if (cur != null)
                {
                    int eq = line.IndexOf('=');
                    // eq > 0 skips lines with no '=' and lines that start with '=', since those
                    // have an empty key. Everything after the first '=' is the value, including
                    // further '=' characters.
                    if (eq > 0) cur.Add(new KeyValuePair<string, string>(line.Substring(0, eq), line.Substring(eq + 1)));
                }
            }
            return sections;
        }

        // Network-looking sections of the settings file (ethernet/lan/ip...), never the parts
        // for notify/mail/ftp/alarm/event pushes.
        internal static bool IsNetworkSection(string s) =>
            Regex.IsMatch(s, @"^(ether.*|eth\d*|network.*|net|lan.*|ip|ipv4|tcpip|ipconf.*|interface.*)$",
                          RegexOptions.IgnoreCase)
            && !Regex.IsMatch(s, @"notify|mail|ftp|alarm|event|sip|voip|rtp|dyndns|share|fileserver|storage|proxy|messag",
                          RegexOptions.IgnoreCase);

        /// <summary>What changes to make: the key whose value is now the camera's current address,
        /// its subnet-mask key, and its gateway key all get their new values. Returns the change
        /// list, or null with why set on failure.</summary>
        public static List<SettingChange> Plan(string cfg, string oldIp, string newIp,
                                               string newMask, string newGateway, out string why)
        {
            why = "";
            var sections = Parse(cfg);
            var hits = sections.SelectMany(s => s.Pairs.Where(kv => kv.Value.Trim() == oldIp)
                                                       .Select(kv => (s.Name, kv.Key))).ToList();
            if (hits.Count == 0)
            {
                why = "The camera's settings don't contain its address " + oldIp + @".";
                why += " If it gets its address automatically (DHCP from a router), change it in the"
                     + " router or in the camera's Admin Menu > Ethernet Interface instead.";
                return null;
            }
            // The first choice is a network section whose key mentions ip or addr. The fallback at
            // the next line takes any network section that holds the address. Hits in
            // notify/mail/ftp and similar sections are never chosen, so the camera's address is
            // never rewritten in those.
            var addr = hits.FirstOrDefault(h => IsNetworkSection(h.Name) && Regex.IsMatch(h.Key, "ip|addr",
                                                                            RegexOptions.IgnoreCase));
            if (addr.Name == null) addr = hits.FirstOrDefault(h => IsNetworkSection(h.Name));
            if (addr.Name == null)
            {
                why = "The camera's address was only found in settings that aren't its network settings ("
                    + string.Join(", ", hits.Select(h => h.Name + "/" + h.Key)) + @").";
                return null;
            }
            // If two sections share a name, the first one with that name supplies the mask and
            // gateway keys. The address hit itself may have come from a later section with the
            // same name.
            var kvs = sections.First(s => s.Name == addr.Name).Pairs;
            var plan = new List<SettingChange> { new SettingChange { Section = addr.Name, Key = addr.Key,
                                                                     Old = oldIp, New = newIp } };
            // The mask is looked up first by key name, then by any value shaped like 255.x.x.x. It
            // is changed only when a new mask is given and it differs from the current one, so an
            // unchanged mask adds no plan entry.
            var mask = kvs.FirstOrDefault(kv => Regex.IsMatch(kv.Key, "mask", RegexOptions.IgnoreCase));
            if (mask.Key == null)
                mask = kvs.FirstOrDefault(kv => Regex.IsMatch(kv.Value.Trim(), @"^255\.\d+\.\d+\.\d+$"));
            if (mask.Key != null && !string.IsNullOrEmpty(newMask) && mask.Value.Trim() != newMask)
                plan.Add(new SettingChange { Section = addr.Name, Key = mask.Key, Old = mask.Value, New = newMask });
            var gw = kvs.FirstOrDefault(kv => Regex.IsMatch(kv.Key, "gateway|router|gw",
                                                            RegexOptions.IgnoreCase));
            // Like the mask, a gateway left empty leaves the camera's gateway alone.
            if (gw.Key != null && !string.IsNullOrEmpty(newGateway) && gw.Value.Trim() != newGateway)
                plan.Add(new SettingChange { Section = addr.Name, Key = gw.Key, Old = gw.Value, New = newGateway });
            return plan;
        }

        /// <summary>The settings file with the plan's new values in it.</summary>
        public static List<string> WriteLines(string cfg, List<SettingChange> plan)
        {
            var lines = new List<string>();
            // Only the sections the plan touches are emitted. Untouched sections are not sent back
            // at all. Keys keep their original order and their unchanged values.
            foreach (var s in Parse(cfg).Where(s => plan.Any(p => p.Section == s.Item1)))
            {
                lines.Add("SECTION " + s.Item1);
                foreach (var kv in s.Item2)
                {
                    // Section and key must both match. This matters because the same key name can
                    // appear in several sections.
                    var ch = plan.FirstOrDefault(p => p.Section == s.Item1 && p.Key == kv.Key);
                    lines.Add(kv.Key + "=" + (ch != null ? ch.New : kv.Value));
                }
                lines.Add("ENDSECTION " + s.Item1);
            }
            return lines;
        }

        /// <summary>A free address where the camera can live after a subnet change: more than ten
        /// above the range's first address, within 120 below its last, and not answering (so
        /// nothing else on the LAN has it). Empty if none in the usable range.</summary>
        public static string SuggestFree(NetworkChoice net, IEnumerable<string> inUse, CancellationToken ct)
        {
            // The scan starts at the PC's own address and the gateway, so neither can be
            // suggested.
            var taken = new HashSet<string>(inUse ?? Array.Empty<string>());
            taken.Add(net.Address.ToString());
            if (net.Gateway != null) taken.Add(net.Gateway.ToString());
            uint r = net.Range.First, lo = r;
            for (uint v = net.Range.Last - 5; v > lo + 10 && v > net.Range.Last - 120; v--)
            {
                if (ct.IsCancellationRequested) break;
                var ip = Net.ToIp(v).ToString();
                if (taken.Contains(ip)) continue;
                // An address counts as free only if it isn't in the in-use list and nothing
                // answers an ARP/MAC lookup for it.
                if (Net.GetMac(IPAddress.Parse(ip)).Length > 0) continue;    // something already has it
                return ip;
            }
            return "";
        }

        // ---- Temporary PC address (--temp-address adapter ip mask donename) ----
        // Windows needs admin rights to put an extra address on an adapter. The main process
        // asks Windows to run this helper elevated; the helper shows no console and does exactly
        // one thing - add the extra address - then waits for MxScout to tell it the camera has
        // moved (or for up to 5 minutes) before taking the address off again.
        public class TempAddress : IDisposable
        {
            private readonly System.Threading.EventWaitHandle _done;
            private readonly System.Diagnostics.Process _helper;
            public readonly string Ip;
            private TempAddress(EventWaitHandle done, System.Diagnostics.Process helper, string ip)
            { _done = done; _helper = helper; Ip = ip; }

            /// <summary>Null + reason when the user declines UAC or Windows refuses.</summary>
            public static TempAddress Add(string adapter, string ip, string mask, out string why)
            {
                why = "";
                string name = "MxScoutTempAddr-" + Guid.NewGuid().ToString("N");
                // events created before the helper starts, so it can open them by name.
                var ready = new EventWaitHandle(false, EventResetMode.ManualReset, name + "-ready");
                var done = new EventWaitHandle(false, EventResetMode.ManualReset, name + "-done");
                System.Diagnostics.Process helper;
                try
                {
                    // The runas verb needs UseShellExecute. This is what raises the Windows
                    // permission prompt. The adapter name is quoted because it can contain spaces.
                    helper = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                        Updater.ExePath, "--temp-address \"" + adapter + "\" " + ip + " " + mask + " " + name)
                        { UseShellExecute = true, Verb = "runas", WindowStyle =
                          System.Diagnostics.ProcessWindowStyle.Hidden });
                }
                catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == 1223)
                { why = "Windows permission was declined, so the camera's subnet can't be reached.";
                  ready.Dispose(); done.Dispose(); return null; }
                catch (Exception e) { why = "Couldn't start the helper: " + e.Message; ready.Dispose(); done.Dispose(); return null; }
                var sw = System.Diagnostics.Stopwatch.StartNew();
                while (sw.Elapsed.TotalSeconds < 30)
                {
                    // The wait is capped at 30 seconds, in 250 ms slices. It ends early if the
                    // helper has already exited, for example when netsh refused the address.
                    if (ready.WaitOne(250)) { ready.Dispose(); return new TempAddress(done, helper, ip); }
                    if (helper != null && helper.HasExited) break;
                }
                why = helper != null && helper.HasExited ? "Windows wouldn't add the temporary address (helper exit code "
                      + helper.ExitCode + ")." : "The temporary address didn't come up in time.";
                // done is Set before disposing, so a helper that did add the address and then
                // raised ready late still removes the address at once instead of waiting 5
                // minutes.
                done.Set(); ready.Dispose(); done.Dispose(); return null;
            }

            public void Dispose()
            {
                // Setting done makes the helper delete the address. Waiting for it to exit, up to
                // 8 seconds, gives the removal time to finish. Each step is guarded so Dispose
                // never throws.
                try { _done.Set(); } catch { }
                try { _helper?.WaitForExit(8000); } catch { }
                try { _helper?.Dispose(); } catch { }
                try { _done.Dispose(); } catch { }
            }
        }

        // ---- the elevated helper's entry point ----
        public static int HelperMain(string[] args)
        {
            // args: --temp-address "Adapter" ip mask donename
            if (args.Length < 5) return 9;
            string adapter = args[1], ip = args[2], mask = args[3], doneName = args[4];
            IPAddress parsed;
            // Exit code 9 means bad arguments. A '"' in the adapter name would break the quoting
            // of the netsh command line, so such names are refused.
            if (adapter.IndexOf('"') >= 0 || !IPAddress.TryParse(ip, out parsed) || !IPAddress.TryParse(mask, out parsed))
                return 9;
            EventWaitHandle ready = null, done = null;
            try { ready = EventWaitHandle.OpenExisting(doneName + "-ready");
                  // Exit code 8 means the events weren't found. The parent creates them before it
                  // starts the helper.
                  done = EventWaitHandle.OpenExisting(doneName + "-done"); } catch { return 8; }
            // store=active keeps the extra address out of the persistent configuration, so a
            // reboot drops it too. Exit code 2 means netsh refused the address.
            if (Netsh("interface ipv4 add address name=\"" + adapter + "\" address=" + ip + " mask=" + mask
                      + " store=active") != 0) return 2;
            try
            {
                // The 1.5 seconds give the adapter time to start using the new address before the
                // parent is told to go on.
                System.Threading.Thread.Sleep(1500);
                ready.Set();
                // The helper waits at most 5 minutes. The finally block removes the address even
                // if the wait or the Set throws.
                done.WaitOne(TimeSpan.FromMinutes(5));
            }
            finally { Netsh("interface ipv4 delete address name=\"" + adapter + "\" address=" + ip); }
            return 0;
        }

        private static int Netsh(string args)
        {
            try { var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("netsh", args) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
                  // Standard output is read before waiting, so a full output pipe can't block
                  // netsh. Any exception counts as exit code 1.
                  p.StandardOutput.ReadToEnd(); p.WaitForExit(20000); return p.ExitCode; }
            catch { return 1; }
        }

        // The camera's address with .250 as its last byte (.249 if the camera itself has .250).
        public static string TempIpFor(string camIp)
        {
            var b = System.Net.IPAddress.Parse(camIp).GetAddressBytes();   // network byte order
            b[3] = (byte)(b[3] == 250 ? 249 : 250);
            // When the third byte is 255 and the result would be .254 or above, the last byte
            // becomes .200 instead.
            if (b[2] == 255 && b[3] >= 254) b[3] = 200;
            return new System.Net.IPAddress(b).ToString();
        }
        public static string MaskFor(string camIp) => camIp.StartsWith("10.") ? "255.0.0.0" : "255.255.255.0";

        /// <summary>One address change, step by step. Stage reports each step:
        /// 0 = started, 1 = done, 2 = failed (with the reason).</summary>
        public class Job
        {
            /// <summary>
            /// Indexes into this array are the stage numbers passed to Step and Stage.
            /// </summary>
            public static readonly string[] StageNames = { "Reach the camera (temporary PC address if it's on another subnet)",
                "Log in to the camera", "Check nobody else is changing the camera", "Back up its settings (configuration repository)",
                "Show you the changes and check nothing changed meanwhile", "Write the new address and store it", "Restart the camera",
                "Wait for the camera at its new address", "Back up its settings at the new address" };

            public string CamIp = "", User = "admin", Pass = "", NewIp = "", NewMask = "", NewGateway = "",
                          CamName = "", CamMac = "";
            public Action<string> Log = s => { };
            /// <summary>Shows the planned changes; false = cancel before writing.</summary>
            public Func<List<SettingChange>, bool> Confirm = p => true;
            public Func<List<string>, bool> Warn = w => true;   // false = stop before changing anything
            /// <summary>TempAddress.Add wrapped so a test can stand in for it.</summary>
            public Func<string, string, string, (IDisposable Holder, string Why)> AddTemp =
                (a, ip, mask) => { string w; var h = TempAddress.Add(a, ip, mask, out w); return (h, w); };
            public int WaitNewSeconds = 150;
            public string BackupFile = "";                       // where the pre-change settings got saved
            public Action<int, int, string> Stage = (i, st, d) => { };  // (index, 0 start/1 done/2 failed, Reason)
            public string ReachAt;                              // where the job reaches the camera;
                                                                // the camera ip when null
            public NetworkChoice Via;                           // the adapter that gets a temporary
                                                                // extra address, if the camera is on
                                                                // another subnet
            int _cur = -1;
            /// <summary>
            /// Starting a new step reports the previous one as done. Calling Step again with the
            /// same index only restarts it, without a done report.
            /// </summary>
            private void Step(int i, string detail = "") { if (_cur >= 0 && _cur != i) Stage(_cur, 1, ""); _cur = i; Stage(i, 0, detail); }

            /// <summary>Runs the job; returns "" when it worked, else why it didn't.</summary>
            public string Run(CancellationToken ct)
            {
                _cur = -1;
                string why = RunSteps(ct);
                // Only the step that was running when the job stopped is marked failed. Steps
                // before it were already reported done.
                if (why.Length > 0) { if (_cur >= 0) Stage(_cur, 2, why); }
                else if (_cur >= 0) Stage(_cur, 1, "");
                return why;
            }

            private string RunSteps(CancellationToken ct)
            {
                // ReachAt lets the job reach the camera by another host than CamIp. Messages still
                // name CamIp.
                string addr = ReachAt ?? CamIp;
                IDisposable temp = null, guard = null;
                // When the camera is on another subnet, the Via adapter gets a temporary extra
                // address on the camera's subnet for the duration of the job.
                try
                {
                    Step(0);
                    if (Via != null)
                    {
                        // give the adapter a temporary extra address on a 250-ish address of the
                        // camera's own band, talk to the camera there, then remove it.
                        // Windows asks once for permission.
                        var pcIp = Readdress.TempIpFor(CamIp);
                        var subMask = Readdress.MaskFor(CamIp);
                        Log("Asking Windows to give \"" + Via.AdapterName + "\" a temporary extra address "
                            + pcIp + " (Windows will ask for permission)...");
                        var tr = AddTemp(Via.AdapterName, pcIp, subMask);
                        // When AddTemp returns no holder, Why holds the reason, for example that
                        // Windows permission was declined.
                        if (tr.Holder == null) return tr.Why;
                        temp = tr.Holder;
                        Log("Temporary address added.");
                    }
                    Log("Reaching the camera at " + CamIp + "...");
                    if (!WaitPort(addr, 80, 25, ct))
                        return "The camera at " + CamIp + " doesn't answer. Is it on this network cable / switch?";

                    Step(1);
                    var cam = new Camera { Name = CamName.Length > 0 ? CamName : CamIp, Host = addr,
                                           Port = 80, User = User, PasswordProtected = Secrets.Protect(Pass),
                                           Mac = CamMac };
                    // The "help" probe checks the login and remote configuration before anything
                    // is changed. A 401 status is reported as a login failure.
                    var probe = CameraApi.RemoteConfig(addr, 80, User, Pass, new[] { "help" }, 15000);
                    if (probe.Status == 401) return "The camera refused the login. Enter the camera's admin user and password (factory: admin / meinsm).";
                    if (!probe.Ok) return "The camera didn't accept settings changes (" + (probe.Error.Length > 0 ? probe.Error : "HTTP " + probe.Status) + ").";

                    Step(2);
                    // Only one change per camera at a time.
                    guard = ChangeGuard.Begin(CamIp, "changing its network address", out string locked);
                    if (guard == null) return "MxScout is already changing this camera (" + locked + "). Wait for that to finish.";
                    Log("Logged in. Checking nobody else is changing the camera...");
                    var outside = ChangeGuard.Check(addr, 80, User, Pass);
                    foreach (var o in outside) Log("Careful: " + o);
                    if (outside.Count > 0 && !Warn(outside)) return "Stopped - nothing was changed.";

                    Step(3);
                    Log("Saving a backup of the camera's settings...");
                    // No backup means no change. The job stops before the settings are even
                    // planned.
                    BackupFile = CameraConfig.AutoBackup(cam, "before address change", out string savedWhere) ?? "";
                    if (BackupFile.Length == 0) return "Couldn't back up the camera's settings first, so nothing was changed: " + savedWhere;
                    Log("Backup saved: " + BackupFile);

                    string cfg = CameraConfig.DownloadConfig(cam, out string downloadErr);
                    if (cfg == null) return downloadErr;
                    var plan = Readdress.Plan(cfg, CamIp, NewIp, NewMask, NewGateway, out string why);
                    if (plan == null) return why;
                    Step(4, plan.Count + " setting(s) to change");
                    foreach (var p in plan) Log("Will change " + p);
                    if (!Confirm(plan)) return "Cancelled - nothing was changed.";

                    // last look right before writing: another's edit since the download means this
                    // plan (and its "now-value -> new" change rows) would clobber theirs.
                    var cfgNow = CameraConfig.DownloadConfig(cam, out _);
                    // If the second download fails, the check is skipped and writing goes ahead.
                    // Only the first 8 differences are shown.
                    var diff = cfgNow == null ? new System.Collections.Generic.List<string>() : ChangeGuard.Differences(cfg, cfgNow);
                    if (diff.Count > 0) return "Someone else changed the camera's settings in the meantime, so nothing was written:\n   "
                        + string.Join("\n   ", diff.Take(8)) + "\nTry again in a moment.";

                    Step(5);
                    Log("Writing the new address and storing it in the camera...");
                    // The commands go in this order: write, the changed sections, store to make
                    // them permanent, then update.
                    var cmds = new List<string> { "write" };
                    cmds.AddRange(Readdress.WriteLines(cfg, plan));
                    cmds.Add("store");
                    cmds.Add("update");
                    var r = CameraApi.RemoteConfig(addr, 80, User, Pass, cmds, 60000);
                    // Both the old and the new address are noted, so the change checks won't
                    // report this job's own edit as someone else's, whichever address the camera
                    // answers on.
                    ChangeGuard.NoteOwnChange(CamIp); ChangeGuard.NoteOwnChange(NewIp);
                    if (!r.Ok) return "Writing the settings failed: " + (r.Error.Length > 0 ? r.Error : "HTTP " + r.Status);
                    // Errors come back as body lines starting with "ERROR:", even when the HTTP
                    // request itself succeeded. The body is read as Latin-1, and only the first 5
                    // errors are shown.
                    var camBodyRaw = Encoding.GetEncoding("ISO-8859-1").GetString(r.Body);
                    var rejectedLines = System.Linq.Enumerable.Select(System.Linq.Enumerable.Cast<System.Text.RegularExpressions.Match>(Regex.Matches(camBodyRaw, @"(?m)^ERROR:.*$")), m => m.Value.Trim()).ToList();
                    if (rejectedLines.Count > 0)
                        return "The camera rejected the change:\n" + string.Join("\n", rejectedLines.Take(5));

                    Step(6);
                    Log("Stored. Restarting the camera so it takes the new address...");
                    CameraConfig.Reboot(cam);
                    // The temporary address comes off right after the reboot command, because the
                    // camera won't be at its old address any more. It is set to null so the
                    // finally block doesn't dispose it twice.
                    if (temp != null) { temp.Dispose(); temp = null; Log("Temporary address removed."); }
                    Step(7, "usually under a minute");
                    Log("Waiting for the camera at " + NewIp + " (usually under a minute)...");
                    // The pause lets the camera go down first, so the port check doesn't catch the
                    // old instance still answering.
                    System.Threading.Thread.Sleep(3000);
                    if (!WaitPort(NewIp, 80, WaitNewSeconds, ct))
                        return "The camera hasn't answered at " + NewIp + " yet. Give it another minute and Scan Again; if it never appears, restore the backup ("
                            + BackupFile + ") from Camera Settings, or use the camera's reset button.";
                    Log("The camera answers at " + NewIp + ".");
                    Step(8);
                    var atNew = new Camera { Name = cam.Name, Host = NewIp, Port = 80, User = User,
                                             PasswordProtected = cam.PasswordProtected, Mac = CamMac };
                    // The camera may accept connections before its configuration service is ready.
                    // A failed snapshot here is only logged and doesn't fail the job.
                    System.Threading.Thread.Sleep(2000);
                    string nbErr;
                    var newBase = ConfigRepo.Snapshot(atNew, "after address change to " + NewIp, out nbErr);
                    Log(newBase != null ? "Settings backed up at the new address."
                        : "Couldn't back up at the new address yet (" + nbErr + ") - the daily check will.");
                    Log("Done.");
                    return "";
                }
                catch (Exception e) { return e.Message; }
                finally { if (temp != null) temp.Dispose(); if (guard != null) guard.Dispose(); }
            }

            private static bool WaitPort(string host, int port, int seconds, CancellationToken ct)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                while (sw.Elapsed.TotalSeconds < seconds && !ct.IsCancellationRequested)
                {
                    try
                    {
                        using (var tcp = new System.Net.Sockets.TcpClient())
                        {
                            // Each attempt waits up to 1.5 seconds, then 1 second passes before
                            // the next, so roughly every 2.5 seconds until time runs out or the
                            // job is cancelled.
                            if (tcp.BeginConnect(host, port, null, null).AsyncWaitHandle.WaitOne(1500) && tcp.Connected)
                                return true;
                        }
                    }
                    catch { }
                    System.Threading.Thread.Sleep(1000);
                }
                return false;
            }
        }
    }
}
