using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace MxScout.Core
{
    /// <summary>
    /// Keeps two changes of one camera from running at once in this program, and looks for
    /// signs that someone else is changing the camera (GuardUi shows both).
    /// </summary>
    public static class ChangeGuard
    {
        // key -> what holds it. Host names are not case sensitive, so neither are the keys.
        static readonly Dictionary<string, string> _held = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // key -> when this program last changed the camera itself.
        static readonly Dictionary<string, DateTime> _own = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The camera's key: the bare host on port 80 (Readdress passes a bare IP),
        /// else host:port.</summary>
        public static string KeyOf(string host, int port)
        {
            return port == 80 || port <= 0 ? host ?? "" : (host ?? "") + ":" + port;
        }

        public static string KeyOf(Camera cam)
        {
            return KeyOf(cam.Host, cam.Port);
        }

        /// <summary>A hold on the key until disposed, or null with <paramref name="busy"/> saying
        /// what already holds it.</summary>
        public static IDisposable Begin(string key, string what, out string busy)
        {
            lock (_held)
            {
                if (_held.TryGetValue(key, out busy)) return null;
                busy = "";
                _held[key] = what;
                return new Hold(key);
            }
        }

        /// <summary>What holds the key; "" when free.</summary>
        public static string BusyWith(string key)
        {
            lock (_held) { string what; return _held.TryGetValue(key, out what) ? what : ""; }
        }

        public static void NoteOwnChange(string key)
        {
            lock (_own) _own[key] = DateTime.Now;
        }

        class Hold : IDisposable
        {
            string _key;
            public Hold(string key) { _key = key; }
            public void Dispose()
            {
                // A second Dispose must not free a key that a later Begin holds.
                lock (_held) { if (_key != null) _held.Remove(_key); _key = null; }
            }
        }

        /// <summary>Signs that someone else is at work on the camera, for a person to read; empty
        /// when there are none (or the camera can't be read).</summary>
        public static List<string> Check(string host, int port, string user, string pass)
        {
            var warnings = new List<string>();
            try
            {
                // The repository folder goes by the MAC, so a camera that isn't saved (yet) is
                // found there by the MAC it reports.
                var known = ConfigStore.Config.FindCameraByHost(host, port);
                var cam = new Camera { Name = known != null ? known.Name : "", Host = host, Port = port, User = user,
                                       PasswordProtected = Secrets.Protect(pass), Mac = known != null ? known.Mac : "" };
                if (cam.Mac.Length == 0) cam.Mac = CameraApi.ReadInfo(host, port, user, pass).Mac;
                var newest = ConfigRepo.Versions(cam).FirstOrDefault();
                if (newest == null) return warnings;
                // Our own change since the newest version explains any difference. The history keeps
                // whole seconds, so only an own change in a later second than the newest version counts.
                DateTime own;
                lock (_own) if (_own.TryGetValue(KeyOf(host, port), out own) && own >= newest.When.AddSeconds(1)) return warnings;
                string err;
                var now = CameraConfig.DownloadConfig(cam, out err);
                if (now == null) return warnings;
                var diffs = Differences(File.ReadAllText(newest.File, Encoding.GetEncoding("ISO-8859-1")), now);
                if (diffs.Count > 0)
                    warnings.Add("Its settings have changed since the last backup (" + newest.When.ToString("yyyy-MM-dd HH:mm")
                        + "), and not by MxScout: " + string.Join("; ", diffs.Take(3)) + (diffs.Count > 3 ? "; +" + (diffs.Count - 3) + " more" : "") + ".");
            }
            catch { }
            return warnings;
        }

        /// <summary>One line per setting that differs from a to b: "section / key:  old -> new",
        /// "... (new) value" for an added one, "... old removed" for one that went. Volatile
        /// settings are left out.</summary>
        public static List<string> Differences(string cfgA, string cfgB)
        {
            var a = Settings(cfgA);
            var b = Settings(cfgB);
            var inA = a.ToDictionary(kv => kv.Key, kv => kv.Value);
            var inB = b.ToDictionary(kv => kv.Key, kv => kv.Value);
            var lines = new List<string>();
            foreach (var kv in a)
            {
                string nv;
                if (!inB.TryGetValue(kv.Key, out nv)) lines.Add(kv.Key + ":  " + kv.Value + " removed");
                else if (nv != kv.Value) lines.Add(kv.Key + ":  " + kv.Value + " -> " + nv);
            }
            foreach (var kv in b)
                if (!inA.ContainsKey(kv.Key)) lines.Add(kv.Key + ":  (new) " + kv.Value);
            return lines;
        }

        // ("section / key", value) in the file's order; of a repeated key the first counts.
        static List<KeyValuePair<string, string>> Settings(string cfg)
        {
            return Readdress.Parse(cfg).SelectMany(s => s.Pairs.Where(kv => !IsVolatileKey(kv.Key))
                    .Select(kv => new KeyValuePair<string, string>(s.Name + " / " + kv.Key, kv.Value)))
                .GroupBy(kv => kv.Key).Select(g => g.First()).ToList();
        }

        /// <summary>Settings the camera changes by itself (clocks, counters, stamps); a change of
        /// these alone is no change of the camera's setup.</summary>
        public static bool IsVolatileKey(string key)
        {
            return Volatile.IsMatch(key ?? "");
        }

        static readonly Regex Volatile = new Regex(@"(^|_)(uptime|timestamp|stamp|lastchange|last_change|lastmodified|last_modified|modified|boot_?count|counter|nonce|random|seq)$",
            RegexOptions.IgnoreCase);
    }
}
