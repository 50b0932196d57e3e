using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace MxScout.Core
{
    /// <summary>One kept version of the camera's name-value block.</summary>
    public class ConfigVersion
    {
        public DateTime When;            // download time
        public bool NewVersion;          // was this download different from the previous kept version
        public int Changes;              // number of name-values that changed (0 for "same")
        public string Reason = "";
        public string Hash = "";         // 8 hex chars over the non-volatile name-values
        public string File = "";         // <camera folder>/versions/<timestamp> <hash>.cfg
        public string Summary = "";      // first changed name-values
        public string By = "";           // which machine/user downloaded it
    }

    /// <summary>
    /// The config repository: on each download of a camera, the whole name-value block is kept.
    /// If it is the same as the last kept version, nothing is stored (a 'same' row in history instead);
    /// if it changed, a new timestamped file is kept. The newest 500 versions per camera are kept.
    /// </summary>
    public static class ConfigRepo
    {
        public const int MaxVersions = 500;

        private static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

        /// <summary>Repository root. The configured folder wins; blank = config folder\Config Repository.</summary>
        public static string Root
        {
            // A blank or whitespace-only setting falls back to the default folder.
            get { var r = ConfigStore.Config?.Settings?.ConfigRepoFolder ?? ""; return r.Trim().Length > 0 ? r.Trim() : Path.Combine(ConfigStore.Folder, "Config Repository"); }
        }

        /// <summary>The camera's repository folder. With a known MAC, any existing folder ending with
        /// "&lt;space&gt;&lt;mac&gt;" is used (a camera's history survives a rename); otherwise
        /// "&lt;name&gt; &lt;mac or key&gt;" under the root.</summary>
        public static string FolderFor(Camera cam)
        {
            string mac = Net.NormalizeMac(cam.Mac ?? "").Replace(":", "");
            // Without a MAC the change-guard key names the folder. Colons become underscores
            // because ':' is not allowed in Windows folder names.
            string idKey = mac.Length > 0 ? mac : ChangeGuard.KeyOf(cam).Replace(':', '_');
            try
            {
                if (mac.Length > 0 && Directory.Exists(Root))
                {
                    // Matching on the " <mac>" suffix finds the folder even after the camera's
                    // display name changed. If several match, the first returned wins.
                    var match = Directory.GetDirectories(Root).FirstOrDefault(d =>
                        Path.GetFileName(d).EndsWith(" " + mac, StringComparison.OrdinalIgnoreCase));
                    if (match != null) return match;
                }
            }
            catch { }
            return Path.Combine(Root, Exporter.SafeName(cam.Display + " " + idKey));
        }

        /// <summary>Fetch the camera's config and commit it as a version (if changed). Returns null on fetch failure.</summary>
        public static ConfigVersion Snapshot(Camera cam, string reason, out string error)
        {
            var cfg = CameraConfig.DownloadConfig(cam, out error);
            return cfg == null ? null : Commit(cam, cfg, reason);
        }

        private static readonly object _lock = new object();

        /// <summary>Store cfg as a new version (if it changed) or as a 'same' row in the history.</summary>
        public static ConfigVersion Commit(Camera cam, string cfg, string reason)
        {
            // This serialises commits within this process, so two snapshots cannot both compare
            // against the same "last" version.
            lock (_lock)
            {
                var dir = FolderFor(cam);
                var vdir = Path.Combine(dir, "versions");
                Directory.CreateDirectory(vdir);
                // Import runs first so older backups become the baseline this download is compared
                // with.
                ImportOldBackups(cam, dir);
                // The newest "new" row whose file still exists. Rows whose files were pruned or
                // deleted are skipped.
                var last = History(cam).LastOrDefault(v => v.NewVersion && File.Exists(v.File));
                string previous = last != null ? File.ReadAllText(last.File, Latin1) : null;
                var diffs = previous == null ? new List<string>() : ChangeGuard.Differences(previous, cfg);
                var v = new ConfigVersion
                {
                    When = DateTime.Now,
                    Hash = HashOf(cfg),
                    By = Environment.UserName + " on " + Environment.MachineName,
                    Reason = reason,
                    Changes = diffs.Count,
                    Summary = string.Join("; ", diffs.Take(4)) + (diffs.Count > 4 ? $"; +{diffs.Count - 4} more" : ""),
                };
                // The very first commit (no previous version) is always stored as new, even with
                // zero differences.
                if (previous != null && diffs.Count == 0)
                {
                    v.NewVersion = false;            // identical
                    v.File = last.File;
                }
                else
                {
                    // Only a daily check that finds a change is tagged. AutoTick looks for the
                    // word "outside" to raise ChangedOutside.
                    if (previous != null && reason.StartsWith("daily", StringComparison.OrdinalIgnoreCase))
                        v.Reason = reason + " - changed outside MxScout";
                    v.NewVersion = true;
                    // The timestamp-first name sorts oldest-first for Prune. Two commits in the
                    // same second with the same hash write to the same file.
                    v.File = Path.Combine(vdir, $"{v.When:yyyy-MM-dd HH.mm.ss} {v.Hash}.cfg");
                    File.WriteAllText(v.File, cfg, Latin1);
                }
                // A row is appended for "same" results too, so LastCheck reflects the latest
                // check, not the latest change.
                File.AppendAllText(Path.Combine(dir, "history.txt"), Line(v) + "\r\n", Encoding.UTF8);
                Prune(cam, vdir);
                return v;
            }
        }

        public static List<ConfigVersion> History(Camera cam)
        {
            var list = new List<ConfigVersion>();
            var dir = FolderFor(cam);
            var file = Path.Combine(dir, "history.txt");
            if (!File.Exists(file)) return list;
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
            {
                var p = line.Split('\t');
                // Rows with fewer than 7 fields or an unreadable date are skipped. The 8th field
                // (By) is optional.
                if (p.Length < 7 || !DateTime.TryParse(p[0], out var when)) continue;
                list.Add(new ConfigVersion
                {
                    When = when, NewVersion = p[1] == "new", Hash = p[2], Reason = p[3],
                    File = Path.Combine(dir, "versions", p[4]), Changes = int.TryParse(p[5], out var ch) ? ch : 0,
                    Summary = p[6], By = p.Length > 7 ? p[7] : ""
                });
            }
            return list;
        }
        /// <summary>Versions on disk, newest first.</summary>
        public static List<ConfigVersion> Versions(Camera cam)
        {
            return History(cam).Where(v => v.NewVersion && File.Exists(v.File)).Reverse().ToList();
        }

        public static DateTime LastCheck(Camera cam)
        {
            try { var hist = History(cam); return hist.Count == 0 ? DateTime.MinValue : hist[hist.Count - 1].When; }
            catch { return DateTime.MinValue; }
        }

        private static string Line(ConfigVersion v)
        {
            // Field order must match the parsing in History. Clean keeps tabs and line breaks from
            // breaking a row.
            return string.Join("\t", v.When.ToString("yyyy-MM-dd HH:mm:ss"), v.NewVersion ? "new" : "same", v.Hash, Clean(v.Reason),
                Path.GetFileName(v.File), v.Changes, Clean(v.Summary), Clean(v.By));
        }
        private static string Clean(string s) { return (s ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '); }

        /// <summary>8-character hash of the name-values that are not volatile, so a change of volatile values alone doesn't change it.</summary>
        public static string HashOf(string cfg)
        {
            var sb = new StringBuilder();
            foreach (var group in Readdress.Parse(cfg))
                foreach (var kv in group.Item2)
                    if (!ChangeGuard.IsVolatileKey(kv.Key))
                        sb.Append(group.Item1).Append('/').Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
            using (var sha = SHA1.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()))).Replace("-", "").Substring(0, 8).ToLowerInvariant();
        }

        private static void Prune(Camera cam, string vdir)
        {
            try
            {
                // Names start with "yyyy-MM-dd HH.mm.ss", so an ordinal sort is oldest first. With
                // 503 files, the oldest 3 are deleted. Their history rows stay, and Versions
                // filters them out by File.Exists.
                var files = Directory.GetFiles(vdir, "*.cfg").OrderBy(f => f).ToList();
                foreach (var f in files.Take(Math.Max(0, files.Count - MaxVersions)))
                    File.Delete(f);
            }
            catch { }
        }

        /// <summary>Camera Backups were flat files named "yyyy-MM-dd HH.mm.ss &lt;reason&gt;.cfg" in a folder per camera - bring them across once (filtered by change) so nothing already kept is lost.</summary>
        private static void ImportOldBackups(Camera cam, string dir)
        {
            var flag = Path.Combine(dir, ".imported");
            if (File.Exists(flag)) return;
            // The flag is written before importing, so an import that fails part way is not
            // retried.
            File.WriteAllText(flag, DateTime.Now.ToString("s"));
            try
            {
                var oldDir = Path.Combine(ConfigStore.Folder, "Camera Backups", Exporter.SafeName(cam.Display + " " + Net.NormalizeMac(cam.Mac ?? "").Replace(":", "")));
                if (!Directory.Exists(oldDir)) return;
                foreach (var f in Directory.GetFiles(oldDir, "*.cfg").OrderBy(x => x))
                {
                    var name = Path.GetFileNameWithoutExtension(f);
                    // If parsing fails, `when` stays DateTime.MinValue and the file's write time
                    // is used instead.
                    DateTime.TryParseExact(name.Length >= 19 ? name.Substring(0, 19) : "", "yyyy-MM-dd HH.mm.ss", null, System.Globalization.DateTimeStyles.None, out var when);
                    var cfg = File.ReadAllText(f, Latin1);
                    var last = History(cam).LastOrDefault(v => v.NewVersion && File.Exists(v.File));
                    var diffs = last == null ? new List<string>() : ChangeGuard.Differences(File.ReadAllText(last.File, Latin1), cfg);
                    if (last == null || diffs.Count != 0)
                    {
                        var v = new ConfigVersion { When = when == DateTime.MinValue ? File.GetLastWriteTime(f) : when,
                            NewVersion = true, Hash = HashOf(cfg), Reason = (name.Length > 20 ? name.Substring(20) : "backup") + " (older backup)",
                            Changes = diffs.Count, Summary = string.Join("; ", diffs.Take(4)), By = "" };
                        v.File = Path.Combine(dir, "versions", $"{v.When:yyyy-MM-dd HH.mm.ss} {v.Hash}.cfg");
                        File.Copy(f, v.File, true);
                        File.AppendAllText(Path.Combine(dir, "history.txt"), Line(v) + "\r\n", Encoding.UTF8);
                    }
                }
            }
            catch { }
        }

        private static Timer _timer;
        public static void StartAuto()
        {
            // The first tick comes after 2 minutes, then every 30 minutes. The 23-hour per-camera
            // gate makes the checks roughly daily.
            if (_timer == null) _timer = new Timer(_ => AutoTick(), null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(30));
        }
        public static event Action<Camera, ConfigVersion> ChangedOutside;

        private static int _busy;
        /// <summary>Once a day per camera (and the first time a camera is seen with no history): download the config, store it if changed.</summary>
        public static void AutoTick()
        {
            // Interlocked.Exchange keeps a slow tick from overlapping the next one. _busy is
            // always reset in finally.
            if (!ConfigStore.Config.Settings.ConfigRepoAuto || Interlocked.Exchange(ref _busy, 1) == 1) return;
            try
            {
                foreach (var cam in ConfigStore.Config.Cameras.Where(c => c.IsLive && !string.IsNullOrEmpty(c.User)).ToList())
                {
                    // Using 23 hours rather than 24 stops the check time drifting later by up to
                    // one 30-minute tick each day.
                    if (DateTime.Now - LastCheck(cam) < TimeSpan.FromHours(23)) continue;
                    if (CameraWatcher.IsOnline(cam) == false) continue;
                    // Cameras with a change in progress under their key are skipped, so a
                    // half-applied change is not recorded as an outside change.
                    if (ChangeGuard.BusyWith(ChangeGuard.KeyOf(cam)).Length > 0) continue;
                    // One camera's failure (e.g. its history can't be written) must not stop the
                    // check of the cameras after it.
                    try
                    {
                        var v = Snapshot(cam, "daily check", out _);
                        if (v != null && v.NewVersion && v.Reason.Contains("outside")) ChangedOutside?.Invoke(cam, v);
                    }
                    catch { }
                }
            }
            catch { }
            finally { Interlocked.Exchange(ref _busy, 0); }
        }
    }
}
