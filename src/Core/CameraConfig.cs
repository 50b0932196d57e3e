using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace MxScout.Core
{

public class ConfigParam
{
    public string   Section   = "";                 // configuration section it belongs to
    public string   Name      = "";
    public string   Value     = "";
    public ParamKind Kind     = ParamKind.Text;
    public List<string> Choices      = new List<string>();   // for Choice
    public List<string> ChoiceLabels = new List<string>();   // the camera's own labels for the choices
    public long     Min, Max;
    public string   Label     = "";                 // the camera's display name for it
    public string   Heading   = "";                 // the heading it is listed under
    public string   Help      = "";                 // explanation
    public string   Spec      = "";                 // raw text after the # marker
    public string   NewValue;                        // non-null when pending change

    /// <summary>
    /// A value counts as changed only if it differs from the one read; setting NewValue back to
    /// Value leaves nothing pending.
    /// </summary>
    public bool Changed { get { return NewValue != null && NewValue != Value; } }
    public string Display { get { return Label.Length > 0 ? Label : Name; } }

    /// <summary>Human readable form of a value, using the camera's labels when it gave them.</summary>
    public string LabelFor(string raw)
    {
        int i = Choices.IndexOf(raw);
        // Falls back to the raw value when the camera gave fewer labels than choices or an empty
        // label, so labels pair with choices by position only.
        return (i >= 0 && i < ChoiceLabels.Count && ChoiceLabels[i].Length > 0) ? ChoiceLabels[i] : raw;
    }

    public string Check(string v)
    {
        // A Choice with no listed choices accepts anything; ParseSpec already turns that case into
        // Text.
        if (Kind == ParamKind.Choice && Choices.Count > 0 && !Choices.Contains(v))
            return "\"" + v + "\" isn't one of the allowed choices.";
        if (Kind == ParamKind.Range)
        {
            long n;
            // Invariant culture, so "1,000" or a locale-specific minus sign is rejected whatever
            // the PC's settings.
            if (!long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
                return "Must be a whole number.";
            // Both bounds are inclusive: with a spec of "0..100", 0 and 100 pass and 101 fails.
            if (n < Min || n > Max)
                return "Must be between " + Min + " and " + Max + ".";
        }
        // Checked for every kind, because a line break in a value would split it across lines of
        // the camera's line-based format.
        if (v.IndexOf('\n') >= 0 || v.IndexOf('\r') >= 0)
            return "Can't contain line breaks.";
        return "";
    }
}

public class ConfigSection
{
    public string Name         = "";     // as asked for, e.g. "imagecontrol"
    public string InternalName = "";     // from the #SECTION line, e.g. "enc"
    public List<ConfigParam> Params = new List<ConfigParam>();
    public string RawText      = "";
}

/// <summary>
/// Reading and writing the camera's own configuration.
/// 
///   GET /control/control?list                 -> list of sections
///   GET /control/control?list&section=NAME    -> the section's parameters, self-described
///   GET /control/control?set&section=NAME&P=V -> set parameters in the running configuration
///   GET /control/control?restore&section=NAME -> throw away changes that weren't stored
/// 
/// "set" only touches the running configuration - it's gone at the next reboot unless the
/// device is told to store it.
/// </summary>
public static class CameraConfig
{
    /// <summary>
    /// The camera's text is decoded as Latin-1 so every byte maps to one character and a reply
    /// never fails to decode.
    /// </summary>
    static readonly Encoding Latin1 = Encoding.GetEncoding("ISO-8859-1");

    public static readonly Dictionary<string, string> Friendly = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "imagecontrol",        "Image Controls" },
        { "eventcontrol",        "Event Control (arming)" },
        { "exposurecontrol",     "Exposure Control" },
        { "general",             "General Image Settings" },
        { "exposure",            "Exposure Settings" },
        { "color",               "Color Settings" },
        { "jpeg",                "JPEG / Video Codec" },
        { "text",                "Text & Display" },
        { "vptzcontrol",         "vPTZ (pan/tilt/zoom view)" },
        { "thermal",             "Thermal Sensor" },
        { "videomotionanalysis", "Video Motion Analysis" },
        { "settings",            "General Event Settings" },
        { "recording",           "Recording" },
        { "event_env",           "Events: Environment" },
        { "event_ima",           "Events: Image Analysis" },
        { "event_int",           "Events: Internal" },
        { "event_msg",           "Events: Messages" },
        { "event_met",           "Events: Meta" },
        { "event_sig",           "Events: Signal Inputs" },
        { "event_tim",           "Events: Timer" },
        { "actions",             "Actions" },
        { "actionhandler",       "Action Handler" },
        { "mxpegparam",          "MxPEG Parameters" },
        { "quickcontrol",        "Quick Controls" },
        { "quickcontrolreset",   "Quick Controls Reset" },
        { "imageprogram",        "Image Programs" },
        { "audio",               "Audio (microphone / speaker)" }
    };

    // ------------------------------------------------ reading

    public static List<string> ListSections(Camera cam, out string error)
    {
        error = "";
        var r = CameraApi.Get(cam.Host, cam.Port, "/control/control?list", cam.User,
                              Secrets.Unprotect(cam.PasswordProtected), 10000, 1024 * 1024);
        if (!r.Ok)
        {
            error = r.Status == 401 ? "The camera refused the login (Camera Properties has the user and password)."
                  : r.Status == 0   ? r.Error : "The camera answered " + r.Status;
            return new List<string>();
        }
        return ParseSectionList(Latin1.GetString(r.Body));
    }

    public static List<string> ParseSectionList(string text)
    {
        var names = new List<string>();
        foreach (Match m in Regex.Matches(text, @"(?m)^INF:\s+([A-Za-z0-9_\-]+)\s*$"))
            names.Add(m.Groups[1].Value);
        // Keeps the first occurrence's order while dropping repeated names.
        return names.Distinct().ToList();
    }

    public static ConfigSection ReadSection(Camera cam, string section, out string error)
    {
        error = "";
        var r = CameraApi.Get(cam.Host, cam.Port,
                              "/control/control?list&section=" + Uri.EscapeDataString(section),
                              cam.User, Secrets.Unprotect(cam.PasswordProtected), 10000, 4 * 1024 * 1024);
        if (!r.Ok) { error = r.Status == 0 ? r.Error : "The camera answered " + r.Status; return null; }
        return ParseSection(section, Latin1.GetString(r.Body));
    }

    public static ConfigSection ParseSection(string section, string text)
    {
        var cs = new ConfigSection { Name = section, RawText = text };
        var byName = new Dictionary<string, ConfigParam>();

        // Carriage returns are dropped first so CRLF and LF replies split the same way.
        foreach (string raw in text.Replace("\r", "").Split('\n'))
        {
            string line = raw.TrimEnd();
            if (line.Length == 0) continue;
            // information lines
            if (line.StartsWith("INF:")) continue;
            // #-P is a parameter's label plus the labels of its choices; #-H the heading it is
            // listed under; #-E its help text.
            var parsed = Regex.Match(line, @"^#SECTION\s+(\S+)");          // the section's own name
            // No continue here: a #SECTION line then falls through to the general "#" skip below.
            if (parsed.Success) cs.InternalName = parsed.Groups[1].Value;
            if (line.StartsWith("#ENDSECTION")) continue;
            if (line.StartsWith("#-P") || line.StartsWith("#-H") || line.StartsWith("#-E"))
            {
                var m = Regex.Match(line, @"^#-([PHE])\s+(\S+)\s+""((?:[^""\\]|\\.)*)""\s*:?\s*(.*)$");
                ConfigParam pp;
                // Label, heading and help lines only attach to a parameter already defined above
                // them; ones naming an unknown or later parameter are ignored.
                if (m.Success && byName.TryGetValue(m.Groups[2].Value, out pp))
                {
                    char kind = m.Groups[1].Value[0];
                    string quoted = Unq(m.Groups[3].Value);
                    if (kind == 'P')
                    {
                        pp.Label = HtmlToPlain(quoted);
                        var labels = Regex.Matches(m.Groups[4].Value, @"""((?:[^""\\]|\\.)*)""")
                                          .Cast<Match>().Select(x => HtmlToPlain(Unq(x.Groups[1].Value))).ToList();
                        // Labels are replaced only when at least one is given, so a #-P line with
                        // just a label keeps earlier choice labels.
                        if (labels.Count > 0) pp.ChoiceLabels = labels;
                    }
                    else if (kind == 'H')
                        pp.Heading = HtmlToPlain(quoted);
                    else
                        pp.Help = HtmlToPlain(quoted);
                }
                continue;
            }
            if (line.StartsWith("#")) continue;                 // comments

            // Lazy value group, so a trailing " # spec" is split off into the spec and not kept in
            // the value; a "#" with no space before it stays part of the value.
            var m2 = Regex.Match(line, @"^([A-Za-z0-9_.\-]+)=(.*?)(?:\s+#\s?(.*))?$");
            if (!m2.Success) continue;

            var p = new ConfigParam
            {
                Section = section,
                Name    = m2.Groups[1].Value,
                Value   = m2.Groups[2].Value.Trim(),
                Spec    = m2.Groups[3].Value.Trim()
            };
            ParseSpec(p);
            // ParseSpec runs before this check, but a duplicate is discarded, so the first
            // definition wins in both value and kind.
            if (byName.ContainsKey(p.Name)) continue;    // keep the first definition
            byName[p.Name] = p;
            cs.Params.Add(p);
        }
        return cs;
    }

    static void ParseSpec(ConfigParam p)
    {
        string spec = p.Spec;

        // Only a range at the start of the spec counts, e.g. "-10..10" gives Min -10 and Max 10;
        // long.Parse can throw on a number too big for a long.
        var range = Regex.Match(spec, @"^(-?\d+)\s*\.\.\s*(-?\d+)");
        if (range.Success)
        {
            p.Kind = ParamKind.Range;
            p.Min  = long.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture);
            p.Max  = long.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture);
            return;
        }

        // otherwise "choice1, choice2, ..." after the comment marker
        if (spec.Length == 0 || spec.StartsWith("("))
        {
            p.Kind = ParamKind.Text;          // free text on the camera's side
            return;
        }

        p.Kind    = ParamKind.Choice;
        // "a, b,,c" gives the choices a, b and c; empty pieces are dropped, and if none remain the
        // parameter falls back to Text.
        p.Choices = spec.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
        if (p.Choices.Count == 0) p.Kind = ParamKind.Text;
    }

    /// <summary>
    /// Unescaping \" before \\ means a \\ directly before a quote is read as an escaped quote.
    /// </summary>
    static string Unq(string s) { return s.Replace("\\\"", "\"").Replace("\\\\", "\\"); }

    /// <summary>The camera's HTML text as plain text: line breaks for &lt;br&gt;, other tags
    /// dropped, entities decoded.</summary>
    public static string HtmlToPlain(string html)
    {
        string s = html ?? "";
        // Line breaks are put in before other tags are stripped, or the second pattern would
        // remove the <br> too.
        s = Regex.Replace(s, @"<\s*br\s*/?>", "\n", RegexOptions.IgnoreCase);
        s = Regex.Replace(s, @"<[^>]+>", "");
        return WebUtility.HtmlDecode(s).Trim();
    }

    // ------------------------------------------------ writing (in the running configuration)

    /// <summary>Apply the pending values in one request and read them back to check them.
    /// Returns human-readable problems; empty means success.</summary>
    public static List<string> Apply(Camera cam, string section, IList<ConfigParam> changed)
    {
        var problems = new List<string>();
        // With nothing to change no request is sent, not even the read-back.
        if (changed.Count == 0) return problems;

        string user = cam.User, pass = Secrets.Unprotect(cam.PasswordProtected);
        var q = new StringBuilder("/control/control?set&section=")
                    .Append(Uri.EscapeDataString(section));
        // All parameters go in one request; each name and value is escaped so "&" or "=" inside a
        // value can't start another parameter.
        foreach (var p in changed)
            q.Append('&').Append(Uri.EscapeDataString(p.Name))
                         .Append('=').Append(Uri.EscapeDataString(p.NewValue));

        var r = CameraApi.Get(cam.Host, cam.Port, q.ToString(), user, pass, 15000, 1024 * 1024);
        if (!r.Ok)
        {
            problems.Add(r.Status == 0 ? "No answer: " + r.Error : "The camera answered " + r.Status);
            return problems;
        }
        // The camera can answer with a success status and still report ERR lines for individual
        // parameters, so these are collected as problems.
        foreach (Match m in Regex.Matches(Latin1.GetString(r.Body), @"(?m)^(ERR\w*:.*)$"))
            problems.Add(m.Groups[1].Value.Trim());

        // Verify by reading back
        string err;
        var back = ReadSection(cam, section, out err);
        if (back == null) { problems.Add("Couldn't read the settings back to check them: " + err); return problems; }
        foreach (var p in changed)
        {
            // The read-back is compared by exact string, so a value the camera normalises, such as
            // different spacing or case, is reported as not kept.
            var now = back.Params.FirstOrDefault(x => x.Name == p.Name);
            if (now == null) problems.Add(p.Display + ": not found when reading back.");
            else if (now.Value != p.NewValue)
                problems.Add(p.Display + ": the camera kept \"" + now.LabelFor(now.Value) +
                             "\" instead of \"" + p.LabelFor(p.NewValue) + "\".");
        }
        return problems;
    }

    public static bool Revert(Camera cam, string section)
    {
        string user = cam.User, pass = Secrets.Unprotect(cam.PasswordProtected);
        var r = CameraApi.Get(cam.Host, cam.Port, "/control/control?restore&section=" + Uri.EscapeDataString(section),
                              user, pass, 15000, 1024 * 1024);
        return r.Ok;
    }

    // ------------------------------------------------ storing permanently / reboot / config file

    /// <summary>Store the running configuration permanently. <paramref name="rebootSections"/>
    /// gets the sections the camera reports as needing a reboot. Returns errors, empty on success.</summary>
    public static string StorePermanently(Camera cam, out List<string> rebootSections)
    {
        rebootSections = new List<string>();
        string user = cam.User, pass = Secrets.Unprotect(cam.PasswordProtected);
        // The three commands run in this order in one session: store the running configuration,
        // install it, then ask which sections need a reboot.
        var r = CameraApi.RemoteConfig(cam.Host, cam.Port, user, pass, new[] { "store", "update", "reboot_needed" }, 60000);
        if (!r.Ok) return r.Status == 0 ? r.Error : "The camera answered " + r.Status;

        string text = Latin1.GetString(r.Body);
        var errors = Regex.Matches(text, @"(?m)^ERROR:.*$").Cast<Match>().Select(m => m.Value.Trim()).ToList();
        // Everything after the reboot_needed command is taken as its output; section names are the
        // lines that are not comments, OK or errors.
        int i = text.IndexOf("cmd=reboot_needed", StringComparison.Ordinal);
        if (i >= 0)
            foreach (string ln in text.Substring(i).Split('\n').Skip(1))
            {
                string f = ln.Trim();
                if (f.Length > 0 && !f.StartsWith("#") && f != "OK" && !f.StartsWith("ERROR")) rebootSections.Add(f);
            }
        return errors.Count > 0 ? string.Join("\n", errors) : "";
    }

    public static bool Reboot(Camera cam)
    {
        string user = cam.User, pass = Secrets.Unprotect(cam.PasswordProtected);
        var r = CameraApi.RemoteConfig(cam.Host, cam.Port, user, pass, new[] { "reboot" }, 15000);
        // Status 0 counts as success because the camera drops the connection when it goes down.
        return r.Ok || r.Status == 0;     // it drops the connection when it goes down
    }

    /// <summary>The camera's complete configuration as a downloadable text file.</summary>
    public static string DownloadConfig(Camera cam, out string error)
    {
        error = "";
        string user = cam.User, pass = Secrets.Unprotect(cam.PasswordProtected);
        var r = CameraApi.RemoteConfig(cam.Host, cam.Port, user, pass, new[] { "view configfile" }, 60000);
        if (!r.Ok)
        {
            error = r.Status == 0 ? r.Error
                  : r.Status == 401 ? "The camera refused the login - an admin user is needed."
                  : "The camera answered " + r.Status;
            return null;
        }
        // Drop the camera's status lines that aren't configuration.
        var config = new StringBuilder();
        foreach (string line in Latin1.GetString(r.Body).Replace("\r", "").Split('\n'))
        {
            if (line.StartsWith("#read:") || line.StartsWith("#exec") || line == "OK"
                || line.StartsWith("#bye") || line.StartsWith("#updating") || line.StartsWith("#Storing")) continue;
            config.Append(line).Append("\r\n");
        }
        // Trimmed and given one final line break, so the file ends the same way however the reply
        // ended.
        string text = config.ToString().Trim() + "\r\n";
        // A reply without any SECTION text is treated as no configuration, even with a success
        // status.
        if (text.IndexOf("SECTION", StringComparison.Ordinal) < 0)
        {
            error = "The camera's answer didn't contain a configuration.";
            return null;
        }
        return text;
    }

    // ------------------------------------------------ automatic safety copies

    /// <summary>Where safety copies of this camera's configuration are kept, next to the rest
    /// of the files for the camera.</summary>
    public static string BackupFolder(Camera cam)
    {
        return Path.Combine(ConfigRepo.FolderFor(cam), "versions");
    }

    /// <summary>Save a copy of the camera's current configuration before a change is applied.
    /// Returns the file written, or null with <paramref name="error"/> if the copy couldn't
    /// be made.</summary>
    public static string AutoBackup(Camera cam, string reason, out string error)
    {
        var saved = ConfigRepo.Snapshot(cam, reason, out error);
        return saved == null ? null : saved.File;
    }

    /// <summary>Push a previously saved configuration back into the camera: write it, store it
    /// and install it. The camera needs a reboot for all of it to take effect.</summary>
    public static string RestoreConfig(Camera cam, string cfgText, out bool rebootNeeded)
    {
        // Set before any check, so callers see true even when the file is refused or the request
        // fails.
        rebootNeeded = true;   // a restore changes all kinds of settings - say reboot
        // Empty lines are removed before the file is sent, as part of the command list.
        var lines = cfgText.Replace("\r", "").Split('\n').Where(l => l.Length > 0).ToList();
        if (!lines.Any(l => l.StartsWith("SECTION "))) return "That file doesn't look like a MOBOTIX configuration (no SECTION lines).";

        // Order matters: write takes the configuration lines, store then keeps it, and update
        // installs the written file.
        var cmds = new List<string> { "write" };
        cmds.AddRange(lines);
        cmds.Add("store");
        cmds.Add("update");     // installs the written configfile

        string user = cam.User, pass = Secrets.Unprotect(cam.PasswordProtected);
        var r = CameraApi.RemoteConfig(cam.Host, cam.Port, user, pass, cmds, 120000);
        if (!r.Ok) return r.Status == 0 ? r.Error : "The camera answered " + r.Status;

        // At most ten error lines are returned so a bad file doesn't produce an endless message.
        var err = Regex.Matches(Latin1.GetString(r.Body), @"(?m)^ERROR:.*$").Cast<Match>().Select(m => m.Value.Trim()).ToList();
        return err.Count > 0 ? string.Join("\n", err.Take(10)) : "";
    }
}
}
