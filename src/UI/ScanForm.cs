/*
 * A window for finding network cameras and recording sources and adding them to the saved
 * configuration. In scan mode it probes ticked subnets, typed ranges or a remote host's port range
 * on background threads. Each result is marshalled through UI() into AddOrUpdateRow, which keeps
 * one list row per FoundDevice, held in the row's Tag. Selecting a row drives ShowPreview, which
 * shows either a still snapshot or a live stream. AddTicked copies the ticked devices into
 * ConfigStore, can build a layout from them, and sets CreatedLayout and AddedAny for the caller.
 * In adopt mode the same window lists pending cameras passed in by the caller and hides the scan
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    public class ScanForm : Form
    {
        private readonly ToolTip _tips;
        /// <summary>
        /// Item i of this box always describes _networks[i], because the constructor fills both in
        /// the same order. StartScan relies on that pairing when it collects the ticked ranges.
        /// </summary>
        private readonly CheckedListBox _nets = new CheckedListBox { CheckOnClick = true, IntegralHeight = false };
        private readonly TextBox _extra = new TextBox();
        private readonly CheckBox _showOthers = new CheckBox { Text = "Also list web devices that aren't MOBOTIX", AutoSize = true };
        private readonly CheckBox _factory = new CheckBox { Text = "Try the MOBOTIX factory login (admin / meinsm)", AutoSize = true };
        private readonly Button _scanBtn = new Button { Text = "Scan Now", AutoSize = true, Padding = Dpi.Pad(10, 2, 10, 2) };
        private readonly ProgressBar _progress = new ProgressBar { Height = Dpi.S(14) };
        private readonly Label _status = new Label { AutoSize = true, Text = "Pick the network(s) and click Scan Now." };
        private readonly ListView _list = new ListView
        {
            View = View.Details, FullRowSelect = true, CheckBoxes = true, HideSelection = false, GridLines = true
        };
        private readonly PictureBox _preview = new PictureBox
        {
            SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black, Dock = DockStyle.Fill
        };
        private readonly Label _previewTitle = new Label
        {
            Dock = DockStyle.Top, Height = Dpi.S(24), Font = new Font("Segoe UI", Dpi.Pt(10f), FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft
        };
        private readonly Label _previewInfo = new Label
        {
            Dock = DockStyle.Bottom, Height = Dpi.S(92), Font = new Font("Segoe UI", Dpi.Pt(9f))
        };
        private readonly Label _previewMsg = new Label
        {
            Dock = DockStyle.Fill, ForeColor = Color.White, BackColor = Color.Black,
            TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", Dpi.Pt(10f)),
            Visible = false
        };
        /// <summary>
        /// Holds one dot image per DeviceState, keyed by the state's name, so a row only has to set
        /// ImageKey to d.State.ToString().
        /// </summary>
        private readonly ImageList _icons = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
        private readonly List<NetworkChoice> _networks;
        /// <summary>
        /// Holds the devices whose check box changed after the form loaded. AddOrUpdateRow then
        /// leaves their tick alone when a later login succeeds.
        /// </summary>
        private readonly HashSet<FoundDevice> _userTouched = new HashSet<FoundDevice>();
        /// <summary>
        /// Holds the Discovery from the most recent local or remote scan. AddManual and
        /// SetAddressForSelection reuse it when it exists.
        /// </summary>
        private Discovery _disc;
        /// <summary>
        /// Non-null only while a local or remote scan is running. The scan button uses it to choose
        /// between Stop and Start, and ScanRemoteSite refuses to start while it is set.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// The live stream for the device in _previewDev, or null when a still picture or a message
        /// is showing.
        /// </summary>
        private LiveStream _previewStream;
        private FoundDevice _previewDev;
        /// <summary>
        /// Index 3 is the IP Address column, so the list starts out counted as sorted by IP,
        /// ascending.
        /// </summary>
        private int _sortCol = 3;
        private bool _sortAsc = true;
        private readonly bool _adoptMode;

        /// <summary>
        /// Read by the caller after the window closes: the layout node AddTicked created, or null
        /// if none was made.
        /// </summary>
        public NavNode CreatedLayout { get; private set; }
        public bool AddedAny { get; private set; }

        /// <summary>
        /// Adopt-mode entry point. The private constructor builds the whole window first, then the
        /// rows for the pending cameras are added.
        /// </summary>
        public ScanForm(ToolTip tips, List<FoundDevice> pending) : this(tips, true)
        {
            // AddOrUpdateRow gives each new row its default tick; the loop below replaces those
            // ticks.
            foreach (var d in pending) AddOrUpdateRow(d);
            // Pre-tick the ones with a working login; the rest need the user.
            foreach (ListViewItem it in _list.Items)
                it.Checked = ((FoundDevice)it.Tag).State == DeviceState.Ready;
            _status.Text = pending.Count == 0
                ? "No cameras are waiting for adoption."
                : $"{pending.Count} camera(s) waiting for adoption. Tick them and click Adopt. Set the password first for any with a lock.";
            // Selecting a row raises SelectedIndexChanged, which opens the preview for the first
            // pending camera.
            if (_list.Items.Count > 0) _list.Items[0].Selected = true;
        }

        public ScanForm(ToolTip tips) : this(tips, false)
        {
        }

        /// <summary>
        /// Shared setup for both modes: builds the controls, fills the network list and wires the
        /// events. Everything that depends on adoptMode happens near the end, before btnRow is
        /// added.
        /// </summary>
        private ScanForm(ToolTip tips, bool adoptMode)
        {
            _adoptMode = adoptMode;
            _tips = tips;
            Text = "MxScout - Scan for Cameras (Add Video Sources)";
            Icon = Icons.AppIcon();
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            Font = new Font("Segoe UI", Dpi.Pt(9f));
            Size = Dpi.Sz(1180, 720);
            MinimumSize = Dpi.Sz(900, 560);
            KeyPreview = true;

            // ---- top area ----
            var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 3, RowCount = 2, Padding = Dpi.Pad(8, 8, 8, 2) };
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            top.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            top.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lbl1 = new Label { Text = "1.  Networks to scan (tick one or more):", AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
            top.Controls.Add(lbl1, 0, 0);

            _nets.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _nets.Height = Dpi.S(104);
            _nets.Margin = Dpi.Pad(3, 3, 12, 3);
            top.Controls.Add(_nets, 0, 1);

            var other = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Anchor = AnchorStyles.Top | AnchorStyles.Left };
            other.Controls.Add(new Label { Text = "Other addresses to scan (optional):", AutoSize = true });
            _extra.Width = Dpi.S(360);
            other.Controls.Add(_extra);
            other.Controls.Add(_showOthers);
            other.Controls.Add(_factory);
            top.Controls.Add(other, 1, 1);

            var right = new FlowLayoutPanel { Anchor = AnchorStyles.Top | AnchorStyles.Right, FlowDirection = FlowDirection.TopDown, AutoSize = true };
            right.Controls.Add(_scanBtn);
            top.Controls.Add(right, 2, 1);

            _tips.SetToolTip(_nets, "These are this PC's network connections.\n\nTick every network your cameras might be on - MxScout tries every address on each ticked network (up to 1,024 addresses around this PC on very large networks).\nVirtual adapters (Hyper-V, VirtualBox, VPNs) are usually not worth scanning.");
            _tips.SetToolTip(_extra, "Extra address ranges to scan, separated by commas. Use this for cameras on another subnet or VLAN that this PC can reach through a router. Examples:\n   192.168.10.0/24              (a whole subnet)\n   10.0.5.20-10.0.5.80         (a range)\n   10.0.5.20-80                    (same thing, shorter)\n   172.16.1.45                     (one address)\n\nNote: MAC addresses can only be read for cameras on this PC's own networks; across a router the MAC column stays blank until the camera's login works (MxScout then reads it from the camera).");
            _tips.SetToolTip(_showOthers, "Normally only MOBOTIX cameras are listed. Tick this to also list every other device with a web page (printers, switches, other camera brands) - handy if a MOBOTIX hides behind an unusual network card.");
            _tips.SetToolTip(_factory, "MOBOTIX cameras ship with the login  admin / meinsm.  When ticked, MxScout tries that login on any camera it has no saved password for, so brand-new cameras show up ready to use.\n\nCameras still using the factory password are flagged so you can change it - it's a security risk.");
            _tips.SetToolTip(_scanBtn, "Start scanning the ticked networks (click again to stop).\nCameras appear in the list as soon as they're found; a /24 network takes about 10-20 seconds.");

            // ---- progress + status ----
            var progRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = Dpi.S(28), ColumnCount = 2, Padding = Dpi.Pad(8, 0, 8, 0) };
            progRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.S(260)));
            progRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _progress.Dock = DockStyle.Fill;
            progRow.Controls.Add(_progress, 0, 0);
            progRow.Controls.Add(_status, 1, 0);

            // ---- results + preview ----
            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, FixedPanel = FixedPanel.Panel2 };

            _list.Dock = DockStyle.Fill;
            _icons.ImageSize = Dpi.Sz(16, 16);
            foreach (DeviceState s in Enum.GetValues(typeof(DeviceState)))
                _icons.Images.Add(s.ToString(), Icons.StateDot(s, Dpi.S(16)));
            _list.SmallImageList = _icons;
            _list.Columns.Add("Status", Dpi.S(140));
            _list.Columns.Add("In System", Dpi.S(90));
            _list.Columns.Add("Name", Dpi.S(200));
            _list.Columns.Add("IP Address", Dpi.S(105));
            _list.Columns.Add("MAC Address", Dpi.S(125));
            _list.Columns.Add("Model", Dpi.S(70));
            _list.Columns.Add("Firmware", Dpi.S(100));
            _list.Columns.Add("Notes", Dpi.S(260));
            _list.ShowItemToolTips = true;
            // Every selection change rebuilds the preview from the last selected row.
            _list.SelectedIndexChanged += (_, __) => ShowPreview();
            // Clicking a header re-sorts the list by that column; see SortBy.
            _list.ColumnClick += (_, e) => SortBy(e.Column);
            // Drag & drop recordings onto the list: folders and/or .mxg files.
            _list.AllowDrop = true;
            // A drop is only offered when the drag carries files from the shell, so dragging text
            // over the list shows the no-drop cursor.
            _list.DragEnter += (_, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            _list.DragDrop += (_, e) =>
            {
                var dropped = e.Data.GetData(DataFormats.FileDrop) as string[];
                // A dropped mix of folders and .mxg files takes the same path as the two pick
                // dialogs.
                if (dropped != null) AddRecordings(dropped);
            };
            _list.KeyDown += List_KeyDown;
            _list.ContextMenuStrip = BuildListMenu();
            _tips.SetToolTip(_list, "Cameras found on the network.\n\nStatus dot:  green = ready (logged in)   green + lock = password needed   red = error\n             yellow = different subnet (factory address)   gray = checking / unknown\nIn System:   Yes = already in your Video Sources;  No = new.\n\nClick a row to preview it on the right. Ctrl+click / Shift+click to select several, Ctrl+A for all.\nTick the boxes of the cameras you want to add. Right-click for more.");

            split.Panel1.Controls.Add(_list);

            var previewSide = new Panel { Dock = DockStyle.Fill, Padding = Dpi.Pad(6) };
            var pic = new Panel { Dock = DockStyle.Fill };
            pic.Controls.Add(_preview);
            pic.Controls.Add(_previewMsg);
            previewSide.Controls.Add(pic);
            previewSide.Controls.Add(_previewInfo);
            previewSide.Controls.Add(_previewTitle);
            _previewTitle.Text = "Preview";
            _tips.SetToolTip(_preview, "Live picture of the selected camera.\nIt only appears once MxScout has a working login for the camera.");
            split.Panel2.Controls.Add(previewSide);

            // ---- buttons ----
            var btnRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = Dpi.Pad(8, 8, 8, 6) };
            var closeBtn = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            var addBtn = new Button { Text = "Add Ticked + Create Layout...", AutoSize = true, Font = new Font(Font, FontStyle.Bold) };
            var addNoLayout = new Button { Text = "Add Ticked to Video Sources", AutoSize = true };
            var pwBtn = new Button { Text = "Set Password...", AutoSize = true, Image = Icons.Get("password", Dpi.S(16)), TextImageRelation = TextImageRelation.ImageBeforeText };
            var manualBtn = new Button { Text = "Add by Address...", AutoSize = true };
            var remoteBtn = new Button { Text = "Scan Remote Site...", AutoSize = true };
            // The selected camera, e.g. one still on its 10.x factory address.
            var setAddrBtn = new Button { Text = "Set Network Address...", AutoSize = true };
            // A folder of copied recordings, or .mxg clip files, that aren't on a live camera.
            var recsBtn = new Button { Text = "Add Recordings...", AutoSize = true, Image = Icons.Film(Dpi.S(16)), TextImageRelation = TextImageRelation.ImageBeforeText };
            var recsMenu = new ContextMenuStrip();
            recsMenu.Items.Add(new ToolStripMenuItem("Recording Folder...", Icons.Film(Dpi.S(16)), (_, __) => PickRecordingFolder())
            {
                ToolTipText = "A MOBOTIX recording folder: one camera's folder (named like 10_12_154_52), the share the cameras record to (it holds those folders), or any folder of .mxg clips. Sub-folders are searched too."
            });
            recsMenu.Items.Add(new ToolStripMenuItem("MXG Clip Files...", null, (_, __) => PickClipFiles())
            {
                ToolTipText = "One or more .mxg clip files (Ctrl+click to pick several). Each file becomes its own video source."
            });
            // Opens the two-item menu just below the button instead of acting directly.
            recsBtn.Click += (_, __) => recsMenu.Show(recsBtn, new Point(0, recsBtn.Height));
            _tips.SetToolTip(recsBtn, "Add recordings that aren't on a live camera - MOBOTIX recording folders or .mxg clip files - so you can play them back, scrub through them and export them like any camera's recordings.\n\nThey appear in this list with a film icon: tick them and add them to Video Sources or a new layout. Nothing is copied: MxScout reads the files where they are.\n\nTip: you can also drag folders or .mxg files from Windows Explorer straight onto this list.");
            var hint = new Label { AutoSize = true, Text = "Ticked cameras are added. New, working cameras are ticked for you.", Padding = Dpi.Pad(0, 6, 30, 0), ForeColor = Color.DimGray };
            // With a RightToLeft flow the first control sits at the far right. Close is rightmost,
            // and the grey hint ends up at the left edge.
            btnRow.Controls.AddRange(new Control[] { closeBtn, addBtn, addNoLayout, pwBtn, setAddrBtn, manualBtn, remoteBtn, recsBtn, hint });
            CancelButton = closeBtn;
            _tips.SetToolTip(addBtn, "Add the ticked cameras to Video Sources AND make a new layout (a grid page in the Layouts tree) showing exactly those cameras. You'll be asked for the layout's name and which folder to put it in.\n\nMOBOTIX recommends making a layout - it's the quickest way to watch a group of cameras.");
            _tips.SetToolTip(addNoLayout, "Add the ticked cameras to the Video Sources list only (bottom left of the main window). You can drag them into any layout later.\n\nCameras MxScout already knows are updated (new IP address, model, password).");
            _tips.SetToolTip(pwBtn, "Enter the user name and password for the SELECTED cameras (highlighted rows - select several with Ctrl/Shift).\nMxScout tests the login straight away; the status dot turns green when it works and the preview appears.\nPasswords are stored encrypted for your Windows account only.");
            _tips.SetToolTip(manualBtn, "Add a camera the scan can't find - e.g. on another site, behind a router or reached by a DNS name. Type its IP address or name (and port if not 80).");
            _tips.SetToolTip(closeBtn, "Close this window. Cameras you didn't add are simply forgotten.");
            addBtn.Click += (_, __) => AddTicked(true);
            addNoLayout.Click += (_, __) => AddTicked(false);
            pwBtn.Click += (_, __) => SetPasswordForSelection();
            setAddrBtn.Click += (_, __) => SetAddressForSelection();
            _tips.SetToolTip(setAddrBtn, "Give the SELECTED camera a new IP address on your network - for example a new camera still on its factory 10.x address (listed as \"Different subnet\").\n\nMxScout reaches the camera even though it's on another subnet (it briefly adds a matching address to this PC - Windows asks for permission once), backs up the camera's settings, shows you exactly what it will change, writes the new address and restarts the camera. Takes about a minute.");
            manualBtn.Click += (_, __) => AddManual();
            remoteBtn.Click += (_, __) => ScanRemoteSite();
            _tips.SetToolTip(remoteBtn, "Find cameras at ANOTHER LOCATION: type the site's public IP address (or DNS name) and the range of ports its router forwards to the cameras - e.g. 203.0.113.9, ports 10000 to 10255. MxScout tries every port and lists each MOBOTIX camera that answers, ready to tick and add like any other. Sites are remembered, so scanning one again is a click.");
            // The same button stops a running scan, because a non-null _cts means a scan is in
            // progress.
            _scanBtn.Click += (_, __) => { if (_cts != null) _cts.Cancel(); else StartScan(); };

            // Build the dock column first and add it after so splitter order is right.
            Controls.Add(split);
            // WinForms docks the controls added last first. The button row (added below), then
            // top, then progRow claim their edges, and split fills what remains.
            Controls.Add(progRow);
            Controls.Add(top);
            // Adopt mode hides the scan controls and relabels the add buttons. The button row
            // still has to be added after this block so that the extra button is already in it.
            if (_adoptMode)
            {
                Text = "MxScout - Pending Adoption";
                top.Visible = false;
                _progress.Visible = false;
                addBtn.Text = "Adopt Ticked + Create Layout...";
                addNoLayout.Text = "Adopt Ticked";
                var ignoreBtn = new Button { Text = "Ignore Selected", AutoSize = true };
                tips.SetToolTip(ignoreBtn, "Hide the selected camera(s) from Pending Adoption for good - e.g. a camera that belongs to someone else.\nSettings > Start-up > \"Show ignored cameras again\" brings them back.");
                ignoreBtn.Click += (_, __) =>
                {
                    // The selection is copied to a list first, because removing items while
                    // enumerating SelectedItems would change the collection mid-loop.
                    foreach (ListViewItem it in _list.SelectedItems.Cast<ListViewItem>().ToList())
                    {
                        CameraWatcher.Ignore((FoundDevice)it.Tag);
                        _list.Items.Remove(it);
                    }
                };
                btnRow.Controls.Add(ignoreBtn);
                // At child index 3 of the RightToLeft row, the Ignore button sits just left of
                // Close and the two Adopt buttons.
                btnRow.Controls.SetChildIndex(ignoreBtn, 3);
            }
            Controls.Add(btnRow);

            // Each network becomes one checked-list entry. Entries whose adapter looks virtual
            // start unticked.
            _networks = Net.ListNetworks();
            foreach (var n in _networks)
            {
                // The adapter's description and name are matched together, ignoring case. A name
                // such as "vEthernet (WSL)" therefore counts as virtual.
                bool virt = System.Text.RegularExpressions.Regex.IsMatch(n.Description + " " + n.AdapterName, "Hyper-V|VirtualBox|VMware|vEthernet|TAP|VPN|WSL|Docker|Loopback", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The second argument is the initial check state, so only adapters that don't look
                // virtual start ticked.
                _nets.Items.Add($"{n.AdapterName}  -  this PC is {n.Address}/{n.PrefixLength}  -  scans {n.Range}  ({n.Range.Count} addresses)   [{n.Description}]", !virt);
            }
            // If every adapter looked virtual, the first one is ticked anyway, so Shown still has
            // something to scan.
            if (_nets.Items.Count > 0 && _nets.CheckedItems.Count == 0) _nets.SetItemChecked(0, true);
            if (_nets.Items.Count == 0)
                _status.Text = "This PC has no active network connection - type an address range on the right.";

            _factory.Checked = ConfigStore.Config.Settings.TryFactoryLogin;
            // Every toggle of the factory-login box is written straight back to the saved
            // settings, so the next window opens with the same choice.
            _factory.CheckedChanged += (_, __) => { ConfigStore.Config.Settings.TryFactoryLogin = _factory.Checked; ConfigStore.NotifyChanged("settings"); };
            // This runs at Load, once the split has its real width. It leaves about 380 pixels for
            // the preview, but never less than 300 for the list. Panel2 is the fixed panel, so
            // later resizes only change the list's width.
            Load += (_, __) => { split.SplitterDistance = Math.Max(300, split.Width - 380); };
            // In scan mode the scan starts by itself as soon as the window appears, provided at
            // least one network is ticked. Adopt mode never auto-scans.
            Shown += (_, __) => { if (!_adoptMode && (_nets.CheckedItems.Count > 0 || _extra.Text.Length > 0)) StartScan(); };
            // Cancels any running scan and shuts the live preview stream, so neither keeps working
            // against a closed form.
            FormClosing += (_, __) => { _cts?.Cancel(); StopPreview(); };
        }

        // ------------------------------------------------------------------

        private void StartScan()
        {
            // The ticked networks come first, then each typed part. Any typed part that can't be
            // used aborts the whole scan before anything starts.
            var ranges = new List<IpRange>();
            for (int i = 0; i < _nets.Items.Count; i++)
                if (_nets.GetItemChecked(i)) ranges.Add(_networks[i].Range);
            foreach (var part in _extra.Text.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var r = IpRange.Parse(part);
                if (r == null)
                {
                    MessageBox.Show(this, $"\"{part}\" isn't an address range MxScout understands.\n\nExamples: 192.168.10.0/24   10.0.5.20-80   172.16.1.45", "Scan for Cameras", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    return;
                }
                // The limit is inclusive: a /16 has exactly 65,536 addresses and passes, while
                // anything larger is refused.
                if (r.Count > 65536)
                {
                    MessageBox.Show(this, $"\"{part}\" is {r.Count:N0} addresses - too many. Please scan /16 or smaller.", "Scan for Cameras");
                    return;
                }
                ranges.Add(r);
            }
            if (ranges.Count == 0)
            {
                MessageBox.Show(this, "Tick at least one network, or type an address range.", "Scan for Cameras");
                return;
            }
            // The scanned ranges are saved for later use. Single addresses are left out and spaces
            // are removed, so the same range typed twice is stored once.
            ConfigStore.Config.Settings.WatchRanges =
                ranges.Where(r => r.Count > 1)          // skip 1-address ranges
                      .Select(r => r.ToString().Replace(" ", "")).Distinct().ToList();
            ConfigStore.NotifyChanged("settings");

            // Each scan gets its own Discovery. Its Found, Updated and Progress events arrive off
            // the UI thread, so every handler goes through UI().
            _disc = new Discovery { IncludeNonMobotix = _showOthers.Checked, TryFactoryLogin = _factory.Checked };
            _disc.Found += d => UI(() => AddOrUpdateRow(d));
            _disc.Updated += d => UI(() => AddOrUpdateRow(d));
            _disc.Progress += (done, total) => UI(() =>
            {
                // A total of 0 still gives a maximum of 1, and Value is clamped because a
                // ProgressBar throws when Value exceeds Maximum.
                _progress.Maximum = Math.Max(1, total);
                _progress.Value = Math.Min(done, _progress.Maximum);
                _status.Text = $"Scanning... {done:N0} of {total:N0} addresses checked, {_list.Items.Count} camera(s) found";
            });
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _scanBtn.Text = "Stop";
            // The scan thread captures this local copy, so a later scan or Add by Address that
            // replaces _disc doesn't change the Discovery this run uses.
            var disc = _disc;
            new Thread(() =>
            {
                // Any failure in the scan ends the run; the button and status are still reset
                // below, and the status says why it stopped.
                string failed = null;
                try { disc.Run(ranges, ct); } catch (Exception ex) { failed = ex.Message; }
                UI(() =>
                {
                    // _cts is cleared only here, on the UI thread once the run has really ended,
                    // so Stop followed by a quick click can't start a second overlapping scan.
                    _cts = null;
                    _scanBtn.Text = "Scan Again";
                    // These counts cover every row in the list, including rows kept from earlier
                    // scans or added by address. Only recording rows are excluded from n.
                    int n = _list.Items.Cast<ListViewItem>().Count(i => !((FoundDevice)i.Tag).IsRecording);
                    int rd = _list.Items.Cast<ListViewItem>().Count(i => ((FoundDevice)i.Tag).State == DeviceState.Ready);
                    int np = _list.Items.Cast<ListViewItem>().Count(i => ((FoundDevice)i.Tag).State == DeviceState.NeedsPassword);
                    _status.Text = failed != null ? $"The scan stopped with an error ({failed}). {n} camera(s) found."
                        : ct.IsCancellationRequested
                        ? $"Stopped. {n} camera(s) found."
                        : $"Done. {n} camera(s) found: {rd} ready" + (np > 0 ? $", {np} need a password (select them and click Set Password...)" : "") + ".";
                    // The bar is filled on every ending, whether the scan finished, was stopped or
                    // failed.
                    _progress.Value = _progress.Maximum;
                });
            }) { IsBackground = true, Name = "Camera scan" }.Start();
        }

        /// <summary>
        /// Queues the action onto the UI thread without waiting for it. Queued actions run in the
        /// order they were posted. Calls that arrive after the window is gone, or before its handle
        /// exists, are dropped, and an error from BeginInvoke itself is swallowed.
        /// </summary>
        private void UI(Action a)
        {
            if (IsDisposed || !IsHandleCreated) return;
            try { BeginInvoke(a); } catch { }
        }

        /// <summary>
        /// Matches by object identity through the row's Tag. Another FoundDevice with the same
        /// address is a different row as far as this lookup is concerned.
        /// </summary>
        private ListViewItem FindRow(FoundDevice d)
            => _list.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag == d);

        /// <summary>
        /// Creates or refreshes the one row for d and keeps the "In System" column in step with the
        /// saved cameras. Recording sources and live devices fill the columns differently. New rows
        /// get a default tick; existing rows only gain one when they first become usable.
        /// </summary>
        private void AddOrUpdateRow(FoundDevice d)
        {
            var row = FindRow(d);
            bool isNew = row == null;
            if (isNew)
            {
                row = new ListViewItem { Tag = d };
                // Sub-item 0 is the row's own Text, the Status column. Seven more give the eight
                // columns, so indexes 1 to 7 below always exist.
                for (int i = 1; i < 8; i++) row.SubItems.Add("");
            }
            var known = Discovery.FindKnown(d);
            // KnownCameraId is reset on every refresh, so it is empty whenever no saved camera
            // matches the device.
            d.KnownCameraId = known?.Id ?? "";
            row.ImageKey = d.State.ToString();
            row.Text = d.StateText;
            if (d.IsRecording)
            {
                row.SubItems[1].Text = known == null ? "No" : "Yes";
                row.SubItems[2].Text = d.Name;
                // Recordings have no address, so the IP column shows the kind of source, and the
                // Firmware column is left blank.
                row.SubItems[3].Text = d.SourceKind == "folder" ? "(recording folder)" : "(clip files)";
                row.SubItems[4].Text = d.Mac;
                row.SubItems[5].Text = d.Model;
                row.SubItems[6].Text = "";
                row.SubItems[7].Text = d.Note;
                // Recordings already saved are grey; new ones are blue.
                row.ForeColor = known != null ? Color.Gray : Color.FromArgb(30, 80, 150);
                row.ToolTipText = $"{d.Name}\n{d.Model}: {d.SourcePath}\nRecorded {d.Note}" +
                    (d.ClipFiles.Count > 1 ? $"\n{d.ClipFiles.Count} clips" : "") +
                    (known != null ? $"\n\nAlready in your Video Sources as \"{known.Display}\"" : "\n\nTick it and add it to play it back.");
                if (isNew)
                {
                    _list.Items.Add(row);
                    // A new recording is ticked only if it isn't already saved.
                    row.Checked = known == null;
                }
                if (row.Selected) ShowPreview();
                return;
            }
            // A saved camera found at a different address shows "Yes (new IP)". Adding it again
            // moves the saved camera to the new host.
            string inSys = known == null ? "No" : (known.Host != d.Ip ? "Yes (new IP)" : "Yes");
            row.SubItems[1].Text = inSys;
            row.SubItems[2].Text = d.Name.Length > 0 ? d.Name : d.Hostname;
            row.SubItems[3].Text = d.Ip + (d.Port != 80 ? ":" + d.Port : "");
            row.SubItems[4].Text = d.Mac;
            row.SubItems[5].Text = d.Model;
            row.SubItems[6].Text = d.Firmware;
            row.SubItems[7].Text = d.Note;
            row.ForeColor = known != null ? Color.Gray : (d.State == DeviceState.NotMobotix ? Color.DarkGray : SystemColors.WindowText);
            row.ToolTipText = $"{row.SubItems[2].Text}\n{d.Ip}   {d.Mac}\nModel {d.Model}  {d.Firmware}\n{d.StateText}: {d.Note}" +
                (known != null ? $"\n\nAlready in your Video Sources as \"{known.Display}\"" : "") +
                (d.FactoryIp.Length > 0 ? $"\nRecording folder name on a file server: {d.FactoryIp.Replace('.', '_')}" : "") +
                (d.RecordingShare.Length > 0 ? $"\nCamera records to: {d.RecordingShare}" : "");
            if (isNew)
            {
                // Another scan gives new objects: the earlier row for the same address is replaced, not repeated.
                var dup = _list.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Tag is FoundDevice o && !o.IsRecording && o.Ip == d.Ip && o.Port == d.Port);
                // The replaced row's tick and position are lost; the new row is appended at the
                // end and ticked by the rule below.
                if (dup != null) _list.Items.Remove(dup);
                _list.Items.Add(row);
                // Pre-tick new MOBOTIX cameras; the rest start unticked.
                row.Checked = known == null && d.IsMobotix;
            }
            else if (d.State == DeviceState.Ready && known == null && !_userTouched.Contains(d))
            {
                row.Checked = true; // it just got a working login and is new - tick it
            }
            if (row.Selected) ShowPreview();
        }

        /// <summary>
        /// Re-sorts every row in place. Clicking the current column flips the direction, and any
        /// other column starts ascending. Because _sortCol starts at 3, the first click on IP
        /// Address sorts descending.
        /// </summary>
        private void SortBy(int col)
        {
            _sortAsc = col == _sortCol ? !_sortAsc : true;
            _sortCol = col;
            var items = _list.Items.Cast<ListViewItem>().ToList();
            IComparable Key(ListViewItem i) => col == 3 ? (IComparable)IpKey(((FoundDevice)i.Tag).Ip) : i.SubItems[col].Text;
            items = _sortAsc ? items.OrderBy(Key).ToList() : items.OrderByDescending(Key).ToList();
            _list.BeginUpdate();
            _list.Items.Clear();
            _list.Items.AddRange(items.ToArray());
            _list.EndUpdate();
        }

        /// <summary>
        /// Gives the IPv4 address as a number through Net.ToUInt. Anything that isn't an IPv4
        /// literal, such as a DNS name or an IPv6 address, gets long.MaxValue and so sorts last
        /// when ascending.
        /// </summary>
        private static long IpKey(string ip)
        {
            System.Net.IPAddress a;
            if (!System.Net.IPAddress.TryParse(ip, out a) || a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return long.MaxValue;
            return Net.ToUInt(a);
        }

        private void List_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.A)
            {
                foreach (ListViewItem it in _list.Items) it.Selected = true;
                // Marking the key handled keeps Ctrl+A from going on to the list's default key
                // handling.
                e.Handled = true;
            }
        }

        private ContextMenuStrip BuildListMenu()
        {
            var ms = new ContextMenuStrip();
            ms.Items.Add("Select all  (Ctrl+A)", null, (_, __) => { foreach (ListViewItem it in _list.Items) it.Selected = true; });
            ms.Items.Add("Tick all", null, (_, __) => { foreach (ListViewItem it in _list.Items) it.Checked = true; });
            ms.Items.Add("Untick all", null, (_, __) => { foreach (ListViewItem it in _list.Items) it.Checked = false; });
            ms.Items.Add("Tick selected", null, (_, __) => { foreach (ListViewItem it in _list.SelectedItems) it.Checked = true; });
            ms.Items.Add(new ToolStripSeparator());
            // In menu text "&&" shows a single ampersand instead of marking a shortcut letter.
            ms.Items.Add("User && Password...", Icons.Get("password", Dpi.S(16)), (_, __) => SetPasswordForSelection());
            ms.Items.Add("Open camera's web page", Icons.Get("web", Dpi.S(16)), (_, __) =>
            {
                // Only the first selected row is opened. Failures to start the browser are
                // ignored.
                if (_list.SelectedItems.Count == 0) return;
                var d = (FoundDevice)_list.SelectedItems[0].Tag;
                try { Browser.Open(CameraApi.BaseUrl(d.Ip, d.Port)); } catch { }
            });
            ms.Items.Add(new ToolStripSeparator());
            ms.Items.Add("Remove from this list", Icons.Get("delete", Dpi.S(16)), (_, __) =>
            {
                // The selection is copied before removal so that the loop isn't walking a
                // collection it changes.
                foreach (var it in _list.SelectedItems.Cast<ListViewItem>().ToList()) _list.Items.Remove(it);
            });
            return ms;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The hook is attached only after the form loads, so the constructor's own ticks
            // aren't counted. Once attached, any change to a row's box, made by hand or by code,
            // marks that device so AddOrUpdateRow stops auto-ticking it.
            _list.ItemCheck += (_, ev) =>
            {
                if (ev.Index >= 0 && ev.Index < _list.Items.Count)
                    _userTouched.Add((FoundDevice)_list.Items[ev.Index].Tag);
            };
        }

        // ---------- preview ----------

        private void ShowPreview()
        {
            // With several rows selected, the preview follows the last entry in SelectedItems.
            var sel = _list.SelectedItems.Count > 0 ? (FoundDevice)_list.SelectedItems[_list.SelectedItems.Count - 1].Tag : null;
            // A recording only ever shows its stored snapshot. Any live stream from the previous
            // selection is stopped first.
            if (sel != null && sel.IsRecording)
            {
                StopPreview();
                _previewDev = sel;
                _previewTitle.Text = sel.Name;
                _previewInfo.Text = sel.Model + "\n" + sel.SourcePath + "\nRecorded:  " + sel.Note
                    + (sel.FactoryIp.Length > 0 ? "\nCamera MAC (from the folder name):  " + sel.Mac : "");
                _previewMsg.Visible = false;
                Image shot = null;
                if (sel.Snapshot != null)
                    try { shot = new Bitmap(new MemoryStream(sel.Snapshot)); } catch { }
                if (shot == null)
                {
                    Msg("Recordings - no preview picture available.\nThey'll still play in Playback.");
                    return;
                }
                // The new image is put in place before the old one is disposed, so the PictureBox
                // never holds a disposed image.
                var old = _preview.Image;
                _preview.Image = shot;
                if (old != null) old.Dispose();
                return;
            }
            // Always refresh the details panel (model / firmware arrive after the
            // row is first created); only rebuild the live picture when the camera changes.
            if (sel != null)
            {
                _previewTitle.Text = sel.Name.Length > 0 ? sel.Name : sel.Ip;
                _previewInfo.Text = "IP address:  " + sel.Ip + "\nMAC address:  " + (sel.Mac.Length > 0 ? sel.Mac : "(unknown)")
                                     + "\nModel:  " + sel.Model + "   " + sel.Firmware
                                     + (sel.FactoryIp.Length > 0 ? "\nRecording folder:  " + sel.FactoryIp.Replace('.', '_') : "")
                                     + (sel.RecordingShare.Length > 0 ? "\nRecords to:  " + sel.RecordingShare : "");
            }
            // Refreshes for the same camera while its stream is already running stop here. Each
            // Updated event only updates the text above and doesn't restart the stream.
            if (ReferenceEquals(sel, _previewDev) && sel != null && sel.State == DeviceState.Ready && _previewStream != null) return;

            // Any other change, such as a different camera, a new state or no stream yet, tears
            // the old stream down and builds the preview afresh.
            StopPreview();
            _previewDev = sel;
            if (sel == null)
            {
                Msg("Select a camera in the list to preview it.");
                return;
            }
            switch (sel.State)
            {
                case DeviceState.Ready:
                    _previewMsg.Visible = false;
                    // The stored snapshot fills the picture while the stream connects. A snapshot
                    // that doesn't decode is simply skipped.
                    if (sel.Snapshot != null)
                        try { var old = _preview.Image; _preview.Image = new Bitmap(new MemoryStream(sel.Snapshot)); if (old != null) old.Dispose(); } catch { }
                    _previewStream = new LiveStream(sel.Ip, sel.Port, sel.User, sel.Password,
                            new StreamProfile { Fps = 4, PreviewWidth = 640, PreviewHeight = 480, Quality = 60 });
                    {
                        // Each handler remembers its own stream. A frame from a stream that has
                        // since been replaced is disposed instead of shown.
                        var me = _previewStream;
                        _previewStream.FrameReady += b => UI(() =>
                        {
                            if (!ReferenceEquals(me, _previewStream)) { b.Dispose(); return; }
                            var old = _preview.Image;
                            _preview.Image = b;
                            if (old != null) old.Dispose();
                        });
                    }
                    // The stream is started only after the frame handler is attached, so no frame
                    // arrives with nothing to receive it.
                    _previewStream.Start();
                    break;
                case DeviceState.NeedsPassword:
                    Msg("🔒  This camera needs its password before it can show a picture.\n\nClick \"Set Password...\" below.");
                    break;
                case DeviceState.DifferentSubnet:
                    Msg("This camera is on a different subnet (probably still on its factory 10.x address).\n\nClick \"Set Network Address...\" below to give it an address on your network - MxScout reaches it for you, no cables or settings to change on this PC.");
                    break;
                case DeviceState.Checking:
                    Msg("Checking this camera...");
                    break;
                case DeviceState.NotMobotix:
                    Msg("This device isn't a MOBOTIX camera.");
                    break;
                default:
                    Msg("This camera didn't answer properly:\n" + sel.Note + "\n\nIt may be restarting - try Scan Again in a minute.");
                    break;
            }
        }

        /// <summary>
        /// Shows text over the picture area: the label is brought in front of the PictureBox, and
        /// the current image is cleared and disposed.
        /// </summary>
        private void Msg(string text)
        {
            _previewMsg.Text = text;
            _previewMsg.Visible = true;
            _previewMsg.BringToFront();
            var old = _preview.Image;
            _preview.Image = null;
            if (old != null) old.Dispose();
        }

        private void StopPreview()
        {
            // Disposing the stream is the only stop step used. _previewDev keeps its value, so
            // ShowPreview decides on its own whether to restart.
            if (_previewStream != null) { _previewStream.Dispose(); _previewStream = null; }
        }

        private void SetAddressForSelection()
        {
            // Exactly one row must be selected. Recordings, which have a SourceKind, are refused,
            // and so are other devices unless they are on a different subnet.
            var sel = _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as FoundDevice : null;
            if (sel == null || sel.SourceKind.Length > 0 || (!sel.IsMobotix && sel.State != DeviceState.DifferentSubnet))
            {
                MessageBox.Show(this, "Select one camera in the list first (click its row).", Text);
                return;
            }
            // Every address already in the list is passed to the dialog as taken.
            var taken = _list.Items.Cast<ListViewItem>().Select(i => (i.Tag as FoundDevice)?.Ip).Where(x => !string.IsNullOrEmpty(x));
            string newIp;
            using (var f = new SetAddressForm(_tips, sel, _networks, taken))
            {
                f.ShowDialog(this);
                // An empty NewIp means the dialog was cancelled or changed nothing.
                newIp = f.NewIp;
            }
            if (string.IsNullOrEmpty(newIp)) return;
            new Thread(() =>
            {
                // Re-check the camera at its new address right away - no second scan needed.
                var fresh = (_disc ?? new Discovery()).CheckSingle(newIp, 80, CancellationToken.None);
                UI(() =>
                {
                    var old = FindRow(sel);
                    // The old row is always removed. If the camera doesn't answer at its new
                    // address, fresh is null and the camera leaves the list until it is found
                    // again.
                    if (old != null) _list.Items.Remove(old);  // re-added below under its new address
                    if (fresh != null) AddOrUpdateRow(fresh);
                });
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Tries one user name and password on several cameras at once. Each camera is tested on
        /// its own thread, and its old login is put back if the new one fails.
        /// </summary>
        private void SetPasswordForSelection()
        {
            var devs = _list.SelectedItems.Cast<ListViewItem>()
                .Select(i => (FoundDevice)i.Tag).Where(d => d.IsMobotix).ToList();
            if (devs.Count == 0)
            {
                // With nothing selected, the ticked camera rows are used instead.
                devs = _list.CheckedItems.Cast<ListViewItem>()
                    .Select(i => (FoundDevice)i.Tag).Where(d => d.IsMobotix).ToList();
            }
            if (devs.Count == 0)
            {
                MessageBox.Show(this, "Select the camera(s) first (click a row; Ctrl+click for several).", "Set Password");
                return;
            }
            using (var dlg = new PasswordDialog(_tips,
                       devs.Count == 1 ? (devs[0].Name.Length > 0 ? devs[0].Name : devs[0].Ip) : $"{devs.Count} cameras",
                       devs[0].User.Length > 0 ? devs[0].User : "admin"))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                foreach (var d in devs)
                {
                    // The current login is kept so a failed attempt can restore it, instead of
                    // leaving the device holding a password known to be wrong.
                    string oldU = d.User, oldP = d.Password;
                    d.User = dlg.User;
                    d.Password = dlg.Password;
                    // The row shows Checking at once, before the background test begins.
                    d.State = DeviceState.Checking;
                    d.Note = "Trying the new password...";
                    AddOrUpdateRow(d);
                    var dev = d;
                    new Thread(() =>
                    {
                        // A fresh one: turning the factory login off on the scan's own would stop later adds trying it.
                        var disc = new Discovery();
                        disc.TryFactoryLogin = false;   // keep what the user typed
                        // Tests the login just stored on the device. The result is read from the
                        // device's State when this call returns.
                        disc.TryLogins(dev, null);
                        if (dev.State != DeviceState.Ready)
                        {
                            dev.User = oldU; dev.Password = oldP;
                            // "That password didn't work" replaces the note only when the camera
                            // still asks for a password. Other failures keep the note Discovery
                            // set.
                            dev.Note = dev.State == DeviceState.NeedsPassword ? "That password didn't work" : dev.Note;
                        }
                        UI(() =>
                        {
                            AddOrUpdateRow(dev);
                            var row = FindRow(dev);
                            // A camera that now logs in is ticked, even if the user changed its
                            // box earlier.
                            if (row != null && dev.State == DeviceState.Ready) row.Checked = true;
                            ShowPreview();
                        });
                    }) { IsBackground = true }.Start();
                }
            }
        }

        /// <summary>
        /// Checks one host the scan can't reach, at a typed address with an optional port. The
        /// result is added to the list even when the device doesn't identify as a camera.
        /// </summary>
        private void AddManual()
        {
            var input = InputDialog.Ask(this, _tips, "Add Camera by Address",
                "Camera's IP address or DNS name (add :port if it isn't 80):", "",
                "Examples:\n   192.168.0.161\n   camera1.site.example\n   mycam.dyndns.org:8080");
            if (string.IsNullOrWhiteSpace(input)) return;
            input = input.Trim();
            int port = 80;
            string host = input;
            int colon = input.LastIndexOf(':');
            // The port is split at the last colon: "mycam.dyndns.org:8080" gives host
            // mycam.dyndns.org and port 8080. A leading colon, or text after the colon that isn't
            // a number, leaves the whole input as the host on port 80.
            if (colon > 0 && int.TryParse(input.Substring(colon + 1), out int p)) { port = p; host = input.Substring(0, colon); }
            // With no scan Discovery yet, one is created and kept in _disc, so later manual adds
            // and address changes share it.
            var disc = _disc ?? (_disc = new Discovery { TryFactoryLogin = _factory.Checked });
            _status.Text = "Checking " + host + "...";
            new Thread(() =>
            {
                var d = disc.CheckSingle(host, port, CancellationToken.None);
                UI(() =>
                {
                    if (d == null) { _status.Text = host + " didn't answer."; return; }
                    if (!d.IsMobotix)
                    {
                        // A device that answered but didn't identify as a camera is still treated
                        // as one. NotMobotix becomes Error, so the row isn't greyed out and Set
                        // Password accepts it.
                        d.Note = "Didn't identify as MOBOTIX - added anyway";
                        d.IsMobotix = true;
                        if (d.State == DeviceState.NotMobotix) d.State = DeviceState.Error;
                    }
                    AddOrUpdateRow(d);
                    var row = FindRow(d);
                    // Selecting the row brings up its preview through SelectedIndexChanged.
                    // EnsureVisible scrolls it into view.
                    if (row != null) { row.Checked = true; row.Selected = true; row.EnsureVisible(); }
                    _status.Text = host + ": " + d.StateText;
                });
            }) { IsBackground = true }.Start();
        }

        // Scan a public/remote site (e.g. 203.0.113.9) whose router forwards a
        // range of ports to its cameras: every port in the range is checked.
        private void ScanRemoteSite()
        {
            // A remote scan uses the same _cts and Stop button as a local scan, so only one of
            // them can run at a time.
            if (_cts != null)
            {
                MessageBox.Show(this, "A scan is running. Click Stop (or wait for it to finish) first.", "Scan for Cameras");
                return;
            }
            string host, site;
            int first, last;
            using (var d = new RemoteSiteDialog(_tips))
            {
                if (d.ShowDialog(this) != DialogResult.OK) return;
                // The site's name labels every status message, falling back to the host when no
                // name was given.
                host = d.Host; site = d.SiteName.Length > 0 ? d.SiteName : d.Host;
                first = d.FirstPort; last = d.LastPort;
            }

            _disc = new Discovery { IncludeNonMobotix = _showOthers.Checked, TryFactoryLogin = _factory.Checked };
            int found = 0;
            // found counts only Found events, and is changed only on the UI thread, where every
            // one of these handlers runs.
            _disc.Found += d => UI(() => { found++; AddOrUpdateRow(d); });
            _disc.Updated += d => UI(() => AddOrUpdateRow(d));
            _disc.Progress += (done, total) => UI(() =>
            {
                _progress.Maximum = Math.Max(1, total);
                _progress.Value = Math.Min(done, _progress.Maximum);
                _status.Text = $"{site}: {done:N0} of {total:N0} ports checked ({first}-{last}), {found} camera(s) found";
            });
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _scanBtn.Text = "Stop";
            _status.Text = $"{site}: checking ports {first}-{last} on {host}...";
            var disc = _disc;
            string h = host;
            new Thread(() =>
            {
                string err = "";
                // RunPorts returns an error text, and an empty string means success. An
                // exception's message is reported the same way.
                try { err = disc.RunPorts(h, first, last, ct); }
                catch (Exception ex) { err = ex.Message; }
                UI(() =>
                {
                    _cts = null;
                    _scanBtn.Text = "Scan Again";
                    _progress.Value = _progress.Maximum;
                    // The final counts include only live-device rows whose address is this host,
                    // ignoring case, so rows from local scans aren't counted.
                    var siteDevs = _list.Items.Cast<ListViewItem>().Select(i => (FoundDevice)i.Tag)
                        .Where(d => !d.IsRecording && string.Equals(d.Ip, h, StringComparison.OrdinalIgnoreCase)).ToList();
                    int n = siteDevs.Count;
                    int np = siteDevs.Count(d => d.State == DeviceState.NeedsPassword);
                    _status.Text = err.Length > 0
                        ? $"{site}: {err}"
                        : ct.IsCancellationRequested
                            ? $"{site}: stopped. {n} camera(s) found."
                            : n == 0
                                ? $"{site}: nothing answered like a MOBOTIX camera on ports {first}-{last} of {h}. Check the address and the port forwarding at the site" + (_showOthers.Checked ? "." : " (tick \"Also list web devices that aren't MOBOTIX\" to see what else answers).")
                                : $"{site}: done. {n} camera(s) found on ports {first}-{last}" + (np > 0 ? $"; {np} need a password (select them and click Set Password...)" : "") + ". Tick the ones you want and add them.";
                });
            }) { IsBackground = true, Name = "Remote site scan" }.Start();
        }

        // ----- recordings (folders / .mxg files) -------------------------------

        private void PickRecordingFolder()
        {
            using (var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Pick a MOBOTIX recording folder: a camera's folder (like 10_12_154_52), the share the cameras record to, or a folder of .mxg clips.",
                ShowNewFolderButton = false
            })
            {
                // A picked folder is passed on as a one-item list, the same form a drop or a
                // multi-file pick uses.
                if (dlg.ShowDialog(this) == DialogResult.OK) AddRecordings(new[] { dlg.SelectedPath });
            }
        }

        private void PickClipFiles()
        {
            using (var dlg = new System.Windows.Forms.OpenFileDialog
            {
                Filter = "MOBOTIX clips (*.mxg)|*.mxg|All files|*.*",
                Multiselect = true,
                Title = "Pick MXG clip files"
            })
            {
                // Every picked file goes in one call; each becomes its own source, as the menu
                // text says.
                if (dlg.ShowDialog(this) == DialogResult.OK) AddRecordings(dlg.FileNames);
            }
        }

        // Look into the picked/dropped items, list what's found right away (as it
        // goes), then select and reveal the first new row so the Add button is
        // a click away.
        private void AddRecordings(string[] paths)
        {
            // The status names the single path, or gives the count when several items were picked
            // or dropped.
            _status.Text = "Looking for recordings in " + (paths.Length == 1 ? paths[0] : paths.Length + " items") + "...";
            int found = 0;
            ListViewItem firstNew = null;
            new Thread(() =>
            {
                string missing = "";
                try
                {
                    // Each source found is added on the UI thread as it is discovered. Find's
                    // return value is a message about what couldn't be used, shown at the end.
                    missing = RecordingSources.Find(paths, d => UI(() =>
                    {
                        found++;
                        AddOrUpdateRow(d);
                        // The first row added in this run is remembered, so it can be selected
                        // once the search ends.
                        if (firstNew == null) firstNew = FindRow(d);
                        _status.Text = $"Found {found} recording source(s)...";
                    }), CancellationToken.None);
                }
                catch (Exception ex) { missing = ex.Message; }
                // This action is queued after all the per-source callbacks, and they run in order,
                // so found is already final when it runs.
                UI(() =>
                {
                    _status.Text = (found > 0 ? $"Found {found} recording source(s) - tick them and click Add." : "") +
                                   (missing.Length > 0 ? (found > 0 ? "   " : "") + missing : "");
                    if (firstNew != null)
                    {
                        _list.SelectedItems.Clear();
                        firstNew.Selected = true;
                        firstNew.EnsureVisible();
                    }
                    else if (found == 0)
                    {
                        // The message box appears only when nothing at all was found. Otherwise
                        // the status line carries any message.
                        MessageBox.Show(this, (missing.Length > 0 ? missing : "No MOBOTIX recordings found there.") +
                            "\n\nMxScout looks for camera folders named like 10_12_154_52 (with numbered minute folders inside) and .mxg clip files.",
                            "Add Recordings", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                });
            }) { IsBackground = true, Name = "Find recordings" }.Start();
        }

        /// <summary>
        /// Copies every ticked row into the saved configuration and can put those cameras into a
        /// new layout. It then refreshes the rows, and closes the window only when a layout was
        /// made.
        /// </summary>
        private void AddTicked(bool makeLayout)
        {
            var devs = _list.CheckedItems.Cast<ListViewItem>().Select(i => (FoundDevice)i.Tag).ToList();
            if (devs.Count == 0)
            {
                MessageBox.Show(this, "Tick the box next to each camera you want to add.", "Add Cameras");
                return;
            }
            // Recordings have no login, so only live devices that aren't Ready count as pending.
            int pending = devs.Count(d => d.State != DeviceState.Ready && !d.IsRecording);
            if (pending > 0 && MessageBox.Show(this,
                    $"{pending} of the ticked cameras don't have a working login yet, so they'll show " +
                    "\"Wrong password\" until you set it (right-click the camera > Camera Properties).\n\nAdd them anyway?",
                    "Add Cameras", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            string layoutName = null;
            NavNode layoutFolder = null;
            if (makeLayout)
            {
                // A null answer means the layout dialog was cancelled, and nothing is added. The
                // suggested name comes from SuggestLayoutName.
                var made = NewLayoutDialog.Ask(this, _tips, "Create New Layout", SuggestLayoutName(devs), null);
                if (made == null) return;
                layoutName = made.Item1;
                layoutFolder = made.Item2;
            }

            var cfg = ConfigStore.Config;
            var ids = new List<string>();
            // Devices are handled in case-insensitive name order, so the new layout lists its
            // cameras in that order too.
            foreach (var d in devs.OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
            {
                // A device already in the configuration updates that camera. Otherwise a new
                // camera is appended.
                var c = Discovery.FindKnown(d);
                if (c == null)
                {
                    c = new Camera();
                    cfg.Cameras.Add(c);
                }
                if (d.IsRecording)
                {
                    RecordingSources.Apply(d, c);
                    ids.Add(c.Id);
                    d.KnownCameraId = c.Id;
                    continue;
                }
                c.Host = d.Ip;
                c.Port = d.Port;
                // Mac, Model and Firmware are copied only when the device reported them, so a
                // blank value never erases a saved one.
                if (d.Mac.Length > 0) c.Mac = d.Mac;
                if (d.Name.Length > 0) c.Name = d.Name;
                else if (c.Name.Length == 0) c.Name = d.Hostname.Length > 0 ? d.Hostname : d.Ip + (d.Port != 80 ? ":" + d.Port : "");
                if (d.Model.Length > 0) c.Model = d.Model;
                if (d.Firmware.Length > 0) c.Firmware = d.Firmware;
                if (d.RecordingShare.Length > 0) c.CameraReportedShare = d.RecordingShare;
                // The login is saved when it works or when a user name was typed. The password is
                // stored through Secrets.Protect, not as plain text.
                if (d.State == DeviceState.Ready || d.User.Length > 0)
                {
                    c.User = d.User;
                    c.PasswordProtected = Secrets.Protect(d.Password);
                }
                ids.Add(c.Id);
                d.KnownCameraId = c.Id;
            }
            if (makeLayout)
            {
                var node = new NavNode { Kind = NavKind.Layout, Name = layoutName, CameraIds = ids, Grid = GridMode.Auto };
                (layoutFolder != null ? layoutFolder.Children : cfg.Layouts).Add(node);
                CreatedLayout = node;
            }
            AddedAny = true;
            // Added cameras leave the pending-adoption list. Recordings were never on it.
            foreach (var d in devs.Where(x => !x.IsRecording)) CameraWatcher.Remove(d);

            // Back up each newly adopted camera's settings right away.
            var adopted = devs.Where(d => !d.IsRecording).Select(d => cfg.FindCamera(d.KnownCameraId)).Where(c => c != null).ToList();
            // Each adopted camera is backed up on a background thread, and a failed backup is
            // ignored so it can't stop the rest.
            new Thread(() => { foreach (var c in adopted) { try { CameraConfig.AutoBackup(c, "when adopted", out _); } catch { } } })
            { IsBackground = true }.Start();
            cfg.FirstRunDone = true;
            ConfigStore.NotifyChanged("cameras");

            OfferRecordingShares(devs.Where(x => !x.IsRecording).ToList());

            // Each added device now has a matching saved camera, so the refresh shows "Yes" in the
            // In System column.
            foreach (var d in devs) AddOrUpdateRow(d);   // refresh "In System" column
            int recAdded = devs.Count(x => x.IsRecording), camAdded = devs.Count - recAdded;
            _status.Text = "Added " + (camAdded > 0 ? $"{camAdded} camera(s)" : "") +
                           (camAdded > 0 && recAdded > 0 ? " and " : "") +
                           (recAdded > 0 ? $"{recAdded} recording(s)" : "") +
                           (makeLayout ? $" and created the layout \"{layoutName}\"." : ".");
            // Without a layout the window stays open, so more devices can be added.
            if (makeLayout)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        // Ticked cameras often record to a file-server share - offer to add that
        // share as a recording location so its recordings play back and export,
        // without making the user hunt for Tools > Settings > Recordings.
        private void OfferRecordingShares(List<FoundDevice> devs)
        {
            // For each distinct share the added cameras report that isn't already a recording
            // location, asks once whether to add it.
            var locs = ConfigStore.Config.Settings.RecordingLocations;
            foreach (var share in devs.Select(d => d.RecordingShare)
                        .Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
                        .Where(s => !locs.Any(l => l.Path.TrimEnd('\\').Equals(s.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))).ToList())
            {
                if (MessageBox.Show(this,
                        "These cameras say they record to the file server share:\n\n      " + share +
                        "\n\nAdd it to MxScout's recording locations so you can play back and export their recordings?" +
                        "\n(You can change this later in Tools > Settings > Recordings.)",
                        "Recordings found", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    locs.Add(new RecordingLocation { Path = share });
                    ConfigStore.NotifyChanged("settings");
                    // Each accepted share starts a background rescan of the recording library.
                    new Thread(RecordingLibrary.Rescan) { IsBackground = true }.Start();
                }
            }
        }

        /// <summary>
        /// When every name containing a dash has the same second part, that part names the layout:
        /// "cam-Lobby-1" and "cam-Lobby-2" suggest "Lobby Cameras". Names without a dash are
        /// ignored. Otherwise the suggestion is "Cameras" followed by today's date.
        /// </summary>
        private static string SuggestLayoutName(List<FoundDevice> devs)
        {
            var parts = devs.Select(d => d.Name.Split('-')).Where(p => p.Length > 1).Select(p => p[1]).ToList();
            if (parts.Count > 0 && parts.All(p => p == parts[0])) return parts[0] + " Cameras";
            return "Cameras " + DateTime.Now.ToString("yyyy-MM-dd");
        }
    }
}
