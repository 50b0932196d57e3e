/*
 * Builds a dialog that exports a time range of recordings for the ticked cameras, one file per
 * camera, as MP4 or as a cut .MXG. The constructor lays the controls out in a two-column table.
 * Run reads the choices on the UI thread, then a background thread exports the cameras one after
 * another through Exporter. The shared _cts field marks whether an export is running: while it is
 * set, Export and Close act as Cancel. Progress and the final summary go back to the UI thread
 * only through UI.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    /// <summary>Export recordings to MP4 or to the original .MXG.</summary>
    public class ExportForm : Form
    {
        /// <summary>
        /// Items are added in the same order as the camera list, so item i here always belongs to
        /// _list[i]; Run depends on that.
        /// </summary>
        private readonly CheckedListBox _cams = new CheckedListBox
        {
            CheckOnClick = true, IntegralHeight = false, Height = Dpi.S(150), Width = Dpi.S(460)
        };
        private readonly DateTimePicker _from = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom, CustomFormat = "ddd MMM d, yyyy  h:mm:ss tt", Width = Dpi.S(240)
        };
        private readonly DateTimePicker _to = new DateTimePicker
        {
            Format = DateTimePickerFormat.Custom, CustomFormat = "ddd MMM d, yyyy  h:mm:ss tt", Width = Dpi.S(240)
        };
        private readonly RadioButton _mp4 = new RadioButton
        { Text = "MP4 video (YouTube, email, phones)", AutoSize = true, Checked = true };
        private readonly RadioButton _mxg = new RadioButton
        { Text = "Original MOBOTIX .MXG (evidence copy)", AutoSize = true };
        private readonly CheckBox _sound = new CheckBox { Text = "Include sound", AutoSize = true };
        private readonly TextBox _folder = new TextBox { Width = Dpi.S(360) };
        private readonly ProgressBar _bar = new ProgressBar { Width = Dpi.S(460), Height = Dpi.S(16) };
        /// <summary>
        /// A maximum height of 0 means no height limit, so long problem lists wrap at 480 and grow
        /// downward.
        /// </summary>
        private readonly Label _status = new Label { AutoSize = true, MaximumSize = Dpi.Sz(480, 0) };
        private readonly Button _go = new Button
        { Text = "Export", AutoSize = true, MinimumSize = Dpi.Sz(100, 0), Font = new Font("Segoe UI", Dpi.Pt(9.0f), FontStyle.Bold) };
        private readonly Button _openFolder = new Button { Text = "Open Folder", AutoSize = true, Enabled = false };
        /// <summary>
        /// The caller's camera list, kept so that checked item indexes can be turned back into
        /// Camera objects.
        /// </summary>
        private readonly List<Camera> _list;
        /// <summary>
        /// Non-null only while an export thread runs; the worker's final UI callback sets it back
        /// to null.
        /// </summary>
        private CancellationTokenSource _cts;

        public ExportForm(ToolTip tips, List<Camera> cams, Camera preselect, DateTime center)
        {
            Text = "MxScout - Export Recordings"; Icon = Icons.AppIcon();
            Font = new Font("Segoe UI", Dpi.Pt(9.0f));
            // Scaling is not left to WinForms; sizes and fonts are passed through the Dpi helpers
            // instead.
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false; AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _list = cams;

            var p = new TableLayoutPanel
            {
                Dock = DockStyle.Fill, ColumnCount = 2, Padding = Dpi.Pad(12), AutoSize = true
            };

            // cameras
            foreach (Camera c in cams)
            {
                // Cameras with no archive match are still listed, so that list indexes stay
                // aligned, but they are marked and later reported as errors.
                ArchiveCamera a = RecordingLibrary.Match(c);
                // With no preselected camera, every camera that has recordings starts ticked;
                // otherwise only the preselected one does.
                _cams.Items.Add(c.Display + (a == null ? "   (no recordings found)" : ""), preselect == null ? a != null : c == preselect);
            }
            Row(p, "Cameras:", _cams, "Tick each camera to export. Each camera becomes its own file.\nCameras with \"(no recordings found)\" aren't linked to a recordings folder (Tools > Settings > Recordings).", tips);

            // range
            _from.Value = center.AddSeconds(-60); _to.Value = center.AddSeconds(60);
            Row(p, "From:", _from, "Start of the piece to export. Defaults to one minute before the moment the player is on.", tips);
            Row(p, "To:", _to, "End of the piece to export. Defaults to one minute after. Up to several hours is fine; MP4s take longer to make.", tips);

            // Each preset sets the range around the player's moment, not around the current
            // From/To values.
            var quick = new FlowLayoutPanel { AutoSize = true };
            foreach (int m in new[] { 1, 5, 15, 60 })
            {
                Button b = new Button { Text = "±" + m + " min", AutoSize = true };
                // m is a fresh foreach variable on each pass, so each button keeps its own minute
                // count.
                b.Click += (s, e) => { _from.Value = center.AddMinutes(-m); _to.Value = center.AddMinutes(m); };
                tips.SetToolTip(b, "Set From/To to " + m + " minute(s) either side of the moment the player is showing.");
                quick.Controls.Add(b);
            }
            Row(p, "Quick range:", quick, "Handy presets around the moment the player is showing.", tips);

            // format
            var fmt = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            fmt.Controls.Add(_mp4); fmt.Controls.Add(_sound); fmt.Controls.Add(_mxg);
            Row(p, "Format:", fmt, "MP4: H.264 video that plays anywhere (YouTube, phones, email, Windows). Takes a little while to make.\n\n.MXG: the camera's original recording, byte for byte (cut at the nearest complete picture). Instant. Best as evidence; plays in MXG Scout, VLC and MOBOTIX software.", tips);
            _sound.Checked = ConfigStore.Config.Settings.ExportSound;
            // Sound applies only to MP4, so the box is greyed out whenever .MXG is chosen.
            _mp4.CheckedChanged += (s, e) => _sound.Enabled = _mp4.Checked;

            // folder
            _folder.Text = Exporter.DefaultFolder();
            var folderRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            folderRow.Controls.Add(_folder);
            Button browse = new Button { Text = "Browse...", AutoSize = true };
            browse.Click += (s, e) =>
            {
                using (var d = new FolderBrowserDialog { SelectedPath = _folder.Text })
                    if (d.ShowDialog(this) == DialogResult.OK) _folder.Text = d.SelectedPath;
            };
            folderRow.Controls.Add(browse);
            Row(p, "Save to:", folderRow, "Folder the files are saved in (created if needed).", tips);

            // progress + buttons
            p.Controls.Add(new Label());
            p.Controls.Add(_bar);
            p.Controls.Add(new Label());
            p.Controls.Add(_status);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = Dpi.Pad(10, 4, 10, 10) };
            Button close = new Button { Text = "Close", AutoSize = true, MinimumSize = Dpi.Sz(90, 0) };
            // While an export runs, Close cancels it and leaves the form open; a second click,
            // after the worker finishes, closes it.
            close.Click += (s, e) => { if (_cts != null) _cts.Cancel(); else Close(); };
            buttons.Controls.Add(close);
            buttons.Controls.Add(_go);
            buttons.Controls.Add(_openFolder);
            tips.SetToolTip(_go, "Start exporting. You can keep using MxScout while it works.");
            tips.SetToolTip(_openFolder, "Open the export folder in File Explorer.");

            _go.Click += (s, e) => { if (_cts != null) _cts.Cancel(); else Run(); };
            // Quotes are removed from the path before it is wrapped in quotes, so explorer gets
            // one quoted argument; failures are ignored.
            _openFolder.Click += (s, e) => { try { System.Diagnostics.Process.Start("explorer.exe", "\"" + _folder.Text.Replace("\"", "") + "\""); } catch { } };
            // Cancels a running export when the form closes; the worker's later UI callback is
            // then dropped by UI.
            FormClosing += (s, e) => { if (_cts != null) _cts.Cancel(); };

            Controls.Add(p);
            Controls.Add(buttons);
        }

        /// <summary>
        /// Adds a label and then its control; with two columns, each call fills exactly one row,
        /// and both cells get the same tooltip.
        /// </summary>
        private void Row(TableLayoutPanel p, string label, Control c, string tip, ToolTip tips)
        {
            Label l = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Left, Padding = Dpi.Pad(0, 5, 8, 0) };
            p.Controls.Add(l); p.Controls.Add(c);
            tips.SetToolTip(l, tip);
            tips.SetToolTip(c, tip);
        }

        // ---------------------------------------------------------------- export

        private void Run()
        {
            var picks = new List<Camera>();
            // Maps ticked items back to cameras by index.
            for (int i = 0; i < _cams.Items.Count; i++)
                if (_cams.GetItemChecked(i)) picks.Add(_list[i]);
            if (picks.Count == 0)
            {
                MessageBox.Show(this, "Tick at least one camera.", "Export"); return;
            }
            DateTime from = _from.Value, to = _to.Value;
            if (to <= from)
            {
                MessageBox.Show(this, "\"To\" must be after \"From\".", "Export"); return;
            }
            // All control values are copied here on the UI thread, because the worker thread must
            // not read controls.
            bool mp4 = _mp4.Checked, sound = _sound.Checked;
            string folder = _folder.Text.Trim();

            // Setting _cts switches the Export button to Cancel until the worker finishes.
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            _go.Text = "Cancel";
            var done = new List<string>(); var errors = new List<string>();

            // The worker is a background thread, so it does not keep the process alive at exit.
            new System.Threading.Thread(() =>
            {
                // Cancellation is also checked between cameras, so a cancel stops the remaining
                // cameras as well as the current one.
                for (int i = 0; i < picks.Count && !ct.IsCancellationRequested; i++)
                {
                    Camera c = picks[i];
                    ArchiveCamera a = RecordingLibrary.Match(c);
                    if (a == null) { errors.Add(c.Display + ": no recordings folder found"); continue; }
                    string ext = mp4 ? ".mp4" : ".mxg";
                    // The file name is the camera name plus the From time, run through SafeName;
                    // the extension is the only difference between formats.
                    string path = System.IO.Path.Combine(folder, Exporter.SafeName(c.Display + " " + from.ToString("yyyy-MM-dd HH.mm.ss")) + ext);
                    int idx = i;
                    // idx is copied from i so that each camera's progress callback keeps its own
                    // position.
                    Action<double, string> pg = (f, msg) => UI(() =>
                    {
                        _bar.Maximum = 1000;
                        // f is the current camera's fraction; the result is overall progress out
                        // of 1000, e.g. second of two cameras at f = 0.5 gives (1 + 0.5) / 2 *
                        // 1000 = 750, clamped to 0..1000.
                        _bar.Value = (int)Math.Max(0, Math.Min(1000, ((idx + f) / picks.Count) * 1000));
                        _status.Text = msg;
                    });
                    // A failure on one camera is recorded and the loop goes on to the next camera.
                    try
                    {
                        System.IO.Directory.CreateDirectory(folder);
                        if (mp4) Exporter.ExportMp4(a, from, to, path, sound, pg, ct);
                        else Exporter.ExportMxg(a, from, to, path, pg, ct);
                        done.Add(path);
                    }
                    catch (OperationCanceledException) { try { System.IO.File.Delete(path); } catch { } }
                    catch (Exception ex) { errors.Add(c.Display + ": " + ex.Message); }
                }
                // The loop has finished adding to done and errors before this is queued, so the UI
                // thread reads complete lists.
                UI(() =>
                {
                    // Clearing _cts lets the Export and Close buttons act normally again; Open
                    // Folder is enabled only if a file was saved.
                    _cts = null; _go.Text = "Export"; _openFolder.Enabled = done.Count > 0;
                    _bar.Value = _bar.Maximum;
                    _status.Text = ct.IsCancellationRequested ? "Cancelled."
                        : "Saved " + done.Count + " file(s) in " + folder + (errors.Count > 0 ? "\n\nProblems:\n" + string.Join("\n", errors) : "");
                    _status.ForeColor = errors.Count > 0 ? Icons.Bad : Icons.Ok;
                });
            })
            { IsBackground = true, Name = "Export" }.Start();
        }

        /// <summary>
        /// Runs an action on the UI thread without waiting for it, so worker progress never blocks
        /// on the UI.
        /// </summary>
        private void UI(Action a)
        {
            // After the form is closed, or before it has a window, updates are dropped instead of
            // being queued.
            if (IsDisposed || !IsHandleCreated) return;
            // Exceptions are swallowed in case the form closes between the check and the call.
            try { BeginInvoke(a); } catch { }
        }
    }
}
