using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    /// <summary>
    /// The two jobs that take a camera through a restart - store (or write back a saved
    /// configuration), restart, and wait for it to come back. Each runs on its own thread and
    /// shows every step in a StageProgress; questions are asked over that window.
    /// </summary>
    public static class CameraJobs
    {
        /// <summary>How long a camera may take to come back after a restart.</summary>
        private const int WaitSeconds = 150;

        /// <summary>save: make the running settings permanent first; restart: then restart and
        /// wait. done (on the worker thread) says whether every asked-for step worked.</summary>
        public static void StoreAndRestart(Form owner, Camera cam, bool save, bool restart, Action<bool> done = null)
        {
            string what = save && restart ? "save the settings and restart" : save ? "save the settings permanently" : "restart the camera";
            var sp = StageProgress.Open(owner, (save && restart ? "Save and restart " : save ? "Save the settings of " : "Restart ") + cam.Display,
                "Check nobody else is changing the camera",
                "Back up the current settings (configuration repository)",
                save ? "Store the settings permanently" : "Store permanently - not asked for, skipped",
                restart ? "Restart the camera" : "Restart - not asked for, skipped",
                restart ? "Wait for the camera to answer again" : "Wait - no restart, skipped");
            Run(sp, cam, what, done, () =>
            {
                if (save)
                {
                    sp.Start(2, "");
                    System.Collections.Generic.List<string> reboot;
                    string err = CameraConfig.StorePermanently(cam, out reboot);
                    ChangeGuard.NoteOwnChange(ChangeGuard.KeyOf(cam));
                    if (err.Length > 0) { sp.Fail(2, err); return "Storing the settings failed" + (restart ? " - the camera was not restarted." : "."); }
                    sp.Done(2, reboot.Count > 0 ? "Stored. A restart is needed for: " + string.Join(", ", reboot) : "Stored.");
                }
                else sp.Skip(2, restart ? "Settings not saved permanently are lost." : "");
                if (!restart) { sp.Skip(3, ""); sp.Skip(4, ""); return ""; }
                return RestartAndWait(sp, cam, 3);
            }, save && !restart ? "The settings are stored permanently." : "The camera is back.");
        }

        /// <summary>Writes a saved configuration (from sourceLabel) back into the camera, stores it,
        /// and restarts the camera so all of it applies. done is always called, on the worker thread.</summary>
        public static void Restore(Form owner, Camera cam, string cfgText, string sourceLabel, Action<bool> done)
        {
            var sp = StageProgress.Open(owner, "Restore the settings of " + cam.Display,
                "Check nobody else is changing the camera",
                "Back up the current settings (configuration repository)",
                "Write " + sourceLabel + " into the camera and store it",
                "Restart the camera so every setting applies",
                "Wait for the camera to answer again",
                "Keep a version of the restored settings (configuration repository)");
            Run(sp, cam, "restore its settings", done, () =>
            {
                sp.Start(2, "");
                bool rebootNeeded;
                string err = CameraConfig.RestoreConfig(cam, cfgText, out rebootNeeded);
                ChangeGuard.NoteOwnChange(ChangeGuard.KeyOf(cam));
                if (err.Length > 0) { sp.Fail(2, err.Split('\n')[0]); return "The camera didn't take the configuration: " + err.Split('\n')[0]; }
                sp.Done(2, "Written and stored.");
                if (!rebootNeeded) { sp.Skip(3, ""); sp.Skip(4, ""); }
                else { string res = RestartAndWait(sp, cam, 3); if (res.Length > 0) return res; }
                // Like the apply in Camera Settings: a version after the change, so the restored
                // settings don't count as changed outside MxScout.
                sp.Start(5, "");
                ConfigVersion snap = ConfigRepo.Snapshot(cam, "after restoring " + sourceLabel, out err);
                if (snap != null) sp.Done(5, snap.NewVersion
                    ? string.Format("New version {0} - {1} setting(s) differ from before.", snap.Hash, snap.Changes) : "Saved.");
                else sp.Fail(5, err);
                return "";
            }, "Restored from " + sourceLabel + ".");
        }

        /// <summary>The part both jobs share: the guard (stage 0) and the backup (stage 1) around
        /// the job's own steps, which return "" or why they stopped.</summary>
        private static void Run(StageProgress sp, Camera cam, string what, Action<bool> done, Func<string> steps, string okText)
        {
            new Thread(() =>
            {
                bool ok = false;
                try
                {
                    sp.Start(0, "");
                    // Held until the camera is back, so nothing else here changes it while it restarts.
                    using (IDisposable hold = GuardUi.Begin(sp.Asker, cam, what))
                    {
                        if (hold == null) { sp.Fail(0, "Stopped - nothing was changed."); sp.Finish(false, "Nothing was changed."); return; }
                        sp.Done(0, "Nobody else seems to be changing it.");
                        sp.Start(1, "");
                        string berr;
                        string backup = CameraConfig.AutoBackup(cam, "before: " + what, out berr);
                        if (backup == null)
                        {
                            sp.Fail(1, berr);
                            if (!Ask(sp, "MxScout couldn't save a backup of " + cam.Display + "'s configuration first:\n" + berr + "\n\nGo on anyway?"))
                            { sp.Finish(false, "Nothing was changed (no backup)."); return; }
                        }
                        else sp.Done(1, "Saved: " + Path.GetFileName(backup));
                        string res = steps();
                        ok = res.Length == 0;
                        sp.Finish(ok, ok ? okText : res);
                    }
                }
                catch (Exception ex) { sp.Finish(false, ex.Message); }
                finally { done?.Invoke(ok); }
            }) { IsBackground = true, Name = "Camera job" }.Start();
        }

        private static string RestartAndWait(StageProgress sp, Camera cam, int stage)
        {
            sp.Start(stage, "");
            if (!CameraConfig.Reboot(cam)) { sp.Fail(stage, "The camera refused the restart."); return "The camera refused the restart."; }
            sp.Done(stage, "Restarting - offline for about a minute.");
            sp.Start(stage + 1, "usually under a minute");
            string pw = Secrets.Unprotect(cam.PasswordProtected);
            // First let it go down, so the old instance still answering isn't taken for the new one.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < 15 && Answers(cam, pw)) Thread.Sleep(500);
            sw.Restart();
            while (sw.Elapsed.TotalSeconds < WaitSeconds)
            {
                if (Answers(cam, pw)) { sp.Done(stage + 1, string.Format("Back after {0:0} s.", sw.Elapsed.TotalSeconds)); return ""; }
                Thread.Sleep(1000);
            }
            sp.Fail(stage + 1, "No answer after " + WaitSeconds + " s.");
            return "The camera hasn't answered yet - give it another minute; if it never comes back, check its power and network.";
        }

        /// <summary>Any HTTP answer counts: the camera's web server is up again.</summary>
        private static bool Answers(Camera cam, string pw) => CameraApi.Get(cam.Host, cam.Port, "/", cam.User, pw, 2000, 16 * 1024).Status != 0;

        private static bool Ask(StageProgress sp, string text)
        {
            Form over = sp.Asker;
            bool yes = false;
            try
            {
                Action a = () => yes = MessageBox.Show(over, text, sp.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                if (over.InvokeRequired) over.Invoke(a); else a();
            }
            catch { }
            return yes;
        }
    }
}
