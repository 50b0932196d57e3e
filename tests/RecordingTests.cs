using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;
using MxScout.UI;
using Xunit;

namespace MxScout.Tests
{
    /// <summary>One stand-in camera that records a few seconds to a folder and stores one event ("UC")
    /// in between; then recording and the event timer are switched off, so the folder stays as it is
    /// and the event store changes only when a test stores an event. Shared by RecordingTests.</summary>
    public sealed class RecordedCamera : IDisposable
    {
        public readonly string Home, Dir, CamDir;
        public readonly StandIn Cam;

        public RecordedCamera()
        {
            // the password store (Secrets) and the settings live under a temporary HOME
            Home = TempHome.Fresh("rec");
            Dir = Path.Combine(Home, "recordings");
            Cam = StandIn.Start("198.18.0.17", name: "Yard", record: Dir);
            Ask("/control/control?set&section=eventcontrol&event_timer=0");
            Thread.Sleep(1500);
            Ask("/control/rcontrol?action=trigger&event=UC");
            Thread.Sleep(5500);                 // the event's pictures after the alarm come 3 s later
            Ask("/control/control?set&section=eventcontrol&recording_activ=disable");
            Thread.Sleep(800);                  // the recorder writes its open piece at the next picture
            CamDir = Directory.GetDirectories(Dir).Single();
        }

        public HttpResult Ask(string path) => CameraApi.Get(Cam.Ip, Cam.Port, path, "admin", "meinsm", 10000, 64 << 20);

        public void Dispose()
        {
            Cam.Dispose();
            try { Directory.Delete(Home, true); } catch { }
        }
    }

    /// <summary>Recordings: adding them as sources (J12), playback from a folder and through the camera
    /// (J19), export (J20) and the camera's events (J21).</summary>
    public class RecordingTests : IClassFixture<RecordedCamera>
    {
        readonly RecordedCamera _fx;
        public RecordingTests(RecordedCamera fx)
        {
            _fx = fx;
            TempHome.Use(fx.Home);
        }

        Camera FolderCamera() => new Camera { Kind = "folder", Name = "Yard", RecordingFolder = _fx.CamDir, RecordingFolderManual = true, SourcePath = _fx.CamDir };

        Camera LiveCamera(string via) => new Camera { Name = "Yard", Host = _fx.Cam.Ip, Mac = _fx.Cam.Mac, User = "admin", PasswordProtected = Secrets.Protect("meinsm"), PlaybackVia = via };

        /// <summary>Offset of the stored event with this name (the camera counts back from the newest).</summary>
        int OffsetOf(string name)
        {
            for (int off = 0; off < 10; off++)
            {
                string info = _fx.Ask("/control/event.jpg?sequence=head&offset=-" + off + "&output=evtinfo").Text;
                if (info.Contains("event: " + name)) return off;
            }
            throw new InvalidOperationException("no stored event " + name);
        }

        byte[] EventClip(string name) => _fx.Ask("/control/event.jpg?sequence=head&offset=-" + OffsetOf(name) + "&output=mxg").Body;

        /// <summary>Keeps everything played; nothing ever waits in it.</summary>
        class Capture : IAudioSink
        {
            public readonly List<short> Samples = new List<short>();
            public int Flushes;
            public void Write(short[] samples, int count) { for (int i = 0; i < count; i++) Samples.Add(samples[i]); }
            public int QueuedMs => 0;
            public void Flush() { Flushes++; }
            public void Dispose() { }
        }

