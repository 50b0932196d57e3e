/*
 * WinForms dialogs for MxScout. ConfigHistoryForm loads a camera's saved configuration versions
 * from ConfigRepo into a list. Selecting one shows a line-by-line diff from
 * ChangeGuard.Differences, against either the next older version or the camera's live settings,
 * which are downloaded on a worker thread. Backups and restores also run off the UI thread, come
 * back through UI(), and end in Reload to refresh the list. DialogBase gives the small dialogs an
 * auto-sized two-column table above a right-aligned OK/Cancel row. PasswordDialog, InputDialog and
 * NewLayoutDialog fill that table through Row and Wide, and their static Ask helpers return null
 * on cancel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using MxScout.Core;

namespace MxScout.UI
{
    /// <summary>
    /// Every saved version of a camera's settings, with a line-by-line diff and restore.
    /// </summary>
    public class ConfigHistoryForm : Form
    {
        private readonly Camera _cam;
        /// <summary>
        /// Set back to null after a backup or restore, so the next comparison downloads the
        /// settings again instead of using an old copy.
        /// </summary>
        private string _live;                    // the camera's current settings, for "vs now" (null until read)

        private readonly ListView _list = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false, Dock = DockStyle.Fill, MultiSelect = false };
        private readonly RichTextBox _diff = new RichTextBox { ReadOnly = true, Dock = DockStyle.Fill, BackColor = Color.White, Font = new Font("Consolas", Dpi.Pt(9f)), WordWrap = true };
        private readonly Label _status = new Label { Dock = DockStyle.Bottom, Height = Dpi.S(24), Padding = Dpi.Pad(10, 4, 10, 0) };
        private readonly Button _now = new Button { Text = "Back Up Now", AutoSize = true };
        private readonly Button _restore = new Button { Text = "Restore This Version...", AutoSize = true, Enabled = false };
        private readonly Button _save = new Button { Text = "Save As...", AutoSize = true, Enabled = false };
        private readonly Button _folder = new Button { Text = "Open Folder", AutoSize = true };
        private readonly CheckBox _vsNow = new CheckBox { Text = "Compare with the camera right now", AutoSize = true };
        /// <summary>
        /// Treated as newest first: ShowDiff takes index i+1 as the older neighbour, and Reload
        /// marks the last entry as the first version.
        /// </summary>
        private List<ConfigVersion> _versions = new List<ConfigVersion>();

        public ConfigHistoryForm(ToolTip tips, Camera cam)
        {
            _cam = cam;
            Text = "Configuration History - " + cam.Display;
            Icon = Icons.AppIcon();
            Font = new Font("Segoe UI", Dpi.Pt(9f));
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = Dpi.Sz(980, 640);

            _list.Columns.Add("Saved", Dpi.S(140));
            _list.Columns.Add("Why", Dpi.S(230));
            _list.Columns.Add("Changed", Dpi.S(70));
            _list.Columns.Add("By", Dpi.S(150));

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical };
            split.Panel1.Controls.Add(_list);
            split.Panel2.Controls.Add(_diff);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = Dpi.Pad(8) };
            bar.Controls.AddRange(new Control[] { _now, _restore, _save, _folder, _vsNow });

            Controls.Add(split);
            Controls.Add(_status);
            Controls.Add(bar);

            tips.SetToolTip(_list, "Every saved version of this camera's settings, newest first. MxScout saves one before and after every change it makes, when the camera is added, and checks once a day - so changes made in the camera's own web pages show up too (\"changed outside MxScout\").\nA new version is only kept when something really changed. Click one to see what changed.");
            tips.SetToolTip(_diff, "What changed in the selected version, setting by setting:  section / setting:  before -> after.\nTick \"Compare with the camera right now\" to see how the camera differs from that version today.");
            tips.SetToolTip(_now, "Download the camera's settings now and add them to the history (only kept as a new version if something changed).");
            tips.SetToolTip(_restore, "Put the camera's settings back to the selected version. MxScout checks nobody else is changing the camera, backs up the current settings first, then shows every step. The camera may need a restart afterwards.\nCareful: if the version is from before an address change, the camera goes back to that address too.");
            tips.SetToolTip(_save, "Save the selected version as a .cfg file - e.g. to keep elsewhere, or to set up a replacement camera.");
            tips.SetToolTip(_folder, "Open the folder where this camera's history is kept:\n" + ConfigRepo.FolderFor(cam) + "\n(versions\\ holds one .cfg file per version; history.txt lists every backup.)");
            tips.SetToolTip(_vsNow, "Unticked: show what changed compared with the version before.\nTicked: show how the camera's current settings differ from the selected version.");

            // Changing the selection and ticking or unticking the checkbox both redraw the diff
            // from scratch.
            _list.SelectedIndexChanged += (s, e) => ShowDiff();
            _vsNow.CheckedChanged += (s, e) => ShowDiff();
            _now.Click += (s, e) => BackUpNow();
            _restore.Click += (s, e) => RestoreSelected();
            _save.Click += (s, e) => SaveSelected();
            _folder.Click += (s, e) =>
            {
                string dir = ConfigRepo.FolderFor(_cam);
                // The folder is created first so Explorer opens even before any backup exists. A
                // failure to start Explorer is ignored.
                Directory.CreateDirectory(dir);
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\""); } catch { }
            };
            // The splitter is placed once the form is loaded. Reload then selects the top row,
            // which raises SelectedIndexChanged and draws that row's diff.
            Load += (s, e) => { split.SplitterDistance = Dpi.S(560); Reload(); };
        }

        /// <summary>Work finished on a background thread comes back through here. Once the window
        /// is closed, BeginInvoke would throw on that thread, so the result is dropped.</summary>
        private void UI(Action a) { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { } }

        /// <summary>
        /// Null unless exactly one row is selected. Each row's Tag holds its ConfigVersion.
        /// </summary>
        private ConfigVersion Selected
        {
            get { return _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as ConfigVersion : null; }
        }

        /// <summary>
        /// Rebuilds the list from ConfigRepo each time, inside BeginUpdate/EndUpdate so the list
        /// redraws only once.
        /// </summary>
        private void Reload()
        {
            _versions = ConfigRepo.Versions(_cam);
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (ConfigVersion v in _versions)
            {
                var item = new ListViewItem(v.When.ToString("yyyy-MM-dd HH:mm:ss")) { Tag = v };
                item.SubItems.Add(v.Reason);
                // Only the oldest entry with zero changes shows "first". A later version with zero
                // changes shows "0". The comparison is by reference against the last list entry.
                item.SubItems.Add(v.Changes == 0 && v == _versions.LastOrDefault() ? "first" : v.Changes.ToString());
                item.SubItems.Add(v.By);
                // Versions whose reason mentions "outside" are drawn in orange so changes made
                // outside MxScout stand out.
                if (v.Reason.Contains("outside"))
                    item.ForeColor = Color.FromArgb(170, 90, 0);
                _list.Items.Add(item);
            }
            _list.EndUpdate();
            // The "last checked" time comes from the last History entry, not from the newest
            // version, so a check that kept no new version still updates it.
            var all = ConfigRepo.History(_cam);
            _status.Text = _versions.Count == 0
                ? "No backups yet - click Back Up Now."
                : string.Format("{0} version(s), last checked {1:yyyy-MM-dd HH:mm}.   Kept in: {2}", _versions.Count, all.Last().When, ConfigRepo.FolderFor(_cam));
            // Selecting the row here also triggers ShowDiff through the SelectedIndexChanged
            // handler.
            if (_list.Items.Count > 0) _list.Items[0].Selected = true;
        }

        /// <summary>
        /// Picks one of three views: chosen version vs live camera, chosen vs the next older
        /// version, or a note that no older version exists.
        /// </summary>
        private void ShowDiff()
        {
            ConfigVersion v = Selected;
            // Restore and Save As only work on a single selected version.
            _restore.Enabled = _save.Enabled = (v != null);
            _diff.Clear();
            if (v == null) return;
            // ISO-8859-1 maps each byte to one character, so any .cfg content reads without
            // decoding errors.
            string chosen = File.ReadAllText(v.File, Encoding.GetEncoding("ISO-8859-1"));

            if (_vsNow.Checked)
            {
                // The first comparison starts a download and returns. The callback stores the
                // result and calls ShowDiff again, which then takes the branch below. On failure
                // _live stays null, so the next tick tries again.
                if (_live == null)
                {
                    _diff.Text = "Reading the camera's current settings...";
                    new Thread(() =>
                    {
                        string err; string cfg = CameraConfig.DownloadConfig(_cam, out err);
                        // The download runs on a worker thread, so results must be marshalled back
                        // to the UI thread before touching controls (dropped if the window closed).
                        UI(() =>
                        {
                            _live = cfg;
                            if (cfg == null) { _diff.Text = "Couldn't read the camera: " + err; _vsNow.Checked = false; return; }
                            ShowDiff();
                        });
                    }) { IsBackground = true }.Start();
                    return;
                }
                // The stored version is the "before" side and the live settings are the "after"
                // side.
                Write(ChangeGuard.Differences(chosen, _live),
                    string.Format("The camera right now compared with the version of {0:yyyy-MM-dd HH:mm}:", v.When),
                    "The camera's settings are the same as this version.");
                return;
            }

            // The neighbour at the next index is the older one. The oldest entry has none.
            int i = _versions.IndexOf(v);
            ConfigVersion older = i + 1 < _versions.Count ? _versions[i + 1] : null;
            if (older == null)
            {
                Write(new List<string>(), "",
                    "The first version in the history - nothing to compare it with.\n\nWhy: " + v.Reason);
                return;
            }
            Write(ChangeGuard.Differences(File.ReadAllText(older.File, Encoding.GetEncoding("ISO-8859-1")), chosen),
                string.Format("Changes from {0:yyyy-MM-dd HH:mm} to {1:yyyy-MM-dd HH:mm}  ({2}):", older.When, v.When, v.Reason),
                "No setting changed.");
        }

        /// <summary>
        /// Draws a bold heading, then each diff line in colour. If there are no lines, the "none"
        /// text is shown instead.
        /// </summary>
        private void Write(List<string> diff, string head, string none)
        {
            _diff.Clear();
            // RichTextBox applies the current selection formatting to appended text, so the font
            // is set before each AppendText and reset afterwards.
            _diff.SelectionFont = new Font(_diff.Font, FontStyle.Bold);
            _diff.AppendText(head + "\n\n");
            _diff.SelectionFont = _diff.Font;
            if (diff.Count == 0) { _diff.AppendText(none); return; }
            foreach (string line in diff)
            {
                // Real camera passwords in this machine's own backups - mask them in the display.
                string shown = Regex.IsMatch(line, @"(pass|pwd|secret|key)\w*:", RegexOptions.IgnoreCase)
                    ? line.Substring(0, line.IndexOf(':') + 1) + " (changed - hidden)"
                    : line;
                // The colour is chosen from the unmasked line: lines ending "removed" get
                // Icons.Bad, "(new)" lines get Icons.Ok, and the rest get Icons.Ink.
                _diff.SelectionColor = line.EndsWith("removed") ? Icons.Bad : line.Contains("(new)") ? Icons.Ok : Icons.Ink;
                _diff.AppendText(shown + "\n");
            }
        }

        /// <summary>
        /// Takes a snapshot on a worker thread. The button stays disabled until the result is back
        /// on the UI thread.
        /// </summary>
        private void BackUpNow()
        {
            _now.Enabled = false;
            _status.Text = "Backing up...";
            new Thread(() =>
            {
                string err;
                ConfigVersion v = ConfigRepo.Snapshot(_cam, "backed up by hand", out err);
                UI(() =>
                {
                    _now.Enabled = true;
                    // The camera has just been read again, so the cached live copy is dropped
                    // before the list is rebuilt.
                    _live = null;
                    Reload();
                    // A null result means the snapshot failed and err says why. NewVersion false
                    // means the settings matched the last stored version.
                    _status.Text = v == null ? "Backup failed: " + err
                        : (v.NewVersion ? string.Format("New version saved ({0} setting(s) changed).", v.Changes)
                                        : "Saved - nothing changed since the last version.");
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Asks for confirmation, then hands the stored file text to CameraJobs.Restore along with
        /// a description of the version.
        /// </summary>
        private void RestoreSelected()
        {
            ConfigVersion v = Selected;
            if (v == null) return;
            if (MessageBox.Show(this, string.Format("Put ALL of {0}'s settings back to the version of {1:yyyy-MM-dd HH:mm:ss}?\n\n", _cam.Display, v.When) +
                    "MxScout backs up the current settings first, so this can be undone the same way.",
                "Restore Version", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) != DialogResult.OK)
                return;
            string cfg = File.ReadAllText(v.File, Encoding.GetEncoding("ISO-8859-1"));
            // The callback ignores ok and always refreshes, since the backup taken before the
            // restore can add a version either way.
            CameraJobs.Restore(this, _cam, cfg, string.Format("the version of {0:yyyy-MM-dd HH:mm}", v.When), ok =>
                UI(() => { _live = null; Reload(); }));
        }

        /// <summary>
        /// Copies the stored .cfg file as-is, overwriting the chosen target if it exists.
        /// </summary>
        private void SaveSelected()
        {
            ConfigVersion v = Selected;
            if (v == null) return;
            using (var save = new SaveFileDialog
            {
                FileName = Exporter.SafeName(string.Format("{0} {1:yyyy-MM-dd HH.mm}", _cam.Display, v.When)) + ".cfg",
                Filter = "MOBOTIX configuration (*.cfg)|*.cfg",
            })
            {
                if (save.ShowDialog(this) == DialogResult.OK)
                    File.Copy(v.File, save.FileName, true);
            }
        }
    }

    /// <summary>
    /// Base class for MxScout's small dialogs. AutoSize + a fixed pixel width make the same
    /// code lay out correctly at 100% and at 200% (4K) - every size is a literal pixel value
    /// written at the 96-dpi scale.
    /// </summary>
    public class DialogBase : Form
    {
        /// <summary>
        /// Two auto-sized columns: labels on the left, controls on the right, filled row by row.
        /// </summary>
        protected readonly TableLayoutPanel Body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = Dpi.Pad(12), AutoSize = true };
        /// <summary>
        /// In a RightToLeft flow the first control added sits at the right edge.
        /// </summary>
        protected readonly FlowLayoutPanel Buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = Dpi.Pad(10, 4, 10, 10) };
        protected readonly Button OkButton = new Button { Text = "OK", DialogResult = DialogResult.OK, AutoSize = true, MinimumSize = Dpi.Sz(90, 0) };
        protected readonly Button CancelBtn = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, AutoSize = true, MinimumSize = Dpi.Sz(90, 0) };

        public DialogBase(string title)
        {
            Text = title;
            Icon = Icons.AppIcon();
            Font = new Font("Segoe UI", Dpi.Pt(9f));
            AutoScaleMode = AutoScaleMode.None;            // fonts are in device pixels - no further scaling
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            // GrowAndShrink lets the form fit Body plus Buttons exactly, both larger and smaller.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            Body.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Cancel is added first, so it lands at the far right with OK to its left.
            Buttons.Controls.Add(CancelBtn);
            Buttons.Controls.Add(OkButton);
            Controls.Add(Body);
            // Buttons is added last, so it is docked first and takes the bottom strip, and Body
            // fills the space that remains.
            Controls.Add(Buttons);
            // Enter triggers OK and Esc triggers Cancel, and each closes the dialog with its
            // DialogResult.
            AcceptButton = OkButton;
            CancelButton = CancelBtn;
        }

        /// <summary>
        /// Adds the label and the control as the next two cells, which together form one table row.
        /// The control stretches to the column width.
        /// </summary>
        protected void Row(string label, Control c, ToolTip tips = null, string tip = null)
        {
            var l = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Padding = Dpi.Pad(0, 4, 8, 0) };
            Body.Controls.Add(l);
            c.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            Body.Controls.Add(c);
            // The tooltip goes on both the label and the control, and only when both a ToolTip and
            // a text are given.
            if (tips != null && tip != null) { tips.SetToolTip(l, tip); tips.SetToolTip(c, tip); }
        }

        /// <summary>
        /// The span is set before adding, so the control takes a whole row instead of one cell.
        /// Mono leaves a spanning control out of the AutoSize column widths, so Body is also held at
        /// least as wide as the control: its set width (read before the table narrows it) or its
        /// preferred width in the dialog's font, whichever is more.
        /// </summary>
        protected void Wide(Control c)
        {
            int w = c.Width;
            Body.SetColumnSpan(c, 2); Body.Controls.Add(c);
            // For example, width 260, preferred width 200, margin 6 and padding 24 give a minimum
            // of 290. Taking the larger value with the current minimum means it only ever grows
            // across several calls.
            Body.MinimumSize = new Size(Math.Max(Body.MinimumSize.Width, Math.Max(w, c.PreferredSize.Width) + c.Margin.Horizontal + Body.Padding.Horizontal), 0);
        }
    }

    /// <summary>
    /// User name and password for a camera.
    /// </summary>
    public class PasswordDialog : DialogBase
    {
        /// <summary>
        /// The user name is trimmed. The password is returned exactly as typed.
        /// </summary>
        public string User { get { return _user.Text.Trim(); } }
        public string Password { get { return _pass.Text; } }

        private readonly TextBox _user = new TextBox { Width = Dpi.S(260) };
        private readonly TextBox _pass = new TextBox { Width = Dpi.S(260), UseSystemPasswordChar = true };

        public PasswordDialog(ToolTip tips, string forWhat, string user) : base("User & Password")
        {
            Wide(new Label { Text = "Login for " + forWhat + ":", AutoSize = true,
                Font = new Font(Font, FontStyle.Bold), Padding = Dpi.Pad(0, 0, 0, 6) });
            _user.Text = user;
            Row("User name:", _user, tips, "The camera user name. MOBOTIX cameras come with  admin  (password  meinsm).\nA user with only live-view rights is enough for watching; playback straight from the camera needs more.");
            Row("Password:", _pass, tips, "The camera password. It's saved encrypted (Windows DPAPI) so only your Windows account on this PC can read it.");
            var show = new CheckBox { Text = "Show password", AutoSize = true };
            show.CheckedChanged += (s, e) => _pass.UseSystemPasswordChar = !show.Checked;
            Wide(show);
            // When a user name is already filled in, focus goes straight to the password box.
            Shown += (s, e) => (_user.Text.Length > 0 ? (Control)_pass : _user).Focus();
        }
    }

    /// <summary>Simple one-line text prompt.</summary>
    public class InputDialog : DialogBase
    {
        private readonly TextBox _box = new TextBox { Width = Dpi.S(380) };

        public InputDialog(ToolTip tips, string title, string prompt, string value, string tip) : base(title)
        {
            Wide(new Label { Text = prompt, AutoSize = true, MaximumSize = Dpi.Sz(420, 0) });
            _box.Text = value;
            Wide(_box);
            // The tooltip is set only when both a ToolTip and a tip are given.
            if (tip != null) tips?.SetToolTip(_box, tip);
            Shown += (s, e) => { _box.Focus(); _box.SelectAll(); };
        }

        public static string Ask(IWin32Window owner, ToolTip tips, string title, string prompt, string value, string tip = null)
        {
            using (var d = new InputDialog(tips, title, prompt, value, tip))
                return d.ShowDialog(owner) == DialogResult.OK ? d._box.Text : null;
        }
    }

    /// <summary>Name + folder for a new layout.</summary>
    public class NewLayoutDialog : DialogBase
    {
        private readonly TextBox _name = new TextBox { Width = Dpi.S(320) };
        private readonly ComboBox _folder = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(320) };
        /// <summary>
        /// Runs parallel to the combo box items. Index 0 is null, meaning the top level.
        /// </summary>
        private readonly List<NavNode> _folders = new List<NavNode>();

        public NewLayoutDialog(ToolTip tips, string title, string name, NavNode preselect) : base(title)
        {
            _name.Text = name;
            Row("Name:", _name, tips, "What the layout is called in the Layouts tree, e.g. \"Front Showroom\" or \"All Lot Cameras\".");
            _folder.Items.Add("(top level - no folder)"); _folders.Add(null);
            AddFolders(ConfigStore.Config.Layouts, 0);
            // IndexOf gives -1 for a folder not in the list, and Math.Max turns that into 0. A
            // null preselect matches entry 0 directly.
            _folder.SelectedIndex = Math.Max(0, _folders.IndexOf(preselect));
            Row("Put it in:", _folder, tips, "Folders keep the Layouts tree tidy, e.g. one folder per dealership or per building.\nYou can drag layouts between folders in the tree later.");
            Shown += (s, e) => { _name.Focus(); _name.SelectAll(); };
        }

        private void AddFolders(List<NavNode> nodes, int depth)
        {
            // Depth-first over folder nodes only, adding four spaces of indent per level. This
            // keeps the combo items and _folders in the same order.
            foreach (NavNode f in nodes.Where(x => x.IsFolder))
            {
                _folder.Items.Add(new string(' ', depth * 4) + "📁 " + f.Name);
                _folders.Add(f);
                AddFolders(f.Children, depth + 1);
            }
        }

        public static Tuple<string, NavNode> Ask(IWin32Window owner, ToolTip tips, string title, string name, NavNode preselect = null)
        {
            using (var d = new NewLayoutDialog(tips, title, name, preselect))
            {
                // Null when the dialog is cancelled or the name is blank. The returned folder is
                // null for the top level.
                if (d.ShowDialog(owner) != DialogResult.OK || d._name.Text.Trim().Length == 0) return null;
                return Tuple.Create(d._name.Text.Trim(), d._folders[Math.Max(0, d._folder.SelectedIndex)]);
            }
        }
    }
}
