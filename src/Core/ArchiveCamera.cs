/*
 * Finds one camera's recordings and answers time queries over them. The recordings come from one
 * of three places: a folder tree of numbered block directories holding numbered minute
 * directories, a list of loose clip files, or a Remote recordings object. Blocks() and MinutesOf()
 * build the block and minute lists, cache them under a shared lock and store them on each
 * RecBlock. FindMinute, NextMinuteAfter, PrevMinuteBefore, Coverage and Range walk those lists.
 * ReadMinuteBytes turns a minute into one byte stream, and LoadedMinute wraps that stream in an
 * MxpegClip and maps frame indexes and audio samples to wall-clock time within the minute's
 * Start..End span.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MxScout.Core
{
    public class ArchiveCamera
    {
        /// <summary>
        /// Cached block list. With ClipFiles it is built once and kept; for a folder it is
        /// re-listed after 30 s.
        /// </summary>
        private List<RecBlock> _blocks;
        private DateTime _blocksListedAt = DateTime.MinValue;
        public List<string> ClipFiles; public CameraRecordings Remote;
        /// <summary>
        /// ErdName and ErdIp are filled by ReadErdinfo; Display falls back to FolderName while
        /// ErdName is empty.
        /// </summary>
        public string Folder = "", FolderName = "", FactoryIp = "", ErdName = "", ErdIp = "";
        /// <summary>
        /// Guards _blocks and each block's Minutes and MinutesListedAt.
        /// </summary>
        private readonly object _lock = new object();
        public string Mac { get { return Net.MacFromFactoryIp(FactoryIp); } }
        public string Display { get { return ErdName.Length > 0 ? ErdName : FolderName; } }
        public override string ToString() { return Display + " (" + Folder + ")"; }
        public bool ThroughCamera { get { return Remote != null; } }

        // one loose video file as a single minute entry.
        public static RecMinute ClipMinute(string file)
        {
            // A clip whose times cannot be read yields null, which Blocks() filters out.
            DateTime s, e; if (!ClipTimes(file, out s, out e)) return null;
            return new RecMinute {
                Path = file, IsFile = true, Start = s, End = e };
        }
        public static bool ClipTimes(string file, out DateTime start, out DateTime end)
        {
            end = start = DateTime.MinValue;
            try
            {
                var fi = new FileInfo(file); long len = fi.Length;
                // Files under 100 bytes are rejected outright.
                if (len < 100) return false;
                byte[] head, tail = null;
                using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    head = new byte[(int)Math.Min(len, 1 << 20)];
                    fs.Read(head, 0, head.Length);
                    if (len > head.Length)
                    {
                        // The tail is at most 3 MiB and never overlaps the head. For a 2.5 MiB
                        // file, 1 MiB is read as head and the last 1.5 MiB as tail.
                        int tn = (int)Math.Min(len - head.Length, 3 << 20);
                        tail = new byte[tn]; fs.Seek(len - tn, SeekOrigin.Begin);
                        int got = 0, n; while (got < tn && (n = fs.Read(tail, got, tn - got)) > 0) got += n;
                    }
                }
                MxIndex ihead = MxIndex.Build(head, head.Length);
                // A head with no indexed frames is treated as unplayable.
                if (ihead.Frames.Count == 0) return false;
                MxIndex itail = tail != null ? MxIndex.Build(tail, tail.Length) : ihead;
                // Camera timestamps are preferred when the head has a positive first timestamp;
                // otherwise the estimate below is used.
                if (ihead.HasTimestamps && ihead.FirstTs > 0)
                {
                    // Rel values are seconds, so they are scaled to microseconds. If the tail's
                    // first timestamp is X and its last Rel is 12.5, the end is X + 12,500,000.
                    long endTs = itail.HasTimestamps && itail.FirstTs > 0 && itail.Rel != null && itail.Rel.Length > 0
                          ? itail.FirstTs + (long)(itail.Rel[itail.Rel.Length - 1] * 1e6)
                          : ihead.FirstTs + (long)(ihead.Duration * 1e6);
                    DateTime ts = FromCameraTime(ihead.FirstTs), te = FromCameraTime(endTs);
                    // The times must pass a sanity check: year 2000 or later, at most two days in
                    // the future, end not before start, and a span under 48 h. A zero-length span
                    // is widened to 1 s.
                    if (ts.Year >= 2000 && ts < DateTime.Now.AddDays(2) && te >= ts && (te - ts).TotalHours < 48)
                    { start = ts; end = te > ts ? te : ts.AddSeconds(1); return true; }
                }
                // Fallback estimate from file size, ending at the last write time. For example, a
                // 1 MiB head with 100 frames gives 10485.76 bytes per frame, so a 10 MiB file
                // holds about 1000 frames. At 10 fps that is 100 s, and start becomes
                // LastWriteTime minus 100 s.
                double bpf = Math.Max(1, (double)head.Length / ihead.Frames.Count);
                double dur = Math.Max(1, len / bpf / Math.Max(1, ihead.Fps));
                end = fi.LastWriteTime; start = end.AddSeconds(-dur);
                return true;
            }
            catch { return false; }
        }

        // camera epoch = 1970 UTC, in microseconds.
        public static DateTime FromCameraTime(long micros)
        {
            // Microseconds times 10 gives 100 ns ticks. An out-of-range value returns MinValue,
            // which then fails the year check in ClipTimes.
            try { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(micros * 10).ToLocalTime(); }
            catch { return DateTime.MinValue; }
        }

        /// <summary>
        /// The first string that is not a dotted quad, has no slash and does not start with "MX-"
        /// becomes ErdName. The first dotted quad becomes ErdIp. Values already set are kept, and
        /// read errors are ignored.
        /// </summary>
        public void ReadErdinfo()
        {
            try
            {
                string f = Path.Combine(Folder, ".erdinfo");
                if (!File.Exists(f)) return;
                foreach (string s in ErdStrings(File.ReadAllBytes(f)))
                {
                    bool ip = Regex.IsMatch(s, @"^\d{1,3}(\.\d{1,3}){3}$");
                    if (ErdName.Length == 0 && !ip && !s.Contains("/") && !s.Contains("\\") && !s.StartsWith("MX-"))
                        ErdName = s.Trim();
                    else if (ErdIp.Length == 0 && ip) ErdIp = s;
                }
            }
            catch { }
        }
        public static List<string> ErdStrings(byte[] b)
        {
            // printable runs of at least four characters, after an optional "Ev" header, at most six.
            var r = new List<string>();
            // Four header bytes are skipped only when the data starts with "Ev".
            int i = b.Length >= 4 && b[0] == 'E' && b[1] == 'v' ? 4 : 0;
            while (i < b.Length && r.Count < 6)
            {
                int j = i;
                while (j < b.Length && b[j] >= 32 && b[j] < 127) j++;
                if (j - i >= 4) r.Add(System.Text.Encoding.ASCII.GetString(b, i, j - i));
                // j + 1 steps past the byte that ended the run. For "abc\0defgh\0", "abc" is
                // dropped as too short and "defgh" is kept.
                i = j + 1;
            }
            return r;
        }

        /// <summary>
        /// Accepts names of one to six digits only.
        /// </summary>
        static bool IsNumberDir(string name) { return name.Length <= 6 && name.Length > 0 && name.All(char.IsDigit); }

        // blocks, oldest first, ordered by their last write time.
        public List<RecBlock> Blocks()
        {
            // Remote listings are not cached here.
            if (Remote != null) return Remote.Blocks();
            lock (_lock)
            {
                if (ClipFiles != null)
                {
                    if (_blocks == null)
                    {
                        var mins = ClipFiles.Where(File.Exists).Select(ClipMinute).Where(m => m != null).OrderBy(m => m.Start).ToList();
                        // Every clip goes into one block with an empty Path, sorted by Start. A
                        // MinutesListedAt of MaxValue marks the list as never stale.
                        _blocks = mins.Count == 0 ? new List<RecBlock>() : new List<RecBlock> { new RecBlock {
                            Path = "", LastWrite = mins.Max(m => m.End), Minutes = mins, MinutesListedAt = DateTime.MaxValue } };
                    }
                    return _blocks;
                }
                // A folder listing is reused for 30 s.
                if (_blocks != null && (DateTime.Now - _blocksListedAt).TotalSeconds < 30) return _blocks;
                var r = new List<RecBlock>();
                try
                {
                    foreach (var di in new DirectoryInfo(Folder).EnumerateDirectories())
                    {
                        if (!IsNumberDir(di.Name)) continue;
                        // A block whose directory write time is unchanged keeps its minute list,
                        // so only changed blocks get re-listed.
                        var old = _blocks == null ? null : _blocks.FirstOrDefault(x => x.Path == di.FullName);
                        var blk = new RecBlock { Path = di.FullName, LastWrite = di.LastWriteTime };
                        if (old != null && old.LastWrite == blk.LastWrite) { blk.Minutes = old.Minutes; blk.MinutesListedAt = old.MinutesListedAt; }
                        r.Add(blk);
                    }
                }
                catch { }
                // Blocks are ordered oldest first by LastWrite; FindMinute and Coverage rely on
                // this order.
                r.Sort((a, b) => a.LastWrite.CompareTo(b.LastWrite));
                _blocks = r; _blocksListedAt = DateTime.Now;
                return _blocks;
            }
        }

        // sub dirs by last write time = when the minute closed. Start estimated from the gap to the previous one.
        public List<RecMinute> MinutesOf(RecBlock blk)
        {
            if (Remote != null)
            {
                // The remote fetch runs outside the lock; only the store is locked.
                if (blk.Minutes != null) return blk.Minutes;
                var ms = Remote.MinutesOf(blk);
                lock (_lock) { blk.Minutes = ms; blk.MinutesListedAt = DateTime.Now; }
                return ms;
            }
            lock (_lock)
            {
                if (blk.Minutes != null) return blk.Minutes;
                var r = new List<RecMinute>();
                try
                {
                    foreach (var di in new DirectoryInfo(blk.Path).EnumerateDirectories())
                    {
                        if (IsNumberDir(di.Name))
                            r.Add(new RecMinute { Path = di.FullName, End = di.LastWriteTime }); }
                }
                catch { }
                // Minutes are ordered by End, which is the directory write time.
                r.Sort((a, b) => a.End.CompareTo(b.End));
                for (int i = 0; i < r.Count; i++)
                {
                    // Start is End minus the gap to the previous minute when that gap is over 0
                    // and under 75 s; otherwise it is End minus 60 s. Ends of 10:00:00 and
                    // 10:00:58 give starts of 09:59:00 (first minute, gap 999) and 10:00:00.
                    double gap = i > 0 ? (r[i].End - r[i - 1].End).TotalSeconds : 999;
                    r[i].Start = r[i].End.AddSeconds(-(gap > 0 && gap < 75 ? gap : 60));
                }
                blk.Minutes = r; blk.MinutesListedAt = DateTime.Now;
                return r;
            }
        }

        public RecMinute FindMinute(DateTime t)
        {
            var blocks = Blocks(); if (blocks.Count == 0) return null;
            // A block's LastWrite marks when it closed, so the first block closing at or after t
            // is checked, then its neighbours. If t is past every block, only the last block is
            // checked.
            var check = new List<int>(); int hit = blocks.FindIndex(b => b.LastWrite >= t);
            if (hit < 0) { check.Add(blocks.Count - 1); } else { check.Add(hit); if (hit + 1 < blocks.Count) check.Add(hit + 1); if (hit > 0) check.Add(hit - 1); }
            foreach (int i in check)
            {
                // The newest block is the one still receiving minutes, so its cached list goes
                // stale.
                var blk = blocks[i]; if (ClipFiles == null && i == blocks.Count - 1 && blk.Minutes != null && (DateTime.Now - blk.MinutesListedAt).TotalSeconds > 30)
                    lock (_lock) { blk.Minutes = null; }       // re-list the newest block's minutes after 30 s
                // One extra second after End is accepted to cover rounding of directory times.
                foreach (var m in MinutesOf(blk)) if (t >= m.Start && t < m.End.AddSeconds(1)) return m;
            }
            return null;
        }
        public RecMinute NextMinuteAfter(DateTime t)
        {
            // Blocks closed before t are skipped. The result is the first minute starting strictly
            // after t.
            foreach (var blk in Blocks()) { if (blk.LastWrite < t) continue;
                foreach (var m in MinutesOf(blk)) if (m.Start > t) return m; }
            return null;
        }
        public RecMinute PrevMinuteBefore(DateTime t)
        {
            var blocks = Blocks();
            // Walks blocks and minutes newest first and may list every block's minutes before
            // finding one ending before t.
            for (int b = blocks.Count - 1; b >= 0; b--)
            { var ms = MinutesOf(blocks[b]); for (int i = ms.Count - 1; i >= 0; i--) if (ms[i].End < t) return ms[i]; }
            return null;
        }

        // recorded spans [start,end] within from..to, minutes less than 5 s apart merged.
        public List<KeyValuePair<DateTime, DateTime>> Coverage(DateTime from, DateTime to)
        {
            var r = new List<KeyValuePair<DateTime, DateTime>>();
            var blocks = Blocks();
            for (int i = 0; i < blocks.Count; i++)
            {
                // Block i spans roughly from the previous block's close to its own. Blocks ending
                // more than 2 min before from, or starting after to, are skipped.
                DateTime prevT = i > 0 ? blocks[i - 1].LastWrite : DateTime.MinValue;
                if (blocks[i].LastWrite < from.AddMinutes(-2) || prevT > to) continue;
                foreach (var m in MinutesOf(blocks[i]))
                {
                    if (m.End < from || m.Start > to) continue;
                    // Merging relies on minutes arriving in ascending order. 10:00:00–10:01:00
                    // followed by 10:01:03–10:02:00 becomes 10:00:00–10:02:00.
                    if (r.Count > 0 && (m.Start - r[r.Count - 1].Value).TotalSeconds < 5)
                    { r[r.Count - 1] = new KeyValuePair<DateTime, DateTime>(r[r.Count - 1].Key, m.End); continue; }
                    r.Add(new KeyValuePair<DateTime, DateTime>(m.Start, m.End));
                }
            }
            return r;
        }

        /// <summary>
        /// first is the oldest block's first minute Start, or that block's LastWrite if it has no
        /// minutes. last is the newest block's LastWrite, not a minute End.
        /// </summary>
        public bool Range(out DateTime first, out DateTime last)
        {
            if (Remote != null) return Remote.Range(out first, out last);
            var blocks = Blocks(); first = last = DateTime.MinValue; if (blocks.Count == 0) return false;
            var f = MinutesOf(blocks[0]);
            first = f.Count > 0 ? f[0].Start : blocks[0].LastWrite;
            last = blocks[blocks.Count - 1].LastWrite; return true;
        }

        // one contiguous stream of the minute's data.
        // files are opened with ReadWrite+Delete sharing so the recorder can go on writing.
        public static byte[] ReadMinuteBytes(RecMinute m)
        {
            if (m.Remote != null) return m.Remote.Clip(m.Seq);
            if (m.IsFile)
            {
                long flen = new FileInfo(m.Path).Length;
                // Loose clip files are capped at 1500 MiB and read in chunks of up to 1 MiB.
                if (flen > 1500L << 20) throw new InvalidOperationException("This clip is too big to play in one piece (" + (flen >> 20) + " MB, the limit is 1500 MB).");
                using (var fs = new FileStream(m.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
                {
                    var b = new byte[flen]; int got = 0, n;
                    while (got < flen && (n = fs.Read(b, got, (int)Math.Min(1L << 20, flen - got))) > 0) got += n;
                    return b;
                }
            }
            // Frame files are names of at least six characters, starting with M and then a digit.
            // They are joined in case-insensitive name order.
            var files = new DirectoryInfo(m.Path).GetFiles("M*.jpg")
                .Where(f => f.Name.Length >= 6 && char.IsDigit(f.Name[1]))
                .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
            var parts = new byte[files.Count][];
            // Up to eight files are read at once, each into its own slot, so the output follows
            // name order whatever order the reads finish in. A failed read leaves null and is
            // skipped.
            Parallel.For(0, files.Count, new ParallelOptions { MaxDegreeOfParallelism = 8 }, i =>
            {
                try
                {
                    using (var fs = new FileStream(files[i].FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 16))
                    {
                        var p = new byte[fs.Length]; int got = 0, n;
                        while (got < p.Length && (n = fs.Read(p, got, p.Length - got)) > 0) got += n;
                        // A file that shrank during the read is trimmed to the bytes actually
                        // read.
                        parts[i] = got == p.Length ? p : p.Take(got).ToArray();
                    }
                }
                catch { }
            });
            // Capacity is preset to the total length, capped at int.MaxValue.
            using (var ms = new MemoryStream((int)Math.Min(int.MaxValue, parts.Sum(p => p == null ? 0L : (long)p.Length))))
            {
                foreach (var p in parts) if (p != null) ms.Write(p, 0, p.Length);
                return ms.ToArray();
            }
        }

        // width from the first SOF marker, 0 if none found.
        public static int JpegWidth(byte[] b)
        {
            // Starts at 2 to skip the SOI marker. The check i + 9 < Length keeps the SOF width
            // bytes inside the array.
            int i = 2;
            while (b != null && i + 9 < b.Length)
            {
                if (b[i] != 0xFF) { i++; continue; }
                byte m = b[i + 1];
                // SOF layout is FF Cx, length (2), precision (1), height (2), width (2), so the
                // width sits at i+7 and i+8.
                if (m == 0xC0 || m == 0xC1 || m == 0xC2) return (b[i + 7] << 8) | b[i + 8];
                // Markers without a length field advance by two; a 0xFF fill byte advances by one.
                // Any other marker skips its length field.
                if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7) || m == 0xFF) { i += m == 0xFF ? 1 : 2; continue; }
                i += 2 + ((b[i + 2] << 8) | b[i + 3]);
            }
            return 0;
        }
        public static byte[] ReadSnapshot(RecMinute m, bool tiny)
        {
            if (m.IsFile) return null; // a loose clip file has no snapshot picture
            if (m.Remote != null) return m.Remote.Snapshot(m.Seq, tiny);
            // Only E00000.jpg is tried. It is accepted when its width is at least 320; tiny is
            // used only for remote snapshots.
            foreach (string name in new[] { "E00000.jpg" })
                try { string p = Path.Combine(m.Path, name); if (!File.Exists(p)) continue;
                    byte[] b = File.ReadAllBytes(p); if (JpegWidth(b) >= 320) return b; }
                catch { }
            return null;
        }
    }

    /// <summary>
    /// Pairs a RecMinute with its parsed MxpegClip and maps frames and audio onto the minute's
    /// wall-clock span.
    /// </summary>
    public class LoadedMinute
    {
        public RecMinute Minute;
        public MxpegClip Clip;
        /// <summary>
        /// _pcm is built lazily by BuildPcm, at most once.
        /// </summary>
        short[] _pcm; DateTime _pcmStart; bool _pcmBuilt;
        public const int AudioRate = 8000;

        public double LoadMs; public long Bytes;

        public DateTime TimeOf(int k)
        {
            MxIndex ix = Clip.Index;
            if (ix.Frames.Count == 0) return Minute.Start;
            double span = (Minute.End - Minute.Start).TotalSeconds;
            // k is clamped to the frame range, so an out-of-range index gives the first or last
            // frame's time.
            double raw = ix.Rel[Math.Max(0, Math.Min(ix.Frames.Count - 1, k))];
            double dur = Math.Max(0.001, ix.Duration);
            // timestamps are used only when the clip's duration is close to the minute's span; otherwise scaled.
            double sec = ix.HasTimestamps && dur > span * 0.5 && dur < span * 1.5 ? raw : raw / dur * span;
            return Minute.Start.AddSeconds(Math.Min(sec, span));
        }

        /// <summary>
        /// Audio needs timestamps because BuildPcm places samples by timestamp.
        /// </summary>
        public bool HasAudio { get { return Clip.Index.Audio.Count > 0 && Clip.Index.HasTimestamps; } }

        public int ReadAudio(DateTime t, short[] buf, int count)
        {
            BuildPcm(); if (_pcm == null) return 0;
            // Positions before _pcmStart or past the buffer leave buf untouched and are not
            // counted. n is the number of samples filled, not the length of a prefix.
            long i = (long)Math.Round((t - _pcmStart).TotalSeconds * AudioRate);
            int n = 0;
            for (int k = 0; k < count; k++)
            {
                long x = i + k;
                if (x >= 0 && x < _pcm.Length) { buf[k] = _pcm[x]; n++; }
            }
            return n;
        }

        void BuildPcm()
        {
            // The flag is set first, so a minute without audio is not examined again.
            if (_pcmBuilt) return; _pcmBuilt = true;
            MxIndex ix = Clip.Index;
            if (!HasAudio || ix.Frames.Count == 0) return;
            double span = (Minute.End - Minute.Start).TotalSeconds;
            double dur = Math.Max(0.001, ix.Duration);
            // Same scaling rule as TimeOf, so audio stays aligned with frames.
            double mul = dur > span * 0.5 && dur < span * 1.5 ? 1.0 : span / dur;
            _pcmStart = TimeOf(0);
            long lastTs = ix.Audio.Max(a => a.Ts);
            // Length is the audio span plus 2 s of slack, at 8000 Hz. Audio ending 59.5 s after
            // FirstTs with mul 1 gives 61.5 × 8000 = 492000 samples.
            int len = (int)Math.Min(int.MaxValue / 2, Math.Ceiling(((lastTs - ix.FirstTs) / 1e6 * mul + 2) * AudioRate));
            if (len <= 0) return;
            var pcm = new short[len];
            byte[] d = Clip.Data; var tab = ALaw.Table;
            foreach (var a in ix.Audio)
            {
                // Each chunk is placed at its timestamp offset, and each byte is mapped through
                // ALaw.Table. Later chunks overwrite earlier ones where they overlap.
                long start = (long)Math.Round((a.Ts - ix.FirstTs) / 1e6 * mul * AudioRate);
                for (int s = 0; s < a.Length; s++)
                { long x = start + s; if (x >= 0 && x < len) pcm[x] = tab[d[a.Offset + s]]; }
            }
            _pcm = pcm;
        }

        public int FrameAt(DateTime t)
        {
            int n = Clip.Index.Frames.Count; if (n == 0) return 0;
            // Binary search for the last frame whose TimeOf is at most t; this assumes TimeOf does
            // not decrease with k. A t before the first frame gives 0.
            int lo = 0, hi = n - 1, best = 0;
            while (lo <= hi)
            {
                int m = (lo + hi) >> 1;
                if (TimeOf(m) <= t) { best = m; lo = m + 1; }
                else hi = m - 1;
            }
            return best;
        }

        public static LoadedMinute Load(RecMinute m)
        {
            // LoadMs times only the byte read, not the clip parsing.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            byte[] b = ArchiveCamera.ReadMinuteBytes(m);
            double ms = sw.Elapsed.TotalMilliseconds;
            return new LoadedMinute { Minute = m, Clip = new MxpegClip(b, b.Length), LoadMs = ms, Bytes = b.Length };
        }
    }
}
