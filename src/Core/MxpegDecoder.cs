using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace MxScout.Core
{
    /// <summary>
    /// Sequential-baseline JPEG decoder for MxPEG frames: Huffman-coded, 8-bit,
    /// sampled (e.g. 4:2:0) or mono. Decodes MCU-by-MCU into per-component
    /// planes that persist between frames, so a frame carrying a page mask only
    /// rewrites its listed MCUs. Scaled output (1/2, 1/4, 1/8) uses reduced
    /// IDCTs. Trailing DHT bytes too short for a table are ignored.
    /// </summary>
    public class MxpegDecoder
    {
        public class Huff
        {
            public byte[] Symbols;
            public int[] Look = new int[512];   // (len<<8)|sym for <=9-bit codes
            public int[] MaxCode = new int[18];
            public int[] ValPtr = new int[17];
            public int[] MinCode = new int[17];
        }

        static readonly int[] ZZ = {
            0,1,8,16,9,2,3,10,17,24,32,25,18,11,4,5,12,19,26,33,40,48,41,34,27,20,13,6,
            7,14,21,28,35,42,49,56,57,50,43,36,29,22,15,23,30,37,44,51,58,59,52,45,38,31,39,
            46,53,60,61,54,47,55,62,63};

        // IDCT basis C(u)cos((2x+1)u pi/16) — standard/reference path.
        static readonly float[] IDCT_C = BuildIdct();
        static float[] BuildIdct()
        {
            var c = new float[64];
            for (int u=0;u<8;u++) for (int x=0;x<8;x++)
                c[u*8+x] = (float)((u==0?Math.Sqrt(0.5):1.0)/2*Math.Cos((2*x+1)*u*Math.PI/16));
            return c;
        }

        // AAN (Arai/Agui/Nakajima) per-coefficient scale factors, as used by
        // libjpeg's jidctflt: the column pass applies them once per block, then
        // each separable 1-D pass is the AAN butterfly.
        static readonly float[] AAN = { 1f, 1.3870399f, 1.306563f, 1.1758755f,
            1f, 0.78569496f, 0.5411961f, 0.27589938f };

        // 64-entry table form: aan2[v*8+u] = AAN[v]*AAN[u].
        static readonly float[] AAN2 = BuildAan2();
        static float[] BuildAan2()
        {
            var t = new float[64];
            for (int v=0;v<8;v++) for (int u=0;u<8;u++) t[v*8+u] = AAN[v]*AAN[u];
            return t;
        }

        // Reduced-IDCT bases for 2×2 and 4×4 output, indexed by n.
        // RED[n][u*n+x] is the weight of frequency u at output sample x.
        static readonly float[][] RED = { null, null, BuildRed(2), null, BuildRed(4) };
        static float[] BuildRed(int n)
        {
            var r = new float[n * n];
            // Each reduced output sample averages f adjacent full-size basis samples. At n=4, f=2,
            // so sample x covers source pixels 2x and 2x+1.
            int f = 8 / n;  // box-sum factor (pixel = sum of outs/f + 128)
            for (int x = 0; x < n; x++) for (int k = 0; k < n; k++)
            {
                double s = 0; for (int j = 0; j < f; j++) s += IDCT_C[x * 8 + k * f + j];
                r[x * n + k] = (float)(s / f);
            }
            return r;
        }

        public class Comp
        {
            public int Id, H, V, Tq;
            public int Stride, Rows;   // plane dims at the current scale
            public byte[] Plane;
        }

        readonly int[][] _q = new[] { new int[64], new int[64], new int[64], new int[64] };
        readonly Huff[] _dc = new Huff[4], _ac = new Huff[4];
        readonly int[] _coef = new int[64];
        readonly float[] _tmp = new float[64];
        readonly float[] _ws = new float[64];

        Comp[] _comps;
        int _hmax, _vmax;
        int _restart;
        int _scale = 1;
        public int Scale
        {
            get { return _scale; }
            set
            {
                // Requested scales round down to a power of two: 3 becomes 2, and 5 through 7
                // become 4.
                int v = value >= 8 ? 8 : value >= 4 ? 4 : value >= 2 ? 2 : 1;
                // Planes are sized for the scale, so a change forces a fresh SOF to reallocate
                // them.
                if (v != _scale) { _scale = v; Reset(); }  // planes are per-scale
            }
        }
        int Bs { get { return 8 / _scale; } }   // blockSize at current scale
        /// <summary>
        /// Rounds up, so a partial last pixel counts. For example, width 641 at scale 2 gives 321.
        /// </summary>
        public int OutWidth { get { return (Width + _scale - 1) / _scale; } }
        public int OutHeight { get { return (Height + _scale - 1) / _scale; } }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int MbW { get; private set; }   // MCU grid (for callers' dirty masks)
        public int MbH { get; private set; }

        // Drop all scan state so the next frame starts from its SOF.
        public void Reset()
        {
            _comps = null;
            Width = Height = 0;
            _dirtyAll = true;
        }

        // ---- decoder state snapshot ----------------------------------------
        // The inter-frame state: SOF geometry, 4 quant tables, 4 DC + 4 AC
        // Huffman tables, the restart interval, and the component planes (the
        // last full image).
        public class State
        {
            public int Scale;
            public int W, H, MbW, MbH, HMax, VMax, Restart;
            public Comp[] Comps;          // cloned planes
            public int[][] Q;             // 4 quant tables
            public Huff[] Dc, Ac;         // 4 DC + 4 AC tables
            public long Bytes;            // retained plane size
        }

        public State Save()
        {
            // Null until a valid SOF has allocated planes.
            if (_comps == null) return null;
            var s = new State
            {
                Scale = _scale, W = Width, H = Height, MbW = MbW, MbH = MbH,
                HMax = _hmax, VMax = _vmax, Restart = _restart,
                Q = _q.Select(t => (int[])t.Clone()).ToArray(),
                Dc = (Huff[])_dc.Clone(), Ac = (Huff[])_ac.Clone(),
                Comps = _comps.Select(c => new Comp { Id = c.Id, H = c.H, V = c.V,
                    Tq = c.Tq, Stride = c.Stride, Rows = c.Rows,
                    Plane = (byte[])c.Plane.Clone() }).ToArray()
            };
            s.Bytes = s.Comps.Sum(c => (long)c.Plane.Length);
            return s;
        }

        public void Restore(State st)
        {
            _dirtyAll = true;
            // Scale is set directly, without Reset, so the restored planes match it.
            _scale = st.Scale; Width = st.W; Height = st.H; MbW = st.MbW; MbH = st.MbH;
            _hmax = st.HMax; _vmax = st.VMax; _restart = st.Restart;
            for (int i = 0; i < 4; i++)
            {
                Array.Copy(st.Q[i], _q[i], 64);
                _dc[i] = st.Dc[i]; _ac[i] = st.Ac[i];
            }
            // Planes are cloned so later decoding can't write into the snapshot.
            _comps = st.Comps.Select(c => new Comp { Id = c.Id, H = c.H, V = c.V,
                Tq = c.Tq, Stride = c.Stride, Rows = c.Rows,
                Plane = (byte[])c.Plane.Clone() }).ToArray();
        }

        /// <summary>Decode one complete frame (from its FFD8 through FFD9).
        /// Returns false if no scan could be decoded.</summary>
        public bool DecodeFrame(byte[] d, int start, int length)
        {
            int p = start, end = Math.Min(d.Length, start + length);
            // Optional per-MCU page mask from an "MXM" comment segment
            bool[] pageMask = null;
            try
            {
                while (p + 3 < end)
                {
                    if (d[p] != 0xFF) { p++; continue; }
                    byte m = d[p + 1];
                    // SOI, TEM and RST0–7 stand alone with no length field. FF FF is fill padding.
                    if (m == 0xD8 || m == 0x01 || (m >= 0xD0 && m <= 0xD7)) { p += 2; continue; }
                    if (m == 0xFF) { p++; continue; }
                    if (m == 0xD9) break;                     // EOI
                    int segLen = (d[p + 2] << 8) | d[p + 3];
                    int segEnd = p + 4;
                    // segDataEnd limits table parsing to the frame even when a segment length
                    // claims more bytes.
                    int segDataEnd = Math.Min(end, p + 2 + segLen);   // clamp corrupt lengths
                    if (m == 0xFE && segEnd + 12 <= end && d[segEnd] == 'M' && d[segEnd + 1] == 'X' && d[segEnd + 2] == 'M')
                    {
                        // The mask header stores page width and height little-endian. Mask bits
                        // follow 12 bytes into the comment, MSB-first, one bit per MCU in raster
                        // order.
                        int pw = d[segEnd + 4] | (d[segEnd + 5] << 8), ph = d[segEnd + 6] | (d[segEnd + 7] << 8);
                        int pn = pw * ph;
                        if (pn > 0 && segEnd + 12 + (pn + 7) / 8 <= end)
                        {
                            pageMask = new bool[pn];
                            for (int i = 0; i < pn; i++)
                                pageMask[i] = (d[segEnd + 12 + (i >> 3)] & (0x80 >> (i & 7))) != 0;
                        }
                    }
                    else if (m == 0xDB) Dqt(d, segEnd, segDataEnd);
                    else if (m == 0xC4) Dht(d, segEnd, segDataEnd);
                    else if (m == 0xC0 || m == 0xC1) Sof(d, segEnd);
                    else if (m == 0xDD) _restart = (d[segEnd] << 8) | d[segEnd + 1];
                    else if (m == 0xDA) { if (_comps == null) return false; if (pageMask != null && pageMask.Length != MbW * MbH) pageMask = null; Scan(d, segEnd, segDataEnd, end, pageMask); return true; }
                    // Segments are skipped by their declared length whether or not they were
                    // parsed.
                    p += 2 + segLen;
                }
            }
            catch (IndexOutOfRangeException) { return false; }
            return false;
        }

        void Dqt(byte[] d, int s, int e)
        {
            while (s < e)
            {
                // The table id is masked to 0..3, so out-of-range ids overwrite a valid slot
                // instead of indexing past the array. A nonzero Pq selects 16-bit entries.
                int pq = d[s] >> 4, tq = d[s] & 15; s++;
                var q = _q[tq & 3];
                for (int i = 0; i < 64; i++) { q[i] = pq != 0 ? (d[s] << 8) | d[s + 1] : d[s]; s += pq != 0 ? 2 : 1; }
            }
        }

        void Dht(byte[] d, int s, int e)
        {
            while (s + 17 <= e)
            {
                int tc = d[s] >> 4, th = d[s] & 3; s++;
                var counts = new int[16];
                int total = 0;
                for (int i = 0; i < 16; i++) { counts[i] = d[s + i]; total += counts[i]; }
                s += 16;
                var sym = new byte[total];
                // Symbols beyond the end of the buffer are left zero.
                Array.Copy(d, s, sym, 0, Math.Min(total, d.Length - s));
                s += total;
                var h = BuildHuff(counts, sym);
                if (tc != 0) _ac[th] = h; else _dc[th] = h;
            }
        }

        static Huff BuildHuff(int[] counts, byte[] symbols)
        {
            var h = new Huff { Symbols = symbols };
            for (int i = 0; i < h.Look.Length; i++) h.Look[i] = -1;
            for (int i = 0; i < h.MaxCode.Length; i++) h.MaxCode[i] = -1;
            int code = 0, k = 0;
            for (int l = 1; l <= 16; l++)
            {
                h.ValPtr[l] = k;
                h.MinCode[l] = code;
                for (int c = 0; c < counts[l - 1]; c++)
                {
                    if (l <= 9 && k < symbols.Length)
                    {
                        // A code of length l fills all 2^(9−l) table slots sharing its prefix. For
                        // example, a 3-bit code 101 fills 64 slots starting at 101000000.
                        int fill = 9 - l; int baseIdx = code << fill;
                        for (int j = 0; j < (1 << fill); j++) h.Look[baseIdx + j] = (l << 8) | symbols[k];
                    }
                    code++; k++;
                }
                h.MaxCode[l] = counts[l - 1] != 0 ? code - 1 : -1;
                // Canonical Huffman: the next length starts at the doubled next code.
                code <<= 1;
            }
            // A sentinel that ends the length search in DecodeHuff.
            h.MaxCode[17] = int.MaxValue;
            return h;
        }

        void Sof(byte[] d, int s)
        {
            int height = (d[s + 1] << 8) | d[s + 2], width = (d[s + 3] << 8) | d[s + 4];
            int n = d[s + 5];
            var comps = new Comp[n];
            int hm = 1, vm = 1;
            for (int i = 0; i < n; i++)
            {
                int p = s + 6 + i * 3;
                comps[i] = new Comp { Id = d[p], H = Math.Max(1, d[p + 1] >> 4), V = Math.Max(1, d[p + 1] & 15), Tq = d[p + 2] };
                hm = Math.Max(hm, comps[i].H); vm = Math.Max(vm, comps[i].V);
            }
            // The MCU grid rounds up. For example, width 641 with hmax=2 (16-pixel MCUs) gives 41
            // columns.
            int mbw = (width + 8 * hm - 1) / (8 * hm), mbh = (height + 8 * vm - 1) / (8 * vm);
            if (!ValidGeometry(width, height, comps, hm, vm, mbw, mbh)) { Reset(); return; }
            // Planes are reallocated only when the size, component count or sampling factors change.
            // Otherwise the previous image survives for partial frames.
            bool sameSampling = _comps != null && _comps.Length == n;
            for (int i = 0; sameSampling && i < n; i++) sameSampling = _comps[i].H == comps[i].H && _comps[i].V == comps[i].V;
            if (width != Width || height != Height || !sameSampling)
            {
                Width = width; Height = height; MbW = mbw; MbH = mbh; _hmax = hm; _vmax = vm;
                for (int i = 0; i < n; i++)
                {
                    var c = comps[i];
                    // The plane covers whole MCUs, so it can be wider than the image. For example,
                    // 41 MCUs × H=2 × Bs=4 gives stride 328 at scale 2.
                    c.Stride = mbw * c.H * Bs;           // blockSize×MCU (scaled blocks)
                    c.Rows = mbh * c.V * Bs;
                    c.Plane = new byte[c.Stride * c.Rows];
                    // Chroma starts at 128 so undecoded areas are gray, not green.
                    if (i > 0) for (int k = 0; k < c.Plane.Length; k++) c.Plane[k] = 128;  // neutral chroma
                }
                _comps = comps;
            }
            else
            {
                // Same geometry: keep each component's plane so a frame's MCUs only
                // overwrite their changed blocks.
                for (int i = 0; i < n; i++) { _comps[i].Id = comps[i].Id; _comps[i].Tq = comps[i].Tq; }
            }
        }

        // Geometry the planes and the color conversion can represent: a nonempty
        // image, sampling factors 1..4 with luma at the maximum and chroma dividing
        // it evenly (Cb and Cr alike), and buffer sizes within array limits.
        bool ValidGeometry(int width, int height, Comp[] comps, int hm, int vm, int mbw, int mbh)
        {
            if (width == 0 || height == 0 || comps.Length == 0) return false;
            // Recolor and ToBitmap assume component 0 is luma at the maximum sampling and that
            // chroma subsampling divides it evenly.
            if (comps[0].H != hm || comps[0].V != vm) return false;
            foreach (var c in comps)
                if (c.H > 4 || c.V > 4 || hm % c.H != 0 || vm % c.V != 0) return false;
            if (comps.Length >= 3 && (comps[2].H != comps[1].H || comps[2].V != comps[1].V)) return false;
            long outPx = (long)((width + _scale - 1) / _scale) * ((height + _scale - 1) / _scale);
            // The full-size RGB copy needs 3 bytes per output pixel in a single array.
            if (outPx * 3 > int.MaxValue) return false;
            foreach (var c in comps)
                if ((long)mbw * c.H * Bs * ((long)mbh * c.V * Bs) > int.MaxValue) return false;
            return true;
        }

        // ---- entropy decoder over the whole baseline scan ------------------
        // On reaching a marker, Fill stops advancing and pads with zeros.
        byte[] _d; int _pos, _end;
        uint _bits; int _nb;
        bool _marker;

        void Fill()
        {
            while (_nb <= 24)
            {
                uint b = 0;
                if (!_marker && _pos < _end)
                {
                    b = _d[_pos];
                    if (b == 0xFF)
                    {
                        // A trailing 0xFF with no following byte is treated as a marker, so
                        // decoding pads with zeros rather than reading past _end.
                        byte nxt = _pos + 1 < _end ? _d[_pos + 1] : (byte)0xD9;
                        // FF 00 is a stuffed 0xFF data byte. Any other byte after FF is a marker:
                        // the position stays on it, and from then on only zero bits are supplied.
                        if (nxt == 0x00) _pos += 2; else { _marker = true; b = 0; }
                    }
                    else _pos++;
                }
                // Bits are packed MSB-first into the 32-bit word. Stopping once _nb exceeds 24
                // leaves room for a full byte at shift 24−_nb.
                _bits |= b << (24 - _nb); _nb += 8;
            }
        }

        int GetBits(int k)
        {
            if (_nb < k) Fill();
            uint v = _bits >> (32 - k); _bits <<= k; _nb -= k; return (int)v;
        }

        int DecodeHuff(Huff t)
        {
            if (_nb < 16) Fill();
            // The top 9 bits of the buffer index Look directly; a hit holds the code length in
            // bits 8 and up and the symbol in the low byte, so one lookup both decodes and
            // consumes codes of 9 bits or fewer.
            int e = t.Look[(int)(_bits >> 23)];                       // 9-bit fast path
            if (e >= 0) { int len = e >> 8; _bits <<= len; _nb -= len; return e & 255; }
            int code = (int)(_bits >> 23); int l = 9;
            // Longer codes are matched canonically by growing the length until the code value is
            // no more than MaxCode for that length; lengths with no codes have MaxCode -1, so they
            // are always passed over.
            while (l < 16 && code > t.MaxCode[l]) { l++; code = (int)(_bits >> (32 - l)); }
            // No code of 16 bits or fewer matched: 16 bits are dropped and symbol 0 is returned,
            // so corrupt data keeps the scan moving instead of throwing.
            if (code > t.MaxCode[l]) { _bits <<= 16; _nb -= 16; return 0; }
            _bits <<= l; _nb -= l;
            int idx = t.ValPtr[l] + code - t.MinCode[l];
            // Bounds check on Symbols, because Dht may have copied fewer symbols than the counts
            // declare when the data was cut short.
            return idx >= 0 && idx < t.Symbols.Length ? t.Symbols[idx] : 0;
        }

        static int Extend(int v, int k)
        {
            // A k-bit magnitude whose top bit is clear is negative. For example, k=3 and v=2 gives
            // 2 − 8 + 1 = −5, while v=6 stays 6.
            return v < (1 << (k - 1)) ? v - (1 << k) + 1 : v;
        }

        class ScanComp { public Comp C; public Huff Dc, Ac; public int[] Q; public int Pred; }

        void Scan(byte[] d, int s, int e, int end, bool[] mask)
        {
            int ns = d[s];
            var scomps = new ScanComp[ns];
            for (int i = 0; i < ns; i++)
            {
                int cid = d[s + 1 + i * 2]; int tsel = d[s + 2 + i * 2];
                Comp c = null; foreach (var cm in _comps) if (cm.Id == cid) { c = cm; break; }
                if (c == null) return;
                scomps[i] = new ScanComp { C = c, Dc = _dc[(tsel >> 4) & 3], Ac = _ac[tsel & 3], Q = _q[c.Tq & 3] };
                if (scomps[i].Dc == null || scomps[i].Ac == null) return;
            }
            _d = d; _pos = e; _end = end; _bits = 0; _nb = 0; _marker = false;
            int total = MbW * MbH, rstCount = 0, bs = Bs;
            // A frame without a mask, or a new MCU count, means any block may have changed. The
            // dirty map is (re)sized so later masked frames can record into it.
            if (mask == null || _dirty == null || _dirty.Length != total)
            {
                _dirtyAll = true; // size/structure change ⇒ nothing known unchanged
                if (_dirty == null || _dirty.Length != total) _dirty = new bool[total];
            }
            for (int mcu = 0; mcu < total; mcu++)
            {
                // Skipped MCUs read no bits. The page mask must therefore list exactly the MCUs
                // whose data is present in the scan.
                if (mask != null && !mask[mcu]) continue;  // page-mask skip
                // Only MCUs named in the page mask are marked dirty. Without a mask, _dirtyAll
                // already forces a full recolor.
                if (mask != null && _dirty != null && _dirty.Length == total) _dirty[mcu] = true;
                if (_restart != 0 && rstCount == _restart)
                {
                    _nb = 0; _bits = 0;                      // byte-align; Fill zero-pads if we ran past
                    // At a restart interval, the bit buffer is discarded to realign on a byte
                    // boundary. The RSTn marker, where Fill stopped or where the interval's last
                    // bytes ended before Fill reached it, is skipped and the DC predictors are
                    // zeroed, as restart markers require.
                    if (_pos + 1 < _end && _d[_pos] == 0xFF && (_d[_pos + 1] & 0xF8) == 0xD0) { _pos += 2; _marker = false; }
                    foreach (var sc in scomps) sc.Pred = 0;
                    rstCount = 0;
                }
                int mx = mcu % MbW, my = mcu / MbW;
                foreach (var sc in scomps)
                {
                    var c = sc.C;
                    for (int by = 0; by < c.V; by++)
                        for (int bx = 0; bx < c.H; bx++)
                            DecodeBlock(sc, c.Plane, c.Stride, (mx * c.H + bx) * bs, (my * c.V + by) * bs);
                }
                rstCount++;
            }
        }

        void DecodeBlock(ScanComp sc, byte[] plane, int stride, int ox, int oy)
        {
            var coef = _coef;
            Array.Clear(coef, 0, 64);
            int t = DecodeHuff(sc.Dc);
            int diff = t != 0 ? Extend(GetBits(t), t) : 0;
            sc.Pred += diff;
            var q = sc.Q;
            coef[0] = sc.Pred * q[0];
            bool ac = false;
            for (int k = 1; k < 64; k++)
            {
                int rs = DecodeHuff(sc.Ac);
                int r = rs >> 4, sz = rs & 15;
                // ZRL adds 15 here and the loop's k++ adds one more, skipping 16 zero
                // coefficients. Any other size-0 symbol ends the block.
                if (sz == 0) { if (r != 15) break; k += 15; continue; }   // EOB / ZRL
                k += r;
                if (k > 63) break;
                // k is the zigzag position. The quant table is indexed by k because DQT stores it
                // in zigzag order, while ZZ places the coefficient at its natural row-major index.
                coef[ZZ[k]] = Extend(GetBits(sz), sz) * q[k];
                ac = true;
            }

            int bsz = Bs;
            // DC-only block (or 1×1 output): every sample is DC/8 + 128.
            if (!ac || bsz == 1)
            {
                // An all-DC block is flat with value DC/8 + 128. For example, DC=−80 gives 118. At
                // scale 8 the block shrinks to this single sample.
                int px = (int)Math.Round(coef[0] / 8.0 + 128);
                byte pix = (byte)(px < 0 ? 0 : px > 255 ? 255 : px);
                for (int y = 0; y < bsz; y++)
                {
                    int row = (oy + y) * stride + ox;
                    for (int x = 0; x < bsz; x++) plane[row + x] = pix;
                }
                return;
            }
            // Reduced IDCT for scaled output, AAN IDCT at full size.
            if (bsz < 8) ReducedIdct(coef, plane, stride, ox, oy, bsz);
            else FastIdct(coef, plane, stride, ox, oy);
        }

        // AAN float IDCT (libjpeg jidctflt scheme): the column pass applies
        // AAN2 to the dequantized coefficients and runs the 8-point butterfly
        // per column into scratch (columns with no AC terms are filled with
        // their DC); the row pass runs the same butterfly per row and Px
        // applies the 1/8, +128 and clamp.
        void FastIdct(int[] coef, byte[] plane, int stride, int ox, int oy)
        {
            var ws = _ws; var a2 = AAN2;
            for (int v = 0; v < 8; v++)
            {
                // A column with only a DC term has a constant IDCT output. It is filled with the
                // scaled DC, and the butterfly is skipped.
                if ((coef[8 + v] | coef[16 + v] | coef[24 + v] | coef[32 + v] | coef[40 + v] | coef[48 + v] | coef[56 + v]) == 0)
                {
                    float only = coef[v] * a2[v];
                    for (int k = 0; k < 8; k++) ws[k * 8 + v] = only;
                    continue;
                }
                float x0 = coef[v] * a2[v], x1 = coef[16 + v] * a2[16 + v];
                float x2 = coef[32 + v] * a2[32 + v], x3 = coef[48 + v] * a2[48 + v];
                float t0 = x0 + x2, t1 = x0 - x2;
                float t23 = x1 + x3, r1 = (x1 - x3) * 1.4142135f - t23;
                float d0 = t0 + t23, d3 = t0 - t23;
                float d1 = t1 + r1, d2 = t1 - r1;
                float y0 = coef[8 + v] * a2[8 + v], y1 = coef[24 + v] * a2[24 + v];
                float y2 = coef[40 + v] * a2[40 + v], y3 = coef[56 + v] * a2[56 + v];
                float u1 = y2 + y1, u0 = y2 - y1;
                float z0 = y0 + y3, z3 = y0 - y3;
                float k1 = z0 + u1, k2 = (z0 - u1) * 1.4142135f;
                float m = (u0 + z3) * 1.847759f;
                float p3 = 1.0823922f * z3 - m;
                float q0 = -2.613126f * u0 + m;
                float p2 = q0 - k1;
                float p1 = k2 - p2;
                float p0 = p3 + p1;
                ws[v] = d0 + k1; ws[56 + v] = d0 - k1;
                ws[8 + v] = d1 + p2; ws[48 + v] = d1 - p2;
                ws[16 + v] = d2 + p1; ws[40 + v] = d2 - p1;
                ws[32 + v] = d3 + p0; ws[24 + v] = d3 - p0;
            }
            for (int vi = 0; vi < 8; vi++)
            {
                int w = vi * 8;
                float x0 = ws[w], x1 = ws[w + 2], x2 = ws[w + 4], x3 = ws[w + 6];
                float t0 = x0 + x2, t1 = x0 - x2;
                float t23 = x1 + x3, r1 = (x1 - x3) * 1.4142135f - t23;
                float d0 = t0 + t23, d3 = t0 - t23;
                float d1 = t1 + r1, d2 = t1 - r1;
                float y0 = ws[w + 1], y1 = ws[w + 3], y2 = ws[w + 5], y3 = ws[w + 7];
                float u1 = y2 + y1, u0 = y2 - y1;
                float z0 = y0 + y3, z3 = y0 - y3;
                float k1 = z0 + u1, k2 = (z0 - u1) * 1.4142135f;
                float m = (u0 + z3) * 1.847759f;
                float p3 = 1.0823922f * z3 - m;
                float q0 = -2.613126f * u0 + m;
                float p2 = q0 - k1;
                float p1 = k2 - p2;
                float p0 = p3 + p1;
                int dst = (oy + vi) * stride + ox;
                plane[dst] = Px(d0 + k1);
                plane[dst + 7] = Px(d0 - k1);
                plane[dst + 1] = Px(d1 + p2);
                plane[dst + 6] = Px(d1 - p2);
                plane[dst + 2] = Px(d2 + p1);
                plane[dst + 5] = Px(d2 - p1);
                plane[dst + 4] = Px(d3 + p0);
                plane[dst + 3] = Px(d3 - p0);
            }
        }

        // v/8 + 128, rounded and clamped.
        static byte Px(float v) { int p = (int)(v * 0.125f + 128.5f); return (byte)(p < 0 ? 0 : p > 255 ? 255 : p); }

        // Reduced n×n IDCT: each output sample is a weighted sum of the low
        // n×n coefficients; zero coefficients are skipped.
        void ReducedIdct(int[] coef, byte[] plane, int stride, int ox, int oy, int n)
        {
            var red = RED[n];
            var tmp = _tmp;
            for (int v = 0; v < n; v++)
                for (int x = 0; x < n; x++)
                {
                    float s = 0;
                    for (int u = 0; u < n; u++)
                    {
                        int cfr = coef[v * 8 + u]; if (cfr == 0) continue;
                        s += cfr * red[u * n + x];
                    }
                    tmp[v * n + x] = s;
                }
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float s = 0;
                    for (int v = 0; v < n; v++) s += tmp[v * n + x] * red[v * n + y];
                    int px = (int)Math.Round(s + 128f);
                    plane[(oy + y) * stride + ox + x] = (byte)(px < 0 ? 0 : px > 255 ? 255 : px);
                }
        }

        // Direct separable 8×8 IDCT on dequantized coefficients (+128, clamp).
        public static void ReferenceIdct(int[] coef, byte[] outBlock)
        {
            var f = new float[64];
            for (int v = 0; v < 8; v++)
                for (int x = 0; x < 8; x++)
                {
                    float s = 0;
                    for (int u = 0; u < 8; u++) s += coef[v * 8 + u] * IDCT_C[u * 8 + x];
                    f[v * 8 + x] = s;
                }
            for (int x = 0; x < 8; x++)
                for (int y = 0; y < 8; y++)
                {
                    float s = 0;
                    for (int v = 0; v < 8; v++) s += f[v * 8 + x] * IDCT_C[v * 8 + y];
                    int px = (int)Math.Round(s + 128f);
                    outBlock[y * 8 + x] = (byte)(px < 0 ? 0 : px > 255 ? 255 : px);
                }
        }

        public void TestIdct(int[] coef, byte[] outBlock) => FastIdct(coef, outBlock, 8, 0, 0);

        // ---- output -------------------------------------------------------
        /// <summary>Builds a new Bitmap of the current image. With maxWidth &gt; 0
        /// the output is shrunk by a power of two (up to 8) by sampling every
        /// n-th pixel, as long as it stays at least maxWidth wide; at full size
        /// the persistent RGB copy is updated incrementally.</summary>
        public Bitmap ToBitmap(int maxWidth = 0)
        {
            if (_comps == null || Width == 0) return null;
            int shift = 1;
            int W = OutWidth, H = OutHeight;
            if (maxWidth > 0)
                for (; W / (shift * 2) >= maxWidth && shift < 8; shift *= 2) { }
            if (shift == 1) return ToBitmapIncremental();
            int step = shift;
            int outW = Math.Max(1, W / shift), outH = Math.Max(1, H / shift);
            var bmp = new Bitmap(outW, outH, PixelFormat.Format24bppRgb);
            var bd = bmp.LockBits(new Rectangle(0, 0, outW, outH), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                var row = new byte[bd.Stride];
                var yc = _comps[0];
                var cb = _comps.Length >= 3 ? _comps[1] : null; var cr = _comps.Length >= 3 ? _comps[2] : null;
                // ch and cv are the luma pixels per chroma sample. For 4:2:0, both are 2.
                int ch = cb != null ? _hmax / cb.H : 1, cv = cb != null ? _vmax / cb.V : 1;
                for (int o = 0; o < outH; o++)
                {
                    int yb = o * step; int yRow = yb * yc.Stride;
                    int cbase = cb != null ? yb / cv * cb.Stride : 0;
                    int j = 0; int o3 = 0;
                    for (; j < outW; j++, o3 += 3)
                    {
                        // Nearest sampling: every step-th luma pixel, and the chroma pixel
                        // covering it.
                        int sx = j * step; int inrow = yRow + sx;
                        int yy = yc.Plane[inrow];
                        if (cb != null)
                        {
                            int ci = cbase + sx / ch; int cbv = cb.Plane[ci] - 128, crv = cr.Plane[ci] - 128;
                            // Byte 0 takes the Cb term (1.772 × 65536 = 116130) and byte 2 the Cr
                            // term (1.402 × 65536 = 91881). Format24bppRgb keeps pixels in memory
                            // as B, G, R, so the bytes here are blue, green, red.
                            row[o3] = Clamp(yy + (116130 * cbv >> 16)); row[o3 + 1] = Clamp(yy - ((22554 * cbv + 46802 * crv) >> 16)); row[o3 + 2] = Clamp(yy + (91881 * crv >> 16));
                        }
                        else row[o3] = row[o3 + 1] = row[o3 + 2] = (byte)yy;
                    }
                    Marshal.Copy(row, 0, bd.Scan0 + o * bd.Stride, outW * 3);
                }
            }
            finally { bmp.UnlockBits(bd); }
            return bmp;
        }

        // BT.601 YCbCr→RGB in 16.16 fixed point: 1.402, 0.344/0.714, 1.772.
        static byte Clamp(int v) { return (byte)(v < 0 ? 0 : v > 255 ? 255 : v); }

        // ---- incremental output --------------------------------------------
        // Persistent full-size 24bpp RGB copy of the last image and a per-MCU
        // dirty map set in Scan; only dirty MCUs are recolored.
        byte[] _rgb; int _rgbW, _rgbH;
        bool[] _dirty; bool _dirtyAll = true;   // true → recolor everything

        Bitmap ToBitmapIncremental()
        {
            int W = OutWidth, H = OutHeight;
            // A new output size drops the cached RGB and forces a full recolor.
            if (_rgb == null || _rgbW != W || _rgbH != H) { _rgb = new byte[W * H * 3]; _rgbW = W; _rgbH = H; _dirtyAll = true; }
            // MCU → output pixel span: 8*hmax/scale source px per MCU
            int mw = 8 * _hmax / _scale, mh = 8 * _vmax / _scale;
            if (_dirtyAll || _dirty == null)
            {
                // A full recolor is split into horizontal bands of rows. The bands never overlap,
                // so they can be written in parallel.
                int bands = Math.Max(1, Math.Min(Environment.ProcessorCount, 8));
                Parallel.For(0, bands, b => Recolor(0, H * b / bands, W, H * (b + 1) / bands));
            } else {
                for (int mcu = 0; mcu < _dirty.Length; mcu++) if (_dirty[mcu])
                {
                    int x0 = (mcu % MbW) * mw, y0 = (mcu / MbW) * mh;
                    Recolor(x0, y0, Math.Min(W, x0 + mw), Math.Min(H, y0 + mh));
                }
            }
            // The dirty marks are consumed here, so the next call recolors only blocks decoded
            // after this one.
            if (_dirty != null) Array.Clear(_dirty, 0, _dirty.Length);
            _dirtyAll = false;
            var bmp = new Bitmap(W, H, PixelFormat.Format24bppRgb);
            var bd = bmp.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            try
            {
                // When the bitmap stride has no padding, one copy suffices. Otherwise rows are
                // copied one at a time.
                if (bd.Stride == W * 3) Marshal.Copy(_rgb, 0, bd.Scan0, W * H * 3);
                else for (int y = 0; y < H; y++) Marshal.Copy(_rgb, y * W * 3, bd.Scan0 + y * bd.Stride, W * 3);
            }
            finally { bmp.UnlockBits(bd); }
            return bmp;
        }

        // YCbCr→BGR over a rectangle of the RGB copy (chroma nearest-replicated).
        void Recolor(int x0, int y0, int x1, int y1)
        {
            var yc = _comps[0];
            var cb = _comps.Length >= 3 ? _comps[1] : null; var cr = _comps.Length >= 3 ? _comps[2] : null;
            int ch = cb != null ? _hmax / cb.H : 1, cv = cb != null ? _vmax / cb.V : 1;
            var rgbBuf = _rgb; int rw = _rgbW;
            var yp = yc.Plane; var cbp = cb != null ? cb.Plane : null; var crp = cr != null ? cr.Plane : null;
            for (int row = y0; row < y1; row++)
            {
                int roff = row * yc.Stride;
                int cbase = cb != null ? row / cv * cb.Stride : 0;
                int oidx = (row * rw + x0) * 3;
                for (int j = x0; j < x1; j++, oidx += 3)
                {
                    int yv = yp[roff + j];
                    if (cbp != null)
                    {
                        int ci = cbase + j / ch, cbv = cbp[ci] - 128, crv = crp[ci] - 128;
                        // Same BGR byte order and 16.16 constants as ToBitmap. For example, Y=100,
                        // Cb−128=10 and Cr−128=0 gives B = 100 + (1161300 >> 16) = 117.
                        rgbBuf[oidx] = Clamp(yv + (116130 * cbv >> 16));
                        rgbBuf[oidx + 1] = Clamp(yv - ((22554 * cbv + 46802 * crv) >> 16));
                        rgbBuf[oidx + 2] = Clamp(yv + (91881 * crv >> 16));
                    }
                    else rgbBuf[oidx] = rgbBuf[oidx + 1] = rgbBuf[oidx + 2] = (byte)yv;
                }
            }
        }
    }
}
