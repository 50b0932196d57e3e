using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace MxScout.UI
{
    /// <summary>
    /// A small window that lists the steps of a job on a camera and marks each one as it starts,
    /// succeeds, fails or is skipped, with a line of detail under it. The job runs on a worker
    /// thread and calls in from there; every call is passed to the window's own thread, and calls
    /// that come after the user closed the window are dropped - the job itself carries on.
    /// </summary>
    public class StageProgress : DialogBase
    {
        private readonly List<Label> _marks = new List<Label>();
        private readonly List<Label> _details = new List<Label>();
        private readonly Label _result = new Label { AutoSize = true, MaximumSize = Dpi.Sz(520, 0), Padding = Dpi.Pad(0, 8, 0, 0), UseMnemonic = false };

        private StageProgress(string title, string[] stages) : base(title)
        {
            // Only one button: Hide (Cancel's place), which reads Close once the job is over.
            Buttons.Controls.Remove(OkButton);
            AcceptButton = null;
            CancelBtn.Text = "Hide";
            foreach (string s in stages)
            {
                var mark = new Label { Text = "○", AutoSize = true, ForeColor = Color.Gray, Font = new Font(Font.FontFamily, Dpi.Pt(10f), FontStyle.Bold), Padding = Dpi.Pad(0, 0, 6, 0) };
                var name = new Label { Text = s, AutoSize = true, MaximumSize = Dpi.Sz(480, 0), UseMnemonic = false, Padding = Dpi.Pad(0, 2, 0, 0) };
                var detail = new Label { AutoSize = true, MaximumSize = Dpi.Sz(480, 0), ForeColor = Color.DimGray, UseMnemonic = false, Visible = false };
                Body.Controls.Add(mark); Body.Controls.Add(name);
                Body.Controls.Add(new Label { AutoSize = true, Text = "" }); Body.Controls.Add(detail);
                _marks.Add(mark); _details.Add(detail);
            }
            Wide(_result);
            // Closing before the end only hides the steps; the job doesn't stop half way.
            CancelBtn.Click += (s, e) => Close();
        }

        /// <summary>Opens the window over the opener, which becomes its Owner.</summary>
        public static StageProgress Open(Form owner, string title, params string[] stages)
        {
            var f = new StageProgress(title, stages);
            f.Show(owner);
            return f;
        }

        /// <summary>The window to ask a question over: this one while it is open, else its opener.</summary>
        public Form Asker => IsDisposed || !Visible ? Owner : this;

        public void Start(int stage, string detail) { Set(stage, "▶", Icons.Accent, detail); }
        public void Done(int stage, string detail) { Set(stage, "✔", Icons.Ok, detail); }
        public void Fail(int stage, string detail) { Set(stage, "✖", Icons.Bad, detail); }
        public void Skip(int stage, string detail) { Set(stage, "–", Color.Gray, detail); }

        /// <summary>The outcome under the steps; the button then reads Close.</summary>
        public void Finish(bool ok, string text)
        {
            UI(() =>
            {
                _result.Text = (ok ? "✔ " : "✖ ") + text;
                _result.ForeColor = ok ? Icons.Ok : Icons.Bad;
                CancelBtn.Text = "Close";
            });
        }

        private void Set(int stage, string mark, Color color, string detail)
        {
            UI(() =>
            {
                if (stage < 0 || stage >= _marks.Count) return;
                _marks[stage].Text = mark;
                _marks[stage].ForeColor = color;
                _details[stage].Text = detail ?? "";
                _details[stage].Visible = !string.IsNullOrEmpty(detail);
            });
        }

        private void UI(Action a)
        {
            // The window may be closed at any moment by the user; a late step is then dropped.
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                if (InvokeRequired) BeginInvoke(a); else a();
            }
            catch { }
        }
    }
}
