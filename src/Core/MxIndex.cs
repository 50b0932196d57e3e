/*
 * Scans a raw MXF byte array in one pass for JPEG markers, splitting it into frames and audio
 * blocks, then turns per-frame timestamps into seconds relative to the first frame. Build collects
 * frame offsets, keyframe flags, picture size and the timestamps carried in tagged COM segments,
 * fills in frame lengths, then calls ComputeTimes to clean the timestamps and fill Rel, Fps and
 * Duration. FrameAt and KeyBefore read Rel and the Key flags, so they need an index returned by
 * Build.
 */
using System;
using System.Collections.Generic;

namespace MxScout.Core
{
    // MxFrame (DeviceState.cs) is one JPEG frame inside an MXF movie: Offset/Length point into the
    // original MXF byte array, Ts in microseconds (-1 if unknown), Key when it carries DQT and SOF.
    // MxAudio (Audio.cs) locates one audio block the same way.

    // Timestamp/keyframe index built from the raw MXF bytes.
    public class MxIndex
    {
        public List<MxFrame> Frames = new List<MxFrame>();
        public List<MxAudio> Audio = new List<MxAudio>();
        /// <summary>
        /// One entry per frame, never decreasing, filled by ComputeTimes.
        /// </summary>
        public double[] Rel;            // seconds from first frame
        public double Fps = 6.0;
        /// <summary>
        /// Taken from the first SOF segment seen; they stay 0 if there is none.
        /// </summary>
        public int Width, Height;
        public bool HasTimestamps;
        public long FirstTs = -1;
        public double Duration;         // seconds, first frame start .. last frame end

