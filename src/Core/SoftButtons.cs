using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;

namespace MxScout.Core;

public class SoftButton
{
    public string Name = "";
    public string Color = "#3a7bd5";   // a #rrggbb or a colour name
    public string Command = "";        // 'kind:argument' (see SoftButtons)
    public bool Confirm;               // ask first (camera settings)
    /// <summary>
    /// CameraId is compared with "" in For, so an empty string means "all cameras", not null.
    /// </summary>
    public string CameraId = "";        // "" = for every camera, otherwise only for this camera id
    [System.Xml.Serialization.XmlIgnore]
    public bool FromCamera;            // from the camera's own soft buttons (Readdress), not from our list
}

/// <summary>The soft buttons - buttons that run a camera command, a camera page or a MxScout action.
/// Our own list (settings), plus the ones the camera offers itself (read by Readdress).</summary>
public static class SoftButtons
{
    // The colours of the default buttons.
    public const string Gray   = "#f0f0f0";
    public const string Red    = "#f08080";
    public const string Yellow = "#f2ec7a";
    public const string Green  = "#8ee68e";
    public const string Blue   = "#8c8cf0";

    public static List<SoftButton> Defaults() => new()
    {
        new() { Name = "Admin Menu", Color = Gray, Command = "mx:page:admin" },
        new() { Name = "Setup Menu", Color = Gray, Command = "mx:page:setup" },
        new() { Name = "Arm & Record", Color = Red, Command = "set:section=eventcontrol arming=enable recording_activ=enable", Confirm = true },
        new() { Name = "Audio on", Color = Red, Command = "mx:audio" },
        new() { Name = "MxPEG on", Color = Red, Command = "set:section=jpeg motionjpeg=enable" },
        new() { Name = "MxPEG off", Color = Red, Command = "set:section=jpeg motionjpeg=disable", Confirm = true },
        new() { Name = "LEDs Blink", Color = Yellow, Command = "rcontrol:action=ledson time=5" },
        new() { Name = "Play Sound", Color = Yellow, Command = "rcontrol:action=sound", Confirm = true },
        new() { Name = "Play Last Event", Color = Green, Command = "mx:lastevent" },
        new() { Name = "Event List", Color = Green, Command = "mx:events" },
        new() { Name = "1x Zoom", Color = Blue, Command = "mx:zoom1" },
        new() { Name = "Zoom +", Color = Blue, Command = "mx:zoomin" },
        new() { Name = "Zoom -", Color = Blue, Command = "mx:zoomout" },
        new() { Name = "Center Pan", Color = Blue, Command = "mx:center" },
        new() { Name = "Normal Image", Color = Gray, Command = "mx:view:" },
        new() { Name = "Surround Image", Color = Gray, Command = "mx:view:surround" },
        new() { Name = "Snapshot", Color = Gray, Command = "mx:snapshot" },
        new() { Name = "Instant Replay", Color = Gray, Command = "mx:replay" },
    };

    // The first version's defaults, kept only to upgrade an untouched list to the new set.
    static readonly string[] OldDefaultCommands =
    {
        "rcontrol:action=ledson time=10", "rcontrol:action=sound soundfile=Alarm", "mx:snapshot", "mx:replay", "mx:home", "mx:interface",
    };

    /// <summary>Fill in the defaults for a user who never had any.</summary>
    public static void Ensure()
    {
        var s = ConfigStore.Config.Settings;
        // The defaults are installed when there is no list, or when the user never customised and
        // the list is empty or exactly the old default command sequence in order. Any other list
        // is left alone.
        if (s.SoftButtons == null
            || (!s.SoftButtonsCustom && (s.SoftButtons.Count == 0
                || s.SoftButtons.Select(x => x.Command).SequenceEqual(OldDefaultCommands))))
            s.SoftButtons = Defaults();
    }

    /// <summary>The buttons a camera has: ours (for this camera or for everyone) plus the ones the
    /// camera offers itself whose command we don't have yet.</summary>
    public static List<SoftButton> For(Camera cam, IEnumerable<SoftButton> fromCamera)
    {
        Ensure();
        var all = ConfigStore.Config.Settings.SoftButtons;
        // Buttons are matched by camera id, so the same saved list serves every camera.
        var list = all.Where(b => b.CameraId == "" || b.CameraId == cam.Id).ToList();
        if (fromCamera != null)
            list.AddRange(fromCamera.Where(c => !list.Any(m => m.Command == c.Command)));
        return list;
    }

