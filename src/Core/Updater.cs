using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;

namespace MxScout.Core
{
    // The latest-version feed (latest.json)
    [DataContract]
    public class UpdateInfo
    {
        [DataMember(Name = "version")] public string Version = "";
        [DataMember(Name = "notes")] public string Notes = "";
        [DataMember(Name = "size")] public long Size;
        // the per-user file (auto-update has always used this)
        [DataMember(Name = "url")] public string Url = "";
        [DataMember(Name = "sha256")] public string Sha256 = "";
        // the all-users file - optional, so older builds of MxScout still parse it
        [DataMember(Name = "setup_url")] public string SetupUrl = "";
        [DataMember(Name = "setup_size")] public long SetupSize;
        [DataMember(Name = "setup_sha256")] public string SetupSha256 = "";
    }

    public static class Updater
    {
        const string RealJsonUrl = "https://raw.githubusercontent.com/Belvelor/mxscout-releases/main/latest.json";
        // Set MXSCOUT_UPDATE_URL while testing updates - it overrides the real
        // location, and testing mode is what allows a plain-HTTP feed.
        public static string JsonUrl => Environment.GetEnvironmentVariable("MXSCOUT_UPDATE_URL") ?? RealJsonUrl;
        /// <summary>
        /// Testing mode holds exactly while the override variable is set.
        /// </summary>
        static bool Testing => Environment.GetEnvironmentVariable("MXSCOUT_UPDATE_URL") != null;
        public const string PageUrl = "https://github.com/Belvelor/mxscout-releases";

        public static UpdateInfo Available { get; private set; }
        public static event Action<UpdateInfo, bool> Checked; // (info or null, userAsked)
        // why the last check found nothing (empty when it went through fine)
        public static string LastError { get; private set; } = "";

        // .NET Framework 4.5 does not offer TLS 1.2 by default - a repository
        // behind TLS 1.2 (as GitHub's is) then refuses the connection outright.
        // Ask for 1.2 too wherever the OS offers it.
        static Updater()
        {
            // Older systems may reject the flag; the check then goes on with the defaults.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
        }