        // Single linear pass over the byte stream; tolerant of torn/whole files, no indices needed.
        public static MxIndex Build(byte[] d, int length)
        {
            var ix = new MxIndex();
            var frames = ix.Frames;
            // scanning is true between an SOS header and the next real marker, where 0xFF bytes
            // can be image data.
            bool scanning = false, frameOpenFlag = false, hasDQT = false, hasSOF = false, sawEoi = false;
            long pendingTs = -1;

            Action closeFrame = delegate
            {
                // Key becomes true only if both DQT and SOF were seen since this frame's SOI.
                if (frames.Count > 0 && frameOpenFlag) { var f = frames[frames.Count - 1]; f.Key = hasDQT && hasSOF; frames[frames.Count - 1] = f; }
                frameOpenFlag = false;
            };

            int limit = Math.Min(length, d.Length);
            int i = 0;
            while (i + 1 < limit)
            {
                // Jump straight to the next 0xFF and stop if none remain.
                if (d[i] != 0xFF) { int p = Array.IndexOf(d, (byte)0xFF, i, limit - i); if (p < 0) break; i = p; continue; }
                byte m = d[i + 1];
                if (scanning)
                {
                    // In scan data, FF00 stuffing and RST0-7 belong to the image; any other marker
                    // ends the scan and is handled below.
                    if (m == 0x00 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
                    if (m == 0xFF) { i += 1; continue; }
                    scanning = false;
                }
                if (m == 0xFF) { i++; continue; }
                if (m == 0xD8)
                {
                    closeFrame();
                    // Ts takes a timestamp that arrived before this SOI, if any.
                    frames.Add(new MxFrame { Offset = i, Ts = pendingTs, Key = true });
                    pendingTs = -1; frameOpenFlag = true; hasDQT = hasSOF = false; sawEoi = false;
                    i += 2; continue;
                }
                if (m == 0xD9)
                {
                    if (frameOpenFlag) sawEoi = true;
                    closeFrame(); i += 2; continue;
                }
                if (m == 0x00 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
                // The two length bytes must lie inside limit.
                if (i + 3 >= limit) break;
                int len = (d[i + 2] << 8) | d[i + 3];
                // A length below 2 cannot cover its own bytes, so only the marker is skipped.
                if (len < 2) { i += 2; continue; }
                int pos = i + 4, plen = Math.Min(len - 2, limit - pos);
                // A COM payload starting "MXF\0" holds a timestamp at payload offset 8, and plen
                // >= 16 keeps those eight bytes inside limit.
                if (m == 0xFE && plen >= 16 && d[pos] == (byte)'M' && d[pos + 1] == (byte)'X' && d[pos + 2] == (byte)'F' && d[pos + 3] == 0)
                {
                    long t = RL64(d, i + 12);                     // timestamps are little-endian
                    // A timestamp inside an open frame that has none belongs to it; otherwise it
                    // waits for the next SOI.
                    if (frameOpenFlag && frames.Count > 0 && frames[frames.Count - 1].Ts < 0)
                    { var f = frames[frames.Count - 1]; f.Ts = t; frames[frames.Count - 1] = f; }
                    else pendingTs = t;
                }
                else if (m == 0xED && plen >= 14 && i + 16 <= limit)
                {
                    // APP13 block: timestamp at payload offset 4, audio from payload offset 12 to
                    // the segment end, clipped to limit.
                    int alen = Math.Min(len - 14, limit - (i + 16));
                    if (alen > 0) ix.Audio.Add(new MxAudio { Offset = i + 16, Length = alen, Ts = RL64(d, i + 8) });
                }
                else if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                {
                    hasSOF = true;
                    // The SOF payload is a precision byte, then height and width as big-endian
                    // 16-bit values.
                    if (ix.Width == 0 && plen >= 5) { ix.Height = (d[pos + 1] << 8) | d[pos + 2]; ix.Width = (d[pos + 3] << 8) | d[pos + 4]; }
                }
                else if (m == 0xDB) hasDQT = true;
                else if (m == 0xDA) scanning = true;
                // For SOS this skips only the scan header, and the scanning branch handles the
                // data after it.
                i += 2 + len;
            }
            closeFrame();
            // sawEoi is reset at every SOI, so a last frame with no EOI is treated as torn and
            // dropped unless it is the only frame.
            if (frames.Count > 1 && !sawEoi) frames.RemoveAt(frames.Count - 1);
            int n = frames.Count;
            // Each frame runs to the next frame's SOI, and the last one runs to limit.
            for (int k = 0; k < n; k++) { var f = frames[k]; f.Length = (k + 1 < n ? frames[k + 1].Offset : limit) - f.Offset; frames[k] = f; }
            if (n > 0) { var f0 = frames[0]; f0.Key = true; frames[0] = f0; }   // first frame is always a resync point
            ix.ComputeTimes();
            return ix;
        }

        /// <summary>
        /// p[i] is the lowest byte.
        /// </summary>
        private static long RL64(byte[] p, int i) { long v = 0; for (int b = 7; b >= 0; b--) v = (v << 8) | p[i + b]; return v; }

        private void ComputeTimes()
        {
            int n = Frames.Count;
            Rel = new double[n];
            if (n == 0) { Duration = 0; return; }
            long first = -1, last = -1;
            foreach (var f in Frames) if (f.Ts >= 0) { first = f.Ts; break; }
            // some unit-slice timestamps are corrupt (out-of-range or jumping back in time);
            // drop those so we never lose frames to a nonsense index
            long prev = first;
            // Drops values more than 6 hours ahead of or 2 s behind the last kept one; comparing
            // with the kept value stops one bad value from rejecting those after it.
            for (int k = 0; k < n; k++) { var f = Frames[k]; if (f.Ts >= 0) { if (f.Ts - prev > 6L * 3600 * 1000000 || prev - f.Ts > 2000000) { f.Ts = -1; Frames[k] = f; } else prev = f.Ts; } }
            int count = 0; foreach (var f in Frames) if (f.Ts >= 0) count++;
            for (int k = n - 1; k >= 0; k--) if (Frames[k].Ts >= 0) { last = Frames[k].Ts; break; }
            // Needs at least half the frames timed, at least two timed, and forward progress.
            HasTimestamps = count >= n / 2 && count >= 2 && last > first;
            if (HasTimestamps)
            {
                // Average gap, e.g. valid timestamps 1.0 s and 1.5 s with an untimed frame between
                // give wall = 0.5.
                double wall = (last - first) / 1e6 / Math.Max(1, count - 1), r = 0;
                for (int k = 0; k < n; k++)
                {
                    // An untimed frame sits one average gap after the previous frame, e.g. 0, 0.5,
                    // then the timed 0.5.
                    double v = Frames[k].Ts >= 0 ? (Frames[k].Ts - first) / 1e6 : (k > 0 ? r + wall : 0);
                    // Clamping keeps Rel non-decreasing, which FrameAt's binary search relies on.
                    if (v < r) v = r; Rel[k] = v; r = v;
                }
                // In the example, Fps = 2 / 0.5 = 4 and Duration = 0.5 + 0.25.
                Fps = (n > 1 && Rel[n - 1] > 0) ? (n - 1) / Rel[n - 1] : 6.0;
                FirstTs = first;
            }
            else { Fps = 6.0; for (int k = 0; k < n; k++) Rel[k] = k / Fps; }
            Fps = Math.Max(0.2, Math.Min(120.0, Fps));
            Duration = Rel[n - 1] + 1.0 / Fps;
        }

        // index of the frame to show at time t (last frame starting at or before t)
        public int FrameAt(double t)
        {
            // The 1e-6 slack absorbs rounding; the result is 0 if t is before every frame or there
            // are no frames.
            int lo = 0, hi = Frames.Count - 1, res = 0; t += 1e-6;
            while (lo <= hi) { int m = (lo + hi) / 2; if (Rel[m] <= t) { res = m; lo = m + 1; } else hi = m - 1; }
            return res;
        }
        public int KeyBefore(int k)
        {
            while (k > 0 && !Frames[k].Key) k--;
            // Frame 0 is always Key, so the walk stops at 0 at the latest.
            return k;
        }
    }
}
