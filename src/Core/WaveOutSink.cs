/*
 * Plays 16-bit mono 8 kHz PCM through the winmm wave-out API using a fixed pool of unmanaged
 * buffers. Write copies samples into free buffers of up to 640 samples each, prepares them and
 * queues them on the device; a buffer is reclaimed only when a later Write, Flush or Dispose finds
 * it again. There is no completion callback, so finished buffers are found by polling the done
 * flag the driver sets in each header. One lock serialises every method, and Write and Flush
 * return at once after Dispose.
 */
using System;
using System.Runtime.InteropServices;

namespace MxScout.Core
{
    // Plays PCM audio through Windows' wave-out API.
    public sealed class WaveOutSink : IAudioSink, IDisposable
    {
        const uint WAVE_MAPPER = 0xFFFFFFFF;
        const uint WHDR_DONE = 1;
        /// <summary>
        /// 640 samples at 8000 per second is 80 ms, so 40 buffers can hold at most 3.2 seconds of
        /// queued audio.
        /// </summary>
        const int NBuf = 40, BufSamples = 640; // 640 = 80 ms per buffer

        [StructLayout(LayoutKind.Sequential)]
        struct WAVEFORMATEX
        {
            public ushort wFormatTag, nChannels;
            public uint nSamplesPerSec, nAvgBytesPerSec;
            public ushort nBlockAlign, wBitsPerSample, cbSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WAVEHDR
        {
            public IntPtr lpData;
            public uint dwBufferLength, dwBytesRecorded;
            public IntPtr dwUser;
            public uint dwFlags, dwLoops;
            public IntPtr lpNext, reserved;
        }

        [DllImport("winmm.dll")]
        static extern int waveOutOpen(out IntPtr h, uint dev, ref WAVEFORMATEX fmt,
            IntPtr cb, IntPtr inst, uint flags);
        [DllImport("winmm.dll")]
        static extern int waveOutPrepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")]
        static extern int waveOutUnprepareHeader(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")]
        static extern int waveOutWrite(IntPtr h, IntPtr hdr, int size);
        [DllImport("winmm.dll")]
        static extern int waveOutReset(IntPtr h);
        [DllImport("winmm.dll")]
        static extern int waveOutClose(IntPtr h);

        static readonly int HdrSize = Marshal.SizeOf(typeof(WAVEHDR));
        /// <summary>
        /// The header size and the dwFlags offset are computed once, so Done can read the flag
        /// straight from header memory that the driver updates, without marshalling the whole
        /// struct.
        /// </summary>
        static readonly int FlagsAt = (int)Marshal.OffsetOf(typeof(WAVEHDR), "dwFlags");

        IntPtr _h;
        /// <summary>
        /// These parallel arrays are indexed by buffer slot; a slot is in use from a successful
        /// prepare until Release unprepares it, and _len holds the number of samples queued in it.
        /// </summary>
        readonly IntPtr[] _hdr = new IntPtr[NBuf];
        readonly IntPtr[] _data = new IntPtr[NBuf];
        readonly bool[] _inUse = new bool[NBuf];
        readonly int[] _len = new int[NBuf];
        readonly object _lock = new object();

        public WaveOutSink()
        {
            // Format tag 1 is plain PCM; block align is 1 channel times 2 bytes, and the average
            // rate is 8000 times 2, which gives 16000 bytes per second.
            var fmt = new WAVEFORMATEX { wFormatTag = 1, nChannels = 1,
                nSamplesPerSec = 8000, wBitsPerSample = 16,
                nBlockAlign = 2, nAvgBytesPerSec = 16000 };
            // No callback and flags of 0 mean completion can only be detected by polling
            // WHDR_DONE.
            int r = waveOutOpen(out _h, WAVE_MAPPER, ref fmt, IntPtr.Zero, IntPtr.Zero, 0);
            if (r != 0) throw new InvalidOperationException("No sound device (waveOutOpen error " + r + ").");
            for (int i = 0; i < NBuf; i++)
            {
                _data[i] = Marshal.AllocHGlobal(BufSamples * 2);
                _hdr[i] = Marshal.AllocHGlobal(HdrSize);
                // Headers start zeroed so no stale done flag is set before first use.
                for (int b = 0; b < HdrSize; b++) Marshal.WriteByte(_hdr[i], b, 0);
            }
        }

        bool Done(int i) => (Marshal.ReadInt32(_hdr[i], FlagsAt) & WHDR_DONE) != 0;

        void Release(int i)
        {
            // Does nothing for idle slots, which lets Flush and Dispose call it on every slot.
            if (!_inUse[i]) return;
            waveOutUnprepareHeader(_h, _hdr[i], HdrSize);
            _inUse[i] = false;
        }

        public void Write(short[] samples, int count)
        {
            lock (_lock)
            {
                if (_h == IntPtr.Zero) return;
                int pos = 0;
                while (pos < count)
                {
                    // a free buffer, reusing ones the device has finished with
                    int idx = -1;
                    for (int i = 0; i < NBuf; i++)
                    {
                        if (_inUse[i] && Done(i)) Release(i);
                        if (!_inUse[i]) { idx = i; break; }
                    }
                    // When all 40 slots are still playing, the rest of this call's samples are
                    // discarded.
                    if (idx < 0) break; // all busy: drop the rest rather than lag behind
                    int n = Math.Min(BufSamples, count - pos);
                    Marshal.Copy(samples, pos, _data[idx], n);
                    // A freshly built header has zero flags, which clears the previous done bit
                    // before the header is prepared again.
                    var wh = new WAVEHDR { lpData = _data[idx], dwBufferLength = (uint)(n * 2) };
                    Marshal.StructureToPtr(wh, _hdr[idx], false);
                    // If prepare fails, the slot stays free and the remaining samples are dropped.
                    if (waveOutPrepareHeader(_h, _hdr[idx], HdrSize) != 0) break;
                    _inUse[idx] = true;
                    _len[idx] = n;
                    if (waveOutWrite(_h, _hdr[idx], HdrSize) != 0) { Release(idx); break; }
                    pos += n;
                }
            }
        }

        // milliseconds of audio still waiting to be played
        public int QueuedMs
        {
            get
            {
                lock (_lock)
                {
                    int samples = 0;
                    for (int i = 0; i < NBuf; i++)
                        if (_inUse[i] && !Done(i)) samples += _len[i];
                    // Only buffers the device has not finished are counted; 1920 pending samples
                    // at a rate of 8000 would give 240 ms.
                    return samples * 1000 / Sound.Rate;
                }
            }
        }

        public void Flush()
        {
            lock (_lock)
            {
                if (_h == IntPtr.Zero) return;
                // Reset stops playback and hands back every queued buffer marked done, so each one
                // can be unprepared straight away.
                waveOutReset(_h);
                for (int i = 0; i < NBuf; i++) Release(i);
            }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_h == IntPtr.Zero) return;
                waveOutReset(_h);
                for (int i = 0; i < NBuf; i++) Release(i);
                waveOutClose(_h);
                // The zeroed handle makes a second Dispose, and any later Write or Flush, return
                // early; the memory is freed only after the device is closed and no longer uses
                // it.
                _h = IntPtr.Zero;
                for (int i = 0; i < NBuf; i++)
                {
                    Marshal.FreeHGlobal(_data[i]);
                    Marshal.FreeHGlobal(_hdr[i]);
                }
            }
        }
    }
}
