/*
 * Edits a working list of softbutton copies and writes it to the settings only when Save runs.
 * Selecting a row in the list makes ShowSelected load that button into the editors. The editors'
 * change events call Edit, which writes into the selected copy. Fill rebuilds the list after
 * adding, removing, moving or resetting buttons. The _loading flag is raised while code itself
 * sets control values, so the change events those writes cause do nothing. The event handlers are
 * wired before the final Fill, so the first selection shows up in the editors.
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
    /// The softbutton editor: MxScout's own buttons (name, colour, command, ask first, which
    /// camera), their order, and whether the camera's own buttons are shown too. Works on copies;
    /// only Save writes them into the settings.
    /// </summary>
    public class SoftButtonsForm : DialogBase
    {
        /// <summary>
        /// The working copies, indexed in step with _list's items.
        /// </summary>
        private readonly List<SoftButton> _buttons;
        private readonly ListBox _list = new ListBox { Width = Dpi.S(250), Height = Dpi.S(300), IntegralHeight = false };
        private readonly TextBox _name = new TextBox { Width = Dpi.S(330) };
        private readonly TextBox _color = new TextBox { Width = Dpi.S(110) };
        private readonly Panel _swatch = new Panel { Size = Dpi.Sz(24, 22), BorderStyle = BorderStyle.FixedSingle };
        private readonly TextBox _command = new TextBox { Width = Dpi.S(330) };
        private readonly Label _meaning = new Label { AutoSize = true, MaximumSize = Dpi.Sz(560, 0), ForeColor = Color.DimGray, UseMnemonic = false };
        private readonly CheckBox _confirm = new CheckBox { Text = "Ask before running it", AutoSize = true };
        private readonly ComboBox _for = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = Dpi.S(330) };
        private readonly CheckBox _theirs = new CheckBox { Text = "Also show the camera's own softbuttons (•)", AutoSize = true };
        /// <summary>
        /// May be null. In that case "Shown for" offers no "Only this camera" entry, and new
        /// buttons are given an empty CameraId (every camera).
        /// </summary>
        private readonly Camera _cam;
        private readonly List<string> _forIds = new List<string>();   // parallel to _for's items
        /// <summary>
        /// True while Fill, ShowSelected or Edit set control values, so the change events they
        /// cause neither reload the editors nor write into a button.
        /// </summary>
        private bool _loading;

        public SoftButtonsForm(ToolTip tips, Camera camOrNull, SoftButton select) : base("Softbuttons")
        {
            _cam = camOrNull;
            SoftButtons.Ensure();
            var s = ConfigStore.Config.Settings;
            // Copies each button, so edits made here leave the settings untouched until Save.
            _buttons = s.SoftButtons.Select(Copy).ToList();
            // A button from elsewhere (a camera's own, copied to be changed) joins the list as a new one.
            int at = select == null ? 0 : s.SoftButtons.IndexOf(select);
            // When select is null, at is 0. When select is not in the settings, IndexOf returns
            // −1, so its copy is appended and selected as the last row.
            if (select != null && at < 0) { _buttons.Add(Copy(select)); at = _buttons.Count - 1; }

            var left = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            // Adds a button with its tooltip to the left column and runs click when the button is
            // pressed.
            Button Side(string text, string tip, Action click)
            {
                var b = new Button { Text = text, AutoSize = true, MinimumSize = Dpi.Sz(110, 0) };
                b.Click += (o, e) => click();
                tips.SetToolTip(b, tip);
                left.Controls.Add(b);
                return b;
            }
            Side("Add", "A new button at the end of the list.", () =>
            {
                // A new button starts with a sample command. It is limited to the dialog's camera,
                // or shown for every camera when there is none.
                _buttons.Add(new SoftButton { Name = "New Button", Command = "rcontrol:action=ledson time=5", CameraId = _cam?.Id ?? "" });
                Fill(_buttons.Count - 1);
                _name.Focus(); _name.SelectAll();
            });
            Side("Remove", "Remove the selected button.", () =>
            {
                int i = _list.SelectedIndex;
                if (i < 0) return;
                _buttons.RemoveAt(i);
                // Keeps the same row selected, or the new last row. When the list becomes empty,
                // Fill leaves nothing selected.
                Fill(Math.Min(i, _buttons.Count - 1));
            });
            Side("Move Up", "Buttons show in this order.", () => Shift(-1));
            Side("Move Down", "Buttons show in this order.", () => Shift(1));
            Side("Defaults", "Put back MxScout's standard buttons (your own are removed).", () =>
            {
                if (MessageBox.Show(this, "Replace the list with MxScout's standard buttons?", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
                // Replaces every entry, including the user's own buttons, once the user confirms
                // with OK.
                _buttons.Clear(); _buttons.AddRange(SoftButtons.Defaults());
                Fill(0);
            });
            var top = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            top.Controls.Add(_list); top.Controls.Add(left);
            Wide(top);

            Row("Name:", _name, tips, "The text on the button.");
            var colorRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            var pick = new Button { Text = "Pick...", AutoSize = true };
            colorRow.Controls.Add(_color); colorRow.Controls.Add(_swatch); colorRow.Controls.Add(pick);
            pick.Click += (o, e) =>
            {
                using (var d = new ColorDialog { Color = SoftButtons.ParseColor(_color.Text), FullOpen = true })
                    if (d.ShowDialog(this) == DialogResult.OK) _color.Text = "#" + (d.Color.ToArgb() & 0xFFFFFF).ToString("x6");
            };
            Row("Colour:", colorRow, tips, "The button's colour: #rrggbb or a colour name (red, lightblue...).");
            Row("Command:", _command, tips,
                "What the button does - kind:argument:\n" +
                "  rcontrol:action=ledson time=5   a camera command (/control/rcontrol)\n" +
                "  set:section=jpeg motionjpeg=enable   change a camera setting until it restarts\n" +
                "  path:/control/...   call an address on the camera\n" +
                "  url:http://...   call any web address (e.g. a door relay)\n" +
                "  mx:snapshot, mx:replay, mx:events, mx:lastevent, mx:audio, mx:zoomin, mx:zoomout, mx:zoom1, mx:center,\n" +
                "  mx:page:admin, mx:page:setup, mx:view:..., mx:interface, mx:restart   MxScout's own actions");
            Wide(_meaning);
            Wide(_confirm);
            tips.SetToolTip(_confirm, "Ask \"...?\" before the button runs - for buttons that change something.");
            Row("Shown for:", _for, tips, "Every camera, or only one camera.");
            _theirs.Checked = s.CameraSoftButtons;
            Wide(_theirs);
            tips.SetToolTip(_theirs, "Also read the buttons the camera itself has (set up in its Admin Menu > Softbuttons) and show them after yours, marked •.");

            _list.SelectedIndexChanged += (o, e) => ShowSelected();
            // Only name edits relabel the row. The other editors change fields without touching
            // the list text.
            _name.TextChanged += (o, e) => Edit(b => b.Name = _name.Text, true);
            _color.TextChanged += (o, e) => { Edit(b => b.Color = _color.Text.Trim(), false); _swatch.BackColor = SoftButtons.ParseColor(_color.Text); };
            _command.TextChanged += (o, e) => { Edit(b => b.Command = _command.Text.Trim(), false); _meaning.Text = SoftButtons.Describe(_command.Text.Trim()); };
            _confirm.CheckedChanged += (o, e) => Edit(b => b.Confirm = _confirm.Checked, false);
            // Selection changes while the dropdown's items are cleared and refilled are skipped by
            // the index check or by _loading.
            _for.SelectedIndexChanged += (o, e) => { if (_for.SelectedIndex >= 0) Edit(b => b.CameraId = _forIds[_for.SelectedIndex], false); };

            OkButton.Text = "Save";
            OkButton.Click += delegate { Save(); };
            // Runs last, after every handler is wired, so the chosen button is loaded into the
            // editors.
            Fill(at);
        }

        private static SoftButton Copy(SoftButton b) =>
            new SoftButton { Name = b.Name, Color = b.Color, Command = b.Command, Confirm = b.Confirm, CameraId = b.CameraId };

        private void Fill(int select)
        {
            // Clearing the items changes the selection. The flag stops ShowSelected from reading a
            // stale index during the rebuild.
            _loading = true;
            _list.Items.Clear();
            foreach (var b in _buttons) _list.Items.Add(Caption(b));
            _loading = false;
            // Clamps select into range. For example, with 3 buttons, 5 becomes 2 and −1 becomes 0.
            _list.SelectedIndex = _buttons.Count == 0 ? -1 : Math.Max(0, Math.Min(select, _buttons.Count - 1));
            // Also covers the empty list, where the index stays −1 and the editors still need to
            // be cleared and disabled.
            ShowSelected();
        }

        private string Caption(SoftButton b) =>
            (b.Name.Length > 0 ? b.Name : "(no name)") + (b.CameraId.Length > 0 ? "  [" + (ConfigStore.Config.FindCamera(b.CameraId)?.Display ?? "one camera") + "]" : "");

        private void ShowSelected()
        {
            if (_loading) return;
            int i = _list.SelectedIndex;
            SoftButton b = i >= 0 ? _buttons[i] : null;
            _loading = true;
            // With nothing selected, every editor is disabled and shows empty values.
            foreach (Control c in new Control[] { _name, _color, _command, _confirm, _for }) c.Enabled = b != null;
            _name.Text = b?.Name ?? "";
            _color.Text = b?.Color ?? "";
            _swatch.BackColor = b != null ? SoftButtons.ParseColor(b.Color) : SystemColors.Control;
            _command.Text = b?.Command ?? "";
            _meaning.Text = b != null ? SoftButtons.Describe(b.Command) : "";
            _confirm.Checked = b?.Confirm ?? false;
            // Every camera; this camera; and the one the button already belongs to, when that's another.
            _for.Items.Clear(); _forIds.Clear();
            _for.Items.Add("Every camera"); _forIds.Add("");
            if (_cam != null) { _for.Items.Add("Only " + _cam.Display); _forIds.Add(_cam.Id); }
            if (b != null && b.CameraId.Length > 0 && !_forIds.Contains(b.CameraId))
            { _for.Items.Add("Only " + (ConfigStore.Config.FindCamera(b.CameraId)?.Display ?? "a removed camera")); _forIds.Add(b.CameraId); }
            // Selects the entry that matches the button's camera. When no button is selected, ""
            // matches "Every camera" at index 0.
            _for.SelectedIndex = Math.Max(0, _forIds.IndexOf(b?.CameraId ?? ""));
            _loading = false;
        }

        private void Edit(Action<SoftButton> change, bool relabel)
        {
            int i = _list.SelectedIndex;
            // Ignores changes made by code, and changes made when no row is selected.
            if (_loading || i < 0) return;
            change(_buttons[i]);
            if (!relabel) return;
            _loading = true;
            // Replaces the row's text and selects row i again under _loading, so the editors are
            // not reloaded while the user types.
            _list.Items[i] = Caption(_buttons[i]);
            _list.SelectedIndex = i;
            _loading = false;
        }

        private void Shift(int by)
        {
            int i = _list.SelectedIndex, j = i + by;
            // Moves that would go past either end are ignored.
            if (i < 0 || j < 0 || j >= _buttons.Count) return;
            // Swaps the two entries. For example, Move Down on row 1 of 3 swaps rows 1 and 2 and
            // then selects row 2.
            var b = _buttons[i]; _buttons[i] = _buttons[j]; _buttons[j] = b;
            Fill(j);
        }

        private void Save()
        {
            var s = ConfigStore.Config.Settings;
            // The working list itself becomes the settings list. SoftButtonsCustom is set on every
            // save, including a save straight after Defaults.
            s.SoftButtons = _buttons;
            s.SoftButtonsCustom = true;
            s.CameraSoftButtons = _theirs.Checked;
            ConfigStore.NotifyChanged("settings");
        }
    }
}
