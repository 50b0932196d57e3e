/*
 * Lets the user pick one of this PC's networks, fill in a new address, mask, gateway and camera
 * login, and then runs a Readdress.Job on a background thread. Picking an adapter fills the mask
 * and gateway and clears an address that no longer fits that network. Find a Free One asks
 * Readdress for an unused address on its own thread. Go checks the inputs, then builds the job
 * with callbacks that pass log lines and yes/no questions back to the UI thread, and it shows the
 * result in the log pane. On success NewIp is set, and closing the form cancels a running job
 * through the shared token source.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    /// <summary>
    /// Sets a MOBOTIX camera's IP address. The plan is shown and confirmed before
    /// anything is written, the camera's settings are backed up, and the camera is
    /// restarted and waited for at its new address afterwards.
    /// </summary>
    public class SetAddressForm : Form
    {
        readonly FoundDevice _dev;
        readonly List<NetworkChoice> _nets;
        /// <summary>
        /// Addresses already known to be taken; they go to SuggestFree so that it won't offer them,
        /// and a null argument gives an empty set.
        /// </summary>
        readonly HashSet<string> _inUse;
        readonly ComboBox _adapter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(380) };
        readonly TextBox _ip = new TextBox { Width = Dpi.S(150) };
        readonly TextBox _mask = new TextBox { Width = Dpi.S(150) };
        readonly TextBox _gw = new TextBox { Width = Dpi.S(150) };
        readonly TextBox _user = new TextBox { Width = Dpi.S(150), Text = "admin" };
        readonly TextBox _pass = new TextBox { Width = Dpi.S(150), UseSystemPasswordChar = true };
        readonly RichTextBox _log = new RichTextBox { ReadOnly = true, Dock = DockStyle.Fill, BackColor = Color.White, Font = new Font("Segoe UI", Dpi.Pt(9f)) };
        readonly Button _go = new Button { Text = "Change Address", AutoSize = true };
        readonly Button _close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        readonly Button _free = new Button { Text = "Find a Free One", AutoSize = true };
        /// <summary>
        /// Null until the first Go, which replaces it on each run; FormClosing checks for null
        /// before cancelling it.
        /// </summary>
        CancellationTokenSource _cts;
        /// <summary>The address the camera ended up with, if it worked.</summary>
        public string NewIp { get; private set; }

        /// <summary>
        /// Builds the layout and wires the events, then selects a starting network, which fills the
        /// mask and gateway before the form is shown.
        /// </summary>
        public SetAddressForm(ToolTip tips, FoundDevice dev, List<NetworkChoice> nets, IEnumerable<string> inUse)
        {
            _dev = dev;
            _nets = nets.Where(n => !n.Address.ToString().StartsWith("10.") || true).ToList(); // all known, any range
            _inUse = new HashSet<string>(inUse ?? new string[0]);

            Text = "Set Network Address - " + (dev.Name.Length > 0 ? dev.Name : dev.Ip);
            Icon = Icons.AppIcon();
            Font = new Font("Segoe UI", Dpi.Pt(9f));
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = Dpi.Sz(640, 640);
            MinimizeBox = false;

            var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = Dpi.Pad(12, 10, 12, 4) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            var lab = new Label
            {
                AutoSize = true,
                MaximumSize = Dpi.Sz(600, 0),
                Padding = Dpi.Pad(0, 0, 0, 8),
                Text = "Camera: " + (dev.Name.Length > 0 ? dev.Name : "MOBOTIX camera") + "   " + dev.Model + "   MAC " + dev.Mac +
                       "\nIt's at " + dev.Ip + (dev.State == DeviceState.DifferentSubnet ? " - on a different subnet, so this PC can't talk to it directly." : ".") +
                       "\n\nMxScout will (1) " + (dev.State == DeviceState.DifferentSubnet ? "briefly add an address in the camera's subnet to this PC - Windows asks for permission once, " : "") +
                       "back up the camera's settings, show you exactly what it will change and ask, write the new address, restart the camera and wait for it at the new address."
            };
            grid.Controls.Add(lab);
            grid.SetColumnSpan(lab, 2);

            // The adapter items are added in the same order as nets, so an index found in nets
            // later picks the same entry in the combo box.
            foreach (var n in nets) _adapter.Items.Add(n);
            AddRow(tips, grid, "Your network:", _adapter,
                "The network the camera should join (this PC's connection to it). The new address, mask and router are taken from it.\nPick the adapter the camera is plugged into (same switch / cable).");
            var ipRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            ipRow.Controls.Add(_ip);
            ipRow.Controls.Add(_free);
            AddRow(tips, grid, "New address:", ipRow,
                "The camera's new IP address on your network. MxScout suggests a free one near the top of the range (usually outside what the router hands out automatically). Make sure nothing else uses it - Find a Free One checks that nothing answers there.");
            AddRow(tips, grid, "Subnet mask:", _mask,
                "Usually 255.255.255.0 on an office/home network. Filled in from this PC's connection.");
            AddRow(tips, grid, "Router (gateway):", _gw,
                "Your network's router, filled in from this PC's connection. The camera needs it to reach anything outside your network (time server, e-mail).");
            AddRow(tips, grid, "Camera user:", _user, "An admin user on the camera. New cameras: admin.");
            AddRow(tips, grid, "Camera password:", _pass,
                "That user's password. New cameras: meinsm (MOBOTIX's factory password - change it afterwards!).\nMxScout uses it only for this change and doesn't keep it here.");

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = Dpi.Pad(10) };
            buttons.Controls.Add(_close);
            buttons.Controls.Add(_go);
            tips.SetToolTip(_go, "Start: back up, show the changes for your OK, write the new address, restart the camera, wait for it at the new address.");

            var progress = new GroupBox { Text = "Steps", Dock = DockStyle.Fill, Padding = Dpi.Pad(8) };
            progress.Controls.Add(_log);
            Controls.Add(progress);
            Controls.Add(grid);
            Controls.Add(buttons);
            CancelButton = _close;

            // This handler is attached before SelectedIndex is set below, so that the first
            // selection already runs FillFromAdapter.
            _adapter.SelectedIndexChanged += (s, e) => FillFromAdapter();
            _free.Click += (s, e) => FindFree();
            _go.Click += (s, e) => Go();
            FormClosing += (s, e) => { if (_cts != null) _cts.Cancel(); };
            // prefer a network outside 10.x
            int guess = nets.FindIndex(n => !n.Address.ToString().StartsWith("10."));
            if (_adapter.Items.Count > 0) _adapter.SelectedIndex = guess >= 0 ? guess : 0;
            // Runs after the initial selection, so FindFree searches the network chosen above; an
            // address already typed is kept.
            Shown += (s, e) => { if (_ip.Text.Length == 0) FindFree(); _pass.Focus(); };
        }

        /// <summary>
        /// Puts a label and its control in the next two cells of the two-column grid, and both
        /// share the same tooltip.
        /// </summary>
        void AddRow(ToolTip tips, TableLayoutPanel grid, string label, Control c, string tip)
        {
            var l = new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Padding = Dpi.Pad(0, 6, 8, 0) };
            grid.Controls.Add(l);
            grid.Controls.Add(c);
            tips.SetToolTip(l, tip); tips.SetToolTip(c, tip);
        }

        NetworkChoice Net { get { return _adapter.SelectedItem as NetworkChoice; } }
        // Where a question to the user should be asked from - the progress window this form opened, if any.
        StageProgress ActiveStage { get { return Application.OpenForms.OfType<StageProgress>().LastOrDefault(f => f.Owner == this); } }

        /// <summary>
        /// With no network selected this does nothing. A null gateway leaves the router box empty.
        /// </summary>
        void FillFromAdapter()
        {
            var n = Net;
            if (n == null) return;
            _mask.Text = n.Mask;
            _gw.Text = n.Gateway == null ? "" : n.Gateway.ToString();
            // keep an address that fits the chosen network; otherwise clear it
            if (_ip.Text.Length > 0 && !InNet(_ip.Text, n)) _ip.Text = "";
        }

        /// <summary>
        /// Text that doesn't parse counts as not in the network.
        /// </summary>
        static bool InNet(string ip, NetworkChoice n)
        {
            IPAddress a;
            return IPAddress.TryParse(ip, out a) && n.Range.Contains(a);
        }

        /// <summary>
        /// The button stays disabled until the search reports back, so only one search from this
        /// button runs at a time.
        /// </summary>
        void FindFree()
        {
            var n = Net;
            if (n == null) return;
            _free.Enabled = false;
            Log("Looking for a free address on " + n.AdapterName + "...");
            var t = new Thread(delegate()
            {
                // This search uses CancellationToken.None and is not tied to the form's token
                // source; its result comes back on the UI thread.
                string f = Readdress.SuggestFree(n, _inUse, CancellationToken.None);
                BeginInvokeSafe(delegate
                {
                    _free.Enabled = true;
                    // An empty result means nothing was found, and the address box is left as it
                    // was.
                    if (f.Length > 0) { _ip.Text = f; Log("Free: " + f); }
                    else Log("Couldn't find a free address automatically - type one in.");
                });
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Checks run in order: network chosen, address parses, address is in the network or the
        /// user accepts it anyway, password present. Any failure returns before the job is built.
        /// </summary>
        void Go()
        {
            var n = Net;
            if (n == null) { MessageBox.Show(this, "Pick your network first.", Text); return; }
            IPAddress tgt;
            if (!IPAddress.TryParse(_ip.Text.Trim(), out tgt))
            {
                MessageBox.Show(this, "Type a valid new address, e.g. 192.168.1.60.", Text); return;
            }
            if (!InNet(_ip.Text.Trim(), n) &&
                MessageBox.Show(this, _ip.Text + " isn't on " + n.AdapterName + "'s network (" + n.Address + "/" + n.PrefixLength + "). This PC wouldn't reach the camera there. Use it anyway?",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            if (_pass.Text.Length == 0)
            { MessageBox.Show(this, "Type the camera's password (new cameras: meinsm).", Text); _pass.Focus(); return; }

            var job = new Readdress.Job
            {
                CamIp = _dev.Ip,
                User = _user.Text.Trim(),
                Pass = _pass.Text,
                NewIp = _ip.Text.Trim(),
                NewMask = _mask.Text.Trim(),
                NewGateway = _gw.Text.Trim(),
                CamName = _dev.Name,
                CamMac = _dev.Mac,
                Via = _dev.State == DeviceState.DifferentSubnet ? n : null,
                Log = delegate(string s) { BeginInvokeSafe(delegate { Log(s); }); },
                Confirm = delegate(List<SettingChange> plan)
                {
                    // Invoke is synchronous, so the worker thread waits here until the user
                    // answers, and the job gets true only for Yes.
                    return (bool)Invoke(new Func<bool>(delegate
                    {
                        return MessageBox.Show(ActiveStage ?? (IWin32Window)this,
                            "MxScout will change these settings in the camera, then restart it:\n\n" +
                            string.Join("\n", plan.Select(p => "   " + p)) +
                            "\n\nA backup of all its settings has been saved. Go ahead?",
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
                    }));
                },
                Warn = delegate(List<string> warnings)
                {
                    return (bool)Invoke(new Func<bool>(delegate
                    {
                        // No is the default button here, so pressing Enter declines.
                        return MessageBox.Show(ActiveStage ?? (IWin32Window)this,
                            "It may not be safe to change this camera right now:\n\n• " + string.Join("\n\n• ", warnings) +
                            "\n\nIf someone else is changing it, your change and theirs could overwrite each other. Go ahead anyway?",
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
                    }));
                }
            };
            // Disabling Go keeps a second job from starting while this one runs; it is enabled
            // again when the result comes back.
            _go.Enabled = false;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            var sp = StageProgress.Open(this, "Changing the address of " + (_dev.Name.Length > 0 ? _dev.Name : _dev.Ip), Readdress.Job.StageNames);
            // The job reports a stage index and a state: 0 starts the stage, 1 marks it done, 2
            // marks it failed and any other value marks it skipped.
            job.Stage = delegate(int i, int st, string detail)
            {
                if (st == 0) sp.Start(i, detail);
                else if (st == 1) sp.Done(i, detail);
                else if (st == 2) sp.Fail(i, detail);
                else sp.Skip(i, detail);
            };
            var t = new Thread(delegate()
            {
                // Run returns an empty string on success; otherwise it returns error text, and its
                // first line becomes the progress window's summary.
                string res = job.Run(ct);
                sp.Finish(res.Length == 0, res.Length == 0 ? "The camera is at " + job.NewIp + "." : res.Split('\n')[0]);
                BeginInvokeSafe(delegate
                {
                    _go.Enabled = true;
                    if (res.Length == 0)
                    {
                        // NewIp is only set after a successful run, so callers see null if the
                        // change failed or never ran.
                        NewIp = job.NewIp;
                        Log("Finished - the camera is at " + job.NewIp + ". Close this window to see it in the list.", Color.FromArgb(30, 130, 50));
                        _close.Text = "Done";
                    }
                    else Log(res, Color.FromArgb(200, 40, 40));
                });
            });
            t.IsBackground = true;
            t.Name = "Set address";
            t.Start();
        }

        void Log(string text, Color? color = null)
        {
            // Moving the selection to the end and setting its colour before appending makes only
            // the new line take that colour; the default is dark grey.
            _log.SelectionStart = _log.TextLength;
            _log.SelectionColor = color ?? Color.FromArgb(40, 40, 40);
            _log.AppendText(text + "\n");
            _log.ScrollToCaret();
        }

        /// <summary>Runs UI work on this form's thread; does nothing once the form is gone.</summary>
        void BeginInvokeSafe(Action a)
        {
            // Calls arriving after the form closes are dropped, and any exception from BeginInvoke
            // is swallowed, for example when the handle goes away between the check and the call.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { }
        }
    }
}
