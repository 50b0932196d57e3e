using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using MxScout.Core;
using Xunit;

namespace MxScout.Tests
{
    /// <summary>A tile's live picture (J14) and live sound (J17) from the stand-in camera.</summary>
    public class LiveViewTests
    {
        public LiveViewTests()
        {
            // the password store (Secrets) lives under a temporary HOME
            TempHome.Fresh("live");
        }

        /// <summary>Runs a LiveStream for a few seconds: its status, the last frame's size and the measured rate.</summary>
        static (string Status, Size Size, double Fps) Watch(StandIn s, string pw, StreamProfile profile, int ms)
        {
            var size = Size.Empty;
            using (var ls = new LiveStream(s.Ip, s.Port, "admin", pw, profile))
            {
                ls.FrameReady += b => { size = b.Size; b.Dispose(); };
                ls.Start();
                Thread.Sleep(ms);
                // a slow machine may need longer for the first 2 s of stream that the rate is measured over
                for (int i = 0; i < 100 && !ls.Status.StartsWith("Wrong password") && ls.MeasuredFps == 0; i++) Thread.Sleep(100);
                return (ls.Status, size, ls.MeasuredFps);
            }
        }

        [Fact]  // J14: the asked rate and size, with Basic and with a Digest-only camera; a wrong password says so
        public void LiveStream_AskedFpsAndSize_BasicAndDigest_WrongPassword()
        {
            var profile = new StreamProfile { Fps = 5, PreviewWidth = 320, PreviewHeight = 240, Quality = 50 };
            using (var basic = StandIn.Start("198.18.0.15"))
            using (var digest = StandIn.Start("198.18.0.16", digest: true))
                foreach (var s in new[] { basic, digest })
                {
                    var live = Watch(s, "meinsm", profile, 4500);
                    Assert.Equal(("Live", new Size(320, 240)), (live.Status, live.Size));
                    Assert.InRange(live.Fps, 4.0, 6.0);
                    Assert.Equal("Wrong password - right-click > Camera Properties", Watch(s, "wrong", profile, 2500).Status);
                }
        }

        [Fact]  // J14/J15: a click or wheel turn on a live tile asks where on the picture it was while new frames replace it
        public void LiveTile_PicturePointWhileFramesArrive()
        {
            using (var s = StandIn.Start("198.18.0.15"))
            using (var tile = new MxScout.UI.CameraTile())
            {
                tile.UpdateProfile(1);
                tile.SetCamera(new Camera { Host = s.Ip, Port = s.Port, User = "admin", PasswordProtected = Secrets.Protect("meinsm") }, ViewMode.Live);
                var sw = Stopwatch.StartNew();
                // each frame disposes the one before it; the mouse handlers ask all the while
                while (sw.ElapsedMilliseconds < 5000) tile.PicturePoint(new Point(2, 2));
                Assert.NotEqual(DateTime.MinValue, tile.PictureTime);
            }
        }

        /// <summary>Keeps everything LiveAudio plays.</summary>
        class Capture : IAudioSink
        {
            public readonly List<short> Samples = new List<short>();
            public void Write(short[] samples, int count) { for (int i = 0; i < count; i++) Samples.Add(samples[i]); }
            public int QueuedMs => 0;
            public void Flush() { }
            public void Dispose() { }
        }

        [Fact]  // J17: the sound in the camera's MxPEG stream plays as the 1000 Hz tone the camera sends (Digest after the first 401 too)
        public void LiveAudio_PlaysTheCameraTone_BasicAndDigest()
        {
            using (var basic = StandIn.Start("198.18.0.15"))
            using (var digest = StandIn.Start("198.18.0.16", digest: true))
                foreach (var s in new[] { basic, digest })
                {
                    var cam = new Camera { Host = s.Ip, Port = s.Port, User = "admin", PasswordProtected = Secrets.Protect("meinsm") };
                    var audio = new LiveAudio(cam);
                    var sink = new Capture();
                    var sw = Stopwatch.StartNew();
                    // as Sound's loop does: pump every 40 ms
                    while (sink.Samples.Count < 3 * Sound.Rate && sw.ElapsedMilliseconds < 20000) { audio.Pump(sink, 1f); Thread.Sleep(40); }
                    audio.Detach();
                    Assert.True(sink.Samples.Count >= 3 * Sound.Rate, "sound received: " + sink.Samples.Count + " samples; " + audio.Status);

                    var x = sink.Samples.Skip(Sound.Rate / 2).Take(2 * Sound.Rate).ToArray();     // 2 s from the middle
                    int crossings = 0;
                    for (int i = 1; i < x.Length; i++) if ((x[i - 1] < 0) != (x[i] < 0)) crossings++;
                    Assert.InRange(crossings / 2.0 / 2.0, 950, 1050);
                }
        }
    }
}
