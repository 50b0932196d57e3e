using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace MxScout.Core;

/// <summary>Virtual PTZ for cameras that offer the click.cgi interface. The camera zooms and pans
/// itself, so "1x" here is the camera's widest view.</summary>
public static class Ptz
{
    public class Preset
    {
        public int Number;
        public string Kind = "camera";   // "camera" (vPTZ zoom/pan) or "local" (MxScout zoom/pan)
        public double A, B, C;           // camera: zoom, panX, panY - local: zoom, panX(0-1), panY(0-1)
    }

    /// <summary>Run one click.cgi query, e.g. "moverel&x=0&y=-30" or "query". Returns "" when it went
    /// through, otherwise the text to show the user.</summary>
    public static string Send(Camera cam, string query)
    {
        // The dummy query value uses the tick count so every request URL differs, which keeps a
        // cache from answering a repeated move with an earlier reply.
        var r = CameraApi.Get(cam.Host, cam.Port,
            "/control/click.cgi?" + query + "&dummy=" + Environment.TickCount, cam.User, Secrets.Unprotect(cam.PasswordProtected), 5000, 65536);
        if (r.Status == 401)
            return "The camera refused: this user isn't allowed to use PTZ (camera > Admin Menu > Group Access Control Lists).";
        if (r.Status == 404)
            return "This camera doesn't offer virtual PTZ (no click.cgi) - use \"In MxScout\" zoom instead.";
        if (!r.Ok)
            return r.Status != 0 ? "The camera answered " + r.Status : "No answer from the camera: " + r.Error;
        var t = CameraApi.HtmlToText(r.Text ?? "").Trim();
        // A camera can answer 200 and still report a failure in the body; any line starting with
        // ERR or Error turns the reply into a message for the user.
        return Regex.IsMatch(t, @"^\s*(ERR|Error)", RegexOptions.Multiline) ? t : "";
    }

    /// <summary>
    /// Speed is clamped to 1-5 before indexing, so out-of-range speeds map to the slowest or
    /// fastest step instead of throwing. Speed 3 gives a step of 50.
    /// </summary>
    static int Step(int speed) => new[] { 15, 30, 50, 90, 160 }[Math.Max(1, Math.Min(5, speed)) - 1];

    /// <summary>Pan/tilt relative: ±1 steps, scaled by the speed (1-5); the horizontal direction can be
    /// swapped per camera.</summary>
    public static string Move(Camera cam, int dx, int dy, int speed)
    {
        var s = Step(speed);
        // The horizontal sign is inverted by default and flipped back for cameras with PtzSwapX.
        // With dx=1, speed 2 and no swap, x is -30.
        int x = -dx * s * (cam.PtzSwapX ? -1 : 1), y = dy * s;
        return Send(cam, $"moverel&x={x}&y={y}");
    }

    /// <summary>
    /// Zooming in moves further than zooming out at the same speed: speed 1 gives zoomrel=200 to
    /// zoom in and -160 to zoom out.
    /// </summary>
    public static string ZoomStep(Camera cam, bool zoomIn, int speed)
        => Send(cam, "zoomrel=" + (zoomIn ? 150 + 50 * speed : -(120 + 40 * speed)));

    /// <summary>The camera's widest view (what "1x" means for its own zoom).</summary>
    public static string Home(Camera cam)
    {
        var r = Send(cam, "zoom=1000");
        // Centering is sent only after the zoom reset succeeds; a failed zoom returns its message
        // without a second request.
        return r.Length > 0 ? r : Send(cam, "pan_x=0&pan_y=0");
    }

    public static string CenterView(Camera cam) => Send(cam, "pan_x=0&pan_y=0");

    /// <summary>Center the view on a point (click.cgi's x/y mode).</summary>
    public static string CenterOn(Camera cam, int x, int y) => Send(cam, $"x={x}&y={y}");

    /// <summary>Current vPTZ position, or null.</summary>
    public static int[] Query(Camera cam, out string error)
    {
        error = "";
        var r = CameraApi.Get(cam.Host, cam.Port, "/control/click.cgi?query", cam.User, Secrets.Unprotect(cam.PasswordProtected), 5000, 65536);
        if (!r.Ok) { error = r.Status != 0 ? "The camera answered " + r.Status : r.Error; return null; }
        return ParseQuery(CameraApi.HtmlToText(r.Text ?? ""));
    }

    public static int[] ParseQuery(string t)
    {
        int? Get(string name)
        {
            var m = Regex.Match(t ?? "", @"\b" + name + @"\b\s*[=:]\s*(-?\d+(?:\.\d+)?)", RegexOptions.IgnoreCase);
            // Fractional values are rounded to the nearest integer and parsed with the invariant
            // culture, so "12.5" reads the same under any locale.
            return m.Success ? (int?)Math.Round(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)) : null;
        }
        var zoom = Get("zoom"); var panX = Get("pan_x"); var panY = Get("pan_y");
        // Only zoom is required; missing pan values count as 0. Without a zoom value the result is
        // null, as it is for an unreadable reply.
        return zoom != null ? new[] { zoom.Value, panX ?? 0, panY ?? 0 } : null;
    }

    public static string GoTo(Camera cam, int zoom, int panX, int panY)
    {
        var r = Send(cam, "zoom=" + zoom);
        // As with Home, the pan is sent only after the zoom was accepted.
        return r.Length > 0 ? r : Send(cam, $"pan_x={panX}&pan_y={panY}");
    }

    public static List<Preset> Presets(Camera cam)
    {
        var list = new List<Preset>();
        // Stored presets are "number|kind|a|b|c" lines; lines with fewer than five fields or a
        // non-numeric number are skipped.
        foreach (var line in cam.PtzPresets ?? new List<string>())
        {
            var p = line.Split('|');
            if (p.Length >= 5 && int.TryParse(p[0], out int n))
                list.Add(new Preset { Number = n, Kind = p[1], A = ToDouble(p[2]), B = ToDouble(p[3]), C = ToDouble(p[4]) });
        }
        return list;
    }

    /// <summary>
    /// Unparseable preset values read as 0 instead of dropping the whole preset.
    /// </summary>
    static double ToDouble(string s) { return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0; }

    public static Preset Find(Camera cam, int n, string kind)
        => Presets(cam).FirstOrDefault(p => p.Number == n && p.Kind == kind);

    public static void Save(Camera cam, Preset p)
    {
        // Save replaces by number and kind, so a number can hold one camera preset and one image
        // preset at once. The trailing "|" keeps preset 1 from matching 12.
        cam.PtzPresets.RemoveAll(l => l.StartsWith(p.Number + "|" + p.Kind + "|"));
        // Values are written with the invariant culture so the Presets parser can read them back
        // under any locale.
        cam.PtzPresets.Add(string.Join("|", p.Number, p.Kind,
            p.A.ToString(CultureInfo.InvariantCulture), p.B.ToString(CultureInfo.InvariantCulture), p.C.ToString(CultureInfo.InvariantCulture)));
        ConfigStore.NotifyChanged("cameras");
    }

    public static void Clear(Camera cam, int n, string kind)
    {
        // The trailing "|" keeps preset 1 from also clearing 12.
        cam.PtzPresets.RemoveAll(l => l.StartsWith(n + "|" + kind + "|"));
        ConfigStore.NotifyChanged("cameras");
    }
}
