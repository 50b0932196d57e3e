using System;
using System.Drawing;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
	/// <summary>
	/// A section header: a strip with a + / - box and a title, and an optional dimmed
	/// detail after the title.
	/// </summary>
	public class SectionBar : Control
	{
		private bool _hot;
		private bool _open = true;
		private string _detail = "";

		public SectionBar(string title)
		{
			Text = title;
			Dock = DockStyle.Top;
			Height = Dpi.S(24);
			Cursor = Cursors.Hand;
			Font = new System.Drawing.Font("Segoe UI", Dpi.Pt(9.0f), FontStyle.Bold);
			SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
				| ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
		}

		public bool Open
		{
			get { return _open; }
			set { if (_open != value) { _open = value; Invalidate(); } }
		}

		public string Detail
		{
			get { return _detail; }
			// Null becomes "", so OnPaint can test Length without a null check.
			set { value = value ?? ""; if (_detail != value) { _detail = value; Invalidate(); } }
		}

		protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hot = true; Invalidate(); }
		protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hot = false; Invalidate(); }

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			Rectangle b = ClientRectangle;
			// Nothing sensible can be drawn in a strip under two pixels, and the gradient brush
			// needs a non-empty rectangle.
			if (b.Width < 2 || b.Height < 2) return;
			// A gentle gradient and a hard dark rule under it: without the rule the strip
			// just looks like a coloured box floating over its own panel.
			using (var back = new System.Drawing.Drawing2D.LinearGradientBrush(b,
				_hot ? Color.FromArgb(250, 251, 253) : Color.FromArgb(242, 244, 248),
				_hot ? Color.FromArgb(205, 215, 232) : Color.FromArgb(198, 207, 222),
				System.Drawing.Drawing2D.LinearGradientMode.Vertical))
			{ g.FillRectangle(back, b); }
			using (var line = new Pen(Color.FromArgb(160, 170, 188)))
			{ g.DrawLine(line, 0, b.Bottom - 1, b.Right, b.Bottom - 1); }
			// A light line at the very top too, so the strip doesn't sit flat against what
			// is above it.
			using (var top = new Pen(Color.White)) { g.DrawLine(top, 0, 0, b.Right, 0); }
			g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;

			// The +/- box: hand-drawn, not a font glyph, so it looks the same at any scale.
			int box = Dpi.S(11), bx = b.Right - box - Dpi.S(8), by = (b.Height - box) / 2;
			using (var edge = new Pen(Color.FromArgb(110, 120, 140))) { g.DrawRectangle(edge, bx, by, box, box); }
			g.FillRectangle(Brushes.White, bx + 1, by + 1, box - 1, box - 1);
			using (var sign = new Pen(Color.FromArgb(40, 50, 70), System.Math.Max(1, Dpi.S(1))))
			{
				g.DrawLine(sign, bx + 3, by + box / 2, bx + box - 3, by + box / 2);
				// The vertical stroke is drawn only when closed, making a plus; open shows a
				// minus.
				if (!_open) g.DrawLine(sign, bx + box / 2, by + 3, bx + box / 2, by + box - 3);
			}

			// The title, then a dimmer " detail" - TextRenderer, not DrawString: GDI+ leaves
			// its own margin inside a text rectangle and would push the two apart.
			TextFormatFlags f = TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter
				| TextFormatFlags.EndEllipsis;
			// Text stops 14 scaled pixels before the box, so the ellipsis shows before the title
			// runs into it.
			var r = new Rectangle(Dpi.S(7), 0, bx - Dpi.S(14), b.Height);
			TextRenderer.DrawText(g, Text, Font, r, Color.FromArgb(30, 38, 52), f);
			if (_detail.Length > 0)
			{
				// The detail starts where the measured title ends, using the same flags, so the
				// two texts don't overlap; the width is clamped so it can't go negative when the
				// title fills the strip.
				int w = TextRenderer.MeasureText(g, Text, Font, r.Size, f).Width;
				using (var light = new Font(Font, FontStyle.Regular))
				{ TextRenderer.DrawText(g, "  -  " + _detail, light, new Rectangle(r.X + w, 0, System.Math.Max(0, r.Width - w), b.Height),
					Color.FromArgb(60, 70, 90), f); }
			}
		}
	}

	/// A small modal login window: user name, password, OK, Cancel. Centred on the
	/// screen at startup (it can appear while the main window is still hidden), and
	/// only ever carries out one login. Kind.Locked can't be dismissed.
	public class LoginForm : Form
	{
		public enum Kind { Startup, Switch, Locked }

		private readonly Kind _kind;
		private static string _lastName = "";

		private readonly TextBox _name = new System.Windows.Forms.TextBox
			{ Anchor = AnchorStyles.Left | AnchorStyles.Right };
		private readonly TextBox _pass = new System.Windows.Forms.TextBox
			{ Anchor = AnchorStyles.Left | AnchorStyles.Right, UseSystemPasswordChar = true };
		private readonly Label _msg = new System.Windows.Forms.Label
			{ Dock = DockStyle.Fill, ForeColor = Icons.Bad, UseMnemonic = false };
		private readonly Button _ok = new System.Windows.Forms.Button
			{ Text = "Log In", MinimumSize = Dpi.Sz(100, 32), AutoSize = true };
		private readonly System.Windows.Forms.Timer _wait = new System.Windows.Forms.Timer
			{ Interval = 500 };
		private bool _done;

		public LoginForm(Kind kind)
		{
			_kind = kind;
			Text = kind == Kind.Locked ? "MxScout is locked" : kind == Kind.Switch ? "Switch User" : "Log In to MxScout";
			Icon = Icons.AppIcon();
			Font = new System.Drawing.Font("Segoe UI", Dpi.Pt(9.5f));
			// No automatic scaling: every size is already passed through Dpi, and scaling it again
			// would double it.
			AutoScaleMode = AutoScaleMode.None;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			// Centred on the screen at startup, while the main window is still hidden:
			// CenterParent would centre it on a window that hasn't been shown yet.
			ShowInTaskbar = kind == Kind.Startup;
			StartPosition = kind == Kind.Startup ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
			ClientSize = Dpi.Sz(420, 230);
			// Locked has no close box and no Cancel button, so the only way out is a successful
			// login.
			ControlBox = kind != Kind.Locked;

			var grid = new TableLayoutPanel
				{ Dock = DockStyle.Fill, ColumnCount = 2, Padding = Dpi.Pad(18, 14, 18, 6) };
			grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Dpi.S(100)));
			grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			var intro = new System.Windows.Forms.Label
				{ Dock = DockStyle.Fill, UseMnemonic = false,
				  Text = kind == Kind.Locked ? "Log in to carry on."
					: kind == Kind.Switch ? "Who is taking over?" + (Users.Current != null ? "   (now: " + Users.Current.Name + ")" : "")
					: "Who are you?" };
			grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(30)));
			grid.Controls.Add(intro, 0, 0); grid.SetColumnSpan(intro, 2);
			grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(36)));
			grid.Controls.Add(Lbl("User name:"), 0, 1); grid.Controls.Add(_name, 1, 1);
			grid.RowStyles.Add(new RowStyle(SizeType.Absolute, Dpi.S(36)));
			grid.Controls.Add(Lbl("Password:"), 0, 2); grid.Controls.Add(_pass, 1, 2);
			grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			grid.Controls.Add(_msg, 0, 3); grid.SetColumnSpan(_msg, 2);

			var buttons = new FlowLayoutPanel
				{ Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
				  Padding = Dpi.Pad(12, 6, 12, 12) };
			if (kind != Kind.Locked)
			{
				var cancel = new System.Windows.Forms.Button
					{ Text = kind == Kind.Startup ? "Exit" : "Cancel", MinimumSize = Dpi.Sz(100, 32), AutoSize = true,
					  DialogResult = DialogResult.Cancel };
				buttons.Controls.Add(cancel);
				CancelButton = cancel;
			}
			buttons.Controls.Add(_ok);

			Controls.Add(grid);
			Controls.Add(buttons);
			AcceptButton = _ok;

			var tips = new System.Windows.Forms.ToolTip { AutoPopDelay = 20000 };
			tips.SetToolTip(_name, "Your MxScout user name (capital letters don't matter). An administrator sets these up in File > Users and Rights.");
			tips.SetToolTip(_pass, "Your MxScout password. After 5 wrong tries MxScout makes everyone wait 30 seconds.");

			_name.Text = _lastName;
			_ok.Click += delegate { TryLogIn(); };
			_wait.Tick += delegate { ShowWait(); };
			// The password box gets focus when a name is remembered; the wait is shown at once and
			// refreshed every half second, so OK stays disabled until Users.WaitSeconds reaches
			// zero.
			Shown += delegate { (_name.Text.Length > 0 ? (Control)_pass : _name).Focus(); ShowWait(); _wait.Start(); };
			FormClosing += delegate(object s, FormClosingEventArgs e)
			{
				// Alt+F4 while locked: stay open rather than obey.
				if (_kind == Kind.Locked && !_done && e.CloseReason == CloseReason.UserClosing) e.Cancel = true;
			};
			// The timer is stopped with the window, so Tick never reaches a closed form.
			FormClosed += delegate { _wait.Dispose(); };
		}

		private static Label Lbl(string text)
		{
			return new System.Windows.Forms.Label
				{ Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
		}

		private void ShowWait()
		{
			int left = Users.WaitSeconds;
			_ok.Enabled = left == 0;
			if (left > 0) _msg.Text = string.Format("Too many wrong passwords - wait {0} seconds.", left);
			else if (_msg.Text.StartsWith("Too many")) _msg.Text = "";
		}

		/// One attempt, then close if it worked. Wrong password: stay open, clear the
		/// password box and say why.
		private void TryLogIn()
		{
			// LogIn returns an empty string on success and a message otherwise; the password box
			// is cleared either way.
			string err = Users.LogIn(_name.Text, _pass.Text);
			_pass.Clear();
			// ShowWait runs here too, so a failure that starts the wait disables OK at once
			// instead of on the next tick.
			if (err.Length > 0) { _msg.Text = err; _pass.Focus(); ShowWait(); return; }
			// Static, so the next LoginForm starts with this name filled in; it is saved only
			// after a success.
			_lastName = _name.Text.Trim();
			_done = true;
			DialogResult = DialogResult.OK;
			Close();
		}
	}
}