    /// <summary>A query string for a set:/rcontrol: argument: name=value out of its pairs, or a
    /// lone word (action=ledson, video2?streaminfo).</summary>
    public static string Query(string pars)
    {
        var q = new List<string>();
        // A quoted value may contain spaces; the quotes are stripped before escaping. For example,
        // text="a b" becomes text=a%20b.
        foreach (Match m in Regex.Matches(pars ?? "", @"([\w\-\.]+)=(""[^""]*""|\S*)"))
        {
            var v = m.Groups[2].Value.Trim('"');
            q.Add(Uri.EscapeDataString(m.Groups[1].Value) + "=" + Uri.EscapeDataString(v));
        }
        // The string is padded with spaces so a lone word at either end still has whitespace on
        // both sides. The name=value pairs are blanked first, so words inside them, also inside a
        // quoted value, do not match. For example, "video2 x=1" yields x=1&video2.
        foreach (Match m in Regex.Matches(" " + Regex.Replace(pars ?? "", @"([\w\-\.]+)=(""[^""]*""|\S*)", " ") + " ", @"(?<=\s)([\w\-]+)(?=\s)"))
            q.Add(Uri.EscapeDataString(m.Groups[1].Value));
        return string.Join("&", q);
    }

    /// <summary>The camera path a command runs, or "" for MxScout actions and non-path commands.</summary>
    public static string PathFor(string command)
    {
        var kind = Kind(command).ToLowerInvariant();
        var arg = Arg(command);
        switch (kind)
        {
            case "rcontrol":
                return "/control/rcontrol?" + Query(arg);
            case "set":
                var q = Query(arg);
                // A set: command always runs as the "set" query, even when no pairs were given.
                return "/control/control?set" + (q.Length > 0 ? "&" + q : "");
            case "path":
                // The path is made absolute so it can be appended straight after host and port.
                return arg.StartsWith("/") ? arg : "/" + arg;
            default:
                return "";
        }
    }

    /// <summary>The kind of a command - the part before the first ':' (empty for an old-style one).</summary>
    public static string Kind(string command)
    {
        var i = (command ?? "").IndexOf(':');
        // A colon at position 0 gives no kind, so ":x" counts as old-style, the same as text with
        // no colon at all.
        return i > 0 ? command.Substring(0, i).Trim().ToLowerInvariant() : "";
    }

    public static string Arg(string command)
    {
        var i = (command ?? "").IndexOf(':');
        return i > 0 ? command.Substring(i + 1).Trim() : "";
    }

    /// <summary>What a command does, in words (tooltip).</summary>
    public static string Describe(string command)
    {
        switch (Kind(command))
        {
            case "rcontrol": return "Camera command: " + PathFor(command);
            case "set": return "Changes a camera setting (until the camera restarts): " + PathFor(command);
            case "path": return "Calls the camera address " + PathFor(command);
            case "url": return "Calls the web address " + Arg(command);
            case "mx":
                var a = Arg(command);
                // Only the two known pages get friendly names; any other page name is shown as
                // written after "page:".
                if (a.StartsWith("page:")) return "Opens the camera's " + (a == "page:admin" ? "Admin Menu" : a == "page:setup" ? "Setup Menu" : a.Substring(5)) + " (logged in through MxScout)";
                // "view:" with nothing after it is the normal picture view, as used by the Normal
                // Image default button.
                if (a.StartsWith("view:")) return "View mode for 180/360 cameras: " + (a.Length == 5 ? "normal picture" : a.Substring(5));
                return a switch
                {
                    "audio" => "MxScout: switch sound on and listen to this camera",
                    "events" => "MxScout: the camera's event list",
                    "lastevent" => "MxScout: play the camera's last event",
                    "zoom1" => "Camera zoom back to 1x (vPTZ)",
                    "zoomin" => "Camera zoom in (vPTZ)",
                    "zoomout" => "Camera zoom out (vPTZ)",
                    "center" => "Camera view back to the center (vPTZ)",
                    "snapshot" => "MxScout: save a snapshot of the picture",
                    "replay" => "MxScout: instant replay (1 minute back)",
                    "home" => "MxScout: back to the home view (full picture, 1x)",
                    "interface" => "MxScout: open the camera's own web page (logged in)",
                    "restart" => "MxScout: save the settings and restart the camera",
                    _ => "MxScout action " + Arg(command)
                };
            default: return "Unknown command";
        }
    }

