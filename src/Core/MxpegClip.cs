using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace MxScout.Core {
    /// <summary>
    /// A recorded segment of MxPEG video frames. Frames depend on earlier ones within a GOP, so
    /// seeking decodes forward from the last keyframe (or the nearest saved decoder checkpoint)
    /// through the existing MxpegDecoder — which takes a scale, so display-size frames cost a
    /// quarter or an eighth of the IDCT work.
    /// </summary>
    public class MxpegClip {
        readonly MxpegDecoder _dec = new MxpegDecoder();
        public readonly byte[] Data;
        public readonly MxIndex Index;

        int _decoded = -1;             // highest frame currently in _dec's reference state
        readonly object _lock = new object();
        // seek speed: a small LRU of bitmaps by frame for the current display size (cleared when it
        // changes), plus decoder-state marks — codec state is (y,cb,cr) refs + qtab, so a copy of
        // the three refs is a checkpoint and forward decode can resume from the nearest one
        readonly Dictionary<int, Bitmap> _cache = new Dictionary<int, Bitmap>();
        readonly LinkedList<int> _cacheOrder = new LinkedList<int>();
        public int CacheLimit = 48;
        readonly SortedDictionary<int, MxpegDecoder.State> _marks = new SortedDictionary<int, MxpegDecoder.State>();
        const long MarkBudget = 96L << 20; // checkpoint memory on top of the 48-frame bitmap LRU
        const int MarkEvery = 6;       // frames between reference checkpoints while decoding forward
        long _markBytes = 0;
        int _cacheWidth;

        public MxpegClip(byte[] data, int length) { Data = data; Index = MxIndex.Build(data, length); }

        public int FrameCount { get { return Index.Frames.Count; } }

        int _fullWidth = -1;
        /// <summary>Decode scale (1/2/4/8) for display: largest that keeps the output ≥ ~0.85x the target width.</summary>
        public int ScaleFor(int maxWidth) {
            int fw = FullWidth;
            int scale = 1;
            if (maxWidth > 0 && fw > 0)
                while (scale < 8 && fw / (scale * 2) >= maxWidth * 0.85) scale *= 2;
            return scale;
        }

        /// <summary>Decodes video frame k at <= maxWidth, reusing the GOP state; caches along the way
        /// only when cacheGop (keep off on a live feed, where GOPs are short).</summary>
        public Bitmap GetFrame(int k, int maxWidth, bool cacheGop) {
            lock (_lock) {
                if (FrameCount == 0) return null;
                k = Math.Max(0, Math.Min(FrameCount - 1, k));
                // Cached bitmaps are sized for one width; any width change empties the whole
                // cache.
                if (maxWidth != _cacheWidth) { ClearCache(); _cacheWidth = maxWidth; }
                Bitmap hit;
                if (_cache.TryGetValue(k, out hit)) return hit;
                int scale = ScaleFor(maxWidth);
                // A scale change invalidates the reference state and every mark, since both were
                // saved at the old scale.
                if (scale != _dec.Scale) { _dec.Scale = scale; _decoded = -1; ClearMarks(); }
                int key = Index.KeyBefore(k);
                int from;
                Bitmap got;
                // Stepping forward is only valid when the decoder already holds a frame in k's GOP
                // and k is at most 12 frames ahead; a farther jump prefers a mark.
                if (_decoded >= 0 && k > _decoded && k - _decoded <= 12 && _decoded >= key)
                    from = _decoded + 1; // sequential: _dec state already holds _decoded; step forward
                else {
                    // resume from the nearest mark at or before k that's ahead of (or is) our state
                    int best = -1;
                    foreach (int f in _marks.Keys) { if (f > k) break; if (f >= key) best = f; }
                    // A mark is used when it is ahead of the current state, or when that state is
                    // past k or before the keyframe and so can't be stepped forward.
                    if (best >= 0 && (_decoded < best || _decoded >= k || _decoded < key)) {
                        _dec.Restore(_marks[best]); _decoded = best; from = best + 1;
                    }
                    else if (_decoded >= key && _decoded < k) { from = _decoded + 1; }
                    else { from = key; _dec.Reset(); _dec.Scale = scale; }
                }
                for (int i = from; i <= k; i++) {
                    var f = Index.Frames[i];
                    _dec.DecodeFrame(Data, f.Offset, f.Length);
                    _decoded = i;
                    // Marks land on frames divisible by MarkEvery, e.g. 0, 6, 12, whatever the
                    // keyframe positions.
                    if (i % MarkEvery == 0 && !_marks.ContainsKey(i)) { AddMark(i); }
                    // Intermediate frames are cached only with cacheGop; frame k itself is always
                    // cached below.
                    if (cacheGop && i < k && !_cache.ContainsKey(i)) { AddCache(i, _dec.ToBitmap(maxWidth)); }
                }
                got = _dec.ToBitmap(maxWidth);
                if (got != null) AddCache(k, got);
                return got;
            }
        }

        void AddMark(int f) {
            var st = _dec.Save(); if (st == null) return;
            // Over the 96 MiB budget, the mark farthest from f is evicted to make room.
            if (_markBytes + st.Bytes > MarkBudget) {
                // drop the mark farthest from f; if even that one is within MarkEvery, skip
                int drop = _marks.Keys.OrderByDescending(x => Math.Abs(x - f)).FirstOrDefault();
                // If even the farthest mark is within MarkEvery of f, the new mark is dropped
                // instead.
                if (_marks.Count == 0 || Math.Abs(drop - f) <= MarkEvery) return;
                _markBytes -= _marks[drop].Bytes; _marks.Remove(drop);
            }
            _marks[f] = st;
            _markBytes += st.Bytes;
        }
        void ClearMarks() { _marks.Clear(); _markBytes = 0; }
        void AddCache(int k, Bitmap b) {
            if (b == null) return;
            // A duplicate frame keeps the cached bitmap and disposes the new one.
            if (_cache.ContainsKey(k)) { b.Dispose(); return; }
            _cache[k] = b; _cacheOrder.AddLast(k);
            // Evicts oldest-inserted first; hits don't reorder, so this is first-in-first-out
            // within CacheLimit.
            while (_cacheOrder.Count > CacheLimit) {
                int o = _cacheOrder.First.Value; _cacheOrder.RemoveFirst();
                _cache.Remove(o);
            }
        }
        void ClearCache() { _cache.Clear(); _cacheOrder.Clear(); }

        /// <summary>Native width from the first SOF0/SOF1 found in the frames.</summary>
        public int FullWidth {
            get {
                if (_fullWidth >= 0) return _fullWidth;
                // 0 marks "scanned, not found" so the scan isn't repeated.
                _fullWidth = 0;
                foreach (var f in Index.Frames) {
                    // Stops 9 bytes short of the buffer so reading p+8 stays in range.
                    int end = Math.Min(Data.Length - 9, f.Offset + f.Length);
                    for (int p = f.Offset; p < end; p++) {
                        if (Data[p] != 0xFF) continue;
                        if (Data[p + 1] != 0xC0 && Data[p + 1] != 0xC1) continue;
                        // Width is the big-endian 16-bit field at bytes 7–8 after the SOF marker.
                        _fullWidth = (Data[p + 7] << 8) | Data[p + 8];
                        return _fullWidth;
                    }
                    // The scan gives up after frames starting beyond 4 MiB; width then stays 0.
                    if (f.Offset > (4 << 20)) break;
                }
                return _fullWidth;
            }
        }

        /// <summary>The segment's first frame read directly as an image (for tile thumbnails);
        /// null when it can't be read.</summary>
        public Bitmap FirstKeyAsJpeg() {
            if (FrameCount == 0) return null;
            var f = Index.Frames[0];
            // Any decode failure yields null rather than throwing to the thumbnail caller.
            try { return new Bitmap(new MemoryStream(Data, f.Offset, f.Length)); } catch { return null; }
        }
    }
}
