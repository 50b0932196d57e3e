using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    /// <summary>
    /// The strip at the top of the window that offers a newer MxScout: what's new, install now, or later.
    /// Installing downloads and swaps the program file on a worker thread, with progress and a
    /// Cancel; after a good install Installed asks the window to restart into the new version.
    /// </summary>
    public class UpdateBar : Panel
    {
        /// <summary>
        /// Raised on the UI thread after a good install. The bar then keeps Install disabled, so it
        /// is raised at most once for each install.
        /// </summary>
        public event Action Installed;

        private readonly Label _text = new Label { AutoSize = true, Anchor = AnchorStyles.Left, Padding = Dpi.Pad(0, 6, 10, 0), UseMnemonic = false };
        private readonly Button _install = new Button { Text = "Install and Restart", AutoSize = true };
        private readonly Button _notes = new Button { Text = "What's New", AutoSize = true };
        private readonly Button _later = new Button { Text = "Later", AutoSize = true };
        private readonly ProgressBar _progress = new ProgressBar { Width = Dpi.S(160), Height = Dpi.S(18), Visible = false, Margin = Dpi.Pad(3, 7, 3, 3) };
        private UpdateInfo _info;
        /// <summary>
        /// It is also the running flag. It is set and cleared only on the UI thread: set in
        /// Install, cleared in the result callback.
        /// </summary>
        private CancellationTokenSource _cts;       // set while an install runs

        public UpdateBar(ToolTip tips)
        {
            Dock = DockStyle.Top;
            Height = Dpi.S(36);
            Visible = false;
            BackColor = Color.FromArgb(255, 244, 200);
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = Dpi.Pad(8, 2, 8, 2) };
            flow.Controls.AddRange(new Control[] { _text, _progress, _install, _notes, _later });
            Controls.Add(flow);
            tips.SetToolTip(_install, "Download the new version, check it, put it in place of this one and restart MxScout. Your settings, layouts and cameras stay as they are.");
            tips.SetToolTip(_notes, "What changed in the new version.");
            tips.SetToolTip(_later, "Hide this bar. MxScout offers the update again at the next check.");
            _install.Click += (s, e) =>
            {
                // While an install runs, the same button is Cancel. Cancelling only signals the
                // token; the worker's result then resets the bar.
                if (_cts != null) _cts.Cancel();
                else if (Users.Check(Perm.AppSettings, "install an update")) Install();
                else Say("Not allowed for " + Users.Who + ": needs the right \"" + Users.NameOf(Perm.AppSettings) + "\".", Icons.Bad);
            };
            _notes.Click += (s, e) => MessageBox.Show(FindForm(), _info.Notes.Length > 0 ? _info.Notes : "No notes came with this version - see " + Updater.PageUrl,
                "What's New in MxScout " + _info.Version, MessageBoxButtons.OK, MessageBoxIcon.Information);
            _later.Click += (s, e) => Visible = false;
        }

        /// <summary>Shows the offer; an install already running is left alone.</summary>
        public void Offer(UpdateInfo info)
        {
            // This keeps _info and the button texts of a running install from being replaced
            // halfway through.
            if (_cts != null) return;
            _info = info;
            Say("MxScout " + info.Version + " is available (you have " + Program.Version + ").", Icons.Ink);
            _install.Text = "Install and Restart";
            _install.Enabled = _notes.Enabled = _later.Enabled = true;
            Visible = true;
        }

        private void Install()
        {
            // The worker and its result messages use this copy of the offer.
            var info = _info;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            Say("Downloading MxScout " + info.Version + "...", Icons.Ink);
            _progress.Value = 0; _progress.Visible = true;
            _install.Text = "Cancel";
            _notes.Enabled = _later.Enabled = false;
            // As a background thread, an unfinished download does not keep the process alive after
            // the window closes.
            new Thread(() =>
            {
                // p is taken as a fraction: 0.42 shows as 42 on the bar's default 0..100 range.
                string res = Updater.DownloadAndInstall(info, p => UI(() => _progress.Value = (int)(p * 100)), ct);
                // The shared reset comes first, so every outcome leaves _cts null. "" means
                // success, and the texts "NOWRITE" and "Cancelled." are fixed markers. Any other
                // text is an error message and is shown as it is.
                UI(() =>
                {
                    _cts = null;
                    _progress.Visible = false;
                    _notes.Enabled = _later.Enabled = true;
                    _install.Text = "Try Again";
                    // Install stays disabled so that a second install cannot start before the
                    // restart.
                    if (res == "") { Say("MxScout " + info.Version + " is installed - restarting...", Icons.Ok); _install.Enabled = false; Installed?.Invoke(); }
                    else if (res == "NOWRITE")
                    {
                        Say("MxScout can't replace its own file in this folder (no permission).", Icons.Bad);
                        if (MessageBox.Show(FindForm(), "MxScout can't update itself here: this Windows account may not change the folder it runs from.\n\n" +
                                "Download the new version from the release page and install it by hand (or ask an administrator)?\n\n" + Updater.PageUrl,
                                "Update", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                            try { Browser.Open(Updater.PageUrl); } catch { }
                    }
                    else if (res == "Cancelled.") { Say("Update cancelled - MxScout " + info.Version + " is still available.", Icons.Ink); _install.Text = "Install and Restart"; }
                    else Say("The update didn't work: " + res, Icons.Bad);
                });
            }) { IsBackground = true, Name = "Update install" }.Start();
        }

        private void Say(string text, Color color) { _text.Text = text; _text.ForeColor = color; }

        private void UI(Action a)
        {
            // Calls made after the bar is disposed or before it has a handle are dropped.
            // BeginInvoke does not wait, so the worker never blocks on the window.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { }
        }
    }
}
