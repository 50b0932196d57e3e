/*
 * Exports a time window of one camera's archive either as an .mxg, made by copying the recorded
 * bytes of each overlapping minute, or as an MP4. The MP4 path builds a temporary .mxg with
 * ExportMxg and then runs an external FFmpeg process on it, folding both stages' progress into a
 * single 0 to 1 scale. FindFfmpeg locates the FFmpeg executable, unpacking a compressed copy
 * appended to the running program when needed. It caches the path it finds in a static field
 * guarded by a lock. Cancellation is checked between minutes and while FFmpeg's progress output is
 * read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace MxScout.Core
{
    /// <summary>
    /// Turn archive footage into a lossless .mxg copy or an MP4 made with FFmpeg.
    /// </summary>
    public static class Exporter
    {
        /// <summary>
        /// Eight ASCII bytes that must open the 40-byte trailer at the end of the program file
        /// before UnpackEmbedded reads anything else from it.
        /// </summary>
        const string Magic = "MXSCFFZ1";
        /// <summary>
        /// Holds the last path FindFfmpeg returned. It is reused only while that file still exists,
        /// and it is read and written only under _ffLock.
        /// </summary>
        static string _ff;

        /// <summary>
        /// Uses the configured export folder if it is not blank. Otherwise it uses a fixed
        /// subfolder of the user's Videos folder, or of the Personal folder when Videos resolves to
        /// an empty path.
        /// </summary>
        public static string DefaultFolder()
        {
            string x = ConfigStore.Config.Settings.ExportFolder;
            if (!string.IsNullOrWhiteSpace(x)) return x;
            string d = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            if (string.IsNullOrEmpty(d)) d = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return Path.Combine(d, "MxScout Exports");
        }

        public static string SafeName(string s)
        {
            // Each character the platform forbids in file names becomes '_'. For example, "Gate:
            // 1/2" becomes "Gate_ 1_2" on Windows, and the result is trimmed afterwards.
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            return s.Trim();
        }

        // ------------------------------------------------------------- .mxg (fast, lossless copy of the original JPEGs)

        /// <summary>Cut one camera's footage into an .mxg by copying the recorded frames as they are. Returns the number of frames written.</summary>
        public static int ExportMxg(ArchiveCamera ac, DateTime from, DateTime to, string outPath, Action<double, string> progress, CancellationToken ct)
        {
            // An empty list means no minute overlaps the window. That case is an error here,
            // whereas a window whose minutes all get skipped below returns 0 frames.
            List<RecMinute> minutes = MinutesBetween(ac, from, to);
            if (minutes.Count == 0) throw new InvalidOperationException("Nothing was recorded by this camera in that time.");
            int frames = 0;
            // The output's parent folder is created first so that File.Create does not fail on a
            // new export folder.
            Directory.CreateDirectory(Path.GetDirectoryName(outPath));
            using (var outp = File.Create(outPath))
                for (int i = 0; i < minutes.Count; i++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Progress is the share of minutes already started, so with 4 minutes the
                    // reports are 0, 0.25, 0.5 and 0.75 before the final 1.
                    progress?.Invoke(i / (double)minutes.Count, $"{ac.Display}: minute {i + 1} of {minutes.Count}");
                    LoadedMinute m = LoadedMinute.Load(minutes[i]);
                    MxIndex x = m.Clip.Index;
                    if (x.Frames.Count == 0) continue;
                    int a = 0, b = x.Frames.Count - 1;
                    // Trimming happens only at the window edges. A minute that starts before from
                    // begins at KeyBefore of the frame at from, and one that ends after to stops
                    // at the frame at to; inner minutes are copied whole.
                    if (m.Minute.Start < from) a = x.KeyBefore(m.FrameAt(from));
                    if (m.Minute.End > to) b = m.FrameAt(to);
                    if (b < a) continue;
                    // The copy is one byte span, from frame a's offset to the end of frame b.
                    // Whatever lies between those offsets in Data is written as stored.
                    int start = x.Frames[a].Offset, end = x.Frames[b].Offset + x.Frames[b].Length;
                    // A minute whose chosen first frame is past frame 0 and not marked Key is left
                    // out entirely rather than written from a non-key start.
                    if (a > 0 && !x.Frames[a].Key) continue;
                    outp.Write(m.Clip.Data, start, end - start);
                    // The count is inclusive of both ends, so frames 10 through 19 add 10.
                    frames += (b - a) + 1;
                }
            progress?.Invoke(1, "Done");
            return frames;
        }

        /// <summary>The recorded minutes that overlap [from, to].</summary>
        public static List<RecMinute> MinutesBetween(ArchiveCamera ac, DateTime from, DateTime to)
        {
            var outp = new List<RecMinute>();
            foreach (RecBlock b in ac.Blocks())
            {
                // Blocks are assumed to come oldest first. A block's folder is last written when its
                // last minute begins, so only one last written over 2 minutes before from (as in
                // Coverage) can't hold any wanted minute.
                if (b.LastWrite < from.AddMinutes(-2)) continue;
                foreach (RecMinute m in ac.MinutesOf(b))
                {
                    // A minute is kept only if it overlaps the open interval. One ending exactly
                    // at from, or starting exactly at to, is dropped.
                    if (m.End <= from || m.Start >= to) continue;
                    outp.Add(m);
                }
                // Once a block was last written more than 30 minutes after to, later blocks are
                // taken to be newer still, and the scan stops.
                if (b.LastWrite > to.AddMinutes(30)) break;
            }
            return outp;
        }

        // ------------------------------------------------------------- MP4 (FFmpeg)

        /// <summary>
        /// MP4: cut the footage into a temporary .mxg, then have FFmpeg encode that to H.264.
        /// </summary>
        public static void ExportMp4(ArchiveCamera ac, DateTime from, DateTime to, string outPath, bool sound, Action<double, string> progress, CancellationToken ct)
        {
            // This check comes before any footage is cut, so a missing FFmpeg fails fast without
            // writing a temporary file.
            if (FindFfmpeg(progress) == null) throw new InvalidOperationException("MxScout's video engine (FFmpeg) couldn't be found or unpacked.");
            // A fresh GUID keeps concurrent exports from sharing one temporary .mxg.
            string tmp = Path.Combine(Path.GetTempPath(), "MxScout-" + Guid.NewGuid().ToString("N") + ".mxg");
            try
            {
                // Cutting fills the first 30% of the overall progress and encoding the remaining
                // 70%. For example, encoding at 0.5 reports 0.3 + 0.35 = 0.65.
                var frames = ExportMxg(ac, from, to, tmp, (p, s) => progress?.Invoke(p * 0.3, s), ct);
                if (frames == 0) throw new InvalidOperationException("Nothing was recorded by this camera in that time.");
                // The requested window length is passed as the fallback duration, used only if the
                // .mxg carries no timestamps.
                Mp4FromMxgFile(tmp, (to - from).TotalSeconds, outPath, sound, ac.Display, (p, t) => progress?.Invoke(0.3 + 0.7 * p, t), ct);
                progress?.Invoke(1, "Done");
            }
            finally { try { File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Turn an .mxg that is already on disk into an MP4 with FFmpeg (H.264, optionally AAC sound), at the frame rate
        /// actually recorded, reporting progress by frame count.
        /// </summary>
        public static void Mp4FromMxgFile(string mxgPath, double fallbackSpan, string outPath, bool sound, string label, Action<double, string> progress, CancellationToken ct)
        {
            string ffmpeg = FindFfmpeg(progress);
            if (ffmpeg == null) throw new InvalidOperationException("MxScout's video engine (FFmpeg) couldn't be found or unpacked.");
            byte[] bytes = File.ReadAllBytes(mxgPath);
            var idx = MxIndex.Build(bytes, bytes.Length);
            double span = idx.HasTimestamps ? idx.Duration : fallbackSpan;
            // The frame rate is the frame count over the span, with the span at least 1 second and
            // the result clamped to 1 to 30. For example, 1800 frames over 60 s gives 30, 120
            // frames over 60 s gives 2, and 5000 frames over 60 s is capped at 30.
            double fps = Math.Max(1, Math.Min(30, idx.Frames.Count / Math.Max(1.0, span)));   // frame rate actually recorded
            // The invariant culture keeps a '.' decimal separator, since a comma would break the
            // FFmpeg filter text.
            string fpsText = fps.ToString("0.###", CultureInfo.InvariantCulture);
            double count = idx.Frames.Count;

            var a = new StringBuilder();
            // -progress pipe:1 makes FFmpeg write key=value progress lines, including frame=N, to
            // standard output, which the loop below reads.
            a.Append("-hide_banner -nostdin -y -loglevel error -progress pipe:1 ");
            a.Append("-f mxg -i " + QuoteArg(mxgPath) + " ");
            // setpts=N/(fps*TB) restamps frame N at N/fps seconds, giving an even rate whatever
            // the source timing. The scale filter rounds width and height down to even numbers,
            // which yuv420p H.264 needs.
            a.Append("-vf \"setpts=N/(" + fpsText + "*TB),scale=trunc(iw/2)*2:trunc(ih/2)*2\" -r " + fpsText + " ");
            a.Append("-c:v libx264 -preset veryfast -crf 22 -pix_fmt yuv420p -movflags +faststart ");
            a.Append(sound ? "-c:a aac -b:a 64k -af aresample=async=1000 " : "-an ");
            a.Append(QuoteArg(outPath));

            var p = new ProcessStartInfo(ffmpeg, a.ToString()) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var proc = Process.Start(p))
            {
                var err = new StringBuilder();
                // Standard error is drained asynchronously so FFmpeg cannot block on a full pipe.
                // At most about 4000 characters are kept for the error message.
                proc.ErrorDataReceived += (s, e) => { if (e.Data != null && err.Length < 4000) err.AppendLine(e.Data); };
                proc.BeginErrorReadLine();
                string line;
                while ((line = proc.StandardOutput.ReadLine()) != null)
                {
                    if (ct.IsCancellationRequested)
                    {
                        try { proc.Kill(); } catch { }
                        break;
                    }
                    // Only frame= lines move the progress, as the frame count over the .mxg's
                    // frame total, capped at 1.
                    if (line.StartsWith("frame=") && double.TryParse(line.Substring(6), out double n) && progress != null)
                        progress(Math.Min(1, n / Math.Max(1, count)), $"{label}: making MP4 ({n:0} of {count:0} frames)");
                }
                proc.WaitForExit();
                // After a kill on cancellation, this throws OperationCanceledException instead of
                // reporting the killed process's exit code as an FFmpeg error.
                ct.ThrowIfCancellationRequested();
                // A zero exit code is not enough on its own; the output file must also exist.
                if (proc.ExitCode != 0 || !File.Exists(outPath)) throw new InvalidOperationException("The video engine reported a problem:\n" + err.ToString().Trim());
            }
        }

        /// <summary>Quote one command-line argument so that quotes and backslashes in it reach the program unchanged.</summary>
        static string QuoteArg(string s)
        {
            // This follows the usual Windows command-line parsing rules. Backslashes count only
            // before a quote or the closing quote, where they are doubled, and a quote gets one
            // extra backslash. For example, C:\x\ becomes "C:\x\\" and a"b becomes "a\"b".
            var sb = new StringBuilder("\"");
            int slashes = 0;
            foreach (char ch in s ?? "")
            {
                if (ch == '\\') { slashes++; continue; }
                if (ch == '"') sb.Append('\\', slashes * 2 + 1);
                else sb.Append('\\', slashes);
                slashes = 0;
                sb.Append(ch);
            }
            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            sb.Append('\\', slashes * 2);
            return sb.Append('"').ToString();
        }

        // ------------------------------------------------------------- ffmpeg discovery

        static readonly object _ffLock = new object();

        /// <summary>Find ffmpeg: next to the program, unpacked from this exe, in the older cache folder, or on PATH.</summary>
        public static string FindFfmpeg(Action<double, string> progress = null)
        {
            // The lock stops two concurrent exports from unpacking the embedded copy at the same
            // time, and it guards _ff.
            lock (_ffLock)
            {
                if (_ff != null && File.Exists(_ff)) return _ff;
                // FFmpeg is looked for in the directory of the running executable, or in the
                // relative current directory when no module file name is available.
                string dir = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName ?? "") ?? "";
                bool win = Environment.OSVersion.Platform == PlatformID.Win32NT;
                string f = Path.Combine(dir, win ? "ffmpeg.exe" : "ffmpeg");
                if (File.Exists(f)) return _ff = f;
                // FriendlyName is joined to the program directory as a guess at the program file.
                // UnpackEmbedded falls back to MainModule when that path does not exist.
                string packed = UnpackEmbedded(Path.Combine(dir, AppDomain.CurrentDomain.FriendlyName), progress);
                if (packed != null) return _ff = packed;
                // An ffmpeg in the older cache folder (newest first):
                try
                {
                    string oldCache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MXG Scout");
                    if (Directory.Exists(oldCache))
                    {
                        // Among several cached copies, the one written most recently wins.
                        string pick = Directory.GetFiles(oldCache, "ffmpeg*.exe").OrderByDescending(File.GetLastWriteTime).FirstOrDefault();
                        if (pick != null) return _ff = pick;
                    }
                }
                catch { }
                foreach (string d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                {
                    // A malformed PATH entry only skips that entry.
                    try { string p = Path.Combine(d.Trim(), win ? "ffmpeg.exe" : "ffmpeg"); if (File.Exists(p)) return _ff = p; } catch { }
                }
                // Null means every source failed. Callers turn this into the "couldn't be found"
                // error.
                return null;
            }
        }

        /// <summary>Pull the DEFLATE-compressed ffmpeg appended to this exe out into LocalAppData, once, checking the unpacked length.</summary>
        static string UnpackEmbedded(string exePath, Action<double, string> progress)
        {
            try
            {
                // Reading and checking the trailer requires at least 64 bytes. The 40-byte trailer
                // holds the magic, then the payload offset, compressed length and unpacked length
                // as Int64 values at bytes 8, 16 and 24, then a UInt32 at byte 32.
                if (!File.Exists(exePath)) exePath = Process.GetCurrentProcess().MainModule.FileName;
                using (var fs = File.OpenRead(exePath))
                {
                    if (fs.Length < 64) return null;
                    fs.Seek(-40, SeekOrigin.End);
                    var t = new byte[40];
                    fs.Read(t, 0, 40);
                    if (Encoding.ASCII.GetString(t, 0, 8) != Magic) return null;
                    long offset = BitConverter.ToInt64(t, 8), zlen = BitConverter.ToInt64(t, 16), rawLen = BitConverter.ToInt64(t, 24);
                    uint crc = BitConverter.ToUInt32(t, 32);
                    string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Belvelor", "MxScout");
                    Directory.CreateDirectory(dir);
                    // The unpacked length and the UInt32 are both part of the file name. A program
                    // carrying a different payload therefore unpacks to a new file instead of
                    // reusing an old one.
                    string dest = Path.Combine(dir, $"ffmpeg-{rawLen}-{crc:x8}.exe");
                    // An existing copy of the expected length is reused, which makes unpacking
                    // happen once per payload.
                    if (File.Exists(dest) && new FileInfo(dest).Length == rawLen) return dest;
                    if (progress != null) progress(0, "Unpacking the video engine (first time only)...");
                    // Decompression goes to a .part file and is renamed only after the length
                    // check. A crash or short write therefore never leaves a truncated file under
                    // the final name.
                    string tmp = dest + ".part";
                    fs.Seek(offset, SeekOrigin.Begin);
                    using (var sub = new SubStream(fs, zlen))
                    using (var z = new DeflateStream(sub, CompressionMode.Decompress))
                    using (var o = File.Create(tmp)) z.CopyTo(o);
                    // A length mismatch discards the output and reports failure with null. Any
                    // exception in this method does the same.
                    if (new FileInfo(tmp).Length != rawLen) { File.Delete(tmp); return null; }
                    if (File.Exists(dest)) File.Delete(dest);
                    File.Move(tmp, dest);
                    return dest;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// A read-only window limiting reads to the compressed length, so DeflateStream stops at
        /// the end of the payload instead of running into the trailer. It cannot seek and does not
        /// report a length or position.
        /// </summary>
        class SubStream : Stream
        {
            readonly Stream _s; long _left;
            public SubStream(Stream s, long length) { _s = s; _left = length; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_left <= 0) return 0;
                // Each read asks the inner stream for no more than the bytes left, and a 0 return
                // from the inner stream leaves _left unchanged.
                int n = _s.Read(buffer, offset, (int)Math.Min(count, _left));
                _left -= n; return n;
            }
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
            public override void SetLength(long v) => throw new NotSupportedException();
            public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
        }
    }
}