        /// <summary>Runs a playback source: Play(t, speed) waits for the frame (or the status) it brings.</summary>
        sealed class Player : IDisposable
        {
            public readonly PlaybackSource Source;
            readonly object _l = new object();
            DateTime _frameAt; int _width; int _frames; string _status = "";
            public Player(Camera cam)
            {
                Source = new PlaybackSource(cam);
                Source.FrameReady += (b, t) => { lock (_l) { _frameAt = t; _width = b.Width; _frames++; } };
                Source.StatusChanged += s => { lock (_l) _status = s; };
                Source.Start();
            }
            public (DateTime At, int Width) Frame(DateTime t, double speed = 0)
            {
                int before; lock (_l) before = _frames;
                Source.Request(t, speed, false, 320);
                var sw = Stopwatch.StartNew();
                while (sw.Elapsed.TotalSeconds < 15) { lock (_l) if (_frames > before) return (_frameAt, _width); Thread.Sleep(20); }
                lock (_l) throw new TimeoutException("no frame for " + t.ToString("HH:mm:ss.fff") + ", status: " + _status);
            }
            public string Status(DateTime t, string startsWith)
            {
                Source.Request(t, 1, false, 320);
                var sw = Stopwatch.StartNew();
                while (sw.Elapsed.TotalSeconds < 15) { lock (_l) if (_status.StartsWith(startsWith)) return _status; Thread.Sleep(20); }
                lock (_l) return _status;
            }
            public void Dispose() => Source.Dispose();
        }

        /// <summary>Zero crossings a second: a 1000 Hz tone crosses 2000 times.</summary>
        static double Crossings(IList<short> s, int from, int n)
        {
            int c = 0;
            for (int i = from + 1; i < from + n; i++) if ((s[i - 1] < 0) != (s[i] < 0)) c++;
            return c / (n / 8000.0);
        }

        [Fact]  // J12: Add Recordings finds the recorded folder (from the folder above it and from a minute folder) and .mxg clips
        public void Find_RecordedFolder_AndClips()
        {
            var found = new List<FoundDevice>();
            string minuteDir = Directory.GetDirectories(Directory.GetDirectories(_fx.CamDir).Single()).OrderBy(d => d).Last();
            foreach (var path in new[] { _fx.Dir, minuteDir })
                Assert.Equal("", RecordingSources.Find(new[] { path }, found.Add, CancellationToken.None));
            Assert.Equal(2, found.Count);
            foreach (var d in found)
            {
                Assert.Equal(("folder", _fx.CamDir, "Yard", Path.GetFileName(_fx.CamDir).Replace('_', '.')), (d.SourceKind, d.SourcePath, d.Name, d.FactoryIp));
                Assert.InRange((d.RecLast - d.RecFirst).TotalSeconds, 5, 75);       // a block's first minute counts 60 s
                Assert.InRange((DateTime.Now - d.RecLast).TotalSeconds, 0, 60);
                Assert.True(ArchiveCamera.JpegWidth(d.Snapshot) >= 320);
            }

            // clips: one file given, the folder that holds it; a file that is no clip is named in the answer
            string clips = Path.Combine(_fx.Home, "clips");
            Directory.CreateDirectory(clips);
            string clip = Path.Combine(clips, "uc.mxg"), note = Path.Combine(clips, "notes.txt");
            File.WriteAllBytes(clip, EventClip("UC"));
            File.WriteAllText(note, "not a clip");
            found.Clear();
            Assert.Equal("No MOBOTIX recordings found in: notes.txt (not an .mxg file)", RecordingSources.Find(new[] { clip, note }, found.Add, CancellationToken.None));
            Assert.Equal("", RecordingSources.Find(new[] { clips }, found.Add, CancellationToken.None));
            Assert.Equal(new[] { ("clips", "uc"), ("clips", "clips") }, found.Select(d => (d.SourceKind, d.Name)));
            foreach (var d in found)
            {
                Assert.Equal(new[] { clip }, d.ClipFiles);
                Assert.InRange((d.RecLast - d.RecFirst).TotalSeconds, 3.5, 8);      // up to 4 s before the alarm, 3 s after
                Assert.NotNull(d.Snapshot);
            }
        }

