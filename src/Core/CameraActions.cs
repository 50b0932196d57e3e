/*
 * Sends remote-control actions to a camera over HTTP and turns each reply into a success flag plus
 * text to show. Run builds an rcontrol request from a CameraAction and hands the CameraApi result
 * to Interpret, except for "store+reboot", which instead chains a backup, a permanent store and a
 * reboot through CameraConfig. Supported reads the camera's list of action names, and
 * DownloadSupportReport writes the admin support report to a file. Menu and ViewModes are fixed
 * tables of actions and live view modes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MxScout.Core
{
	/// <summary>
	/// One menu entry describing a camera action and how to present it.
	/// </summary>
	public class CameraAction
	{
		public string Label;
		/// <summary>
		/// Sent URL-escaped as the action query value; "store+reboot" is handled locally and never
		/// sent as-is.
		/// </summary>
		public string Action;
		/// <summary>
		/// Picks /admin/rcontrol over /control/rcontrol and switches the 401 message in Interpret
		/// to the admin-login one.
		/// </summary>
		public bool Admin;
		public bool ShowAnswer;
		public bool Changes;
		/// <summary>
		/// Appended raw after the escaped action, so it has to begin with "&amp;" to form its own
		/// parameters, as in "&amp;time=10".
		/// </summary>
		public string Extra = "";
		public string Confirm = "";
		public string Tip = "";
	}

	/// <summary>
	/// Remote-control actions sent to a camera (LEDs, temperature, clock sync, store, restart, ...).
	/// </summary>
	public static class CameraActions
	{
		public static System.ValueTuple<bool, string> Run(Camera cam, CameraAction a)
		{
			// The combined action stops at the first failing step: a failed store returns before
			// Reboot is called, so the camera is not restarted.
			if (a.Action == "store+reboot")
			{
				// keep a backup of the state first, make it permanent, then restart
				// (a failed backup does not stop the rest)
				CameraConfig.AutoBackup(cam, "before store and reboot", out _);
				// A non-empty returned string is the failure text; empty means the store worked.
				var stored = CameraConfig.StorePermanently(cam, out _);
				if (stored.Length > 0) { return (false, "Saving the settings permanently failed, so the camera was NOT restarted:\n" + stored); }
				if (!CameraConfig.Reboot(cam)) { return (false, "Settings stored, but the restart command got no answer."); }
				return (true, "Settings stored; the camera is restarting.");
			}
			var pw = Secrets.Unprotect(cam.PasswordProtected);
			// Example: the first Menu entry yields "/control/rcontrol?action=ledson&time=10".
			var path = (a.Admin ? "/admin/rcontrol" : "/control/rcontrol") + "?action=" + Uri.EscapeDataString(a.Action) + (a.Extra ?? "");
			// test_fileserver gets a 30 s timeout instead of 10 s; every reply is capped at 4 MiB.
			return Interpret(CameraApi.Get(cam.Host, cam.Port, path, cam.User, pw, a.Action == "test_fileserver" ? 30000 : 10000, 4 * 1024 * 1024), a.Admin);
		}

		/// <summary>Which action names the camera lists (an empty set when it gave no answer).</summary>
		public static HashSet<string> Supported(Camera cam)
		{
			// Case-insensitive, so a name listed in a different case still matches a lookup.
			var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			var pw = Secrets.Unprotect(cam.PasswordProtected);
			var r = CameraApi.Get(cam.Host, cam.Port, "/control/rcontrol?list", cam.User, pw, 6000, 4 * 1024 * 1024);
			// A failed request returns an empty set, which looks the same as a camera that lists
			// nothing.
			if (!r.Ok) { return set; }
			// Takes the leading word of each line, with an optional "action=" prefix; a line
			// "action=ledson ..." adds "ledson", and a line starting with a digit adds nothing.
			foreach (Match m in Regex.Matches(CameraApi.HtmlToText(r.Text ?? ""), @"^\s*(?:action=)?([a-z_][a-z0-9_]*)\b", RegexOptions.IgnoreCase | RegexOptions.Multiline))
			{
				set.Add(m.Groups[1].Value);
			}
			return set;
		}

		/// <summary>
		/// Saves the camera's support report to a file; null on success, otherwise the error to show.
		/// </summary>
		public static string DownloadSupportReport(Camera cam, string toFile)
		{
			var pw = Secrets.Unprotect(cam.PasswordProtected);
			// Allows up to 120 s and 200 MiB for this reply, far more than the control requests.
			var r = CameraApi.Get(cam.Host, cam.Port, "/admin/report.dmp", cam.User, pw, 120000, 200 * 1024 * 1024);
			// Checked before Ok so a missing admin login gets its own message.
			if (r.Status == 401) { return "The camera refused: the support report needs an admin login."; }
			// An empty body counts as failure even when the request itself succeeded.
			if (!r.Ok || r.Body == null || r.Body.Length == 0) { return r.Error.Length > 0 ? r.Error : "The camera didn't send a report (HTTP " + r.Status + ")."; }
			// Write errors are not caught here and reach the caller as exceptions.
			System.IO.File.WriteAllBytes(toFile, r.Body);
			return null;
		}

		/// <summary>Turns the camera's answer into (succeeded, the text to show).</summary>
		public static (bool ok, string text) Interpret(HttpResult r, bool admin)
		{
			// Status codes are tested before Ok so 401 and 404 get specific messages rather than
			// the generic error.
			if (r.Status == 401)
			{
				return admin
					? (false, "The camera refused: this needs an admin login. Use Camera Properties to give MxScout the camera's admin user.")
					: (false, "The camera refused the login. Check the user and password in Camera Properties.");
			}
			if (r.Status == 404) { return (false, "This camera doesn't offer that action (older software or a model without it)."); }
			if (!r.Ok) { return (false, r.Error.Length > 0 ? r.Error : "No answer from the camera (HTTP " + r.Status + ")."); }
			var clean = CameraApi.HtmlToText(r.Text ?? "").Trim();
			// A successful HTTP reply still fails when any line starts with ERR, Error or ERROR;
			// the match is case-sensitive, so "error: ..." passes as success.
			if (Regex.IsMatch(clean, @"^\s*(ERR|Error|ERROR)\b", RegexOptions.Multiline)) { return (false, clean); }
			// An empty body is shown as "OK".
			return (true, clean.Length == 0 ? "OK" : clean);
		}

		/// <summary>
		/// Null entries sit between groups of actions, so any code walking Menu has to handle null
		/// items.
		/// </summary>
		public static readonly CameraAction[] Menu = new CameraAction[]
		{
			new CameraAction { Label = "Find This Camera (blink LEDs 10 s)", Action = "ledson", Extra = "&time=10", Tip = "Switches the camera's LEDs on for 10 seconds so you can see which physical camera this is - handy on a ladder or in a room full of cameras." },
			new CameraAction { Label = "Speak IP Address", Action = "speakip", Tip = "The camera says its IP address out loud through its speaker (cameras with a speaker or audio module only)." },
			new CameraAction { Label = "Read Temperature", Action = "gettemp", ShowAnswer = true, Tip = "Asks the camera for its internal temperature. Too hot (sun on the housing, no airflow) is a common cause of picture problems and reboots." },
			null,
			new CameraAction { Label = "LEDs On", Action = "ledson", Tip = "Switches the camera's status LEDs on." },
			new CameraAction { Label = "LEDs Off", Action = "ledsoff", Tip = "Switches the camera's status LEDs off (useful when the camera shouldn't draw attention)." },
			new CameraAction { Label = "LEDs Back to Normal", Action = "ledsdefault", Tip = "Returns the LEDs to the behavior set in the camera's LED setup." },
			new CameraAction { Label = "Infrared Lights On", Action = "irledson", Tip = "Forces the infrared illumination on (cameras with IR LEDs only)." },
			new CameraAction { Label = "Infrared Lights Off", Action = "irledsoff", Tip = "Forces the infrared illumination off (cameras with IR LEDs only)." },
			null,
			new CameraAction { Label = "Acknowledge Error", Action = "errorack", Admin = true, Tip = "Tells the camera you've seen its current error (for example a storage failure) so the error indicator and repeated notifications stop. It does not fix the cause." },
			new CameraAction { Label = "Sync Clock Now (NTP)", Action = "settime", Admin = true, Tip = "Makes the camera set its clock from its time server right now. A wrong camera clock makes recordings show up at the wrong time." },
			new CameraAction { Label = "Test Recording Server", Action = "test_fileserver", Admin = true, ShowAnswer = true, Tip = "Asks the camera to test its connection to the file server it records to (SMB/NFS) and shows the result." },
			new CameraAction { Label = "Save Settings Permanently", Action = "storeconfig", Admin = true, Changes = true, Confirm = "Make the camera's current settings permanent (so they survive a reboot)?", Tip = "Same as 'Store' in the camera's admin menu: saves the settings it is running with to its permanent memory." },
			null,
			new CameraAction { Label = "Delete System Messages...", Action = "delete_system_messages", Admin = true, Confirm = "Delete all of the camera's system messages (its log)? This can't be undone.", Tip = "Clears the camera's system message list. Do this after fixing a problem so new messages are easy to spot. MxScout can save the log first from Camera Logs." },
			new CameraAction { Label = "Save Settings and Restart Camera...", Action = "store+reboot", Admin = true, Changes = true, Confirm = "Save the camera's current settings permanently, then restart it?\n\nIt will be offline for about a minute and won't record while it starts. MxScout reconnects by itself.", Tip = "The usual way to finish setting up a camera: makes the settings it is running with permanent (like 'Store' in its admin menu), then restarts it so every change takes effect - some settings (network, image sensor, recording) only apply after a restart.\n\nMxScout first checks nobody else is changing the camera, and saves a backup of all its settings." },
			new CameraAction { Label = "Restart Camera...", Action = "reboot", Admin = true, Changes = true, Confirm = "Restart the camera now? It will be offline for about a minute and won't record while it starts.", Tip = "Restarts the camera. Pictures stop for roughly a minute; MxScout reconnects by itself." }
		};

		/// <summary>The live view modes: (the 'mode' value, its label, its tooltip).</summary>
		public static readonly (string Mode, string Label, string Tip)[] ViewModes = new (string, string, string)[]
		{
			("", "Normal (as the camera sends it)", "The camera's normal live picture, exactly as set up in the camera."),
			("simple", "Full Image (uncorrected)", "The whole fisheye picture with no correction - everything the lens sees."),
			("lenscorr_l11", "Corrected (normal view)", "Removes the fisheye bend so straight lines look straight."),
			("lenscorr_l22", "Corrected (zoomed)", "Lens-corrected, zoomed in on the middle."),
			("surround", "Surround (4 views)", "Four corrected views in one picture - typical for a ceiling-mounted 360 degree camera."),
			("panorama", "Panorama", "One wide unrolled view - typical for a wall-mounted 180 degree camera."),
			("pano_dbl", "Double Panorama", "The 360 degree view split into two stacked panoramas (front and back half)."),
			("pano_focus", "Panorama + Focus", "A panorama plus two close-up views underneath."),
			("pip", "Picture in Picture", "The corrected view with a small full-image inset in a corner.")
		};
	}
}
