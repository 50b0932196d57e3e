/*
 * A dialog that collects a site name, a host and an inclusive port range, checks them when Scan is
 * clicked and can keep the site in ConfigStore's settings list. Each saved site is one string of
 * name, host, first port and last port joined by '|'. LoadSaved parses these strings into _sites
 * and fills the combo, where item 0 is a free-entry row, so combo item n is _sites[n-1]. Picking a
 * saved row copies its fields into the inputs, Forget deletes that row and reloads the list, and
 * callers read the four public properties once the result is OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    /// <summary>
    /// "Scan remote site": asks for a site's public address and the range of ports its router forwards
    /// to the cameras. The site can be remembered (ports saved with it), so a later scan is one click.
    /// </summary>
    public class RemoteSiteDialog : DialogBase
    {
        /// <summary>
        /// Read from the controls on every access, with surrounding spaces trimmed.
        /// </summary>
        public string SiteName { get { return _name.Text.Trim(); } }
        public string Host { get { return _host.Text.Trim(); } }
        public int FirstPort { get { return (int)_from.Value; } }
        public int LastPort { get { return (int)_to.Value; } }

        readonly ComboBox _saved = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(330) };
        readonly TextBox _name = new TextBox { Width = Dpi.S(330) };
        readonly TextBox _host = new TextBox { Width = Dpi.S(330) };
        /// <summary>
        /// The default range of 10000 to 10255 covers 256 ports.
        /// </summary>
        readonly NumericUpDown _from = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 10000, Width = Dpi.S(90) };
        readonly NumericUpDown _to = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 10255, Width = Dpi.S(90) };
        readonly CheckBox _remember = new CheckBox { Text = "Remember this site", AutoSize = true, Checked = true };
        readonly Button _forget = new Button { Text = "Forget", AutoSize = true };
        /// <summary>
        /// Parsed saved rows with at least four fields each, rebuilt by every LoadSaved call.
        /// </summary>
        List<string[]> _sites;

        public RemoteSiteDialog(ToolTip tips) : base("Scan Remote Site")
        {
            Label intro = new Label { AutoSize = true, MaximumSize = Dpi.Sz(470, 0), Padding = Dpi.Pad(0, 0, 0, 8), UseMnemonic = false,
                Text = "Find the cameras at another location. The site's router must forward a range of ports on its public address to the cameras (one port per camera). MxScout tries every port in the range and lists each MOBOTIX camera that answers." };
            Wide(intro);

            FlowLayoutPanel savedRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            savedRow.Controls.Add(_saved);
            savedRow.Controls.Add(_forget);
            Row("Saved sites:", savedRow, tips,
                "Sites you scanned before. Pick one to fill in its address and ports. Forget removes it from this list (cameras already added stay).");

            Row("Site name:", _name, tips, "A name for the site, for your own reference - e.g. Northside Motors. Used for the saved list.");
            Row("Address:", _host, tips, "The site's public IP address or DNS name - e.g. 203.0.113.9 or cameras.site.example (no http://, no port).");

            FlowLayoutPanel portRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            portRow.Controls.Add(_from);
            portRow.Controls.Add(new Label { Text = "to", AutoSize = true, Padding = Dpi.Pad(6, 5, 6, 0) });
            portRow.Controls.Add(_to);
            Row("Ports:", portRow, tips,
                "The first and last port the site's router forwards to cameras - e.g. 10000 to 10255. Every port in between is tried (16 at a time). Up to 4096 ports in one go.");

            Wide(_remember);
            tips.SetToolTip(_remember, "Ticked: the site is kept in the Saved sites list, so next time it is one click to scan it again (e.g. after a camera was added there).");

            Label note = new Label { AutoSize = true, MaximumSize = Dpi.Sz(470, 0), ForeColor = Color.DimGray, Padding = Dpi.Pad(0, 8, 0, 0), UseMnemonic = false,
                Text = "Good to know: this reaches cameras over plain http. Their pictures and the log-in travel over the internet unencrypted - a VPN to the site is the safer way when you have one. Only scan sites you look after." };
            Wide(note);

            OkButton.Text = "Scan";
            // With None, clicking Scan does not close the dialog by itself, so the form stays open
            // until the handler sets DialogResult after every check passes.
            OkButton.DialogResult = DialogResult.None;
            OkButton.Click += delegate
            {
                string host = Host;
                if (host.Length == 0 || host.Contains("/") || host.Contains(" "))
                {
                    MessageBox.Show(this, "Type the site's address - an IP address like 203.0.113.9 or a name like cameras.site.example.", this.Text);
                    _host.Focus();
                    return;
                }
                if (host.Contains(":"))
                {
                    MessageBox.Show(this, "Leave the port off the address - the ports go in the two boxes below it.", this.Text);
                    _host.Focus();
                    return;
                }
                if (LastPort < FirstPort)
                {
                    MessageBox.Show(this, "The last port must not be lower than the first.", this.Text);
                    return;
                }
                // The count is inclusive: 10000 to 14095 is 4096 ports and passes, while 10000 to
                // 14096 is 4097 ports and is refused.
                if (LastPort - FirstPort + 1 > 4096)
                {
                    MessageBox.Show(this, "That's more than 4096 ports - please scan a smaller range.", this.Text);
                    return;
                }
                if (_remember.Checked) Save();
                DialogResult = DialogResult.OK;
            };

            _saved.SelectedIndexChanged += delegate
            {
                // Subtracting 1 maps the combo item to its _sites index, so the free-entry row
                // gives -1, which disables Forget and leaves the typed fields alone.
                int i = _saved.SelectedIndex - 1;
                _forget.Enabled = i >= 0;
                if (i < 0 || i >= _sites.Count) return;
                string[] s = _sites[i];
                _name.Text = s[0];
                _host.Text = s[1];
                // Clamp keeps the stored text inside the boxes' 1 to 65535 range, because
                // NumericUpDown throws when Value is set outside Minimum and Maximum.
                _from.Value = Clamp(s[2]);
                _to.Value = Clamp(s[3]);
            };
            _forget.Click += delegate
            {
                int i = _saved.SelectedIndex - 1;
                if (i < 0) return;
                // The stored list may hold rows the combo leaves out, so the row is found by its text.
                ConfigStore.Config.Settings.RemoteSites.Remove(string.Join("|", _sites[i]));
                ConfigStore.NotifyChanged("settings");
                // Passing -1 leaves the free-entry row selected after the reload.
                LoadSaved(-1);
            };
            tips.SetToolTip(_forget, "Remove the selected site from the Saved sites list.");

            LoadSaved(0);
        }

        private static decimal Clamp(string s)
        {
            int v;
            // For example, "70000" becomes 65535, "0" becomes 1 and "abc" falls back to 80.
            return int.TryParse(s, out v) ? Math.Max(1, Math.Min(65535, v)) : 80;
        }

        // Selected row: 0 = free entry, 1..n = saved sites in list order.
        private void LoadSaved(int select)
        {
            AppSettings s = ConfigStore.Config.Settings;
            // Creating the list here lets Save insert without a null check, because the
            // constructor runs LoadSaved before Scan can be clicked.
            if (s.RemoteSites == null) s.RemoteSites = new List<string>();
            // Stored rows with fewer than four fields stay in settings but are left out of _sites
            // and the combo.
            _sites = s.RemoteSites.Select(l => l.Split('|')).Where(p => p.Length >= 4).ToList();
            _saved.Items.Clear();
            _saved.Items.Add(_sites.Count == 0 ? "(none yet)" : "(new site)");
            foreach (string[] p in _sites)
                _saved.Items.Add((p[0].Length > 0 ? p[0] : p[1]) + "   -   " + p[1] + "   ports " + p[2] + "-" + p[3]);
            // Setting SelectedIndex raises SelectedIndexChanged, so the constructor's call with 0
            // fills the inputs from the first saved site when one exists.
            _saved.SelectedIndex = (select >= 0 && select < _sites.Count) ? select + 1 : 0;
            _forget.Enabled = _saved.SelectedIndex > 0;
        }

        // At most one entry per address is kept; the site that was just scanned goes to the front.
        private void Save()
        {
            AppSettings s = ConfigStore.Config.Settings;
            // Pipes in the name become spaces, so the row still splits into exactly four fields.
            string row = string.Join("|", new[] { SiteName.Replace("|", " "), Host, FirstPort.ToString(), LastPort.ToString() });
            // Hosts are compared without regard to case, so "Cameras.Site.Example" replaces every
            // earlier entry for "cameras.site.example", whatever its name or ports.
            s.RemoteSites.RemoveAll(l => { string[] p = l.Split('|'); return p.Length >= 2 && string.Equals(p[1], Host, StringComparison.OrdinalIgnoreCase); });
            // Inserting at index 0 puts this site first, which is the row the next LoadSaved(0)
            // selects.
            s.RemoteSites.Insert(0, row);
            ConfigStore.NotifyChanged("settings");
        }
    }
}
