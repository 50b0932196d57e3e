/*
 * Lets a person browse and change a camera's configuration section by section, with every camera
 * request made on a background thread. Opening the window lists the sections, and picking one
 * reads its parameters. BuildForm then lays out one editor per parameter, with pending edits kept
 * in each parameter's NewValue and marked by colour. ApplyChanges checks nobody changed the
 * section meanwhile, backs up, sends, reads back, optionally stores and saves a version, reporting
 * every step in a progress window. Background work reaches controls only through UI, which posts
 * to the form, and the shared _busy flag keeps two jobs from running at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    /// <summary> Change camera settings: Camera web settings made friendly -
    /// sections down the left like the camera's own menu, plain-English
    /// controls with menus of the allowed choices, one click to apply (after
    /// a confirmation listing exactly what will change). </summary>
    public class CameraSettingsForm : Form
    {
        private readonly Camera _cam;
        /// <summary> The one shared tooltip component. </summary>
        private readonly ToolTip _tips;
        readonly ListBox _sections = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        readonly Panel _form = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
        readonly TextBox _search = new TextBox { Dock = DockStyle.Top };
        readonly Label _status = new Label { AutoSize = true, Padding = Dpi.Pad(0, 6, 0, 0) };
        /// <summary>
        /// Ticked by default, so applied changes are stored in flash unless the user unticks it.
        /// </summary>
        readonly CheckBox _store = new CheckBox { Text = "Save permanently (store in the camera's flash memory)", AutoSize = true, Checked = true };
        readonly Button _apply = new Button { Text = "Apply Changes...", AutoSize = true, Enabled = false };
        readonly Button _undo = new Button { Text = "Undo My Changes", AutoSize = true, Enabled = false };
        /// <summary>
        /// Raw section names in the same order as the list entries, so a list index maps straight
        /// to the name used for reads and for putting the selection back.
        /// </summary>
        List<string> _sectionNames = new List<string>();
        /// <summary>
        /// The section on screen. Its parameters carry both the camera's value and any pending
        /// edit, so edits are lost whenever it is replaced by a fresh read.
        /// </summary>
        ConfigSection _current;
        /// <summary>
        /// Editors of the parameters currently shown, keyed by parameter name; parameters hidden by
        /// the search box have no entry, and Highlight skips them.
        /// </summary>
        readonly Dictionary<string, Control> _editors = new Dictionary<string, Control>();
        /// <summary>
        /// True while a Run job is going, or while a restore holds it; Run refuses to start while
        /// it is set.
        /// </summary>
        bool _busy;
        /// <summary>
        /// Index of the section being read, or -1 when no read is in flight. LoadSelected uses it
        /// to ignore repeat events for that index and to let a newer section pick replace a running
        /// read.
        /// </summary>
        int _loadingIndex = -1;

        public CameraSettingsForm(ToolTip tips, Camera cam)
        {
            _cam = cam;
            _tips = tips;
            Text = "Camera Settings - " + cam.Display + "  (" + cam.Host + ")";
            Icon = Icons.AppIcon();
            Font = new Font("Segoe UI", Dpi.Pt(9f));
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = Dpi.Sz(1100, 760);
            MinimumSize = Dpi.Sz(800, 500);

            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
            Label sl = new Label { Text = "SECTIONS", Dock = DockStyle.Top, Height = Dpi.S(24),
                Font = new Font("Segoe UI", Dpi.Pt(8.5f), FontStyle.Bold), BackColor = Color.FromArgb(222, 228, 238),
                TextAlign = ContentAlignment.MiddleLeft, Padding = Dpi.Pad(6, 0, 0, 0) };
            // Docked controls added later are laid out first against their edge, so the heading
            // label sits above the list and the search box above the settings panel, with the Fill
            // controls taking what is left.
            split.Panel1.Controls.Add(_sections);
            split.Panel1.Controls.Add(sl);
            split.Panel2.Controls.Add(_form);
            split.Panel2.Controls.Add(_search);
            SetCue(_search, "Find a setting in this section...");
            tips.SetToolTip(_sections, "The camera's settings, grouped the way the camera groups them.\n" +
                "Click a section to see and change its settings.");
            tips.SetToolTip(_search, "Type part of a setting's name or description to show only matching settings.");

            FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
                Padding = Dpi.Pad(8, 2, 8, 8), WrapContents = false };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true,
                Padding = Dpi.Pad(8, 6, 8, 2), WrapContents = false, FlowDirection = FlowDirection.RightToLeft };

            Button dl = new Button { Text = "Download Configuration...", AutoSize = true,
                Image = Icons.Get("export", Dpi.S(16)), TextImageRelation = TextImageRelation.ImageBeforeText };
            Button restore = new Button { Text = "Restore Configuration...", AutoSize = true };
            Button hist = new Button { Text = "History...", AutoSize = true };
            // "&&" shows one ampersand; a single & would mark a keyboard mnemonic instead.
            Button sav = new Button { Text = "Save && Restart", AutoSize = true };
            Button rst = new Button { Text = "Restart", AutoSize = true };
            tips.SetToolTip(sav, "Save the camera's current settings permanently, then restart it so every change " +
                "takes effect - some settings (network, image sensor, recording) only apply after a restart. " +
                "Offline for about a minute; a window shows every step until it's back.");
            tips.SetToolTip(rst, "Just restart the camera, without saving first. Settings changed but not saved " +
                "permanently are lost - use Save & Restart to keep them. Offline for about a minute; a window " +
                "shows every step until it's back.");
            // The first flag true asks for a save before the restart; the Restart button below
            // passes false for the same flag.
            sav.Click += (s, e) =>
            {
                if (MessageBox.Show(this, "Save " + _cam.Display + "'s current settings permanently, " +
                    "then restart it? (Offline for about a minute.)", "Save & Restart",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    CameraJobs.StoreAndRestart(this, _cam, true, true, null);
            };
            rst.Click += (s, e) =>
            {
                if (MessageBox.Show(this, "Restart " + _cam.Display + " WITHOUT saving first? Settings not " +
                    "saved permanently are lost. (Offline for about a minute.)", "Restart",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    CameraJobs.StoreAndRestart(this, _cam, false, true, null);
            };
            bottom.Controls.AddRange(new Control[] { dl, restore, hist, sav, rst });

            // The action row flows right to left, so Apply ends up rightmost, then Undo, then the
            // store checkbox.
            actions.Controls.AddRange(new Control[] { _apply, _undo, _store });
            tips.SetToolTip(dl, "Save the camera's COMPLETE configuration to a file (the same file the camera's " +
                "own \"Save configuration\" makes).\nKeep it as a backup, or use it to set up a replacement " +
                "camera with Restore Configuration.");
            tips.SetToolTip(restore, "Replace the camera's whole configuration with a saved file, store it and " +
                "activate it.\nMxScout first saves a backup of the current configuration. The camera may need to " +
                "restart for everything to apply.\nCareful: a configuration from another camera also copies its " +
                "network address and passwords.");
            tips.SetToolTip(hist, "This camera's configuration history (the configuration repository): every " +
                "saved version, what changed in each, and restore any of them. MxScout saves a version before " +
                "and after every change, and checks once a day for changes made elsewhere.");
            tips.SetToolTip(_store, "Ticked: changes are saved in the camera's flash memory and survive a " +
                "restart.\nUnticked: changes work right away but are forgotten when the camera restarts - " +
                "handy for trying something out.");
            tips.SetToolTip(_undo, "Put every field you changed in this section back to the value the camera has.");
            tips.SetToolTip(_apply, "Send your changes to the camera. You'll see the exact list of changes " +
                "first, and MxScout saves a backup of the camera's whole configuration before changing anything. " +
                "Afterwards it reads the values back to make sure the camera took them.");

            Panel statusBar = new Panel { Dock = DockStyle.Bottom, Height = Dpi.S(26),
                Padding = Dpi.Pad(10, 0, 10, 0) };
            // The status label fills the fixed-height bar instead of sizing to its text, so long
            // messages stay inside the bar.
            _status.AutoSize = false;
            _status.Dock = DockStyle.Fill;
            _status.Padding = Dpi.Pad(0, 4, 0, 0);
            statusBar.Controls.Add(_status);

            // Added in this order, the bottom button row docks at the very bottom, the Apply row
            // above it, the status bar above that, and the split fills the rest.
            Controls.Add(split);
            Controls.Add(statusBar);
            Controls.Add(actions);
            Controls.Add(bottom);

            _sections.SelectedIndexChanged += (s, e) => LoadSelected();
            // Every keystroke in the search box rebuilds the form. Edits survive the rebuild
            // because each editor starts at NewValue when one is set.
            _search.TextChanged += (s, e) => BuildForm();
            _apply.Click += (s, e) => ApplyChanges();
            // Undo clears the pending value of every parameter in the section, including ones
            // hidden by the search filter, then rebuilds so the editors show the camera values
            // again.
            _undo.Click += (s, e) =>
            {
                if (_current != null)
                {
                    foreach (ConfigParam p in _current.Params) p.NewValue = null;
                    BuildForm();
                }
            };
            dl.Click += (s, e) => DownloadConfig();
            restore.Click += (s, e) => RestoreConfig();
            // The history window opens modeless and owned by this form, so this form stays usable
            // beside it.
            hist.Click += (s, e) => new ConfigHistoryForm(tips, _cam).Show(this);
            Load += (s, e) =>
            {
                split.SplitterDistance = Dpi.S(250);
                // The section list is requested when the form loads; the read runs on a background
                // thread, so the window appears first.
                LoadSections();
            };
            // Only the section on screen can hold unapplied edits, because switching sections
            // replaces _current with a fresh read, so checking it alone covers the whole form.
            FormClosing += (s, e) =>
            {
                if (_current != null && _current.Params.Any(p => p.Changed) &&
                    MessageBox.Show(this, "You have changes that haven't been applied to the camera. " +
                        "Close anyway?", "Camera Settings", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes) e.Cancel = true;
            };
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        private const int EM_SETCUEBANNER = 0x1501;
        /// <summary>
        /// Shows grey hint text in the empty search box through the Win32 cue-banner message. It is
        /// sent once the native handle exists, and a wParam of 1 keeps the hint visible while the
        /// box has focus. Failures are swallowed so a missing hint never stops the form.
        /// </summary>
        static void SetCue(TextBox box, string cue)
        {
            box.HandleCreated += (s, e) => { try { SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, cue); } catch { } };
        }

        /// <summary>
        /// Posts an action to the UI thread without waiting. It does nothing once the form is
        /// disposed or before its handle exists, and the try also covers the form closing between
        /// the check and the post, so background jobs can report back after the window is gone
        /// without throwing.
        /// </summary>
        private void UI(Action a)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); } catch { }
        }

        /// <summary>
        /// Without a colour the text is drawn dim grey, so an earlier red or green state does not
        /// carry over.
        /// </summary>
        private void Status(string text, Color? color = null)
        {
            _status.Text = text;
            _status.ForeColor = color ?? Color.DimGray;
        }

        /// <summary>
        /// Runs work on a background thread as the form's single job. A second call while _busy is
        /// set returns at once and shows no message. An exception becomes a "Problem:" status line
        /// instead of ending the process. The finally step posts the reset of _busy and the wait
        /// cursor after anything work itself posted.
        /// </summary>
        private void Run(string what, Action work)
        {
            if (_busy) return;
            _busy = true;
            UseWaitCursor = true;
            Status(what);
            // As a background thread it does not keep the process alive if the application exits
            // mid-job.
            Thread t = new Thread(() =>
            {
                try { work(); }
                catch (Exception ex) { UI(() => Status("Problem: " + ex.Message, Icons.Bad)); }
                finally { UI(() => { _busy = false; UseWaitCursor = false; }); }
            }) { IsBackground = true };
            t.Start();
        }

        /// <summary>
        /// Fetches the section names and fills the list, then selects the first section, which
        /// starts its read through LoadSelected. An empty result is treated as a failure and the
        /// old list is left as it was.
        /// </summary>
        private void LoadSections()
        {
            Run("Asking the camera for its settings...", () =>
            {
                string err;
                List<string> names = CameraConfig.ListSections(_cam, out err);
                UI(() =>
                {
                    if (names.Count == 0)
                    {
                        Status("Couldn't read the camera's settings: " + err, Icons.Bad);
                        return;
                    }
                    _sectionNames = names;
                    _sections.Items.Clear();
                    foreach (string n in names)
                    {
                        string f;
                        // A raw name with a friendly entry shows as "friendly   (raw)"; one
                        // without is shown raw.
                        _sections.Items.Add(CameraConfig.Friendly.TryGetValue(n, out f) ? f + "   (" + n + ")" : n);
                    }
                    Status(string.Format("{0} sections. Pick one on the left.", names.Count));
                    // The list is in, so this job is done: the first section's read below is not turned away
                    // as if an apply or restore were running (see LoadSelected).
                    _busy = false;
                    // Setting the index raises SelectedIndexChanged, so the first section is read
                    // without a click.
                    if (_sections.Items.Count > 0) _sections.SelectedIndex = 0;
                });
            });
        }

        /// <summary>
        /// Starts a read of the chosen section unless it is already being read or the user keeps
        /// unapplied edits. Reads are not queued: a newer pick replaces the read in flight, and a
        /// result is used only if the list still shows the section it was read for.
        /// </summary>
        private void LoadSelected()
        {
            int i = _sections.SelectedIndex;
            // Returns for no selection, for an index beyond the names, and for a repeated event
            // for the section already being read.
            if (i < 0 || i >= _sectionNames.Count || i == _loadingIndex) return;
            // While an apply, restore or download runs (busy, and no section read), the list goes
            // back to the section on screen: only a section read gives way to a newer one.
            if (_busy && _loadingIndex < 0) { _sections.SelectedIndex = _current == null ? -1 : _sectionNames.IndexOf(_current.Name); return; }
            if (_current != null && _current.Params.Any(p => p.Changed) &&
                MessageBox.Show(this, "You changed settings in this section but didn't apply them. " +
                    "Throw those changes away?", "Camera Settings", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes)
            {
                // Puts the list back on the section whose edits were kept. The handler fires again
                // with the old index, which _loadingIndex holds meanwhile, so it returns at the
                // check above without asking a second time.
                int was = _loadingIndex;
                _sections.SelectedIndex = _loadingIndex = _sectionNames.IndexOf(_current.Name);
                _loadingIndex = was;
                return;
            }
            string name = _sectionNames[i];
            // Marking this index as loading and clearing _busy lets Run accept this read even
            // while an older section read is still running.
            _loadingIndex = i;
            _busy = false;
            Run("Reading \"" + name + "\"...", () =>
            {
                string err;
                ConfigSection sec = CameraConfig.ReadSection(_cam, name, out err);
                UI(() =>
                {
                    _loadingIndex = -1;
                    // A read that finishes after the user moved on is dropped: clicking section 3
                    // and then 5 discards 3's result, because the list now shows 5.
                    if (_sections.SelectedIndex != i) return;
                    if (sec == null) { Status("Couldn't read this section: " + err, Icons.Bad); return; }
                    _current = sec;
                    // Clearing the filter makes the new section open with every setting visible.
                    _search.Text = "";
                    BuildForm();
                    Status(string.Format("{0} settings in \"{1}\".", sec.Params.Count, name));
                });
            });
        }

        /// <summary>
        /// Rebuilds the editor panel from _current. Old controls are removed and disposed. Then
        /// each parameter that passes the search filter gets an optional heading row, a label and
        /// an editor in a two-column table. Layout is suspended throughout, so the panel is laid
        /// out once.
        /// </summary>
        private void BuildForm()
        {
            _form.SuspendLayout();
            // The control list is copied first because controls are removed from it inside the
            // loop.
            foreach (Control c in _form.Controls.Cast<Control>().ToList())
            {
                // The shared tooltip lets go of the old labels and editors, or it keeps them alive.
                foreach (Control x in c.Controls) _tips.SetToolTip(x, null);
                _form.Controls.Remove(c);
                c.Dispose();
            }
            _editors.Clear();
            // With no section loaded the panel stays empty and the buttons are left as they were.
            if (_current == null) { _form.ResumeLayout(); return; }

            TableLayoutPanel table = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Padding = Dpi.Pad(12, 8, 12, 12),
                Location = new Point(0, 0)
            };
            // Labels get a fixed column and editors size to their content; name labels wrap at 270
            // so they fit inside the 280 column.
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.S(280)));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

            string filter = _search.Text.Trim();
            int shown = 0;
            foreach (ConfigParam p in _current.Params)
            {
                // The filter is a case-insensitive substring match over name, display text, help
                // and heading joined with spaces; "bright" keeps a parameter displayed as
                // "Brightness".
                if (filter.Length > 0 && (p.Name + " " + p.Display + " " + p.Help + " " + p.Heading)
                        .IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // A heading row spanning both columns is added only when the parameter has a
                // heading that is not just its own display name.
                if (p.Heading.Length > 0 && p.Heading != p.Display)
                {
                    Label h = new Label
                    {
                        Text = p.Heading,
                        AutoSize = true,
                        Font = new Font("Segoe UI", Dpi.Pt(10f), FontStyle.Bold),
                        ForeColor = Icons.Accent,
                        Padding = Dpi.Pad(0, 10, 0, 2)
                    };
                    table.SetColumnSpan(h, 2);
                    table.Controls.Add(h);
                }
                Label name = new Label
                {
                    Text = p.Display,
                    AutoSize = true,
                    MaximumSize = new Size(Dpi.S(270), 0),
                    Padding = Dpi.Pad(0, 6, 8, 0)
                };
                Control editor = MakeEditor(p);
                // The tooltip holds the display name, the help if any, the section and raw
                // parameter name, and the allowed values: choice labels, min to max for a range,
                // or free text. It ends with the camera's current value, shown through its label.
                string help = p.Display + "\n\n" + (p.Help.Length > 0 ? p.Help + "\n\n" : "") +
                    "Camera setting: " + p.Section + " / " + p.Name + "\n" +
                    (p.Kind == ParamKind.Choice ? "Allowed: " + string.Join(", ", p.Choices.Select(c => p.LabelFor(c)))
                        : p.Kind == ParamKind.Range ? string.Format("Allowed: {0} to {1}", p.Min, p.Max) : "Free text") +
                    "\nOn the camera now: " + (p.Value.Length > 0 ? p.LabelFor(p.Value) : "(empty)");
                _tips.SetToolTip(name, help);
                _tips.SetToolTip(editor, help);
                table.Controls.Add(name);
                table.Controls.Add(editor);
                // Registering the editor before Highlight lets Highlight find it and colour it for
                // any pending edit.
                _editors[p.Name] = editor;
                Highlight(p);
                shown++;
            }
            // An empty table gets a note that tells a failed search apart from a section with
            // nothing to show.
            if (shown == 0)
            {
                Label none = new Label
                {
                    Text = filter.Length > 0
                        ? "No settings match \"" + filter + "\"."
                        : "This section has no settings MxScout can show.",
                    AutoSize = true,
                    ForeColor = Color.DimGray
                };
                table.Controls.Add(none);
            }
            _form.Controls.Add(table);
            _form.ResumeLayout();
            // Button state is refreshed because the set of pending edits may have changed, for
            // example after Undo.
            UpdateButtons();
        }

        /// <summary>
        /// Builds the editor for one parameter by kind: a drop-down list for choices, a number box
        /// for ranges, otherwise a text box. Each starts at the pending value if there is one, else
        /// the camera's value, and reports every change through Set.
        /// </summary>
        private Control MakeEditor(ConfigParam p)
        {
            string cur = p.NewValue ?? p.Value;
            if (p.Kind == ParamKind.Choice)
            {
                ComboBox cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(320) };
                foreach (string c in p.Choices)
                    cb.Items.Add(new ChoiceItem(c, p.LabelFor(c)));
                // A current value outside the allowed choices gets its own entry, so the First
                // lookup below always finds a match and the camera's value can be kept as is.
                if (!p.Choices.Contains(cur))
                    cb.Items.Add(new ChoiceItem(cur, cur + "  (current, not in the list)"));
                // The selection is set before the change handler is attached, so building the
                // editor does not count as an edit.
                cb.SelectedItem = cb.Items.Cast<ChoiceItem>().First(x => x.Value == cur);
                cb.SelectedIndexChanged += (s, e) => Set(p, ((ChoiceItem)cb.SelectedItem).Value);
                cb.Margin = Dpi.Pad(3, 3, 3, 3);
                return cb;
            }
            if (p.Kind == ParamKind.Range)
            {
                NumericUpDown nu = new NumericUpDown { Minimum = p.Min, Maximum = p.Max, Width = Dpi.S(120) };
                long lv;
                // An unparsable or out-of-range value leaves the box at a value inside Min to Max
                // rather than the camera's. The handler is attached only afterwards, so nothing
                // counts as changed until the user touches the box.
                if (long.TryParse(cur, out lv) && lv >= p.Min && lv <= p.Max) nu.Value = lv;
                // The box's decimal is cast to long, so range values are sent as whole numbers.
                nu.ValueChanged += (s, e) => Set(p, ((long)nu.Value).ToString());
                nu.Margin = Dpi.Pad(3, 3, 3, 3);
                return nu;
            }
            TextBox tb = new TextBox { Width = Dpi.S(420), Text = cur };
            tb.TextChanged += (s, e) => Set(p, tb.Text);
            tb.Margin = Dpi.Pad(3, 3, 3, 3);
            return tb;
        }

        /// <summary>
        /// A value equal to the camera's clears NewValue, so setting a field back to its original
        /// no longer counts as a change. The editor colour and the Apply button count follow right
        /// away.
        /// </summary>
        private void Set(ConfigParam p, string v)
        {
            p.NewValue = (v == p.Value) ? null : v;
            Highlight(p);
            UpdateButtons();
        }

        /// <summary>
        /// Colours the parameter's editor if it is on screen. Light red means Check rejects the
        /// pending value with a non-empty reason, light yellow an accepted pending change, and the
        /// normal window colour nothing pending.
        /// </summary>
        private void Highlight(ConfigParam p)
        {
            Control c;
            if (!_editors.TryGetValue(p.Name, out c)) return;
            string bad = p.Changed ? p.Check(p.NewValue) : "";
            c.BackColor = bad.Length > 0 ? Color.FromArgb(255, 210, 210)
                : p.Changed ? Color.FromArgb(255, 243, 170) : SystemColors.Window;
        }

        /// <summary>
        /// Three pending edits enable Apply and Undo and read "Apply 3 Changes...", one reads
        /// "Apply 1 Change...", and none disables both.
        /// </summary>
        private void UpdateButtons()
        {
            int n = _current == null ? 0 : _current.Params.Count(p => p.Changed);
            _apply.Enabled = _undo.Enabled = n > 0;
            _apply.Text = n > 0 ? string.Format("Apply {0} Change{1}...", n, n == 1 ? "" : "s") : "Apply Changes...";
        }

        /// <summary>
        /// Sends the section's pending edits in stages. Validation and a confirmation listing each
        /// change run on the UI thread. A background job then compares the camera's values with
        /// what was shown, backs up, sends, reads back, stores if ticked and saves a version. Seven
        /// progress steps, indexed 0 to 6, are reported to the StageProgress window as it goes.
        /// </summary>
        private void ApplyChanges()
        {
            List<ConfigParam> changed = _current.Params.Where(p => p.Changed).ToList();
            // Any parameter whose Check returns a reason blocks the whole apply; the message lists
            // each one with its reason.
            var bad = changed.Select(p => new { p, why = p.Check(p.NewValue) })
                .Where(x => x.why.Length > 0).ToList();
            if (bad.Count > 0)
            {
                MessageBox.Show(this, "Please fix these first:\n\n" +
                    string.Join("\n", bad.Select(x => "• " + x.p.Display + ": " + x.why)),
                    "Camera Settings", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            StringBuilder sb = new StringBuilder("Change these settings on " + _cam.Display + "?\n\n");
            foreach (ConfigParam p in changed)
                sb.AppendLine("• " + p.Display + ":   " + Show(p, p.Value) + "   →   " + Show(p, p.NewValue));
            sb.AppendLine();
            sb.AppendLine(_store.Checked ? "They'll be saved permanently in the camera."
                : "They'll work until the camera restarts (not saved permanently).");
            sb.AppendLine("A backup of the camera's whole configuration is saved first.");
            if (MessageBox.Show(this, sb.ToString(), "Apply Changes", MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Question) != DialogResult.OK) return;
            // Section name, store choice and the section object are captured here on the UI
            // thread, so the background job does not depend on later changes to the form.
            string section = _current.Name;
            bool store = _store.Checked;
            ConfigSection shown = _current; // what the user was looking at when they applied
            if (_busy) return;
            StageProgress sp = StageProgress.Open(this, "Saving changes to " + _cam.Display,
                "Check nobody else is changing the camera",
                "Check the settings haven't changed since you opened them",
                "Back up the current settings (configuration repository)",
                string.Format("Send the {0} change(s) to the camera", changed.Count),
                "Read them back and check the camera took them",
                store ? "Store permanently (survives a restart)" : "Store permanently - not ticked, skipped",
                "Back up the new settings (configuration repository)");
            Run("Saving changes to the camera...", () =>
            {
                string backup = null, berr;
                List<string> problems = null;
                string storeErr = "";
                List<string> reboot = new List<string>();
                sp.Start(0, "");
                // GuardUi.Begin returns null when the job must not go ahead. The hold it returns
                // is released at the end of the using block, before the final read-back below.
                using (IDisposable hold = GuardUi.Begin(sp.Asker, _cam, "change settings"))
                {
                    if (hold == null)
                    {
                        sp.Fail(0, "Stopped - nothing was changed.");
                        sp.Finish(false, "Nothing was changed.");
                        UI(() => Status("Nothing was changed."));
                        return;
                    }
                    sp.Done(0, "Nobody else seems to be changing it.");
                    // Instant race check: the camera must still hold exactly
                    // the values the user was shown - otherwise nothing is
                    // written and the user is shown what's there now.
                    sp.Start(1, "");
                    string rerr;
                    ConfigSection now = CameraConfig.ReadSection(_cam, section, out rerr);
                    if (now != null)
                    {
                        // Each parameter is compared by the camera value it had when the page was
                        // loaded, not by the user's edit. A parameter missing from the re-read is
                        // not counted as moved.
                        var moved = shown.Params
                            .Select(p => new
                            {
                                Mine = p,
                                Theirs = now.Params.FirstOrDefault(x => x.Name == p.Name)
                            })
                            .Where(x => x.Theirs != null && x.Theirs.Value != x.Mine.Value).ToList();
                        if (moved.Count > 0)
                        {
                            sp.Fail(1, moved.Count + " setting(s) were changed by someone else - nothing was sent.");
                            sp.Finish(false, "Nothing was changed: someone else changed this section meanwhile.");
                            UI(() =>
                            {
                                Status("Nothing was changed - someone else changed this section.", Icons.Bad);
                                MessageBox.Show(this, "Someone else changed these settings in the camera " +
                                    "since you opened this page:\n\n" +
                                    string.Join("\n", moved.Take(12).Select(x => "• " + x.Mine.Display + ":   " +
                                        Show(x.Mine, x.Mine.Value) + "   →   " + Show(x.Mine, x.Theirs.Value))) +
                                    "\n\nTo avoid overwriting their change, nothing was sent. The page now " +
                                    "shows the camera's current values - make your changes again if they're " +
                                    "still needed.", "Changed by someone else", MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                                // The page switches to the values just read, which drops the
                                // user's pending edits.
                                _current = now;
                                BuildForm();
                            });
                            return;
                        }
                        sp.Done(1, "Unchanged - safe to send yours.");
                    }
                    else sp.Done(1, "Couldn't re-read them (" + rerr + ") - going on.");
                    sp.Start(2, "");
                    backup = CameraConfig.AutoBackup(_cam, "before changing " + section, out berr);
                    if (backup == null)
                    {
                        sp.Fail(2, berr);
                        bool goOn = false;
                        // Invoke, unlike UI, waits for the answer, so the worker thread blocks
                        // until the user decides whether to go on without a backup.
                        Invoke(new Action(() => goOn = MessageBox.Show(sp.Asker, "MxScout couldn't save a " +
                            "backup of the configuration first:\n" + berr + "\n\nApply the changes anyway?",
                            "Backup failed", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes));
                        if (!goOn)
                        {
                            sp.Finish(false, "Nothing was changed (no backup).");
                            UI(() => Status("Nothing was changed."));
                            return;
                        }
                    }
                    else sp.Done(2, "Saved: " + Path.GetFileName(backup));
                    sp.Start(3, "");
                    problems = CameraConfig.Apply(_cam, section, changed);
                    // The own change is noted right after sending, whatever the result.
                    ChangeGuard.NoteOwnChange(ChangeGuard.KeyOf(_cam));
                    // Problems starting "No answer" or "The camera answered" mean the send itself
                    // failed, so step 3 fails and the read-back step never starts. Other problems
                    // mean values were sent but did not all read back, and they fail step 4.
                    bool toCamera = !problems.Any(x => x.StartsWith("No answer") || x.StartsWith("The camera answered"));
                    if (toCamera) { sp.Done(3, "Sent."); sp.Start(4, ""); } else sp.Fail(3, problems[0]);
                    // Three problems show the first one followed by " (+2 more)".
                    if (toCamera) { if (problems.Count == 0) sp.Done(4, "The camera has all " + changed.Count + " new value(s)."); else sp.Fail(4, problems[0] + (problems.Count > 1 ? string.Format(" (+{0} more)", problems.Count - 1) : "")); }
                    // Storing runs only when every value read back correctly and the box is
                    // ticked; otherwise step 5 is skipped with the matching reason.
                    if (problems.Count == 0 && store)
                    {
                        sp.Start(5, "");
                        // StorePermanently fills reboot with the settings that need a restart; an
                        // empty error string means success.
                        storeErr = CameraConfig.StorePermanently(_cam, out reboot);
                        if (storeErr.Length == 0)
                            sp.Done(5, reboot.Count > 0
                                ? "Stored. A restart is needed for: " + string.Join(", ", reboot) : "Stored.");
                        else sp.Fail(5, storeErr);
                    }
                    else sp.Skip(5, store ? "Not stored because of the problem above." : "Active until the camera restarts.");
                    // A version after the change is saved only when the camera took every value,
                    // even if storing failed.
                    if (problems.Count == 0)
                    {
                        sp.Start(6, "");
                        string snapErr;
                        ConfigVersion snap = ConfigRepo.Snapshot(_cam, "after changing " + section, out snapErr);
                        if (snap != null) sp.Done(6, snap.NewVersion
                            ? string.Format("New version {0} - {1} setting(s) differ from before.", snap.Hash, snap.Changes) : "Saved.");
                        else sp.Fail(6, snapErr);
                    }
                }
                // ok needs a clean read-back and, when storing ran, a clean store; storeErr stays
                // empty when storing was skipped.
                bool ok = problems.Count == 0 && storeErr.Length == 0;
                sp.Finish(ok, ok ? string.Format("{0} setting(s) changed", changed.Count)
                        + (store ? " and stored permanently." : " (until the camera restarts).")
                    : problems.Count > 0 ? "The camera didn't take every change - see the red step."
                    : "Changed, but storing permanently failed.");
                string err;
                // The section is read again after the job, so the page shows what the camera
                // actually holds; if that read fails, the old page stays with its pending edits.
                ConfigSection fresh = CameraConfig.ReadSection(_cam, section, out err);
                UI(() =>
                {
                    if (fresh != null) { _current = fresh; BuildForm(); }
                    if (problems.Count > 0)
                    {
                        Status("Some changes didn't take.", Icons.Bad);
                        MessageBox.Show(this, "The camera didn't accept everything:\n\n" +
                            string.Join("\n", problems) + (backup != null ? "\n\nThe backup from before is in:\n" + backup : ""),
                            "Camera Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else if (storeErr.Length > 0)
                    {
                        Status("Changed, but saving permanently failed.", Icons.Bad);
                        MessageBox.Show(this, "The changes are active, but saving them permanently failed:\n\n" + storeErr,
                            "Camera Settings", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        Status(string.Format("✔ {0} setting(s) changed", changed.Count)
                            + (store ? " and saved permanently." : " (until the camera restarts)."), Icons.Ok);
                        if (reboot.Count > 0 && MessageBox.Show(this, "The camera needs to restart for " +
                            "these to take full effect:\n\n   " + string.Join(", ", reboot) +
                            "\n\nRestart the camera now? (It's offline for about a minute.)", "Restart needed",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            CameraJobs.StoreAndRestart(this, _cam, false, true, null);
                    }
                });
            });
        }

        /// <summary>
        /// Formats a value for messages: empty shows as "(empty)", anything else as its label in
        /// quotes.
        /// </summary>
        static string Show(ConfigParam p, string v)
        {
            return v.Length == 0 ? "(empty)" : "\"" + p.LabelFor(v) + "\"";
        }

        /// <summary>
        /// Asks where to save, then downloads the whole configuration in a Run job. The file is
        /// written as ISO-8859-1 text, the encoding RestoreConfig reads with, so a saved file can
        /// be restored as written. The suggested name is the camera's display name plus today's
        /// date, passed through Exporter.SafeName.
        /// </summary>
        private void DownloadConfig()
        {
            using (SaveFileDialog sfd = new SaveFileDialog
            {
                Filter = "MOBOTIX configuration (*.cfg)|*.cfg|All files|*.*",
                FileName = Exporter.SafeName(string.Format("{0} {1:yyyy-MM-dd}", _cam.Display, DateTime.Now)) + ".cfg"
            })
            {
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                string file = sfd.FileName;
                Run("Downloading the configuration...", () =>
                {
                    string err;
                    string cfg = CameraConfig.DownloadConfig(_cam, out err);
                    if (cfg == null) { UI(() => Status("Couldn't download: " + err, Icons.Bad)); return; }
                    File.WriteAllText(file, cfg, Encoding.GetEncoding("ISO-8859-1"));
                    // Characters and bytes match one to one in ISO-8859-1, so the size is the
                    // length divided by 1024, rounded down: 5000 characters shows as 4 KB.
                    UI(() => Status(string.Format("✔ Saved {0} KB to {1}", cfg.Length / 1024, file), Icons.Ok));
                });
            }
        }

        /// <summary>
        /// Reads a chosen file and, after a warning, hands it to CameraJobs.Restore, which does the
        /// replacing. When the job reports back, the section list and the first section are read
        /// again, because every value may have changed.
        /// </summary>
        private void RestoreConfig()
        {
            using (OpenFileDialog ofd = new OpenFileDialog
            {
                Filter = "MOBOTIX configuration (*.cfg)|*.cfg|All files|*.*",
                InitialDirectory = CameraConfig.BackupFolder(_cam)
            })
            {
                if (ofd.ShowDialog(this) != DialogResult.OK) return;
                // The file is read before the confirmation, so an unreadable file stops here with
                // a message and nothing is sent.
                string cfg;
                try { cfg = File.ReadAllText(ofd.FileName, Encoding.GetEncoding("ISO-8859-1")); }
                catch (Exception ex) { Status("Couldn't read the file: " + ex.Message, Icons.Bad); return; }
                if (MessageBox.Show(this, "Replace ALL of " + _cam.Display + "'s settings with\n\n" +
                        ofd.FileName + "?\n\nA backup of the current configuration is saved first. " +
                        "If the file came from another camera, this camera will also take that camera's " +
                        "network address and passwords.", "Restore Configuration",
                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
                string file = Path.GetFileName(ofd.FileName);
                // _busy is held until the restore callback runs, so Run rejects other jobs while
                // the whole configuration is being replaced. Like Apply, it quietly returns while
                // another job runs.
                if (_busy) return;
                _busy = true;
                CameraJobs.Restore(this, _cam, cfg, file, ok =>
                {
                    UI(() =>
                    {
                        // _busy is cleared before LoadSections because Run would otherwise turn
                        // the reload away.
                        _busy = false;
                        LoadSections(); // everything changed - show fresh values
                    });
                });
            }
        }

        /// <summary> What a combo entry means to a person: shows the label,
        /// sets the real camera value. </summary>
        private class ChoiceItem
        {
            public readonly string Value, Text;
            public ChoiceItem(string v, string t) { Value = v; Text = t; }
            /// <summary>
            /// With no DisplayMember set, the combo box shows ToString, so the person sees the
            /// label while Value keeps the camera's raw value.
            /// </summary>
            public override string ToString() { return Text; }
        }
    }
}
