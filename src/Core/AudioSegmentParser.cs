using System;
using System.Collections.Generic;

namespace MxScout.Core
{
    // Turns the camera's HTTP audio stream into PCM audio.
    // The camera sends an endless series of frames marked ff ed; each holds a
    // few hundredths of a second of audio coded in A-law.
    public class AudioSegmentParser
    {
        byte[] _buf = new byte[0];

        // Feed new bytes from the camera; returns any audio frames now complete.
        public List<short[]> Feed(byte[] data, int count)
        {
            // Bytes left over from the last call come first, so a frame split across two reads is
            // parsed whole.
            byte[] all = new byte[_buf.Length + count];
            Buffer.BlockCopy(_buf, 0, all, 0, _buf.Length);
            Buffer.BlockCopy(data, 0, all, _buf.Length, count);

            var segs = new List<short[]>();
            int i = 0;
            while (true)
            {
                int start = Array.IndexOf(all, (byte)0xFF, i);
                if (start < 0) { i = all.Length; break; }
                // A lone 0xFF at the very end might start a marker; keep it for the next call.
                if (start + 1 >= all.Length) { i = start; break; }
                if (all[start + 1] != 0xED) { i = start + 1; continue; }
                if (start + 3 >= all.Length) { i = start; break; }
                // Big-endian length counted from the length field on; e.g. bytes 00 40 give 64, so
                // the frame spans 66 bytes.
                int seglen = (all[start + 2] << 8) | all[start + 3];
                // Incomplete frame: keep it from its marker and wait for more data.
                if (start + 2 + seglen > all.Length) { i = start; break; }
                int n = seglen - 14; // audio bytes at offset 16 of the frame
                if (n > 0)
                {
                    var s = new short[n];
                    for (int k = 0; k < n; k++) s[k] = ALaw.Table[all[start + 16 + k]];
                    segs.Add(s);
                }
                // Skip past the whole frame, including any bytes not decoded as audio.
                i = start + 2 + seglen;
            }
            // Whatever follows the last complete frame is carried into the next call.
            int keep = all.Length - i;
            _buf = new byte[keep];
            if (keep > 0) Buffer.BlockCopy(all, i, _buf, 0, keep);
            return segs;
        }
    }
}
