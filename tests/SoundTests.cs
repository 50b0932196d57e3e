using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using MxScout.Core;
using Xunit;

namespace MxScout.Tests
{
    /// <summary>J17 through the sound card: the winmm stand-in writes what plays to the WAV file named by
    /// MXSCOUT_WAVE_OUT (stubs/test.sh sets it).</summary>
    public class SoundTests
    {
        readonly string _wav;

        public SoundTests()
        {
            // the password store (Secrets) lives under a temporary HOME
            var home = TempHome.Fresh("sound");
            // Run on its own (without stubs/test.sh) the file is named here: Mono's setenv reaches the
            // stand-in's getenv, which reads it when a device opens.
            _wav = Environment.GetEnvironmentVariable("MXSCOUT_WAVE_OUT");
            if (string.IsNullOrEmpty(_wav))
                Environment.SetEnvironmentVariable("MXSCOUT_WAVE_OUT", _wav = Path.Combine(home, "sound.wav"));
        }

        /// <summary>The file's sound (the stand-in keeps the header's data size up to date, so it is valid at any moment).</summary>
        byte[] Wav()
        {
            using (var f = new FileStream(_wav, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var m = new MemoryStream()) { f.CopyTo(m); return m.ToArray(); }
        }

        long Played() => BitConverter.ToUInt32(Wav(), 40);

        /// <summary>The samples played after the first from bytes of sound.</summary>
        short[] Since(long from)
        {
            var b = Wav();
            var s = new short[(BitConverter.ToUInt32(b, 40) - from) / 2];
            Buffer.BlockCopy(b, 44 + (int)from, s, 0, s.Length * 2);
            return s;
        }

        static double Hz(short[] x, int from, int count)
        {
            int crossings = 0;
            for (int i = from + 1; i < from + count; i++) if ((x[i - 1] < 0) != (x[i] < 0)) crossings++;
            return crossings / 2.0 / ((double)count / Sound.Rate);
        }

        [Fact]  // J17: Sound Check's reconnect and test beep (660 Hz, one second), then a camera's live sound as the target
        public void TestToneAndLiveSound_ReachTheSoundCard()
        {
            var set = ConfigStore.Config.Settings;
            set.SoundMuted = false; set.SoundVolume = 80;
            Sound.Target = null;
            Sound.Start();
            Assert.Equal("", Sound.Reopen());   // the reconnect opens the device afresh, so the file is being written
            Assert.True(Sound.Available);

            long at = Played();
            Assert.Equal("", Sound.PlayTestTone());
            Thread.Sleep(1700);   // it plays in real time; nothing else plays after it
            var tone = Since(at);
            Assert.InRange(tone.Length / (double)Sound.Rate, 0.95, 1.05);
            Assert.InRange(Hz(tone, 1000, 6000), 640, 680);

            using (var s = StandIn.Start("198.18.0.17"))
            {
                at = Played();
                Sound.Target = new LiveAudio(new Camera { Host = s.Ip, Port = s.Port, User = "admin", PasswordProtected = Secrets.Protect("meinsm") });
                var sw = Stopwatch.StartNew();
                while (Played() - at < 3 * 2 * Sound.Rate && sw.ElapsedMilliseconds < 15000) Thread.Sleep(100);
                Sound.Target = null;
                var live = Since(at);
                Assert.True(live.Length >= 3 * Sound.Rate, "played " + live.Length + " samples");
                Assert.InRange(Hz(live, Sound.Rate / 2, 2 * Sound.Rate), 950, 1050);
            }
        }
    }
}