        [Fact]  // J19: a recorded folder played back - the frame at the asked time, frame steps (also into the previous minute), a gap, the sound
        public void Playback_FromFolder_FramesStepsGapSound()
        {
            var cam = FolderCamera();
            ArchiveCamera a = RecordingLibrary.Match(cam);
            var mins = a.MinutesOf(a.Blocks().Single());
            Assert.Equal(2, mins.Count);                 // the block's one-picture first minute, then the recorded seconds
            RecMinute m = mins[1];
            Assert.InRange((m.Start - mins[0].End).TotalMilliseconds, -1, 1);   // it starts where the first one closed
            DateTime t = m.Start.AddSeconds(2.1);
            using (var p = new Player(cam))
            {
                var f = p.Frame(t);
                Assert.Same(a, p.Source.Archive);
                Assert.Equal(320, f.Width);
                Assert.InRange((t - f.At).TotalSeconds, 0, 0.3);        // the last frame at or before t, at 4 fps

                DateTime? next = p.Source.StepFrom(f.At, 1);
                Assert.InRange((next.Value - f.At).TotalSeconds, 0.15, 0.35);
                Assert.Equal(f.At, p.Source.StepFrom(next.Value, -1));
                Assert.Equal(next.Value, p.Frame(next.Value).At);
                // the minute's first frame steps back into the previous minute, to its one picture
                Assert.Equal(m.Start, p.Frame(m.Start).At);
                Assert.Equal(mins[0].Start, p.Source.StepFrom(m.Start, -1));

                Assert.Equal("No recording at " + mins[0].Start.AddSeconds(-20).ToString("yyyy-MM-dd HH:mm:ss"),
                    p.Status(mins[0].Start.AddSeconds(-20), "No recording at"));
                Assert.Same(mins[0], p.Source.Archive.NextMinuteAfter(mins[0].Start.AddSeconds(-20)));   // where the form's gap skip goes

                // sound: played at normal speed from the picture's time on; a 1000 Hz tone
                var sink = new Capture();
                p.Frame(t, 1);
                Assert.True(p.Source.HasSound);
                p.Source.Pump(sink, 1f);
                Assert.InRange(sink.Samples.Count, (m.End - t).TotalSeconds * 8000 - 1000, (m.End - t).TotalSeconds * 8000 + 1000);
                Assert.InRange(Crossings(sink.Samples, 0, 8000), 1900, 2100);
                Assert.True(sink.Samples.Take(8000).Max(x => Math.Abs((int)x)) > 8000);
                // at 2x the tone sounds twice as high; above 4x silence, and what was queued is dropped
                int had = sink.Samples.Count, flushes = sink.Flushes;
                p.Frame(t.AddSeconds(-1), 2);
                p.Source.Pump(sink, 1f);
                Assert.InRange(Crossings(sink.Samples, had, 4000), 3800, 4200);
                had = sink.Samples.Count;
                p.Frame(t, 8);
                p.Source.Pump(sink, 1f);
                Assert.Equal((had, flushes + 2), (sink.Samples.Count, sink.Flushes));
            }
        }

        [Fact]  // J19: a frame with a restart marker after each block, where a block's last code ends before its marker's byte
        public void Playback_FrameWithRestartMarkers()
        {
            // 16x8 gray, quantizer all 1, a 5-bit DC code for size 11 and a 9-bit end of block, a restart every block;
            // both blocks are 0400007F: DC +1024 (white), end of block, 1-bits to the byte
            string h = "FFD8FFDB004300" + string.Concat(Enumerable.Repeat("01", 64)) + "FFC0000B080008001001011100"
                + "FFC4001400000000000100000000000000000000000B" + "FFC40014100000000000000000010000000000000000"
                + "FFDD00040001FFDA0008010100003F00" + "0400007FFFD00400007FFFD9";
            byte[] b = Enumerable.Range(0, h.Length / 2).Select(i => Convert.ToByte(h.Substring(i * 2, 2), 16)).ToArray();
            Bitmap got = new MxpegClip(b, b.Length).GetFrame(0, 0, false);
            Assert.Equal((255, 255), (got.GetPixel(4, 4).G, got.GetPixel(12, 4).G));
        }