        // True when this copy lives where the all-users install is recorded
        // (the registry records where) - touching it then needs an
        // administrator, not just a writable folder.
        public static bool InstalledForAllUsers(string dir)
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return false;
            const string uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MxScout";
            // Both registry views are searched, since a 32-bit or 64-bit installer may have
            // written the entry.
            foreach (var view in new[] { Microsoft.Win32.RegistryView.Registry64, Microsoft.Win32.RegistryView.Registry32 })
            {
                try
                {
                    using (var root = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, view))
                    using (var k = root.OpenSubKey(uninstall))
                    {
                        if (!(k?.GetValue("InstallLocation") is string where) || where.Length == 0) continue;
                        // Trailing backslashes are ignored, so "C:\X\" and "C:\X" match.
                        if (string.Equals(where.TrimEnd('\\'), (dir ?? "").TrimEnd('\\'),
                            StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Falls back to the process's main module when there is no entry assembly.
        /// </summary>
        public static string ExePath => Assembly.GetEntryAssembly()?.Location
            ?? System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;

        // Semantic-ish compare: "1.9" < "1.10"; versions with suffixes like "1.9-beta" never count as newer.
        public static bool IsNewer(string a, string b)
        {
            Version va, vb;
            // Unparseable versions, suffixed ones included, make the result false.
            return Version.TryParse(Norm(a), out va) && Version.TryParse(Norm(b), out vb) && va > vb;
        }

        static string Norm(string v)
        {
            v = (v ?? "").Trim().TrimStart('v', 'V');
            // A bare "2" becomes "2.0", because Version.TryParse needs at least two parts.
            return v.Split('.').Length == 1 ? v + ".0" : v;
        }

        // Check the feed (background thread); fires Checked on the result.
        public static void CheckAsync(bool userAsked)
        {
            new Thread(() =>
            {
                UpdateInfo found = null;
                try
                {
                    // cache-bust: raw.githubusercontent serves the file through a
                    // CDN, which would otherwise keep serving the old version for
                    // a while after a new one is published.
                    var req = (HttpWebRequest)WebRequest.Create(JsonUrl + "?t=" + DateTime.UtcNow.Ticks);
                    req.UserAgent = "MxScout/" + Program.Version;
                    req.Timeout = 15000;
                    using (var resp = req.GetResponse())
                    using (var s = resp.GetResponseStream())
                    {
                        var info = (UpdateInfo)new DataContractJsonSerializer(typeof(UpdateInfo)).ReadObject(s);
                        LastError = "";
                        // only ever offer a download we can trust is real
                        if (info != null && IsNewer(info.Version, Program.Version) &&
                            (info.Url.StartsWith("https://") || Testing))
                            found = info;
                    }
                }
                catch (WebException wx) when (wx.Response is HttpWebResponse hr && hr.StatusCode == HttpStatusCode.NotFound)
                { LastError = "No release has been published yet."; } // not an error worth showing
                catch (Exception ex) { LastError = ex.Message; } // no network/offline - stay quiet unless asked
                // Available is replaced on every check, so a failed check clears an earlier offer.
                Available = found;
                // Handler failures are swallowed so the background thread never takes the process
                // down.
                try { Checked?.Invoke(found, userAsked); } catch { }
            }) { IsBackground = true, Name = "Update check" }.Start();
        }

        // Download + verify + swap. Returns "" on success, or an error string.
        public static string DownloadAndInstall(UpdateInfo info, Action<double> progress, CancellationToken ct)
        {
            string exe = ExePath;
            string dir = Path.GetDirectoryName(exe), newFile = exe + ".new", oldFile = exe + ".old";
            // Check before anything is downloaded: a copy with no write access
            // can't be updated the ordinary way.
            try
            {
                // A throwaway file proves the folder is writable before anything is downloaded.
                File.WriteAllText(Path.Combine(dir, ".mxscout-write-test"), "x");
                File.Delete(Path.Combine(dir, ".mxscout-write-test"));
            }
            catch
            {
                // Installed for everyone: the one copy can only be changed by
                // its own installer, elevated.
                if (InstalledForAllUsers(dir) && !string.IsNullOrEmpty(info.SetupUrl)
                    && (info.SetupUrl.StartsWith("https://") || Testing))
                    return UpdateWithSetup(info, exe, progress, ct);
                // "NOWRITE" is a code for the caller, not a message for the user.
                return "NOWRITE";
            }
            string err = "";
            // Try up to 3 times, waiting 20 seconds after each try: the file is
            // served through a CDN, and very occasionally one node hands out a
            // cut-down copy while the full file is still being established.
            for (int attempt = 1; attempt <= 3; attempt++)
            {
                err = TryDownload(info, newFile, exe, oldFile, attempt, progress, ct);
                // Only results starting "RETRY:" are tried again; anything else, success included,
                // returns at once.
                if (err == "" || err == "Cancelled." || err == "NOWRITE" || !err.StartsWith("RETRY:")) return err;
                // Waiting stops early on cancellation, and the next attempt then reports
                // "Cancelled.".
                for (int wait = 0; wait < 20 && !ct.IsCancellationRequested; wait++) Thread.Sleep(1000);
            }
            // After the third failed attempt the "RETRY:" prefix (6 characters) is dropped,
            // leaving the message.
            return err.Substring(6);
        }

        static string TryDownload(UpdateInfo info, string newFile, string exe, string oldFile, int attempt, Action<double> progress, CancellationToken ct)
        {
            try
            {
                // a cache-bust query: every CDN sits in front of GitHub, and each
                // keeps its own copy of the file
                string u = info.Url + (info.Url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks;
                var req = (HttpWebRequest)WebRequest.Create(u);
                req.UserAgent = "MxScout/" + Program.Version;
                req.Timeout = 30000;
                req.ReadWriteTimeout = 60000; // a stalled mid-stream transfer fails instead of hanging
                using (var resp = req.GetResponse())
                using (var s = resp.GetResponseStream())
                using (var fs = File.Create(newFile))
                {
                    // The feed's size is preferred for progress; without either size, no progress
                    // is reported.
                    long total = info.Size > 0 ? info.Size : resp.ContentLength, got = 0;
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (ct.IsCancellationRequested) throw new OperationCanceledException();
                        fs.Write(buf, 0, n);
                        got += n;
                        if (total > 0 && progress != null) progress(Math.Min(1.0, (double)got / total));
                    }
                }
                // a truncated download (a CDN can hand out a cut-down copy
                // while a full one is still being fetched) must never reach
                // the swap - retry the whole thing instead
                var fi = new FileInfo(newFile);
                // A size of zero in the feed skips the size check; the checksum still applies.
                if (info.Size > 0 && fi.Length != info.Size)
                {
                    TryDelete(newFile);
                    return "RETRY:The download is the wrong size (" + fi.Length.ToString("N0") + " bytes, expected " + info.Size.ToString("N0") + ") - the update server may still be busy; try again in a few minutes.";
                }
                // verify the checksum...
                string hash;
                using (var sha = SHA256.Create())
                using (var stream = File.OpenRead(newFile))
                    hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                // A missing checksum in the feed never matches, so the download is always
                // rejected.
                if (!string.Equals(hash, (info.Sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    TryDelete(newFile);
                    return "RETRY:The download's checksum doesn't match - it may be damaged; try again in a few minutes.";
                }
                // ...and sanity-check it's the version the feed announced
                string fileVer = System.Diagnostics.FileVersionInfo.GetVersionInfo(newFile).ProductVersion ?? "";
                // Accepts either matching versions after removing a "+build" suffix, or a file
                // version that begins with the announced one.
                if (Norm(fileVer).Split('+')[0] != Norm(info.Version) && !fileVer.StartsWith(info.Version))
                    throw new IOException("The downloaded file says it's version " + fileVer + ", not " + info.Version + ".");

                // swap: current -> .old, new -> current (works for running exes too)
                if (File.Exists(oldFile)) File.Delete(oldFile);
                // Windows allows renaming a running exe though not deleting it, so the current
                // copy is moved aside first.
                File.Move(exe, oldFile);
                try { File.Move(newFile, exe); }
                catch
                {
                    // Puts the original back so the program is never left without its exe.
                    File.Move(oldFile, exe); // rollback
                    throw;
                }
                return "";
            }
            catch (OperationCanceledException) { TryDelete(newFile); return "Cancelled."; }
            catch (Exception ex) { TryDelete(newFile); return ex.Message; }
        }

        public static string UpdatesFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Belvelor", "MxScout", "Updates");

        static string UpdateWithSetup(UpdateInfo info, string exe, Action<double> progress, CancellationToken ct)
        {
            // The version is part of the name, and older files matching the pattern are removed
            // first.
            string file = Path.Combine(UpdatesFolder, "MxScout-Setup-" + info.Version + ".exe");
            try
            {
                // the installer downloads can't go next to the running exe - it's
                // usually under Program Files, which a normal user can't write to
                Directory.CreateDirectory(UpdatesFolder);
                // Only ever the one copy: remove downloads left behind by earlier
                // updates, abandoned downloads included.
                foreach (string old in Directory.GetFiles(UpdatesFolder, "MxScout-Setup-*.exe"))
                    TryDelete(old);

                string dlErr = "";
                for (int attempt = 1; attempt <= 3; attempt++)
                {
                    dlErr = FetchChecked(info.SetupUrl, file, info.SetupSize, info.SetupSha256, progress, ct);
                    if (dlErr == "") break;
                    if (!dlErr.StartsWith("RETRY:")) return dlErr;
                    // On the last attempt the "RETRY:" prefix is dropped from the message
                    // returned.
                    if (attempt == 3) return dlErr.Substring(6);
                    for (int wait = 0; wait < 20 && !ct.IsCancellationRequested; wait++) Thread.Sleep(1000);
                }

                // one last sanity check that it's the version the feed announced
                string ver = System.Diagnostics.FileVersionInfo.GetVersionInfo(file).ProductVersion ?? "";
                if (!ver.StartsWith(info.Version))
                {
                    TryDelete(file);
                    return "The downloaded installer says it's version " + ver + ", not " + info.Version + ".";
                }

                int exit;
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo(file, "/S /ALLUSERS /UPDATE")
                    {
                        UseShellExecute = true, Verb = "runas" // elevate: Program Files
                    };
                    using (var p = System.Diagnostics.Process.Start(psi))
                    {
                        if (p == null) return "Windows didn't start the installer.";
                        // Polling blocks until the installer exits.
                        while (!p.WaitForExit(500)) { }
                        exit = p.ExitCode;
                    }
                }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
                {
                    return "MxScout is installed for all users of this PC, so updating it needs an administrator - and the Windows permission prompt was declined. Nothing changed.";
                }
                finally
                {
                    // The installer is deleted whatever happened: finished, failed or declined.
                    TryDelete(file);
                }
                if (exit != 0) return "The installer stopped with code " + exit + ". Nothing changed.";

                // The installer's exit code alone isn't trusted; the exe here must report the new
                // version.
                string now = System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).ProductVersion ?? "";
                if (!now.StartsWith(info.Version))
                    return "The installer finished, but the program here is still version " + now + ".";
                return "";
            }
            catch (OperationCanceledException) { TryDelete(file); return "Cancelled."; }
            catch (Exception ex) { TryDelete(file); return ex.Message; }
        }

        // Download the all-users installer and check it before anything runs it
        static string FetchChecked(string url, string file, long size, string sha256, Action<double> progress, CancellationToken ct)
        {
            // A fresh query makes a CDN fetch the current file instead of a cached one.
            url = url + (url.Contains("?") ? "&" : "?") + "t=" + DateTime.UtcNow.Ticks; // past the CDN
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "MxScout/" + Program.Version;
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            using (var resp = req.GetResponse())
            using (var s = resp.GetResponseStream())
            using (var fs = File.Create(file))
            {
                long total = size > 0 ? size : resp.ContentLength, got = 0;
                byte[] buf = new byte[65536];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    if (ct.IsCancellationRequested) throw new OperationCanceledException();
                    fs.Write(buf, 0, n);
                    got += n;
                    if (total > 0 && progress != null) progress(Math.Min(1.0, (double)got / total));
                }
            }
            var fi = new FileInfo(file);
            // Size and checksum are both checked before anything can run the installer.
            if (size > 0 && fi.Length != size)
            {
                TryDelete(file);
                return "RETRY:The download is the wrong size (" + fi.Length.ToString("N0") + " bytes, expected " + size.ToString("N0") + ") - the update server may still be busy; try again in a few minutes.";
            }
            if (!string.Equals(Sha256Of(file), (sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            {
                TryDelete(file);
                return "RETRY:The download's checksum doesn't match - it may be damaged; try again in a few minutes.";
            }
            return "";
        }

        public static void Restart()
        {
            // The new process is started only on Windows; Restarting is set either way.
            Program.Restarting = true;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ExePath, "--updated") { UseShellExecute = false });
        }

        // Remove the leftover .old (and .new) from a previous update. The old exe can stay
        // locked for a few seconds after the new copy starts, so retry rather than failing once.
        public static void CleanUp()
        {
            // Up to 10 tries, 300 ms apart, about 3 s in all, to wait out the lock on the old exe.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (File.Exists(ExePath + ".old")) File.Delete(ExePath + ".old");
                    TryDelete(ExePath + ".new");
                }
                // Right after an update the old exe still running is also "access denied", so only
                // then is it retried.
                catch (UnauthorizedAccessException) when (!Program.JustUpdated) { break; } // Program Files etc. - nothing we can do, and not worth spinning for
                catch { Thread.Sleep(300); continue; }
                // Leaves the loop on success.
                break;
            }
        }

        /// <summary>
        /// A failed delete is ignored; a later cleanup may retry it.
        /// </summary>
        static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        public static string Sha256Of(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
