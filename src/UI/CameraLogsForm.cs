/*
 * Shows a camera's log pages as coloured text, one tab per page. On Load, a background thread
 * tries each page's candidate paths in turn and keeps the first one that answers with text. The
 * tabs are then built on the UI thread. Refresh, the timer and a tab change all go through
 * LoadTab, which reads one page at a time on another thread, turns the HTML into text and hands it
 * to Show. Show either folds a system-message log into a summary and a table, or colours each line
 * by keyword. The busy flag and the tab-to-path map are the state shared between these steps.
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
    /// <summary>
    /// Shows the log pages a camera keeps, as text, one tab per page.
    /// </summary>
    public class CameraLogsForm : Form
    {
        /// <summary>
        /// The pages MxScout tries, one tab each.  For every tab the addresses are tried in order,
        /// and the first one the camera answers with text (not an image) is the one shown.
        /// </summary>
        public static readonly (string, string[])[] Pages = {
            ("System Messages", new[] { "/admin/transferresults", "/control/transferresults", "/admin/systemmessages",
                                        "/admin/sysmessages", "/admin/system_messages", "/admin/messages" }),
            ("Camera Information", new[] { "/control/camerainfo", "/admin/version", "/control/version" }),
            ("Web Server Log", new[] { "/admin/webserverlog", "/admin/weblog" }),
            ("Storage Status", new[] { "/admin/camerachecks", "/admin/storagestatus", "/control/storage" }),
            ("Temperature", new[] { "/admin/temperature", "/control/temperature" }),
            ("Error Notification", new[] { "/admin/systemalarm" }),
            ("Recordings List", new[] { "/control/event.jpg?output=alarmlist&length=20&source=auto" }),
        };

        private readonly Camera _cam;
        /// <summary>
        /// Holds 0 or 1. LoadTab sets it and the reading thread clears it in a finally block. A
        /// request that comes while a read is running is dropped, not queued, so a timer tick
        /// during a slow read is simply skipped.
        /// </summary>
        private int _busy;
        private readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        private readonly Label _status = new Label { AutoSize = true, Padding = Dpi.Pad(0, 6, 0, 0) };
        private readonly CheckBox _auto = new CheckBox { Text = "Refresh every 10 seconds", AutoSize = true };
        /// <summary>
        /// This is a WinForms timer, so Tick runs on the UI thread. It runs only while the
        /// auto-refresh box is checked.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 10000 };
        /// <summary>
        /// Maps each tab to the path that answered during discovery. LoadTab ignores any tab that
        /// is not in this map.
        /// </summary>
        private readonly Dictionary<TabPage, string> _pathOf = new Dictionary<TabPage, string>();

        public CameraLogsForm(ToolTip tips, Camera cam)
        {
            _cam = cam;
            Text = "Camera Logs - " + cam.Display + "  (" + cam.Host + ")";
            Icon = Icons.AppIcon();
            Font = new Font("Segoe UI", Dpi.Pt(9F));
            // Automatic scaling is off because every size here is scaled by hand through Dpi.
            AutoScaleMode = AutoScaleMode.None; StartPosition = FormStartPosition.CenterParent; Size = Dpi.Sz(1000, 700);

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = Dpi.Pad(8), WrapContents = false };
            var refresh = new Button { Text = "Refresh", AutoSize = true };
            var save = new Button { Text = "Save to File...", AutoSize = true };
            var web = new Button { Text = "Open in Camera Interface", AutoSize = true, Image = Icons.Get("web", Dpi.S(16)), TextImageRelation = TextImageRelation.ImageBeforeText };
            bottom.Controls.AddRange(new Control[] { refresh, _auto, save, web, _status });
            tips.SetToolTip(refresh, "Read this page from the camera again.");
            tips.SetToolTip(_auto, "Keep reading the page shown every 10 seconds, so new messages appear by themselves.");
            tips.SetToolTip(save, "Save the text of this page to a .txt file (handy to email to support).");
            tips.SetToolTip(web, "Open this page in the camera's own web interface in your browser, at the camera's address (the browser asks for the camera's login the first time).");

            Controls.Add(_tabs);
            Controls.Add(bottom);
            refresh.Click += (s, e) => LoadTab(_tabs.SelectedTab);
            _auto.CheckedChanged += (s, e) => { _timer.Enabled = _auto.Checked; };
            _timer.Tick += (s, e) => LoadTab(_tabs.SelectedTab);
            _tabs.SelectedIndexChanged += (s, e) => LoadTab(_tabs.SelectedTab);
            save.Click += (s, e) => Save();
            web.Click += (s, e) =>
            {
                // With no tab selected, or a tab not in the map, the camera's root page is opened
                // instead.
                var path = _tabs.SelectedTab != null && _pathOf.TryGetValue(_tabs.SelectedTab, out var p) ? p : "/";
                try { Browser.Open(_cam.WebUrl(path)); } catch { }
            };
            FormClosed += (s, e) => _timer.Dispose();
            // Discovery starts on Load, when the window handle exists, so the BeginInvoke calls in
            // UI() can reach the form.
            Load += (s, e) => Discover();
        }

        /// <summary>
        /// Posts work to the UI thread from the reader threads. The work is skipped once the form
        /// is disposed or before its handle exists, and any exception from BeginInvoke, such as one
        /// raised while the form is closing, is swallowed.
        /// </summary>
        private void UI(Action a) { if (!IsDisposed && IsHandleCreated) { try { BeginInvoke(a); } catch { } } }

        private void Discover()
        {
            _status.Text = "Looking for the camera's log pages...";
            // The credentials are read and the password unprotected on the UI thread, before the
            // thread starts, and the thread uses these copies.
            string user = _cam.User, pass = Secrets.Unprotect(_cam.PasswordProtected);
            new Thread(() =>
            {
                var found = new List<(string, string)>();
                foreach (var (title, paths) in Pages)
                {
                    foreach (var cand in paths)
                    {
                        var r = CameraApi.Get(_cam.Host, _cam.Port, cand, user, pass, 6000, 65536);
                        // The first path that answers OK with a non-image content type wins, and
                        // the page's other paths are not tried. An image answer is rejected, so
                        // the Recordings List tab appears only when that address returns text.
                        if (r.Ok && !r.ContentType.StartsWith("image")) { found.Add((title, cand)); break; }
                        // A refused login does not stop the probing. The next status message
                        // overwrites this one.
                        if (r.Status == 401) { UI(() => _status.Text = "The camera refused the login - an admin user is needed for logs."); }
                    }
                }
                // Tabs are added in the order of Pages, leaving out any page for which no path
                // answered.
                UI(() =>
                {
                    foreach (var (title, path) in found)
                    {
                        var page = new TabPage(title);
                        var box = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, Font = new Font("Consolas", Dpi.Pt(9F)), WordWrap = false, BorderStyle = BorderStyle.None };
                        page.Controls.Add(box);
                        _tabs.TabPages.Add(page);
                        _pathOf[page] = path;
                    }
                    // With no pages found, nothing is loaded and the status points the user to the
                    // web interface.
                    if (found.Count == 0) { _status.Text = "This camera didn't offer any of the log pages MxScout knows. Use \"Open in Camera Interface\"."; return; }
                    LoadTab(_tabs.SelectedTab);
                });
            })
            { IsBackground = true }.Start();
        }

        private void LoadTab(TabPage page)
        {
            // Interlocked.Exchange sets the flag and returns its old value, so only a caller that
            // found 0 goes on to read.
            if (page == null || !_pathOf.TryGetValue(page, out var path) || Interlocked.Exchange(ref _busy, 1) == 1) return;
            _status.Text = "Reading " + page.Text + "...";
            string user = _cam.User, pass = Secrets.Unprotect(_cam.PasswordProtected);
            new Thread(() =>
            {
                try
                {
                    var r = CameraApi.Get(_cam.Host, _cam.Port, path, user, pass, 15000, 4 * 1024 * 1024);
                    // ISO-8859-1 maps every byte to one character, so decoding never fails. A
                    // status of 0 means no HTTP answer arrived, and the error text is shown
                    // instead. Any other status is reported as a number, for example "the camera
                    // answered 404".
                    string text = r.Ok ? CleanUp(CameraApi.HtmlToText(System.Text.Encoding.GetEncoding("ISO-8859-1").GetString(r.Body))) : "Couldn't read this page: " + (r.Status == 0 ? r.Error : "the camera answered " + r.Status);
                    // A failure message is shown in the tab just like page text.
                    UI(() => Show(page, text));
                }
                finally { Interlocked.Exchange(ref _busy, 0); }
            })
            { IsBackground = true }.Start();
        }

        private static string CleanUp(string t)
        {
            // Removes spaces and tabs before each newline, so "abc  \n" becomes "abc\n" and lines
            // of blanks become empty. This must come first, or the next step could not collapse
            // those lines.
            t = System.Text.RegularExpressions.Regex.Replace(t, @"[ \t]+\n", "\n");
            // Runs of three or more newlines become a single blank line, so "a\n\n\n\nb" becomes
            // "a\n\nb".
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\n{3,}", "\n\n");
            return t.Trim();
        }

        private void Show(TabPage page, string text)
        {
            var box = (RichTextBox)page.Controls[0];
            // If the caret is at the end, keep is -1 and the box stays at its new end. Otherwise
            // the character at the top-left is remembered, so the reader's place survives a
            // refresh.
            int keep = box.SelectionStart == box.TextLength ? -1 : box.GetCharIndexFromPosition(new Point(2, 2));
            box.SuspendLayout(); box.Clear();
            int errors = 0, warnings = 0;
            var msgs = SystemMessages.Parse(text);
            if (msgs.Count > 0)
            {
                // A system-message log is shown with its problems folded up first, then the
                // full list of messages below.
                ShowMessages(box, msgs, out errors, out warnings);
                // The text is emptied so that the line-by-line loop below adds nothing more.
                text = "";
            }
            // Splitting an empty string would give one empty line, so an empty text gives no lines
            // at all.
            foreach (string line in text.Length == 0 ? new string[0] : text.Split('\n'))
            {
                Color color = Color.FromArgb(40, 40, 40);
                // The first matching class wins, in the order error, warning, ok, so "retry
                // failed" counts as an error. The \b boundaries keep "lowest" from matching "low".
                if (System.Text.RegularExpressions.Regex.IsMatch(line, @"\b(error|fail|failed|failure|fatal|critical|denied|lost|unreachable|timeout|timed out|defect)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { color = Icons.Bad; errors++; }
                else if (System.Text.RegularExpressions.Regex.IsMatch(line, @"\b(warn|warning|deleted|retry|retrying|low|full)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { color = Color.FromArgb(190, 120, 0); warnings++; }
                else if (System.Text.RegularExpressions.Regex.IsMatch(line, @"\b(ok|success|successful|connected|started)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) { color = Color.FromArgb(30, 130, 50); }
                // The caret is moved to the end and the colour set before the append, so the new
                // line takes that colour.
                box.SelectionStart = box.TextLength; box.SelectionColor = color; box.AppendText(line + "\n");
            }
            if (keep >= 0) { box.SelectionStart = keep; box.ScrollToCaret(); }
            box.ResumeLayout();
            // For a system-message log, these counts come from ShowMessages and include every
            // repeat of a message.
            _status.Text = page.Text + ": read at " + DateTime.Now.ToString("h:mm:ss tt") + (errors + warnings > 0 ? "  -  " + errors + " error line(s), " + warnings + " warning line(s)" : "");
            _status.ForeColor = errors > 0 ? Icons.Bad : Color.DimGray;
        }

        /// <summary>
        /// Puts the camera's own view of its problems at the top of the page.  Only the latest
        /// occurrence of each repeating problem is shown - the camera logs one line per attempt -
        /// with a plain-English explanation where one is known.
        /// </summary>
        private static void ShowMessages(RichTextBox box, List<SystemMessage> msgs, out int errors, out int warnings)
        {
            // These counts cover every message, repeats included, unlike the folded problem list
            // below.
            errors = msgs.Count(m => m.Level == MsgLevel.Error);
            warnings = msgs.Count(m => m.Level == MsgLevel.Warning);
            Color ColorOf(MsgLevel l) => l == MsgLevel.Error ? Icons.Bad : l == MsgLevel.Warning ? Color.FromArgb(190, 120, 0) : l == MsgLevel.Ok ? Color.FromArgb(30, 130, 50) : Color.FromArgb(40, 40, 40);
            void AddLine(string t, Color c, bool bold = false)
            {
                box.SelectionStart = box.TextLength; box.SelectionColor = c;
                // One bold font per page, kept with its box, instead of a new font every line.
                box.SelectionFont = !bold ? box.Font : box.Tag as Font ?? (Font)(box.Tag = new Font(box.Font, FontStyle.Bold));
                box.AppendText(t + "\n");
            }

            // This relies on the enum order, so Error counts as at least Warning. GroupBy keeps
            // the order in which each service-and-text pair first appears, and Last picks the last
            // such message in list order.
            var problems = msgs.Where(m => m.Level >= MsgLevel.Warning)
                               .GroupBy(m => m.Service + "|" + m.Text)
                               .Select(g => g.Last())            // the latest occurrence, so the date/time shown is the last time it happened
                               .ToList();
            if (problems.Count == 0)
                AddLine("No errors or warnings in the camera's system messages.", ColorOf(MsgLevel.Ok), true);
            else
            {
                AddLine((problems.Count == 1 ? "1 problem needs attention:" : problems.Count + " problems need attention:"), Color.Black, true);
                foreach (var p in problems)
                {
                    AddLine("  " + p.Date + " " + p.Time + "  " + p.Service + ": " + p.Text, ColorOf(p.Level), true);
                    // The advice is wrapped at 100 characters and indented under its problem.
                    if (p.Advice.Length > 0)
                        foreach (var w in Wrap("What it means: " + p.Advice, 100))
                            AddLine("    " + w, Color.FromArgb(60, 60, 60));
                }
            }
            AddLine("", Color.Black);
            // The widths only pad values on the right. A longer value is not cut and pushes the
            // later columns over.
            AddLine(string.Format("{0,-10}  {1,-8}  {2,-9}  {3,-16}  {4}", "Date", "Time", "Service", "Program", "Message"), Color.DimGray, true);
            foreach (var m in msgs)
                AddLine(string.Format("{0,-10}  {1,-8}  {2,-9}  {3,-16}  {4}", m.Date, m.Time, m.Service, m.Process, m.Text), ColorOf(m.Level));
        }

        private static System.Collections.Generic.IEnumerable<string> Wrap(string text, int width)
        {
            var line = new System.Text.StringBuilder();
            foreach (var w in text.Split(' '))
            {
                // At width 10, "aaa bbb ccc" gives "aaa bbb", because adding " ccc" would reach
                // 11, and then "ccc". A word longer than the width stays whole on its own line.
                if (line.Length > 0 && line.Length + 1 + w.Length > width) { yield return line.ToString(); line.Clear(); }
                if (line.Length > 0) line.Append(' ');
                line.Append(w);
            }
            // Yields the last line, which the loop never reaches, unless the text was empty.
            if (line.Length > 0) yield return line.ToString();
        }

        private void Save()
        {
            var page = _tabs.SelectedTab; if (page == null) return;
            // The file name is built from the camera name, the tab title and the time, then passed
            // through SafeName. The box keeps bare \n, so it is turned into the system's newline
            // before writing.
            using (var d = new SaveFileDialog { Filter = "Text file (*.txt)|*.txt", FileName = Exporter.SafeName(_cam.Display + " " + page.Text + " " + DateTime.Now.ToString("yyyy-MM-dd HH.mm")) + ".txt" })
                if (d.ShowDialog(this) == DialogResult.OK) File.WriteAllText(d.FileName, ((RichTextBox)page.Controls[0]).Text.Replace("\n", Environment.NewLine));
        }
    }

}
