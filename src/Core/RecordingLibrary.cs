using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace MxScout.Core
{
    /// <summary>
    /// Find every recording on the network and work out which camera each one belongs to,
    /// from the name of the folder it's in and the camera ID it records (MAC address).
    ///
    /// Nothing here is about one camera's card any more: what the library holds is all
    /// of them - one entry per camera, each listing every recording, looked at or not.
    /// </summary>
    public static class RecordingLibrary
    {
        /// <summary>
        /// Replaced as a whole by each finished scan, never edited in place, so a copy taken under
        /// _lock stays consistent.
        /// </summary>
        private static List<ArchiveCamera> _cams = new List<ArchiveCamera>();

        private static readonly object _lock = new object();

        public static DateTime LastScan { get; private set; }

        public static event Action Rescanned;

        /// <summary>What is there right now (empty until the first scan finishes)</summary>
        public static List<ArchiveCamera> Cameras
        {
            // A copy, so callers can enumerate while a scan swaps in a new list.
            get { lock (_lock) return new List<ArchiveCamera>(_cams); }
        }

        /// <summary>
        /// Camera recording folders: 172_16_1_254 or 10_10_1_100, or any folder with a
        /// .erdinfo in it. Other folders get looked INTO - a few levels down at most, so a
        /// folder that holds the camera folders directly works too.
        /// </summary>
        private static bool LooksLikeCameraFolder(DirectoryInfo di)
        {
            // Four groups of one to three digits joined by underscores, e.g. 10_10_1_100; values
            // above 255 still match.
            if (Regex.IsMatch(di.Name, @"^\d{1,3}_\d{1,3}_\d{1,3}_\d{1,3}$"))
                return true;
            // A folder that can't be read is treated as not a camera folder rather than stopping
            // the scan.
            try { if (File.Exists(Path.Combine(di.FullName, ".erdinfo"))) return true; }
            catch { }
            return false;
        }

        /// <summary>Look for camera folders, in the chosen folders and below them. Missing folders are noted in LastError and skipped.</summary>
        public static void Rescan()
        {
            // Built up outside the lock and swapped in at the end, so readers see either the old
            // result or the new one, never half a scan.
            List<ArchiveCamera> found = new List<ArchiveCamera>();
            System.Text.StringBuilder problems = new System.Text.StringBuilder();
            var locations = ConfigStore.Config.Settings.RecordingLocations;
            // Iterates over a copy, so the settings list can change while a slow share is being
            // scanned.
            foreach (var loc in System.Linq.Enumerable.ToList(locations))
            {
                // A blank location is skipped silently, with no line in LastError.
                if (string.IsNullOrWhiteSpace(loc.Path)) continue;
                try
                {
                    // shares that need their own log-in: log in first or the
                    // scan only sees what the computer's own login can reach
                    ShareLogin.Connect(loc);
                    // DirectoryInfo, not Directory.Exists: it also knows the folder isn't THERE - a
                    // share that is merely switched off is not "empty"
                    DirectoryInfo dir = new DirectoryInfo(loc.Path);
                    // A missing folder adds a line to LastError and the scan moves on to the next
                    // location.
                    if (!dir.Exists)
                    {
                        problems.AppendLine("Can't open " + loc.Path);
                        continue;
                    }
                    // A location that is itself a camera folder is taken as one camera and not
                    // searched below.
                    if (LooksLikeCameraFolder(dir))        // this is itself a camera folder
                        found.Add(MakeCam(dir));
                    else
                        FindCameraFolders(dir, found, 0);
                }
                catch (Exception ex) { problems.AppendLine(loc.Path + ": " + ex.Message); }
            }
            // The list, time and error text change together, so a reader never pairs a new list
            // with an old error.
            lock (_lock)
            {
                _cams = found;
                LastScan = DateTime.Now;       // an entry from a scan is only believed for its age, so the time of it has to be known
                LastError = problems.ToString().Trim();
            }
            // so a picture that was last looked at while the share was empty gets looked at again - and a
            // tile that opened before the first scan finished gets the picture it should have had
            try { Rescanned?.Invoke(); } catch { }
        }

        /// <summary>
        /// Empty when the last scan had no problems; otherwise one line per location that failed.
        /// </summary>
        public static string LastError { get; private set; } = "";

        /// <summary>Walk down: a folder that looks like a camera folder is taken as one; others are looked into, skipping date folders and hidden or system ones.</summary>
        private static void FindCameraFolders(DirectoryInfo dir, List<ArchiveCamera> found, int depth)
        {
            List<DirectoryInfo> subs;
            // The listing is taken in full first, so an error while enumerating is caught here
            // rather than inside the loop.
            try { subs = System.Linq.Enumerable.ToList(dir.EnumerateDirectories()); }
            catch { return; }                    // this is checked repeatedly - one locked or vanished folder isn't worth a dialog
            foreach (var sub in subs)
            {
                // A camera folder is never descended into, so a camera folder inside another one
                // is not found.
                if (LooksLikeCameraFolder(sub))
                    found.Add(MakeCam(sub));
                else if (depth < 2 && !System.Linq.Enumerable.All(sub.Name, char.IsDigit)   // dates folders
                    && (sub.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                    FindCameraFolders(sub, found, depth + 1);
            }
        }

        /// <summary>
        /// Every archive entry comes through here: folder path and name, a factory IP when the name
        /// has that form, then whatever ReadErdinfo fills in.
        /// </summary>
        private static ArchiveCamera MakeCam(DirectoryInfo di)
        {
            ArchiveCamera cam = new ArchiveCamera { Folder = di.FullName, FolderName = di.Name };
            Match ip = Regex.Match(di.Name, @"^(\d{1,3})_(\d{1,3})_(\d{1,3})_(\d{1,3})$");
            if (ip.Success) cam.FactoryIp = ip.Groups[1].Value + "." + ip.Groups[2].Value + "." + ip.Groups[3].Value + "." + ip.Groups[4].Value;
            cam.ReadErdinfo();
            return cam;
        }

        /// <summary>The archive camera a configured camera's recordings are in - or null. A clip card becomes one of its own: there is no folder to match, its files were picked by hand.</summary>
        public static ArchiveCamera Match(Camera cam)
        {
            if (cam == null) return null;
            // A clip card never falls through to folder matching or camera playback.
            if (cam.Kind == "clips")
            {
                // Keyed on the clip list itself, so the same set of files gets the same entry, and
                // adding a file makes a new one.
                string key = "clips|" + string.Join("|", cam.ClipFiles);
                lock (_lock)
                {
                    // Cached so repeated calls return the same object instead of building a new
                    // one each time.
                    if (!_manual.TryGetValue(key, out var pick))
                    {
                        // a copy of the camera's own files: BY THEM ALONE, not "whatever happens to be in that folder" - picking a second clip must not pull in a WEEK of other ones
                        pick = new ArchiveCamera { Folder = cam.SourcePath, FolderName = cam.Name, ErdName = cam.Name, ClipFiles = new List<string>(cam.ClipFiles) };
                        _manual[key] = pick;
                    }
                    return pick;
                }
            }
            // a folder the user picked - used as given
            if (!string.IsNullOrWhiteSpace(cam.RecordingFolder) && cam.Kind == "folder")
            {
                ArchiveCamera m;
                lock (_lock)
                {
                    // Created once per folder path and reused; a rescan does not rebuild these
                    // entries.
                    if (_manual.TryGetValue(cam.RecordingFolder, out m)) return m;
                }
                // The folder is read outside the lock: on a share that is offline this can take
                // minutes, and every reader of the camera list waits on the lock.
                m = MakeCam(new DirectoryInfo(cam.RecordingFolder));
                lock (_lock)
                {
                    // A caller that got here first keeps its entry, so all callers share one.
                    if (!_manual.ContainsKey(cam.RecordingFolder)) _manual[cam.RecordingFolder] = m;
                    return _manual[cam.RecordingFolder];
                }
            }
            // Recording-only cameras get nothing past this point, neither a folder match nor
            // camera playback.
            if (cam.IsRecordingOnly) return null;            // ...not even OUR OWN copies (they are not of the camera at all)
            // plays back ON the camera itself - no folder matching at all
            if (cam.PlaybackVia == "camera") return ThroughCamera(cam);
            var folder = MatchFolder(cam);                    // a copy in a shared archive folder wins - it is the camera's own recording, and network playback is far faster
            // With playback set to "files" the result may be null; camera playback is only the
            // fallback otherwise.
            if (folder != null || cam.PlaybackVia == "files") return folder;
            return ThroughCamera(cam);                       // nothing found automatically - available anyway, through the camera
        }

        /// <summary>
        /// Is a recordings folder there? ONE CHECK PER FOLDER, whoever asks: every calendar day asks,
        /// and a dead share ties each attempt up. A MINUTE is how long an answer is believed - when
        /// the path stops being reachable the next try finds out, which is all that matters.
        /// </summary>
        public static bool Reachable(string folder)
        {
            lock (_reach)
            {
                // An answer younger than 60 seconds is returned as is, without starting a new
                // check.
                if (_reach.TryGetValue(folder, out var found))
                    if ((DateTime.Now - found.Key).TotalSeconds < 60) return found.Value;
                // A folder never checked before counts as reachable until the background check
                // reports back.
                if (!_reach.ContainsKey(folder)) _reach[folder] = new KeyValuePair<DateTime, bool>(DateTime.Now, true);   // unknown still means "yes it is there" - the first check is the one that counts
                else _reach[folder] = new KeyValuePair<DateTime, bool>(DateTime.Now, found.Value);                        // and the one NOW (the first caller) must not pay for it: keep the old answer until the fresh one lands
            }
            // and NEVER ask because someone is drawing: Exists on a dead share does not answer no, it does not answer at all, and to find out hangs everything that is waiting on the same check until Windows gives up on the share, minutes later. The question goes to a thread that may wait as long as it likes; the picture keeps what it has until it knows.
            new System.Threading.Thread(delegate()
            {
                // Any exception counts as not reachable.
                bool exists = false;
                try { exists = Directory.Exists(folder); } catch { }
                // Stored with a fresh time, so this answer holds for the next 60 seconds.
                lock (_reach) _reach[folder] = new KeyValuePair<DateTime, bool>(DateTime.Now, exists);
            })
            { IsBackground = true, Name = "Check folder" }.Start();
            // May still be the old or assumed answer if the background check has not finished.
            lock (_reach) return _reach[folder].Value;                                  // the first caller is not made to wait either - it gets what there is, and the next one the answer
        }
        /// <summary>
        /// Entries for hand-picked folders and clip cards; keys are folder paths or "clips|..."
        /// strings. Guarded by _lock, and never emptied by a rescan.
        /// </summary>
        private static readonly Dictionary<string, ArchiveCamera> _manual = new Dictionary<string, ArchiveCamera>();

        // a pseudo-archive-folder per camera whose recording lives on the camera: the list is filled ON OPEN, not by the folder scan
        private static readonly Dictionary<string, ArchiveCamera> _remote = new Dictionary<string, ArchiveCamera>();

        /// <summary>
        /// Folder path to (time checked, reachable). Guarded by locking itself, separately from
        /// _lock.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<DateTime, bool>> _reach = new Dictionary<string, KeyValuePair<DateTime, bool>>();

        public static ArchiveCamera ThroughCamera(Camera cam)
        {
            // Only live cameras with a host can be played back through the camera.
            if (cam == null || !cam.IsLive || string.IsNullOrWhiteSpace(cam.Host)) return null;
            // IP and login are both part of the key: two cameras on one machine are two entries, and "the same camera, now with another IP" gets a new list instead of the old one
            string key = cam.Id + "|" + cam.Host + "|" + cam.Port + "|" + cam.User + "|" + cam.PasswordProtected;
            lock (_lock)
            {
                if (!_remote.TryGetValue(key, out var remote))
                {
                    // Folder is a label rather than a path, and the empty FolderName keeps it from
                    // matching any folder-name comparison.
                    remote = new ArchiveCamera { Folder = "camera " + cam.Host, FolderName = "", ErdName = cam.Display, Remote = new CameraRecordings(cam) };
                    _remote[key] = remote;
                }
                return remote;
            }
        }

        /// <summary>
        /// This configured camera's own copy of its recordings - matched by things another
        /// camera doesn't have. Checked in order: the camera's own factory IP (embedded
        /// in its MAC - exact), then its live network address (careful: cameras are often
        /// moved to a new address and the old one handed to somebody else), then the
        /// camera's name, then the share the camera itself reports.
        /// </summary>
        public static ArchiveCamera MatchFolder(Camera cam)
        {
            // Recording-only cameras are never matched to a folder.
            if (cam == null || cam.IsRecordingOnly) return null;
            // THE PERSON SAID WHERE THIS CAMERA'S RECORDINGS ARE - so exactly that place, and "whatever scanning thinks matches" has nothing more to say: picking it again must not put the OLD one back
            if (!string.IsNullOrWhiteSpace(cam.RecordingFolder) && cam.RecordingFolderManual)
            {
                // A FOLDER THAT IS NOT THERE IS NOT A PLACE RECORDINGS CAN BE - and becomes one again when the share that holds it comes back
                if (!Reachable(cam.RecordingFolder)) return null;
                lock (_lock)
                {
                    if (!_manual.TryGetValue(cam.RecordingFolder, out var pick))
                    {
                        pick = MakeCam(new DirectoryInfo(cam.RecordingFolder));
                        _manual[cam.RecordingFolder] = pick;
                    }
                    return pick;
                }
            }
            // A snapshot of the last scan; before the first scan this is empty and every automatic
            // match below fails.
            var cams = Cameras;
            // the factory IP, from the MAC: the one key that never lies about which camera a recording came from
            string fip = Net.FactoryIpFromMac(cam.Mac);
            // An empty result means no usable MAC, so the factory-IP step is skipped.
            if (fip.Length > 0)
            {
                var exact = System.Linq.Enumerable.FirstOrDefault(cams, a => a.FactoryIp == fip);
                if (exact != null) return exact;
            }
            // Entries with an empty ErdIp are left out, so a camera with no host can't match them.
            var byIp = System.Linq.Enumerable.FirstOrDefault(cams, a => a.ErdIp.Length > 0 && a.ErdIp == cam.Host);
            if (byIp != null) return byIp;
            if (!string.IsNullOrWhiteSpace(cam.Host))
            {
                var byFolderIp = System.Linq.Enumerable.FirstOrDefault(cams, a => a.FolderName == cam.Host.Replace('.', '_'));
                if (byFolderIp != null) return byFolderIp;
            }
            if (!string.IsNullOrWhiteSpace(cam.Name))
            {
                // The name recorded in the folder's info comes first, then the folder name, both
                // ignoring case.
                var byName = System.Linq.Enumerable.FirstOrDefault(cams, a => string.Equals(a.ErdName, cam.Name, StringComparison.OrdinalIgnoreCase))
                    ?? System.Linq.Enumerable.FirstOrDefault(cams, a => string.Equals(a.FolderName, cam.Name, StringComparison.OrdinalIgnoreCase));
                if (byName != null) return byName;
            }
            // A SHARE THE CAMERA ITSELF REPORTS: the recordings are in a folder named after the
            // factory IP, somewhere under that share
            if (!string.IsNullOrWhiteSpace(cam.CameraReportedShare) && fip.Length > 0)
            {
                // Trailing slashes are removed so the StartsWith test works whether or not the
                // reported share ends in one.
                string share = cam.CameraReportedShare.TrimEnd('\\', '/');
                // Both the share prefix and a folder name built from the factory IP must match.
                var byShare = System.Linq.Enumerable.FirstOrDefault(cams, a => a.Folder.StartsWith(share, StringComparison.OrdinalIgnoreCase) && a.FolderName == fip.Replace('.', '_'));
                if (byShare != null) return byShare;
            }
            return null;
        }
    }
}
