/*
 * A modeless window that shows Sound.Describe and refreshes it every 500 ms, with buttons to play
 * a test tone and to reopen the sound output. Sound.PlayTestTone and Sound.Reopen return an empty
 * string on success and error text otherwise. The timer starts when the window is shown and is
 * disposed when it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    /// <summary>Diagnose where MxScout's sound is going, and test the PC-side
    /// audio path. Lives live-updating while open.</summary>
    public class SoundCheckForm : Form
    {
        private readonly TextBox _info = new TextBox
        { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, BackColor = Color.White, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// This is the Windows Forms timer, so Tick runs on the UI thread and can set the text box
        /// directly.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 500 };

        public SoundCheckForm(ToolTip tips)
        {
            Text = "Sound Check"; Icon = Icons.AppIcon();
            Font = new Font("Segoe UI", Dpi.Pt(9.5f));
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            Size = Dpi.Sz(620, 340);
            MinimizeBox = false;

            var test = new Button { Text = "Play Test Beep", AutoSize = true };
            var fix = new Button { Text = "Reconnect Sound Device", AutoSize = true };
            var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = Dpi.Pad(8) };
            buttons.Controls.AddRange(new Control[] { test, fix, close });

            var hint = new Label
            {
                Dock = DockStyle.Top, Height = Dpi.S(40), Padding = Dpi.Pad(10, 8, 10, 0),
                Text = "Live view of where MxScout's sound is right now. You hear the ACTIVE tile (click it) - its name bar shows a speaker."
            };
            Controls.Add(_info); Controls.Add(hint); Controls.Add(buttons);
            // Esc triggers the Close button.
            CancelButton = close;

            tips.SetToolTip(test, "Plays a one-second beep straight to the sound card.\nHeard it: the PC side works - the problem is the camera's sound.\nNot heard: check Windows' volume mixer and which speaker / headphones Windows uses, then click Reconnect Sound Device.");
            tips.SetToolTip(fix, "Closes and opens the Windows sound output again, so it goes to the current default speaker or headphones (e.g. after plugging in headphones, a USB or Bluetooth speaker, or a monitor with speakers).");

            // The window is shown modeless (Show), where a DialogResult button alone does not close it.
            close.Click += (s, e) => Close();
            // An empty string means the tone played, so a message box is shown only when there is
            // an error.
            test.Click += (s, e) => { string err = Sound.PlayTestTone(); if (err.Length > 0) MessageBox.Show(this, err, Text); };
            fix.Click += (s, e) =>
            {
                string err = Sound.Reopen();
                MessageBox.Show(this, err.Length == 0 ? "Sound device reconnected." : "Couldn't open the sound device: " + err, Text);
            };
            _timer.Tick += (s, e) =>
            {
                // A multiline TextBox needs CRLF to break lines, so newlines are converted first.
                string d = Sound.Describe().Replace("\n", "\r\n");
                // The text is assigned only when it changes, so the caret and scroll position are
                // not reset on every tick.
                if (_info.Text != d) _info.Text = d;
            };
            // The text is filled at once on Shown, so the window is not blank for the first 500 ms
            // before the first tick.
            Shown += (s, e) => { _timer.Start(); _info.Text = Sound.Describe().Replace("\n", "\r\n"); };
            FormClosed += (s, e) => _timer.Dispose();
        }
    }
}