        [Fact]  // J19: which recordings a camera plays - its folder, its clips, its own folder found by the library scan, or through the camera
        public void Match_FolderClipsLiveAndThroughCamera()
        {
            Assert.Equal(_fx.CamDir, RecordingLibrary.Match(FolderCamera()).Folder);

            string clip = Path.Combine(_fx.Home, "match.mxg");
            File.WriteAllBytes(clip, EventClip("UC"));
            var clips = RecordingLibrary.Match(new Camera { Kind = "clips", Name = "UC", ClipFiles = { clip }, SourcePath = _fx.Home });
            Assert.Equal(new[] { clip }, clips.ClipFiles);
            Assert.NotNull(clips.FindMinute(clips.Blocks().Single().Minutes[0].Start.AddSeconds(2)));

            var locs = ConfigStore.Config.Settings.RecordingLocations;
            var loc = new RecordingLocation { Path = _fx.Dir };
            locs.Add(loc);
            try
            {
                RecordingLibrary.Rescan();
                Assert.Equal(_fx.CamDir, RecordingLibrary.Match(LiveCamera("")).Folder);           // by the factory address in its MAC
                Assert.Equal(_fx.CamDir, RecordingLibrary.Match(LiveCamera("files")).Folder);
                Assert.True(RecordingLibrary.Match(LiveCamera("camera")).ThroughCamera);
            }
            finally { locs.Remove(loc); RecordingLibrary.Rescan(); }
            // nothing in a folder: "files" finds none, the default plays through the camera
            Assert.Null(RecordingLibrary.Match(LiveCamera("files")));
            Assert.True(RecordingLibrary.Match(LiveCamera("")).ThroughCamera);
        }

        [Fact]  // J19/J21: playback through the camera's event store - blocks, minutes, range, snapshot, the clip of an event after newer ones came in (and the events window's Save of it), frames
        public void Playback_ThroughCamera()
        {
            var cam = LiveCamera("camera");
            ArchiveCamera a = RecordingLibrary.Match(cam);
            var before = EventClip("UC");
            var mins = a.MinutesOf(a.Blocks().Single());
            RecMinute uc = mins.Single();
            Assert.Same(a.Remote, uc.Remote);
            DateTime first, last;
            Assert.True(a.Range(out first, out last));
            Assert.Equal((mins[0].Start, mins[mins.Count - 1].End), (first, last));
            Assert.Equal(320, ArchiveCamera.JpegWidth(a.Remote.Snapshot(uc.Seq, true)));
            Assert.True(ArchiveCamera.JpegWidth(a.Remote.Snapshot(uc.Seq, false)) > 320);

            // a newer event moves the camera's offsets on; the minute still gets its own clip, and its exact span
            _fx.Ask("/control/rcontrol?action=trigger&event=SB");
            byte[] clip = a.Remote.Clip(uc.Seq);
            Assert.Equal(before, clip);
            // J21: so does the events window's Save, when an event is stored after the list was read
            string dir = Directory.CreateDirectory(Path.Combine(_fx.Home, "saved")).FullName;
            ConfigStore.Config.Settings.ExportFolder = dir;
            WindowTests.OnUi(() =>
            {
                var f = new CameraEventsForm(new ToolTip(), cam);
                f.Show();
                Func<string> status = () => WindowTests.All(f).OfType<Label>().Single().Text;
                WindowTests.WaitFor(() => status().StartsWith("Events 1-"), 30, "the events list");
                WindowTests.All(f).OfType<ListView>().Single().Items.Cast<ListViewItem>().Single(i => i.Text.EndsWith("\nUC")).Selected = true;
                _fx.Ask("/control/rcontrol?action=trigger&event=NEW");
                WindowTests.Reply(d => d != f && WindowTests.Click(d, "Save"));
                WindowTests.Click(f, "Save as MXG...");
                WindowTests.WaitFor(() => status().StartsWith("Saved"), 30, "the saved event");
            });
            Assert.Equal(before, File.ReadAllBytes(Directory.GetFiles(dir, "Yard event *.mxg").Single()));
            var ix = MxIndex.Build(clip, clip.Length);
            Assert.Equal(ArchiveCamera.FromCameraTime(ix.FirstTs), uc.Start);
            Assert.Equal(ix.Duration, (uc.End - uc.Start).TotalSeconds, 3);

            using (var p = new Player(cam))
            {
                var f = p.Frame(uc.Start.AddSeconds(3));
                Assert.InRange((uc.Start.AddSeconds(3) - f.At).TotalSeconds, 0, 0.3);
                Assert.True(p.Source.Archive.ThroughCamera);
            }
        }

