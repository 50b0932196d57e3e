/*
 * Holds three UI pieces: a helper that opens a URL in the browser, a dialog that edits one
 * camera's connection, recordings folder and playback source, and an About box. The camera dialog
 * has two modes. For recording-only sources it edits just the name. Otherwise it fills its
 * controls from the Camera and keeps the folder box switching between the automatic match from
 * RecordingLibrary and a user-typed path, using _recManual and _settingAuto. Save writes the
 * values back when OK is clicked. The login test runs on a background thread and posts its result
 * back with BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI {
    /// <summary>Opens a web page in the browser. Mono's Process.Start(url) finds no browser on
    /// Linux, so there the desktop's xdg-open is started by name.</summary>
    public static class Browser {
        public static void Open(string url) {
            // The URL is wrapped in quotes so it reaches xdg-open as one argument even if it
            // contains spaces.
            if (Environment.OSVersion.Platform == PlatformID.Unix) Process.Start("xdg-open", "\"" + url + "\"");
            else Process.Start(url);
        }
    }

    /// <summary>
    /// Edits the given Camera in place, but nothing is written to it until the OK click runs Save
    /// (or the name-only handler for recording sources).
    /// </summary>
    public class CameraPropertiesForm : DialogBase {
        private TextBox _name = new TextBox { Width = Dpi.S(340) };
        private TextBox _host = new TextBox { Width = Dpi.S(200) };
        private NumericUpDown _port = new NumericUpDown { Minimum = 1, Maximum = 65535, Width = Dpi.S(80) };
        private TextBox _user = new TextBox { Width = Dpi.S(200) };
        private TextBox _pass = new TextBox { Width = Dpi.S(200), UseSystemPasswordChar = true };
        private TextBox _rec = new TextBox { Width = Dpi.S(340) };      // auto / manual recording folder
        private Label _recInfo = new Label { AutoSize = true, MaximumSize = Dpi.Sz(460, 0), ForeColor = Color.DimGray };
        private Label _test = new Label { AutoSize = true, MaximumSize = Dpi.Sz(460, 0) };
        private ComboBox _via = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(380) };
        private readonly Camera _cam;
        /// <summary>
        /// When true, _rec holds a path the user chose and Save stores it. When false, _rec only
        /// displays the automatic match.
        /// </summary>
        private bool _recManual;                                        // user typed/browsed a specific folder
        /// <summary>
        /// Set around code that writes _rec.Text, so the TextChanged handler does not mistake those
        /// writes for typing.
        /// </summary>
        private bool _settingAuto;
        /// <summary>
        /// Last automatic match. Typed text equal to it (ignoring case) does not count as manual.
        /// </summary>
        private string _autoPath = "";

        public CameraPropertiesForm(ToolTip tips, Camera cam) : base("Camera Properties - " + cam.Display) {
            _cam = cam;
            if (cam.IsRecordingOnly) {      // recordings loaded from files: only the name is editable
                _name.Text = cam.Name;
                Row("Name:", _name, tips, "Name shown on the tile and in the lists.");
                var match = RecordingLibrary.Match(cam);
                string range = "";
                // Any failure while reading the range is swallowed. The range then stays empty and
                // the label shows the "can't be read" sentence instead of the dates.
                try { if (match != null && match.Range(out var lo, out var hi)) range = RecordingSources.RangeText(lo, hi); } catch { }
                var info = new Label { AutoSize = true, ForeColor = Color.DimGray, MaximumSize = Dpi.Sz(520, 0), Text =
                    (cam.Kind == "clips"
                        ? (cam.ClipFiles.Count == 1 ? "MXG clip:\n" + cam.ClipFiles[0] : cam.ClipFiles.Count + " MXG clips from:\n" + cam.SourcePath)
                        : "MOBOTIX recording folder:\n" + cam.RecordingFolder)
                    + (range.Length > 0 ? "\n\nRecorded " + range : "\n\nThe files can't be read right now - was the drive or share disconnected?")
                    + "\n\nThese are recordings, not a live camera: they play in Playback mode. To point MxScout at different files, remove this source and use Scan for Cameras > Add Recordings." };
                Wide(info);
                OkButton.Text = "Save";
                // A blank name is ignored and the old one is kept, but the change notification
                // still fires.
                OkButton.Click += delegate { if (_name.Text.Trim().Length > 0) cam.Name = _name.Text.Trim(); ConfigStore.NotifyChanged("cameras"); };
                // Returning here skips every live-camera control and the Save handler, so only the
                // name is ever written for these sources.
                return;
            }
            _name.Text = cam.Name;
            _host.Text = cam.Host;
            // The port is clamped because NumericUpDown throws when Value falls outside
            // Minimum..Maximum. For example, a stored port of 0 shows as 1 and would be saved as
            // 1.
            _port.Value = Math.Max(1, Math.Min(65535, cam.Port));
            _user.Text = cam.User;
            // The stored password is decrypted for the box, and Save encrypts it again.
            _pass.Text = Secrets.Unprotect(cam.PasswordProtected);
            // Only a manual folder is loaded here. Automatic folders are never stored, and
            // UpdateRecInfo fills one in at the end of the constructor.
            _rec.Text = cam.RecordingFolderManual ? cam.RecordingFolder : "";
            _recManual = cam.RecordingFolderManual;

            Row("Name:", _name, tips, "Name shown on the tile and in the lists. MxScout fills it from the camera's own name when it's added.");
            Row("IP address / name:", _host, tips, "How MxScout reaches the camera. If the camera gets a new IP address, Scan for Cameras recognizes it by its MAC address and offers the update.");
            Row("Port:", _port, tips, "The camera's web port - 80 unless someone changed it.");
            Row("User name:", _user, tips, "Camera login user (factory: admin).");
            Row("Password:", _pass, tips, "Camera login password (factory: meinsm). Stored encrypted for your Windows account only.");
            // The factory-IP line is left out when FactoryIpFromMac returns an empty string, for
            // example when the MAC is unknown.
            var idInfo = new Label {
                AutoSize = true, ForeColor = Color.DimGray,
                Text = "MAC " + (cam.Mac.Length > 0 ? cam.Mac : "unknown") + "    Model " + cam.Model + "    " + cam.Firmware
                    + (Net.FactoryIpFromMac(cam.Mac).Length > 0 ? "\nFactory IP " + Net.FactoryIpFromMac(cam.Mac) + "  (its recordings folder is called " + Net.FactoryIpFromMac(cam.Mac).Replace('.', '_') + ")" : "")
                    + (cam.CameraReportedShare.Length > 0 ? "\nThe camera says it records to " + cam.CameraReportedShare : "")
            };
            Wide(idInfo);

            var folderRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            folderRow.Controls.Add(_rec);
            var browse = new Button { Text = "Browse...", AutoSize = true };
            browse.Click += delegate {
                using (var dlg = new FolderBrowserDialog { Description = "Pick this camera's recordings folder (the one named like 10_12_154_52 that holds numbered folders)." }) {
                    // Assigning Text raises TextChanged, which sets _recManual from the chosen
                    // path before UpdateRecInfo runs again here.
                    if (dlg.ShowDialog(this) == DialogResult.OK) { _rec.Text = dlg.SelectedPath; UpdateRecInfo(); }
                }
            };
            folderRow.Controls.Add(browse);
            var auto = new Button { Text = "Automatic", AutoSize = true };
            // Clearing the box inside the _settingAuto guard keeps the handler from running.
            // UpdateRecInfo then sees _recManual false and fills in the automatic match.
            auto.Click += delegate { _recManual = false; _settingAuto = true; _rec.Text = ""; _settingAuto = false; UpdateRecInfo(); };
            folderRow.Controls.Add(auto);
            tips.SetToolTip(auto, "Go back to finding this camera's folder automatically in your recording locations (File > Settings > Recordings).");
            Row("Recordings folder:", folderRow, tips,
                "Where this camera's recordings are on the file server.\n" +
                "\n" +
                "Filled in AUTOMATICALLY (shown in gray): MxScout looks in every recording location you set in " +
                "Settings > Recordings for this camera's folder - named after its factory IP (from its MAC address, e.g. 10_12_154_52), " +
                "or whose hidden .erdinfo file has this camera's IP or name. Sub-folders of the location are searched too. " +
                "It follows along by itself if the folder moves.\n" +
                "\n" +
                "Type or Browse a folder only if the automatic one is wrong; click Automatic to go back.");
            _rec.TextChanged += delegate {
                if (_settingAuto) return;       // the auto fill shows through the gray text; only typing makes it manual
                // Clearing the box, or typing exactly the automatic path, leaves the folder
                // automatic. Any other non-blank text makes it manual.
                _recManual = _rec.Text.Trim().Length > 0 && !string.Equals(_rec.Text.Trim(), _autoPath, StringComparison.OrdinalIgnoreCase);
                UpdateRecInfo();
            };

            _via.Items.AddRange(new object[] { "Automatic (recording folder, else through the camera)", "Recording folder only", "Through the camera only" });
            // Any stored value other than "files" or "camera", including an empty string, selects
            // Automatic (index 0).
            _via.SelectedIndex = cam.PlaybackVia == "files" ? 1 : (cam.PlaybackVia == "camera" ? 2 : 0);
            // The info text depends on the playback choice, so it is rebuilt whenever the
            // selection changes.
            _via.SelectedIndexChanged += delegate { UpdateRecInfo(); };
            Row("Playback from:", _via, tips,
                "Where MxScout gets this camera's recordings for Playback and export.\n" +
                "\n" +
                "Automatic (recommended): from its recording folder when this PC can open it - fastest. " +
                "When it can't (you're on another network, connected only to the camera, or no recording location is set up), " +
                "the camera itself fetches its recordings from its file server or SD card and sends them over - the same way " +
                "MOBOTIX's own software plays back through the camera.\n" +
                "\n" +
                "Through the camera only: always ask the camera (slower, and adds work for the camera, but needs nothing but the camera's login).\n" +
                "\n" +
                "Recording folder only: never ask the camera.");

            // Rescanned is a static event. Removing the handler on FormClosed keeps the library
            // from holding onto the closed form and calling into it.
            RecordingLibrary.Rescanned += OnLibraryRescanned;               // nudge "Automatic" when the library reloads
            FormClosed += delegate { RecordingLibrary.Rescanned -= OnLibraryRescanned; };
            Wide(_recInfo);
            UpdateRecInfo();

            var testBtn = new Button { Text = "Test Login", AutoSize = true, Image = Icons.Get("password", Dpi.S(16)), TextImageRelation = TextImageRelation.ImageBeforeText };
            var webBtn = new Button { Text = "Open Web Page", AutoSize = true, Image = Icons.Get("web", Dpi.S(16)), TextImageRelation = TextImageRelation.ImageBeforeText };
            tips.SetToolTip(testBtn, "Try the address, user and password above right now and say whether they work.");
            tips.SetToolTip(webBtn, "Open the camera's own web interface in your browser (for settings MxScout doesn't cover).");
            testBtn.Click += delegate { TestLogin(); };
            webBtn.Click += delegate { try { Browser.Open(CameraApi.BaseUrl(_host.Text.Trim(), (int)_port.Value)); } catch { } };
            var row = new FlowLayoutPanel { AutoSize = true };
            row.Controls.Add(testBtn); row.Controls.Add(webBtn); row.Controls.Add(_test);
            Wide(row);

            OkButton.Text = "Save"; OkButton.Click += delegate { Save(); };
        }

        /// <summary>
        /// The update is queued to the UI thread with BeginInvoke. Exceptions, such as one thrown
        /// when the form's handle is already gone, are swallowed. Manual folders are left alone on
        /// a rescan.
        /// </summary>
        private void OnLibraryRescanned() { try { BeginInvoke((Action)(() => { if (!_recManual) UpdateRecInfo(); })); } catch { } }

        /// <summary>
        /// Sets the folder box colour and the explanatory label. A manual path is checked on disk;
        /// otherwise the automatic match is looked up again and shown in gray.
        /// </summary>
        private void UpdateRecInfo() {
            string manual = _recManual ? _rec.Text.Trim() : "";
            _rec.ForeColor = _recManual ? SystemColors.WindowText : Color.Gray;     // gray = automatic, black = you typed it
            if (manual.Length > 0) {
                bool ok = false; try { ok = Directory.Exists(manual); } catch { }
                // With playback forced through the camera, the folder does not matter. With
                // Automatic, an unreachable folder means the camera is used instead.
                _recInfo.Text = _via.SelectedIndex == 2 ? "Playback comes through the camera." : (ok ? "Using this folder." : "That folder can't be opened from this PC" + (_via.SelectedIndex == 0 ? " - playback will come through the camera." : "."));
                _recInfo.ForeColor = ok ? Color.DimGray : Icons.Bad;
            } else {
                // The temporary Camera carries the current, unsaved host and name, so edits in
                // those boxes change the match. MAC and reported share come from the stored
                // camera.
                var match = RecordingLibrary.MatchFolder(new Camera { Mac = _cam.Mac, Host = _host.Text.Trim(), Name = _name.Text.Trim(), CameraReportedShare = _cam.CameraReportedShare });
                _autoPath = match?.Folder ?? "";
                // The box is written only when its text differs, and under _settingAuto so the
                // write does not turn the folder manual.
                if (_rec.Text != _autoPath) { _settingAuto = true; _rec.Text = _autoPath; _settingAuto = false; }
                _recInfo.ForeColor = Color.DimGray;
                // True when playback will use the camera: either forced (index 2), or Automatic
                // (index 0) with no folder found.
                bool camera = _via.SelectedIndex == 2 || (match == null && _via.SelectedIndex == 0);
                _recInfo.Text = _via.SelectedIndex == 2
                    ? "Playback comes through the camera."
                    : (match != null ? "Found automatically in your recording locations (gray = automatic)." : (ConfigStore.Config.Settings.RecordingLocations.Count == 0 ? "No recording locations set up (File > Settings > Recordings)" : "No recordings folder for this camera in the recording locations") + (camera ? " - playback will come through the camera." : "."));
            }
        }

        /// <summary>
        /// Control values are read here on the UI thread before the worker starts, because the
        /// worker must not touch the controls.
        /// </summary>
        private void TestLogin() {
            _test.Text = "Testing..."; _test.ForeColor = Color.DimGray;
            string host = _host.Text.Trim(), user = _user.Text.Trim(), pass = _pass.Text;
            int port = (int)_port.Value;
            var t = new Thread(() => {
                int status; string body;
                byte[] jpg = CameraApi.TrySnapshot(host, port, user, pass, out status, out body);
                // Status 0 means no HTTP answer arrived and body holds the reason. For example,
                // status 401 with no image gives the wrong-credentials message, and 500 gives
                // "Camera answered 500".
                string msg = jpg != null ? "✔ Login works." : (status == 401 || status == 403) ? "✖ Wrong user name or password." : (status == 0 ? "✖ No answer: " + body : "✖ Camera answered " + status);
                // The try/catch covers the case where the form closed while the request was
                // running.
                try { BeginInvoke((Action)(() => { _test.Text = msg; _test.ForeColor = jpg != null ? Icons.Ok : Icons.Bad; })); } catch { }
            }) { IsBackground = true };
            t.Start();
        }

        private void Save() {
            _cam.Name = _name.Text.Trim();
            _cam.Host = _host.Text.Trim();
            _cam.Port = (int)_port.Value;
            _cam.User = _user.Text.Trim();
            // The password is encrypted again on every save, even if it was not changed.
            _cam.PasswordProtected = Secrets.Protect(_pass.Text);
            // An empty string stands for Automatic. This is the same mapping that the constructor
            // reads back into the selected index.
            _cam.PlaybackVia = _via.SelectedIndex == 1 ? "files" : (_via.SelectedIndex == 2 ? "camera" : "");
            // If the manual flag is set but the box is blank, the folder falls back to automatic.
            _cam.RecordingFolderManual = _recManual && _rec.Text.Trim().Length > 0;
            _cam.RecordingFolder = _cam.RecordingFolderManual ? _rec.Text.Trim() : "";     // automatic folders are never stored
            ConfigStore.NotifyChanged("cameras");
        }
    }

    public class AboutForm : DialogBase {
        public AboutForm() : base("About MxScout") {
            // The About box has only the OK button.
            CancelBtn.Visible = false;
            var title = new Label { Text = "MxScout " + Program.Version, Font = new Font("Segoe UI", Dpi.Pt(16), FontStyle.Bold), AutoSize = true, ForeColor = Icons.Accent };
            Wide(title);
            // The text ends with the path of the settings file, so the user can find it on disk.
            Wide(new Label {
                AutoSize = true, MaximumSize = Dpi.Sz(520, 0),
                Text =
                    "Video management for MOBOTIX cameras: live view, layouts, synced playback and export of recordings straight from the cameras' file-server storage.\n\n" +
                    "© 2026 Belvelor LLC, Exampletown, Example State. All rights reserved.\n" +
                    "Written by Claude (Anthropic) for Sam Sample / Belvelor LLC.\n\n" +
                    "MxScout is not made by or affiliated with MOBOTIX AG. MOBOTIX, MxPEG and MxControlCenter are trademarks of MOBOTIX AG.\n\n" +
                    "Video engine for MP4 export: FFmpeg (ffmpeg.org), licensed under the GPL, included and run as a separate program.\n\n" +
                    "Settings file: " + ConfigStore.FilePath
            });
        }
    }
}
