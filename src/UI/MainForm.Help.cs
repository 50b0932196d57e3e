using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// The answer to an update check: an offer goes to the update bar at the top, for a user who
        /// may change MxScout's settings. When the user asked and there is none, the status line that
        /// said "Checking for updates..." says why.
        /// </summary>
        void OnUpdateChecked(UpdateInfo info, bool asked)
        {
            if (info != null && Users.Can(Perm.AppSettings)) _updateBar.Offer(info);
            if (!asked) return;
            _stCamera.Text = info != null ? "MxScout " + info.Version + " is available - see the bar at the top of the window."
                : Updater.LastError.Length > 0 ? "Update check: " + Updater.LastError
                : "MxScout " + Program.Version + " is up to date.";
        }

        /// <summary>The release notes live on the release page.</summary>
        void ShowNotes()
        {
            try { Browser.Open(Updater.PageUrl); _stCamera.Text = "Release notes opened in your browser: " + Updater.PageUrl; }
            catch (Exception ex) { _stCamera.Text = "Couldn't open the release notes (" + Updater.PageUrl + "): " + ex.Message; }
        }

        /// <summary>The camera's pages and functions the survey asks for: what the program already
        /// uses, the event store that playback through the camera builds on, and the web pages.</summary>
        static readonly string[] SurveyPaths =
        {
            "/", "/control/index.html", "/control/setup.html", "/admin/index.html",
            "/control/camerainfo", "/admin/version", "/control/control?list", "/control/rcontrol?action=list",
            "/control/click.cgi?query", "/cgi-bin/image.jpg",
            "/control/event.jpg?sequence=head&offset=-1&output=evtinfo",
            "/control/event.jpg?sequence=head&offset=-1&preview&size=320x240&quality=60&error=empty",
            "/control/event.jpg?sequence=head&offset=-1&output=mxg",
            "/control/event.jpg?output=alarmlist&length=20&source=auto",
            "/admin/systemmessages", "/admin/transferresults", "/admin/webserverlog", "/admin/storagestatus",
            "/admin/camerachecks", "/admin/temperature", "/admin/systemalarm",
        };

        /// <summary>
        /// Help > Camera Survey: asks the active camera for each page and function and writes which
        /// answer, how, and the first lines of the text ones (password lines hidden, pictures and
        /// clips only by size) to a text file on the Desktop.
        /// </summary>
        void CameraSurvey()
        {
            Camera cam = _grid.ActiveTile?.Camera;
            if (cam == null || !cam.IsLive) { _stCamera.Text = "Camera Survey: click a camera's tile first - the survey is about the active camera."; return; }
            _stCamera.Text = "Camera Survey: asking " + cam.Display + "...";
            new Thread(() =>
            {
                string pw = Secrets.Unprotect(cam.PasswordProtected);
                var sb = new StringBuilder();
                sb.AppendLine("MxScout " + Program.Version + " camera survey, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Camera: " + cam.Display + "   model " + cam.Model + "   firmware " + cam.Firmware + "   port " + cam.Port + "   user " + cam.User);
                sb.AppendLine("(No passwords and no pictures are in this file.)");
                foreach (string path in SurveyPaths)
                {
                    HttpResult r = CameraApi.Get(cam.Host, cam.Port, path, cam.User, pw, 10000, 512 * 1024);
                    sb.AppendLine();
                    sb.AppendLine(path);
                    if (r.Status == 0) { sb.AppendLine("   no answer: " + r.Error); continue; }
                    sb.AppendLine("   " + r.Status + "   " + r.ContentType + "   " + r.Body.Length + " bytes" + (r.Server.Length > 0 ? "   server " + r.Server : ""));
                    bool text = r.ContentType.StartsWith("text", StringComparison.OrdinalIgnoreCase) || r.ContentType.Length == 0 && r.Body.All(b => b != 0);
                    if (!text) continue;
                    foreach (string line in CameraApi.HtmlToText(r.Text).Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(15))
                    {
                        string shown = Regex.IsMatch(line, "pass|pwd|secret|key|token", RegexOptions.IgnoreCase) ? "(a line about passwords or keys - hidden)" : line;
                        sb.AppendLine("   | " + (shown.Length > 160 ? shown.Substring(0, 157) + "..." : shown));
                    }
                }
                string file = "", err = "";
                try
                {
                    string desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    if (desk.Length == 0) desk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
                    Directory.CreateDirectory(desk);
                    file = Path.Combine(desk, Exporter.SafeName("MxScout Camera Survey " + cam.Display + " " + DateTime.Now.ToString("yyyy-MM-dd HHmm")) + ".txt");
                    File.WriteAllText(file, sb.ToString());
                }
                catch (Exception ex) { err = ex.Message; }
                OnUi(() => _stCamera.Text = err.Length == 0 ? "Camera Survey saved on your Desktop: " + Path.GetFileName(file) : "Camera Survey couldn't be saved: " + err);
            }) { IsBackground = true, Name = "Camera survey" }.Start();
        }
    }
}