    /// <summary>Run a camera soft button. Returns (ok, short feedback text).</summary>
    public static (bool Ok, string Text) Run(Camera cam, SoftButton b)
    {
        var kind = Kind(b.Command);
        if (kind == "url")
        {
            // url: commands go straight to the given web address without the camera's login, with
            // a 10 s timeout.
            var u = CameraApi.GetUrl(Arg(b.Command), 10000);
            return u.Ok ? (true, Short(CameraApi.HtmlToText(u.Text ?? ""))) : (false, u.Status != 0 ? $"The device answered {u.Status}" : u.Error);
        }
        var path = PathFor(b.Command);
        if (path.Length == 0) return (false, "Nothing to run.");

        var password = Secrets.Unprotect(cam.PasswordProtected);
        HttpResult r = CameraApi.Get(cam.Host, cam.Port, path, cam.User, password, 15000, 256 * 1024);
        // Some models label admin functions (upgrade, restart, reset) as rcontrol/control - with a
        // user logged in they answer under /admin/. Try that once before giving up.
        if (r.Status == 401 && path.StartsWith("/control/rcontrol"))
            r = CameraApi.Get(cam.Host, cam.Port, "/admin/" + path.Substring("/control/".Length), cam.User, password, 15000, 256 * 1024);

        // rcontrol answers, including path: commands that call rcontrol, go to
        // CameraActions.Interpret, which is told whether the /admin/ path was used. Other commands
        // use the generic status and body checks below.
        if (kind == "rcontrol" || (kind == "path" && path.Contains("rcontrol")))
        { var (ok, text) = CameraActions.Interpret(r, path.StartsWith("/admin")); return (ok, Short(text)); }
        if (!r.Ok)
            return (false, r.Status == 401 ? "The camera refused the login (this user may not be allowed to do that)." : r.Status == 0 ? r.Error : $"The camera answered {r.Status}");
        var t = CameraApi.HtmlToText(r.Text ?? "").Trim();
        if (Regex.IsMatch(t, @"^\s*(ERR|Error)", RegexOptions.Multiline)) return (false, Short(t));
        // Only successful set: commands are recorded, because they change the camera's settings.
        if (kind == "set") ChangeGuard.NoteOwnChange(ChangeGuard.KeyOf(cam));   // our own change, so no red/yellow ring for it
        return (true, Short(t.Length == 0 ? "OK" : t));
    }

    static string Short(string s)
    {
        s = (s ?? "").Trim();
        var first = s.Split('\n')[0].Trim();
        // Only the first line is kept, cut to 160 characters with "..." at the end. A
        // 200-character line becomes 157 characters plus "...".
        return first.Length > 160 ? first.Substring(0, 157) + "..." : first;
    }

    /// <summary>Parse the camera's config.ini for its soft buttons: per numbered entry a name, a
    /// function and its parameter. Only entries with a name that run a camera command are kept.</summary>
    public static List<SoftButton> FromConfig(string cfg)
    {
        var list = new List<SoftButton>();
        // Only sections whose names contain "button" or "softb" (in any case) are read.
        foreach (var section in Readdress.Parse(cfg).Where(x => Regex.IsMatch(x.Name, @"button|softb", RegexOptions.IgnoreCase)))
        {
            // Group key=value by the number in the key (softbut1, SoftButton1, button1name...), keeping order.
            var bySlot = new SortedDictionary<int, Dictionary<string, string>>();
            foreach (var kv in section.Pairs)
            {
                // The last letters of the key are the field and the digits before them are the
                // slot. For example, softbut1_name gives slot 1 and field "name". A key whose
                // field comes before the number does not match and is skipped.
                var m = Regex.Match(kv.Key, @"^(?:[a-z]+_)*?[a-z]*?(\d+)_?([a-z]+)$", RegexOptions.IgnoreCase);
                if (!m.Success) continue;
                var n = int.Parse(m.Groups[1].Value);
                if (!bySlot.TryGetValue(n, out var d)) bySlot[n] = d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                d[m.Groups[2].Value] = kv.Value;
            }
            foreach (var d in bySlot.Values)
            {
                // A key that is present but blank counts as missing, so the next alias is tried.
                string Get(params string[] keys) { foreach (var k in keys) if (d.TryGetValue(k, out var v) && v.Trim().Length > 0) return v.Trim(); return ""; }
                var name = Get("name", "label", "title", "text");
                var func = Get("function", "func", "type", "cmd", "command");
                var par = Get("parameter", "parameters", "param", "params", "args", "url");
                if (name.Length == 0) continue;
                string cmd = "";
                // The order matters: a full URL, then an absolute path, then rcontrol (an action=
                // parameter, or a function naming rcontrol), then a set: command for section=.
                if (Regex.IsMatch(par, @"^https?://", RegexOptions.IgnoreCase)) cmd = "url:" + par;
                else if (par.StartsWith("/")) cmd = "path:" + par;
                else if (Regex.IsMatch(par, @"\baction=", RegexOptions.IgnoreCase) || (Regex.IsMatch(func, @"rcontrol", RegexOptions.IgnoreCase) && par.Length > 0)) cmd = "rcontrol:" + par;
                else if (Regex.IsMatch(par, @"\bsection=", RegexOptions.IgnoreCase)) cmd = "set:" + par;
                if (cmd.Length == 0) continue;                       // not a camera command (script, overlay...)
                var color = Get("color");
                list.Add(new SoftButton
                {
                    Name = name,
                    Color = color.Length > 0 ? color : "#555b66",
                    Command = cmd,
                    FromCamera = true,
                });
            }
        }
        return list;
    }

    public static Color ParseColor(string c)
    {
        try
        {
            c = (c ?? "").Trim();
            // Six hex digits are accepted with or without the leading '#'.
            if (Regex.IsMatch(c, @"^#?[0-9a-fA-F]{6}$"))
                return ColorTranslator.FromHtml(c.StartsWith("#") ? c : "#" + c);
            var named = Color.FromName(c);
            if (named.IsKnownColor) return named;
        }
        catch { }
        // Unknown or bad colours fall back to #555b66, the same colour FromConfig uses by default.
        return Color.FromArgb(85, 91, 102);
    }
}
