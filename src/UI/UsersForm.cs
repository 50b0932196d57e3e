/*
 * Lets an administrator edit user accounts, groups with their rights and camera access, and the
 * log-in switches, all on cloned copies of the saved users and groups so that Cancel throws every
 * change away. The three tab builders wire their controls to the shared _users and _groups lists,
 * and RefreshUsers, RefreshGroups and FillAuto rebuild the visible lists from them after each
 * change. LoadGroup and StoreGroup copy the selected group to and from the right-hand controls,
 * and the _loading flag stops the two from feeding back into each other. Nothing reaches
 * ConfigStore until Apply checks group names, the lockout rule when log in is on, and any powerful
 * auto-logon user, then hands the lists to the settings and notifies listeners.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    /// Manage who may log in to MxScout and what they may do (Config). Three
    /// tabs: users, groups/rights, and the switches (log in yes/no, start as
    /// a user). Safety rule: at least one group keeps "Users and Rights" and
    /// one user keeps a password, or nobody could ever get in again.
    public class UsersForm : Form
    {
        readonly ToolTip _tips;
        /// <summary>
        /// Working copies of the saved users. The user dialog edits these objects in place, and
        /// Apply makes this very list the saved one.
        /// </summary>
        readonly List<UserAccount> _users;
        /// <summary>
        /// Working copies of the saved groups. The Groups tab edits the selected entry directly,
        /// and Apply hands this list to the settings.
        /// </summary>
        readonly List<UserGroup> _groups;
        /// <summary>
        /// Guard flag that is true while code fills the group controls, so their change events do
        /// not write half-loaded values back into a group or reload it.
        /// </summary>
        bool _loading;

        readonly ListView _userList = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false,
            MultiSelect = false, Dock = DockStyle.Fill };
        readonly ListBox _groupList = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        readonly TextBox _groupName = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right };
        readonly CheckedListBox _rights = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        readonly Label _rightAbout = new Label { Dock = DockStyle.Fill, ForeColor = Color.DimGray, UseMnemonic = false };
        readonly RadioButton _allCams = new RadioButton { Text = "All cameras (also ones added later)", AutoSize = true };
        readonly RadioButton _someCams = new RadioButton { Text = "Only the cameras ticked below", AutoSize = true };
        readonly CheckedListBox _cams = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        readonly CheckBox _enabled = new CheckBox { Text = "Require log in (switch users and rights on)", AutoSize = true };
        /// <summary>
        /// Items line up by index with _autoIds. Index 0 is always the ask-at-start entry, and each
        /// later item is one enabled user.
        /// </summary>
        readonly ComboBox _auto = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(280) };
        /// <summary>
        /// Idle minutes before locking, limited to 0..600. The tooltip and label treat 0 as never.
        /// </summary>
        readonly NumericUpDown _lock = new NumericUpDown { Minimum = 0, Maximum = 600, Width = Dpi.S(70) };

        public UsersForm(ToolTip tips)
        {
            _tips = tips;
            Users.Ensure();
            var s = ConfigStore.Config.Settings;
            // Clones are taken so that edits stay local until Apply, and closing with Cancel
            // leaves the saved settings untouched.
            _users = s.Users.Select(u => u.Clone()).ToList();
            _groups = s.Groups.Select(g => g.Clone()).ToList();

            Text = "Users and Rights";
            Icon = Icons.AppIcon();
            Font = new Font("Segoe UI", Dpi.Pt(9));
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = Dpi.Sz(860, 600);
            MinimumSize = Dpi.Sz(780, 540);
            MinimizeBox = false;

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(UsersPage());
            tabs.TabPages.Add(GroupsPage());
            tabs.TabPages.Add(OptionsPage());

            var bar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = Dpi.S(52), ColumnCount = 3,
                Padding = Dpi.Pad(10, 8, 10, 10), BackColor = Color.FromArgb(240, 242, 246) };
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            // Shows the log-in state as it is now, before this dialog changes anything.
            var note = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, UseMnemonic = false,
                Text = Users.Enabled ? "Log in is required. You are " + Users.Who + "." : "Log in is OFF - everyone may do everything. Switch it on in the Log In tab." };
            // OK has no DialogResult of its own, so the form stays open when Apply returns early
            // on a failed check. Only a successful Apply closes it.
            var ok = new Button { Text = "OK", MinimumSize = Dpi.Sz(96, 32), AutoSize = true };
            var cancel = new Button { Text = "Cancel", MinimumSize = Dpi.Sz(96, 32), AutoSize = true, DialogResult = DialogResult.Cancel };
            bar.Controls.Add(note, 0, 0);
            bar.Controls.Add(ok, 1, 0);
            bar.Controls.Add(cancel, 2, 0);

            Controls.Add(tabs);
            Controls.Add(bar);
            AcceptButton = ok;
            CancelButton = cancel;
            ok.Click += (s2, e) => Apply();
            tips.SetToolTip(ok, "Apply the changes now. MxScout first checks that an administrator can still log in.");

            // RefreshGroups selects group 0, which loads it into the right-hand controls. FillAuto
            // runs last, while _auto is still empty, so it picks up the saved auto-logon user.
            RefreshUsers();
            RefreshGroups(0);
            FillAuto();
        }

        // --- Users -----------------------------------------------------------

        Button MkBtn(string t)
        {
            return new Button { Text = t, MinimumSize = Dpi.Sz(110, 32), AutoSize = true };
        }

        TabPage UsersPage()
        {
            var page = new TabPage("Users") { Padding = Dpi.Pad(10) };
            _userList.Columns.Add("User name", Dpi.S(170));
            _userList.Columns.Add("Full name", Dpi.S(210));
            _userList.Columns.Add("Group", Dpi.S(170));
            _userList.Columns.Add("Status", Dpi.S(190));

            var btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = Dpi.Pad(0, 8, 0, 0) };
            var add = MkBtn("Add User...");
            var edit = MkBtn("Change...");
            var del = MkBtn("Remove");
            btns.Controls.AddRange(new Control[] { add, edit, del });

            var head = new Label {
                Dock = DockStyle.Top, Height = Dpi.S(40), UseMnemonic = false,
                Text = "Everyone who may log in to MxScout. Each user belongs to one group; the group decides what the user may do and which cameras they see (Groups tab)."
            };
            page.Controls.Add(_userList);
            page.Controls.Add(head);
            page.Controls.Add(btns);

            _tips.SetToolTip(_userList, "The users. Double-click one to change its name, group or password, or to switch it off.");
            _tips.SetToolTip(add, "Create a new user: name, group and password.");
            _tips.SetToolTip(edit, "Change the selected user: name, group, a new password, or switch the account off.");
            _tips.SetToolTip(del, "Delete the selected user. (To keep the account for later, switch it off instead - Change...)");

            add.Click += (s, e) => {
                // When there are no users yet, the default group is the first one with
                // ManageUsers, so the very first account becomes an administrator. Otherwise it is
                // the first group without that right. If no group matches, the first group is
                // used.
                var u = new UserAccount { GroupId = (_groups.FirstOrDefault(g => _users.Count == 0 ? g.Has(Perm.ManageUsers)
                    : !g.Has(Perm.ManageUsers)) ?? _groups.First()).Id };
                // A new account is added to the list only when its dialog ends with OK. Cancel
                // simply drops the object.
                if (EditUser(u, true)) { _users.Add(u); RefreshUsers(); FillAuto(); }
            };
            edit.Click += (s, e) => EditSelected();
            _userList.DoubleClick += (s, e) => EditSelected();
            del.Click += (s, e) => {
                var u = SelUser; if (u == null) return;
                if (MessageBox.Show(this, "Delete the user \"" + u.Name + "\"?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                // Only the working list changes here. Whether an administrator with a password
                // remains is checked in Apply, and only when log in is switched on.
                _users.Remove(u);
                RefreshUsers(); FillAuto();
            };
            return page;
        }

        UserAccount SelUser
        {
            // Each row's Tag holds its UserAccount. Anything other than exactly one selected row
            // yields null, and callers then do nothing.
            get { return _userList.SelectedItems.Count == 1 ? _userList.SelectedItems[0].Tag as UserAccount : null; }
        }

        void EditSelected()
        {
            var u = SelUser; if (u == null) return;
            if (EditUser(u, false)) { RefreshUsers(); FillAuto(); }
        }

        void RefreshUsers()
        {
            // The rows are rebuilt from scratch, so the selected user is remembered by object
            // reference and selected again below.
            var keep = SelUser;
            _userList.Items.Clear();
            foreach (var u in _users)
            {
                var g = _groups.FirstOrDefault(x => x.Id == u.GroupId);
                var it = new ListViewItem(u.Name) { Tag = u };
                it.SubItems.Add(u.FullName);
                it.SubItems.Add((g != null ? g.Name : null) ?? "(no group!)");
                // Status priority is switched off, then no password, then logged in now, then OK.
                // A disabled account without a password therefore shows only "Switched off".
                it.SubItems.Add(u.Disabled ? "Switched off"
                    : !u.HasPassword ? "No password yet - can't log in"
                    : u.Id == Users.Current?.Id ? "Logged in now" : "OK");
                if (u.Disabled || !u.HasPassword) it.ForeColor = Color.Gray;
                _userList.Items.Add(it);
                if (ReferenceEquals(u, keep)) it.Selected = true;
            }
        }

        /// <summary>
        /// Shows a modal dialog that edits u in place and returns true only on OK. For an existing
        /// user the changes land straight in the _users entry. A new user is added to the list by
        /// the caller.
        /// </summary>
        bool EditUser(UserAccount u, bool isNew)
        {
            using (var f = new Form {
                Text = isNew ? "Add User" : "Change User - " + u.Name, Icon = Icon, Font = Font,
                AutoScaleMode = AutoScaleMode.None, FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterParent,
                ClientSize = Dpi.Sz(480, 330)
            })
            {
                var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = Dpi.Pad(16, 12, 16, 4) };
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.S(150)));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

                var name = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right, Text = u.Name };
                var full = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right, Text = u.FullName };
                var group = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Left | AnchorStyles.Right };
                foreach (var g in _groups) group.Items.Add(g.Name);
                // FindIndex gives -1 when the user's group no longer exists, and Math.Max turns
                // that into 0, so such a user is offered the first group.
                group.SelectedIndex = Math.Max(0, _groups.FindIndex(g => g.Id == u.GroupId));
                var p1 = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right, UseSystemPasswordChar = true };
                var p2 = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right, UseSystemPasswordChar = true };
                var off = new CheckBox { Text = "Switched off (can't log in)", AutoSize = true, Checked = u.Disabled,
                    Anchor = AnchorStyles.Left };
                var msg = new Label { Dock = DockStyle.Fill, ForeColor = Icons.Bad, UseMnemonic = false };

                // Adds one absolute-height row. The TableLayoutPanel fills cells left to right, so
                // the label lands in column 0 and the control in column 1 of the next row.
                Action<string, Control, string> row = (label, c, tip) => {
                    grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(36)));
                    var l = new Label { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
                    grid.Controls.Add(l); grid.Controls.Add(c);
                    _tips.SetToolTip(l, tip); _tips.SetToolTip(c, tip);
                };
                row("User name:", name, "The name typed at log in. Capital letters don't matter. Example: marc or frontdesk");
                row("Full name:", full, "Optional - who this is, e.g. \"Front desk PC\". Only shown in this list.");
                row("Group:", group, "The group decides what this user may do and which cameras they see. Change groups on the Groups tab.");
                row(isNew ? "Password:" : "New password:", p1, isNew ? "At least 6 characters. MxScout stores only a scrambled check value, never the password." : "Leave both boxes empty to keep the current password. At least 6 characters.");
                row("Password again:", p2, "Type the same password once more, to catch typing mistakes.");
                row("", off, "Ticked: the account is kept but nobody can log in with it.");
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                // The six row() calls fill rows 0-5, so the error label goes into row 6, the
                // stretching row, spanning both columns.
                grid.Controls.Add(msg, 0, 6); grid.SetColumnSpan(msg, 2);

                var btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = Dpi.Pad(10) };
                var ok = new Button { Text = "OK", MinimumSize = Dpi.Sz(96, 32), AutoSize = true };
                var cancel = new Button { Text = "Cancel", MinimumSize = Dpi.Sz(96, 32), AutoSize = true, DialogResult = DialogResult.Cancel };
                btns.Controls.Add(cancel); btns.Controls.Add(ok);
                f.Controls.Add(grid); f.Controls.Add(btns);
                f.AcceptButton = ok; f.CancelButton = cancel;
                // Checks run in order (name, duplicate name, passwords). Each failure shows its
                // text in msg and returns before u is touched, so a refused OK changes nothing.
                ok.Click += (s, e) => {
                    var n = name.Text.Trim();
                    if (n.Length == 0) { msg.Text = "Type a user name."; return; }
                    // Names compare case-insensitively, matching the tooltip that capitals don't
                    // matter at log in. The user being edited is skipped, so keeping one's own
                    // name passes.
                    if (_users.Any(x => x != u && string.Equals(x.Name, n, StringComparison.OrdinalIgnoreCase)))
                    { msg.Text = "There is already a user with that name."; return; }
                    // The password is checked when either box has text or when the account has no
                    // password yet. For example, a new user with both boxes empty goes to
                    // PasswordProblem with "" rather than being saved without a password.
                    if (p1.Text.Length > 0 || p2.Text.Length > 0 || !u.HasPassword)
                    {
                        // A mismatch is reported before the strength check, so PasswordProblem
                        // only ever sees the agreed text.
                        if (p1.Text != p2.Text) { msg.Text = "The two passwords aren't the same."; return; }
                        var pe = Users.PasswordProblem(p1.Text);
                        if (pe.Length > 0) { msg.Text = "Password: " + pe; return; }
                        // The password is set only after every check has passed. The name, group
                        // and switch are then copied in, and setting DialogResult closes the
                        // dialog.
                        Users.SetPassword(u, p1.Text);
                    }
                    u.Name = n; u.FullName = full.Text.Trim(); u.GroupId = _groups[group.SelectedIndex].Id;
                    u.Disabled = off.Checked;
                    f.DialogResult = DialogResult.OK;
                };
                // Returns true only when the OK handler set DialogResult.OK. Cancel, Esc or
                // closing the window give false.
                return f.ShowDialog(this) == DialogResult.OK;
            }
        }

        // --- Groups and rights ----------------------------------------------

        TabPage GroupsPage()
        {
            Button B(string t) { return new Button { Text = t, Dock = DockStyle.Fill, Margin = new Padding(0, 0, Dpi.S(4), 0) }; }

            var page = new TabPage("Groups and Rights") { Padding = Dpi.Pad(10) };
            var left = new TableLayoutPanel { Dock = DockStyle.Left, Width = Dpi.S(230), RowCount = 3, ColumnCount = 1,
                Padding = Dpi.Pad(0, 0, 10, 0) };
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(24)));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(40)));
            left.Controls.Add(new Label { Text = "Groups:", Dock = DockStyle.Fill, Font = new Font(Font, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            left.Controls.Add(_groupList, 0, 1);
            var gbtns = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Margin = new Padding(0, Dpi.S(6), 0, 0) };
            for (int i = 0; i < 3; i++) gbtns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.3f));
            var gadd = B("Add"); var gcopy = B("Copy"); var gdel = B("Remove");
            gbtns.Controls.Add(gadd, 0, 0); gbtns.Controls.Add(gcopy, 1, 0); gbtns.Controls.Add(gdel, 2, 0);
            left.Controls.Add(gbtns, 0, 2);

            var right = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 5 };
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(36)));   // name
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(26)));   // headings
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(50)));   // all/some
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));          // lists
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(54)));   // about/buttons
            var name = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = Padding.Empty };
            name.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.S(100)));
            name.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            name.Controls.Add(new Label { Text = "Group name:", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            name.Controls.Add(_groupName, 1, 0);
            right.Controls.Add(name, 0, 0); right.SetColumnSpan(name, 2);
            var bold = new Font(Font, FontStyle.Bold);
            right.Controls.Add(new Label { Text = "Members of this group may:", Dock = DockStyle.Fill, Font = bold, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            right.Controls.Add(new Label { Text = "...and see these cameras:", Dock = DockStyle.Fill, Font = bold, TextAlign = ContentAlignment.MiddleLeft }, 1, 1);
            var scope = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty };
            scope.Controls.Add(_allCams);
            scope.Controls.Add(_someCams);
            var tickBtns = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            var allBtn = new Button { Text = "Tick All", AutoSize = true, MinimumSize = Dpi.Sz(80, 28) };
            var noneBtn = new Button { Text = "Untick All", AutoSize = true, MinimumSize = Dpi.Sz(80, 28) };
            tickBtns.Controls.Add(allBtn); tickBtns.Controls.Add(noneBtn);
            right.Controls.Add(tickBtns, 0, 2);
            right.Controls.Add(scope, 1, 2);
            right.Controls.Add(_rights, 0, 3);
            right.Controls.Add(_cams, 1, 3);
            right.Controls.Add(_rightAbout, 0, 4); right.SetColumnSpan(_rightAbout, 2);

            // Rights are added in Users.Catalog order, so item i of _rights is Catalog[i].
            // LoadGroup, StoreGroup and the description label all depend on that shared index.
            foreach (var it in Users.Catalog) _rights.Items.Add(it.Item2);
            // Cameras are listed in ConfigStore order, so item i of _cams matches Cameras[i] in
            // LoadGroup and StoreGroup.
            foreach (var c in ConfigStore.Config.Cameras)
                _cams.Items.Add(c.Display + (c.IsLive ? "   " + c.Host : "   (recordings)"));

            page.Controls.Add(right);
            page.Controls.Add(left);

            _tips.SetToolTip(_groupList, "The groups. Click one to see and change what its members may do.\nAdministrators, Operators and Viewers come ready-made; you can change them or add your own.");
            _tips.SetToolTip(gadd, "A new, empty group (no rights yet).");
            _tips.SetToolTip(gcopy, "A copy of the selected group, to change a little.");
            _tips.SetToolTip(gdel, "Delete the selected group (only if no user is in it).");
            _tips.SetToolTip(_rights, "Tick what members of this group may do. Click a line to read what it covers (below).\nMenus and buttons a user has no right to are hidden for them.");
            _tips.SetToolTip(_cams, "With \"Only the cameras ticked\": the cameras this group may see. Others are missing from their camera list and their tiles show \"No access\".");
            _tips.SetToolTip(_allCams, "The group sees every camera, including ones added later.");
            _tips.SetToolTip(_someCams, "The group sees only the ticked cameras - e.g. the front desk sees the entrance but not the back office. New cameras are NOT visible until ticked.");
            _tips.SetToolTip(allBtn, "Tick every right.");
            _tips.SetToolTip(noneBtn, "Untick every right.");

            _groupList.SelectedIndexChanged += (s, e) => LoadGroup();
            // A renamed group is written to the model on every keystroke. The list entry and the
            // Group column of the users list are refreshed to show the new name.
            _groupName.TextChanged += (s, e) => {
                var g = SelGroup; if (g == null || _loading) return;
                g.Name = _groupName.Text;
                // _loading covers replacing the list entry, so any selection event this raises
                // does not make LoadGroup reload the group and overwrite the text box.
                _loading = true; _groupList.Items[_groupList.SelectedIndex] = g.Name; _loading = false;
                RefreshUsers();
            };
            // ItemCheck fires before the tick actually changes, so StoreGroup is queued with
            // BeginInvoke and reads the new state afterwards. BeginInvoke needs a window handle,
            // hence the IsHandleCreated test.
            _rights.ItemCheck += (s, e) => { if (!_loading && IsHandleCreated) BeginInvoke(new Action(StoreGroup)); };
            _rights.SelectedIndexChanged += (s, e) => {
                var i = _rights.SelectedIndex;
                // Catalog entries carry the right's label in Item2 and its explanation in Item3.
                // When nothing is selected the text is cleared.
                _rightAbout.Text = i >= 0 ? Users.Catalog[i].Item2 + ":  " + Users.Catalog[i].Item3 : "";
            };
            _cams.ItemCheck += (s, e) => { if (!_loading && IsHandleCreated) BeginInvoke(new Action(StoreGroup)); };
            // The two radio buttons share a container, so changing either one raises this event.
            // The camera list is enabled only for the ticked-cameras choice, and the choice is
            // stored at once.
            _allCams.CheckedChanged += (s, e) => { _cams.Enabled = _someCams.Checked; StoreGroup(); };
            // SetItemChecked raises ItemCheck for each line, so every change is stored through the
            // queued StoreGroup.
            allBtn.Click += (s, e) => { for (int i = 0; i < _rights.Items.Count; i++) _rights.SetItemChecked(i, true); };
            noneBtn.Click += (s, e) => { for (int i = 0; i < _rights.Items.Count; i++) _rights.SetItemChecked(i, false); };
            gadd.Click += (s, e) => {
                // A new group starts with only the Live right, as its string form, and with the
                // camera settings UserGroup gives by default.
                _groups.Add(new UserGroup { Name = "New Group", Rights = new List<string> { Perm.Live.ToString() } });
                RefreshGroups(_groups.Count - 1);
                _groupName.Focus();
                _groupName.SelectAll();
            };
            gcopy.Click += (s, e) => {
                var g = SelGroup; if (g == null) return;
                // The copy gets a fresh Id so it is a separate group. Users point at groups by
                // GroupId, and none of them move into the copy.
                var copy = g.Clone(); copy.Id = Guid.NewGuid().ToString("N"); copy.Name = g.Name + " (copy)";
                _groups.Add(copy); RefreshGroups(_groups.Count - 1);
            };
            gdel.Click += (s, e) => {
                var g = SelGroup; if (g == null) return;
                // A group is removed only when no user belongs to it and it is not the last group.
                // Otherwise a message explains why and the list stays as it was.
                var n = _users.Count(u => u.GroupId == g.Id);
                if (n > 0) { MessageBox.Show(this, string.Format("{0} user(s) are in \"{1}\". Move them to another group first (Users tab).", n, g.Name), Text);
                    return; }
                if (_groups.Count == 1) { MessageBox.Show(this, "There must be at least one group.", Text); return; }
                _groups.Remove(g);
                RefreshGroups(0);
            };
            return page;
        }

        UserGroup SelGroup
        {
            get {
                // Returns null when nothing is selected or the index is past the end of _groups,
                // so callers never index out of range.
                return _groupList.SelectedIndex >= 0 && _groupList.SelectedIndex < _groups.Count
                    ? _groups[_groupList.SelectedIndex] : null;
            }
        }

        void RefreshGroups(int select)
        {
            // While the items are cleared and re-added, _loading makes LoadGroup ignore the
            // selection events this raises.
            _loading = true;
            _groupList.Items.Clear();
            foreach (var g in _groups) _groupList.Items.Add(g.Name);
            _loading = false;
            // After Clear the selection is -1, so setting it always raises SelectedIndexChanged,
            // and LoadGroup fills the controls. The index is clamped: with 3 groups, select 5
            // becomes 2 and -1 becomes 0.
            if (_groups.Count > 0) _groupList.SelectedIndex = Math.Max(0, Math.Min(select, _groups.Count - 1));
            // Group names also appear in the users list, so it is redrawn as well.
            RefreshUsers();
        }

        void LoadGroup()
        {
            // Copies the selected group into the controls with _loading set, so the change events
            // raised here neither store a half-filled group nor reload it.
            var g = SelGroup; if (g == null || _loading) return;
            _loading = true;
            _groupName.Text = g.Name;
            // A right is ticked when the group has Catalog[i].Item1. The _rights items were added
            // in the same order.
            for (int i = 0; i < Users.Catalog.Length; i++) _rights.SetItemChecked(i, g.Has(Users.Catalog[i].Item1));
            // Setting _allCams raises its CheckedChanged event. Because _loading is set, the
            // StoreGroup called there returns at once.
            _allCams.Checked = g.AllCameras; _someCams.Checked = !g.AllCameras;
            _cams.Enabled = !g.AllCameras;
            var cams = ConfigStore.Config.Cameras;
            // A camera is ticked when its Id is in the group's CameraIds. The ticks are kept even
            // under "All cameras", where the list is just disabled.
            for (int i = 0; i < cams.Count; i++) _cams.SetItemChecked(i, g.CameraIds.Contains(cams[i].Id));
            _loading = false;
        }

        void StoreGroup()
        {
            var g = SelGroup; if (g == null || _loading) return;
            // Rebuilds the whole rights list from the ticks, in Catalog order, storing each right
            // as its ToString form, which is the same form gadd uses for Live.
            g.Rights = Users.Catalog.Where((c, i) => _rights.GetItemChecked(i)).Select(c => c.Item1.ToString()).ToList();
            g.AllCameras = _allCams.Checked;
            var cams = ConfigStore.Config.Cameras;
            // The i < Items.Count test skips cameras that are in the config but have no line in
            // _cams, so GetItemChecked is never called out of range.
            g.CameraIds = cams.Where((c, i) => i < _cams.Items.Count && _cams.GetItemChecked(i)).Select(c => c.Id).ToList();
        }

        // --- Options ---------------------------------------------------------

        TabPage OptionsPage()
        {
            Label Note(string t)
            {
                return new Label { Text = t, AutoSize = true, MaximumSize = Dpi.Sz(760, 0), ForeColor = Color.DimGray,
                    UseMnemonic = false, Margin = Dpi.Pad(22, 0, 0, 14) };
            }

            var page = new TabPage("Log In") { Padding = Dpi.Pad(14) };
            var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
            var s = ConfigStore.Config.Settings;

            // These option controls are filled once from the saved settings and are read back only
            // in Apply.
            _enabled.Checked = s.UsersEnabled;
            _enabled.Font = new Font(Font, FontStyle.Bold);
            flow.Controls.Add(_enabled);
            flow.Controls.Add(Note("Off: MxScout starts straight away and everyone may do everything (as before).\nOn: MxScout asks for a user name and password, shows each user only what their group allows, and writes log ins and refused actions to the access log. Needs at least one administrator with a password (Users tab)."));

            var ar = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            ar.Controls.Add(new Label { Text = "When MxScout starts:", AutoSize = true, Padding = Dpi.Pad(0, 6, 8, 0) });
            ar.Controls.Add(_auto);
            flow.Controls.Add(ar);
            flow.Controls.Add(Note("\"Ask who it is\" shows the log-in window. Or pick a user to log in automatically without a password - e.g. a Viewer for a wall monitor: the pictures come up by themselves, and an administrator presses Ctrl+U to log in when something needs changing. Pick a user with few rights!"));

            var lrow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            // NumericUpDown throws when Value is set outside Minimum..Maximum, so the saved value
            // is clamped first. For example, 900 becomes 600 and -5 becomes 0.
            _lock.Value = Math.Max(0, Math.Min(600, s.LockAfterMinutes));
            lrow.Controls.Add(new Label { Text = "Lock after", AutoSize = true, Padding = Dpi.Pad(0, 6, 6, 0) });
            lrow.Controls.Add(_lock);
            lrow.Controls.Add(new Label { Text = "minutes without mouse or keyboard   (0 = never)", AutoSize = true, Padding = Dpi.Pad(6, 6, 0, 0) });
            flow.Controls.Add(lrow);
            flow.Controls.Add(Note("When it locks, MxScout goes back to the automatic user if there is one, otherwise it hides the pictures and asks for a log in. Stops an administrator's log in staying open when they walk away."));

            var openLog = new Button { Text = "Open the Access Log", AutoSize = true, MinimumSize = Dpi.Sz(0, 32) };
            flow.Controls.Add(openLog);
            flow.Controls.Add(Note("Who logged in and off and when, wrong passwords, and actions MxScout refused. Kept in MxScout's data folder (access.log)."));
            flow.Controls.Add(new Label {
                AutoSize = true, MaximumSize = Dpi.Sz(760, 0), UseMnemonic = false, Margin = Dpi.Pad(0, 10, 0, 0),
                Text = "Good to know:\n" +
                    "•  This controls what people can do inside MxScout. Someone who can change files in this Windows account can get around it - for real separation give operators their own standard Windows account.\n" +
                    "•  Lost the administrator password? Close MxScout and start it once as  MxScout.exe --reset-users  - that switches \"Require log in\" off (the accounts are kept) and is noted in the access log."
            });
            page.Controls.Add(flow);

            _tips.SetToolTip(_enabled, "The main switch for users and rights. Takes effect when you click OK - no restart.");
            _tips.SetToolTip(_auto, "Ask who it is: the log-in window appears at start.\nA user: MxScout starts logged in as that user without asking - choose one with few rights.");
            _tips.SetToolTip(_lock, "Minutes without any mouse or keyboard use on this PC before MxScout locks. 0 switches this off.");
            _tips.SetToolTip(openLog, "Opens access.log in Notepad.");
            // The log file is created empty when missing, so Notepad opens it instead of asking to
            // create it. Any error while doing so is ignored.
            openLog.Click += (s2, e) => { try { if (!File.Exists(Users.LogFile)) File.WriteAllText(Users.LogFile, ""); System.Diagnostics.Process.Start("notepad.exe", "\"" + Users.LogFile + "\""); } catch { } };
            return page;
        }

        /// <summary>
        /// Parallel to _auto's items: entry 0 is "" for the log-in window, and each later entry is
        /// the Id of the user shown at that index.
        /// </summary>
        List<string> _autoIds = new List<string> { "" };

        void FillAuto()
        {
            // The auto-logon choice to restore is the chosen user's Id when one is picked, the
            // saved AutoLogonUserId on the very first fill (the combo is still empty), and
            // otherwise "".
            var keep = _auto.SelectedIndex > 0 ? _autoIds[_auto.SelectedIndex] : (_auto.Items.Count == 0 ? ConfigStore.Config.Settings.AutoLogonUserId : "");
            _autoIds = new List<string> { "" };
            _auto.Items.Clear();
            _auto.Items.Add("Ask who it is (log-in window)");
            // Only enabled users are offered for automatic log in.
            foreach (var u in _users.Where(u => !u.Disabled))
            {
                var g = _groups.FirstOrDefault(x => x.Id == u.GroupId);
                _auto.Items.Add("Log in " + u.Name + " automatically  (" + (g != null ? g.Name : null) + ")");
                _autoIds.Add(u.Id);
            }
            // IndexOf gives -1 when the kept user was removed or switched off, and Math.Max turns
            // that into 0. For example, after the auto-logon user is disabled, the choice falls
            // back to "Ask who it is".
            _auto.SelectedIndex = Math.Max(0, _autoIds.IndexOf(keep));
        }

        void Apply()
        {
            // Stores the controls into the selected group once more before any check, so what is
            // on screen is what gets saved.
            StoreGroup();
            if (_groups.Any(g => g.Name.Trim().Length == 0))
            { MessageBox.Show(this, "Every group needs a name.", Text); return; }
            // Index 0, or no selection, means the log-in window, stored as "".
            var autoId = _auto.SelectedIndex > 0 ? _autoIds[_auto.SelectedIndex] : "";

            // The lockout check and the auto-logon warning apply only when log in will be on. With
            // it off, any set of users and groups is saved.
            if (_enabled.Checked)
            {
                // Any non-empty text from LockoutProblem blocks saving. The dialog stays open with
                // all edits intact.
                var problem = Users.LockoutProblem(_users, _groups);
                if (problem.Length > 0)
                {
                    MessageBox.Show(this, "Log in can't be switched on yet:\n\n" + problem +
                        "\n\nAdd an administrator on the Users tab (Add User..., group Administrators, with a password).", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                var autoUser = _users.FirstOrDefault(u => u.Id == autoId);
                var autoGroup = autoUser == null ? null : _groups.FirstOrDefault(g => g.Id == autoUser.GroupId);
                // A warning is shown when the auto-logon user's group may manage users or change
                // camera settings. Its default button is No, and any answer but Yes cancels the
                // apply.
                if (autoGroup != null && (autoGroup.Has(Perm.ManageUsers) || autoGroup.Has(Perm.CameraConfig))
                    && MessageBox.Show(this, "\"" + autoUser.Name + "\" would be logged in automatically, without a password, and may change " +
                        (autoGroup.Has(Perm.ManageUsers) ? "users and rights" : "camera settings") + " - so anyone at this PC could.\n\nUse this user anyway?",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                    return;
            }

            var settings = ConfigStore.Config.Settings;
            // Read before the settings are overwritten, so the log line names the state from
            // before this change.
            bool wasEnabled = Users.Enabled;
            // The working lists themselves become the saved lists, so the dialog must close here
            // and no longer touch them.
            settings.Users = _users;
            settings.Groups = _groups;
            settings.AutoLogonUserId = autoId;
            settings.LockAfterMinutes = (int)_lock.Value;
            settings.UsersEnabled = _enabled.Checked;
            // Announces the change under the key "settings". The tooltip on the enable box says
            // this takes effect without a restart.
            ConfigStore.NotifyChanged("settings");

            Users.Log(string.Format("USERS    changed by {0}: log in {1}, {2} user(s), {3} group(s)",
                wasEnabled ? Users.Who : "(log in was off)", settings.UsersEnabled ? "ON" : "OFF", _users.Count, _groups.Count));
            // Closes the dialog with OK. Every return above leaves it open for corrections.
            DialogResult = DialogResult.OK;
        }
    }
}
