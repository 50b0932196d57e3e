/*
 * Shows plain text in a borderless, topmost window that never takes activation. SetText measures
 * the wrapped text and resizes the window to fit it, ShowAt moves the window and shows it, HideTip
 * hides it, and OnPaint draws a one-pixel border with the text inside the padding. ShowAt does not
 * resize, so SetText comes first for the window to fit the text it shows.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MxScout.UI
{
    /// <summary>
    /// The little window AboveTip shows: borderless, always on top, and never takes the focus, so
    /// the window under the mouse keeps its keyboard and its menus stay open.
    /// </summary>
    public class TipWindow : Form
    {
        /// <summary>
        /// CreateParams adds these extended styles. The tool window style keeps the window off the
        /// taskbar and Alt+Tab, no-activate stops a show or click from taking the focus, and
        /// topmost keeps it above other windows.
        /// </summary>
        private const int WS_EX_TOOLWINDOW = 0x80, WS_EX_NOACTIVATE = 0x08000000, WS_EX_TOPMOST = 0x8;
        private string _text = "";
        private readonly Padding _pad = Dpi.Pad(7, 5, 7, 5);

        public TipWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            TopMost = true;
            BackColor = Color.FromArgb(255, 255, 231);
            Font = new Font("Segoe UI", Dpi.Pt(9F));
            // With UserPaint and double buffering, OnPaint draws the whole window without flicker
            // on each Invalidate.
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE | WS_EX_TOPMOST;
                return cp;
            }
        }

        /// <summary>Sets the text and sizes the window to it (at most 460 wide, wrapping longer lines).</summary>
        public void SetText(string text)
        {
            _text = text ?? "";
            Size s = TextRenderer.MeasureText(_text, Font, new Size(Dpi.S(460), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
            // The extra 2 on each axis leaves room for the one-pixel border OnPaint draws on every
            // side. With an unscaled 7,5,7,5 padding, text measuring 200x17 gives a 216x29 window.
            Size = new Size(s.Width + _pad.Horizontal + 2, s.Height + _pad.Vertical + 2);
            Invalidate();
        }

        public void ShowAt(Point screen)
        {
            Location = screen;
            if (!Visible) Show();
            Invalidate();
        }

        public void HideTip() { if (Visible) Hide(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            using (var p = new Pen(Color.FromArgb(118, 118, 118))) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            // This is the window less the padding and border, the same width SetText measured
            // against, so the text wraps at the same places.
            var r = new Rectangle(_pad.Left + 1, _pad.Top + 1, Width - _pad.Horizontal - 2, Height - _pad.Vertical - 2);
            TextRenderer.DrawText(g, _text, Font, r, Color.FromArgb(30, 30, 30), TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
        }
    }
}
