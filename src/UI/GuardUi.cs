using System;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
	/// <summary>
	/// Two services together, because every caller needs both: ChangeGuard refuses when
	/// a change is already underway here (that part always says no), and Check() warns
	/// when something suggests that someone else is at work on the camera.
	/// </summary>
	public static class GuardUi
	{
		public static IDisposable Begin(Control owner, string host, int port,
			string user, string pass, string camName, string what)
		{
			string busy;
			IDisposable hold = ChangeGuard.Begin(ChangeGuard.KeyOf(host, port), what, out busy);
			if (hold == null)
			{
				Show(owner, delegate
				{ MessageBox.Show(owner, "MxScout is already changing " + camName + ": " + busy + ".\n"
					+ "\nWait until that has finished, then try again - two changes at once could overwrite each other.",
					"Not now - " + camName, MessageBoxButtons.OK, MessageBoxIcon.Information); });
				// null always means "don't change"; a refusal that couldn't be shown still
				// refuses.
				return null;
			}
			// Reached only while this change holds the guard; the check may still find signs of
			// another user.
			var warnings = ChangeGuard.Check(host, port, user, pass);
			if (warnings.Count == 0) return hold;
			// Show may swallow its failure without running the delegate; go then stays false and
			// the hold is released, which means no.
			bool go = false;
			Show(owner, delegate
			{
				go = MessageBox.Show(owner, "It may not be safe to " + what.ToLowerInvariant()
					+ " on " + camName + " right now:\n\n\u2022 " + string.Join("\n\n\u2022 ", warnings) + "\n"
					+ "\nIf someone else is changing this camera, your change and theirs could overwrite each other"
					+ " - or their unsaved changes could get stored along with yours. Best: check with them first.\n"
					+ "\nGo ahead anyway?",
					"Someone else may be working on " + camName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
					MessageBoxDefaultButton.Button2) == DialogResult.Yes;
			});
			// The hold goes back to the caller, who must dispose it once the change is done.
			if (go) return hold;
			// Declined: release the guard straight away so later changes aren't refused.
			hold.Dispose();
			return null;
		}

		public static IDisposable Begin(Control owner, Camera cam, string what)
		{
			return Begin(owner, cam.Host, cam.Port, cam.User, Secrets.Unprotect(cam.PasswordProtected), cam.Display, what);
		}

		private static void Show(Control owner, Action a)
		{
			// Invoke runs the box on the owner's thread and blocks, so go is set before Begin
			// reads it.
			try { if (owner.InvokeRequired) owner.Invoke(a); else a(); }
			catch { /* no window to show it in - the guard's own refusal still stands */ }
		}
	}
}
