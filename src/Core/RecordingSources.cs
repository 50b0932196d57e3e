using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace MxScout.Core
{
	/// <summary>
	/// Camera sources that are not live cameras:
	///  - a camera's recording folder, found directly or by scanning a folder's sub-folders;
	///  - loose *.mxg clip files.
	/// </summary>
	public static class RecordingSources
	{
		/// <summary>
		/// Matches a folder named like an address with underscores (for example 10_1_2_3); the
		/// digits are not range-checked, so 999_0_0_0 also matches.
		/// </summary>
		private static readonly Regex CamFolder = new Regex(@"^\d{1,3}_\d{1,3}_\d{1,3}_\d{1,3}$");
		/// <summary>
		/// Counts every reported source across all calls on this thread; Find compares it before and
		/// after a path only to tell whether that path gave anything, so the absolute value carries no
		/// meaning. Per thread, so a Find running on another thread doesn't change it meanwhile.
		/// </summary>
		[ThreadStatic] private static int _count;

		private static bool IsNumberDir(string name)
		{
			// A name of one to six digits only; such a folder sits inside a camera folder, so a
			// scan that starts there climbs to the camera folder instead of treating it as its own
			// source.
			return name.Length > 0 && name.Length <= 6 && name.All(char.IsDigit); // one camera's hours folder
		}

		/// <summary>A camera folder is named like an address (a_b_c_d) or holds an .erdinfo file.</summary>
		public static bool IsCameraFolder(DirectoryInfo di)
		{
			if (CamFolder.IsMatch(di.Name)) { return true; }
			// Any error while probing (access denied, bad path) counts as "not a camera folder"
			// rather than stopping the scan.
			try { return File.Exists(Path.Combine(di.FullName, ".erdinfo")); } catch { return false; }
		}

		/// <summary>Sources at the given paths (recording folders and clips folders: the whole sub-tree is scanned).</summary>
		public static string Find(IEnumerable<string> paths, Action<FoundDevice> found, CancellationToken ct)
		{
			// Collects a note for each given path that yielded nothing; the message lists at most
			// five of them.
			var scannedNothing = new List<string>();
			var clips = new List<string>();
			foreach (var path in paths)
			{
				if (ct.IsCancellationRequested) { break; }
				try
				{
					if (File.Exists(path))
					{
						// Clip files are gathered and reported after all folders, each one as its
						// own source named after the file.
						if (path.EndsWith(".mxg", StringComparison.OrdinalIgnoreCase)) { clips.Add(path); }
						else { scannedNothing.Add(Path.GetFileName(path) + " (not an .mxg file)"); }
						continue;
					}
					if (!Directory.Exists(path)) { scannedNothing.Add(path + " (can't be opened)"); continue; }
					int before = _count;
					FromFolder(new DirectoryInfo(path), found, 0, ct);
					// The counter is this thread's, so a source reported meanwhile by another Find
					// running in parallel doesn't hide an empty path.
					if (_count == before) { scannedNothing.Add(path); } // nothing was found at this location
				}
				catch (Exception ex) { scannedNothing.Add(path + " (" + ex.Message + ")"); }
			}
			foreach (var file in clips)
			{
				var d = ClipsSource(Path.GetFileNameWithoutExtension(file), file, new List<string> { file });
				if (d != null) { Report(d, found); } else { scannedNothing.Add(Path.GetFileName(file) + " (no readable video)"); }
			}
			// An empty string means every path yielded at least one source or was skipped by
			// cancellation.
			return scannedNothing.Count == 0 ? "" : "No MOBOTIX recordings found in: " + string.Join(", ", scannedNothing.Take(5)) + (scannedNothing.Count > 5 ? " ..." : "");
		}

		private static void Report(FoundDevice d, Action<FoundDevice> found)
		{
			// The count is per thread (see _count), so the atomic increment is only a safeguard.
			Interlocked.Increment(ref _count);
			found(d);
		}

		/// <summary>
		/// One folder: a camera folder itself, camera folders directly under it, *.mxg clips in it, and
		/// (up to three levels deep) the same for its other visible sub-folders.
		/// </summary>
		private static void FromFolder(DirectoryInfo di, Action<FoundDevice> found, int depth, CancellationToken ct)
		{
			if (ct.IsCancellationRequested) { return; }
			if (IsNumberDir(di.Name))
			{
				// a number folder: look up to two levels up for its camera folder
				var up = di.Parent;
				// Checks the parent and the grandparent only; when neither is a camera folder the
				// number folder is scanned as an ordinary folder.
				for (int i = 0; i < 2 && up != null; i++, up = up.Parent)
				{
					if (IsCameraFolder(up)) { di = up; break; }
				}
			}
			// A camera folder is a single source; its sub-folders are its own recordings and are
			// not scanned further.
			if (IsCameraFolder(di)) { var d = FolderSource(di); if (d != null) { Report(d, found); } return; }
			List<DirectoryInfo> subs;
			// An unreadable folder is treated as empty so the rest of the scan continues.
			try { subs = di.EnumerateDirectories().ToList(); } catch { subs = new List<DirectoryInfo>(); }
			foreach (var sub in subs.Where(IsCameraFolder))
			{
				if (ct.IsCancellationRequested) { return; }
				var d = FolderSource(sub); if (d != null) { Report(d, found); }
			}
			List<string> files;
			// Sorted by name so the clip list has a stable order; ClipsSource then sorts again by
			// start time.
			try { files = di.EnumerateFiles("*.mxg").Select(f => f.FullName).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList(); } catch { files = new List<string>(); }
			if (files.Count > 0)
			{
				var d = ClipsSource(di.Name, di.FullName, files); if (d != null) { Report(d, found); }
			}
			// Depth 0 is the given folder, so sub-folders are scanned down to depth 3, four levels
			// in all; camera folders, number folders and hidden folders are not descended into.
			if (depth < 3)
			{
				foreach (var sub in subs.Where(s => !IsCameraFolder(s) && !IsNumberDir(s.Name) && (s.Attributes & FileAttributes.Hidden) == 0))
				{
					FromFolder(sub, found, depth + 1, ct);
				}
			}
		}

		/// <summary>A camera's folder with its recordings in it, or null when it holds no recording range.</summary>
		public static FoundDevice FolderSource(DirectoryInfo di)
		{
			var target = new ArchiveCamera { Folder = di.FullName, FolderName = di.Name };
			// The folder name of an address-named folder is taken as the factory address, with
			// underscores turned back into dots.
			if (CamFolder.Match(di.Name).Success) { target.FactoryIp = di.Name.Replace('_', '.'); }
			target.ReadErdinfo();
			DateTime first, last;
			if (!target.Range(out first, out last)) { return null; }
			var d = new FoundDevice
			{
				State = DeviceState.Recording, SourceKind = "folder", SourcePath = di.FullName, Name = target.Display,
				Ip = "", Model = "Recording folder", Firmware = "",
				Mac = target.FactoryIp.Length > 0 ? Net.MacFromFactoryIp(target.FactoryIp) : "", FactoryIp = target.FactoryIp,
				RecFirst = first, RecLast = last,
				Note = RangeText(first, last) + (target.ErdIp.Length > 0 ? "   (camera was at " + target.ErdIp + ")" : "")
			};
			try
			{
				// Any failure here, including a folder with no blocks, only leaves the preview
				// empty; the source is still returned.
				var blocks = target.Blocks(); var minutes = target.MinutesOf(blocks[blocks.Count - 1]); // latest recording block
				if (minutes.Count > 0)
				{
					// Prefers the minute's stored snapshot and falls back to decoding the first
					// frame of that minute's video.
					var m = minutes[minutes.Count - 1]; d.Snapshot = ArchiveCamera.ReadSnapshot(m, false) ?? FirstPicture(ArchiveCamera.ReadMinuteBytes(m));
				}
			}
			catch { }
			return d;
		}

		/// <summary>Loose clip files, ordered by their start time.</summary>
		public static FoundDevice ClipsSource(string name, string sourcePath, List<string> files)
		{
			// Files that yield no clip minute are dropped; the range runs from the earliest start
			// to the latest end, because clips may overlap or be out of order.
			var clips = files.Select(ArchiveCamera.ClipMinute).Where(x => x != null).OrderBy(x => x.Start).ToList();
			if (clips.Count == 0) { return null; }
			var d = new FoundDevice
			{
				State = DeviceState.Recording, SourceKind = "clips", SourcePath = sourcePath, ClipFiles = clips.Select(x => x.Path).ToList(),
				Name = name, Ip = "", Model = clips.Count == 1 ? "MXG clip" : clips.Count + " MXG clips",
				RecFirst = clips[0].Start, RecLast = clips.Max(x => x.End)
			};
			d.Note = RangeText(d.RecFirst, d.RecLast);
			try
			{
				using (var fs = new FileStream(clips[0].Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					// Reads at most 2 MB of the first clip, which is enough for its first frame,
					// and shares the file so a writer can keep it open.
					var buf = new byte[(int)Math.Min(fs.Length, 2L * 1024 * 1024)];
					int n = fs.Read(buf, 0, buf.Length);
					d.Snapshot = FirstPicture(buf.Take(n).ToArray());
				}
			}
			catch { }
			return d;
		}

		/// <summary>The first picture of MxPEG data as JPEG.</summary>
		public static byte[] FirstPicture(byte[] mxpeg)
		{
			// Under 100 bytes is treated as too short to hold a picture.
			if (mxpeg == null || mxpeg.Length < 100) { return null; }
			try
			{
				var clip = new MxpegClip(mxpeg, mxpeg.Length);
				if (clip.FrameCount == 0) { return null; }
				// Frame 0 decoded at 640 pixels wide; any decode error gives null rather than
				// throwing.
				var bmp = clip.GetFrame(0, 640, false);
				if (bmp == null) { return null; }
				using (bmp)
				using (var ms = new MemoryStream())
				{
					bmp.Save(ms, ImageFormat.Jpeg);
					return ms.ToArray();
				}
			}
			catch { return null; }
		}

		/// <summary>When a recording spans (Tue Apr 21, 2026  9:35 AM - 10:01 AM, or with different dates).</summary>
		public static string RangeText(DateTime a, DateTime b)
		{
			const string d = "MMM d, yyyy";
			// On the same day the date appears once, for example "Tue Apr 21, 2026  9:35 AM -
			// 10:01 AM"; otherwise both ends get their own date.
			return a.Date == b.Date
				? a.ToString("ddd " + d + "  h:mm tt") + " - " + b.ToString("h:mm tt")
				: a.ToString(d + " h:mm tt") + " - " + b.ToString(d + " h:mm tt");
		}

		/// <summary>Keeps the recording-folder entries in line with the live cameras and the recording library; true if the configuration changed.</summary>
		public static bool Sync()
		{
			var cfg = ConfigStore.Config;
			var settings = cfg.Settings;
			var changed = false;
			var folders = RecordingLibrary.Cameras;
			// a folder entry whose folder belongs to a live camera is replaced by that camera
			var live = cfg.Cameras.Where(c => c.IsLive).ToList();
			var liveFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			// Paths are compared with trailing slashes removed and case ignored, matching
			// SamePath.
			foreach (var c in live) { var own = RecordingLibrary.MatchFolder(c); if (own != null) { liveFolders.Add(own.Folder.TrimEnd('\\', '/')); } }
			foreach (var f in cfg.Cameras.Where(c => c.Kind == "folder").ToList())
			{
				var p = f.RecordingFolder.TrimEnd('\\', '/');
				if (liveFolders.Contains(p))
				{
					var liveCam = live.FirstOrDefault(c => SamePath(RecordingLibrary.MatchFolder(c)?.Folder, p));
					if (liveCam != null) // the live camera takes the folder entry's places in the views
					{
						foreach (var node in cfg.AllNodes().Where(n => !n.IsFolder))
						{
							// Walks backwards so RemoveAt does not skip the next id.
							for (int i = node.CameraIds.Count - 1; i >= 0; i--)
							{
								if (node.CameraIds[i] != f.Id) { continue; }
								// When the view already shows the live camera, a fixed grid keeps
								// the slot as an empty entry so the other tiles don't shift; other
								// grids drop the duplicate.
								if (node.CameraIds.Contains(liveCam.Id)) { if (node.Grid == GridMode.Fixed) { node.CameraIds[i] = ""; } else { node.CameraIds.RemoveAt(i); } }
								else { node.CameraIds[i] = liveCam.Id; }
							}
						}
						cfg.Cameras.Remove(f); changed = true;
					}
				}
			}
			if (settings.AutoAddRecordingFolders)
			{
				foreach (var c in folders)
				{
					var p = c.Folder.TrimEnd('\\', '/');
					// skip folders of live cameras, ignored folders and folders already added
					if (liveFolders.Contains(p) || settings.IgnoredRecordingFolders.Any(x => SamePath(x, p)) || cfg.Cameras.Any(d => d.Kind == "folder" && SamePath(d.RecordingFolder, p))) { continue; }
					cfg.Cameras.Add(new Camera { Kind = "folder", Name = c.Display, Model = "Recording folder", RecordingFolder = c.Folder, RecordingFolderManual = true, SourcePath = c.Folder, Host = "", Mac = "" });
					changed = true;
				}
			}
			return changed;
		}

		/// <summary>The configured camera for this source, if there is one.</summary>
		public static Camera FindKnown(FoundDevice d)
		{
			foreach (var c in ConfigStore.Config.Cameras)
			{
				if (d.SourceKind == "folder" && c.Kind == "folder" && SamePath(c.RecordingFolder, d.SourcePath)) { return c; }
				// Clip sources match only when they have the same files in the same order.
				if (d.SourceKind == "clips" && c.Kind == "clips" && c.ClipFiles.Count == d.ClipFiles.Count && c.ClipFiles.Zip(d.ClipFiles, SamePath).All(x => x)) { return c; }
			}
			return null;
		}

		public static bool SamePath(string a, string b)
		{
			// Null counts as an empty path, so two nulls are equal.
			return string.Equals((a ?? "").TrimEnd('\\', '/'), (b ?? "").TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Fills in the device's recording source fields in a camera record.</summary>
		public static void Apply(FoundDevice d, Camera cam)
		{
			cam.Kind = d.SourceKind;
			cam.Host = ""; cam.Mac = ""; // a recording source has no address
			cam.Name = d.Name; cam.Model = d.Model;
			if (d.SourceKind == "folder") { cam.RecordingFolder = d.SourcePath; cam.RecordingFolderManual = true; cam.SourcePath = d.SourcePath; }
			else { cam.ClipFiles = d.ClipFiles.ToList(); cam.SourcePath = d.SourcePath; cam.RecordingFolder = ""; }
		}
	}
}