        [Fact]  // J20: a recorded span exported to .mxg and to MP4, each read back
        public void Export_MxgAndMp4()
        {
            ArchiveCamera a = RecordingLibrary.Match(FolderCamera());
            RecMinute m = a.MinutesOf(a.Blocks().Single())[1];
            DateTime from = m.Start.AddSeconds(1), to = m.Start.AddSeconds(4);
            string outDir = Path.Combine(_fx.Home, "export");

            string mxg = Path.Combine(outDir, "cut.mxg");
            int frames = Exporter.ExportMxg(a, from, to, mxg, null, CancellationToken.None);
            byte[] b = File.ReadAllBytes(mxg);
            var ix = MxIndex.Build(b, b.Length);
            Assert.Equal(frames, ix.Frames.Count);
            DateTime firstAt = ArchiveCamera.FromCameraTime(ix.FirstTs), lastAt = firstAt.AddSeconds(ix.Rel[ix.Rel.Length - 1]);
            Assert.InRange((from - firstAt).TotalSeconds, -0.01, 0.3);   // the frames from the one showing at 'from'
            Assert.InRange((to - lastAt).TotalSeconds, -0.01, 0.3);      // to the one showing at 'to'
            Assert.NotEmpty(ix.Audio);

            string mp4 = Path.Combine(outDir, "cut.mp4");
            Exporter.ExportMp4(a, from, to, mp4, true, null, CancellationToken.None);
            var probe = Process.Start(new ProcessStartInfo("ffprobe", "-v error -show_entries stream=codec_type,codec_name,width:format=duration -of default=nw=1 \"" + mp4 + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            string text = probe.StandardOutput.ReadToEnd(); probe.WaitForExit();
            Assert.Contains("codec_name=h264", text);
            Assert.Contains("width=640", text);
            Assert.Contains("codec_name=aac", text);
            double dur = double.Parse(text.Split('\n').First(l => l.StartsWith("duration=")).Substring(9), CultureInfo.InvariantCulture);
            Assert.InRange(dur, 2.5, 3.6);

            Assert.Throws<InvalidOperationException>(() => Exporter.ExportMxg(a, m.End.AddMinutes(5), m.End.AddMinutes(6), mxg, null, CancellationToken.None));
        }

        [Fact]  // J21: the events list's label from the camera's evtinfo, and an event clip with timestamps and sound
        public void Events_LabelAndClip()
        {
            int off = OffsetOf("UC");
            var r = _fx.Ask("/control/event.jpg?sequence=head&offset=-" + off + "&output=evtinfo");
            string info = CameraApi.HtmlToText(r.Text).Trim();
            string time = System.Text.RegularExpressions.Regex.Match(info, @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d").Value;
            Assert.Equal(time + "\nUC", CameraEventsForm.LabelFor(info, off));
            Assert.Equal("Event 3", CameraEventsForm.LabelFor("", 2));

            byte[] clip = EventClip("UC");
            var ix = MxIndex.Build(clip, clip.Length);
            Assert.True(ix.HasTimestamps);
            // the pictures from before the alarm (the camera had been up 1.5 s) to 3 s after it, about 4 a second
            var alarm = DateTime.ParseExact(time, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            double before = (alarm - ArchiveCamera.FromCameraTime(ix.FirstTs)).TotalSeconds;
            Assert.InRange(before, 0, 4);
            Assert.InRange(ix.Duration - before, 3, 4.5);
            Assert.InRange(ix.Frames.Count / ix.Duration, 3, 4.5);
            // the sound covers the clip: 8000 A-law samples a second
            Assert.InRange(ix.Audio.Sum(x => x.Length) / 8000.0, ix.Duration - 1, ix.Duration + 1);
        }
    }
}
