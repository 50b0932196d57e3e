using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using MxScout.Core;
using MxScout.UI;

namespace MxScout
{
    /// <summary>
    /// MxScout - nothing installed, no service: copy the folder, double-click
    /// the exe, see and find your MOBOTIX cameras, then watch and maintain them.
    /// </summary>
    public static class Program
    {
        public const string Version = "1.17.0";

        public static bool JustUpdated;
        public static bool Restarting;

        [STAThread]
        public static void Main(string[] args)
        {
            // Helper mode: the copy of this exe that does the remote reboot and reports back.
            if (args != null && args.Length > 0 && args[0] == "--temp-address")
            {
                // The helper's return value becomes the process exit code. The return after it is
                // never reached, so helper mode never gets to the window set-up below.
                Environment.Exit(Readdress.HelperMain(args));
                return;
            }

            // Set only when "--updated" appears somewhere in the arguments. It is read before
            // Updater.CleanUp runs.
            JustUpdated = Array.IndexOf(args, "--updated") >= 0;
            Updater.CleanUp();

            // The default pool is sized by machine CPU cores, so big grids and match searches queue each camera within seconds of each other.
            ThreadPool.SetMinThreads(64, 64);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to ThreadException, so the window keeps
            // running. Exceptions on other threads reach AppDomain.UnhandledException instead, and
            // the process still ends after Report returns.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Report(e.Exception);
            // ExceptionObject need not be an Exception. The cast then gives null, which Report
            // ignores.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Report(e.ExceptionObject as Exception);

            ConfigStore.Load();

            // --reset-users: a break-glass for an admin who knows the physical machine. Confirmed, then switches the lock-screen off (the accounts are kept).
            if (Array.IndexOf(args, "--reset-users") >= 0
                && MessageBox.Show("Switch MxScout's \"Require log in\" OFF?\n\nThe user accounts are kept; everyone can do everything until it is switched on again (File > Users and Rights). This is noted in the access log.",
                    "MxScout - reset users", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                Users.ResetFromCommandLine();

            // A signed-in person stays that person across restarts (timeout 0) or for a chosen idle span; otherwise start at people-only.
            if (Users.Enabled && !Users.AutoLogIn())
                using (var login = new LoginForm(LoginForm.Kind.Startup))
                    if (login.ShowDialog() != DialogResult.OK) return;

            // Build the recordings list in the background so the Mosaic tab is already filled in by the time we look at it.
            new Thread(RecordingLibrary.Rescan) { IsBackground = true, Name = "Recordings scan" }.Start();

            Application.Run(new MainForm());
            // Runs only when the main window closes normally. Environment.Exit or a crash that
            // ends the process skips this save.
            ConfigStore.SaveNow();
        }

        /// <summary>
        /// The log write and the message box each have their own try. A failed write still shows
        /// the message, and neither step can raise a second unhandled exception. A log entry looks
        /// like "2024-01-31 14:05:09  1.17.0", then the exception text, then a blank line.
        /// </summary>
        private static void Report(Exception ex)
        {
            if (ex == null) return;
            try
            {
                Directory.CreateDirectory(ConfigStore.Folder);
                File.AppendAllText(Path.Combine(ConfigStore.Folder, "errors.log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss}  {1}\r\n{2}\r\n\r\n", DateTime.Now, Version, ex));
            }
            catch { }
            try
            {
                MessageBox.Show("Something unexpected went wrong in MxScout, but it will keep running.\n\n" + ex.Message +
                    "\n\nDetails were saved in " + Path.Combine(ConfigStore.Folder, "errors.log"),
                    "MxScout", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
        }
    }
}

namespace MxScout.Core
{
    /// <summary>One thing the scan found - a camera, or a recorder that serves "recordings"
    /// (a File API that does not say what it is, a recordings folder, files in the usual place).</summary>
    public class FoundDevice
    {
        public string Ip = "";
        public int Port = 80;
        public bool IsMobotix;
        public string Mac = "";
        public string Hostname = "";
        public string Model = "";
        public string Firmware = "";
        public string Name = "";
        public string FactoryIp = "";
        public string RecordingShare = "";
        public string Note = "";
        public DeviceState State;
        public byte[] Snapshot;
        public string User = "", Password = "";
        public string KnownCameraId = "";                            // already in the Cameras list
        public string SourceKind = "";                                // "" = a camera; "file-api", "web-server" or "clips"
        public string SourcePath = "";                                // where the recordings are, for the row tooltip
        public List<string> ClipFiles = new List<string>();           // the device's own list of picture files, when it has one
        public DateTime RecFirst, RecLast;                            // the span of the recordings on a device that answered (with the clock skew of that answer)
        public string StateText
        {
            get
            {
                switch (State)
                {
                    case DeviceState.Checking: return "Checking...";
                    case DeviceState.Ready: return "OK";
                    case DeviceState.NeedsPassword: return "Password needed";
                    case DeviceState.DifferentSubnet: return "Different subnet";
                    case DeviceState.NotMobotix: return "Not a MOBOTIX";
                    case DeviceState.Recording: return SourceKind == "clips" ? (ClipFiles.Count == 1 ? "Clip" : "Clips") : "Recordings";
                    default: return "Error";
                }
            }
        }
        public bool IsRecording { get { return State == DeviceState.Recording; } }
    }
}
