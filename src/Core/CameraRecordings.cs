using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace MxScout.Core
{
    /// <summary>
    /// Playback straight from the camera's own storage, through its event store (event.jpg, the same
    /// requests as CameraEventsForm): each stored event is one "minute" - its evtinfo gives its time,
    /// output=mxg its clip, the event picture its snapshot. The camera counts events back from the
    /// newest (offset), which moves on with every new event; Seq numbers them from the oldest one
    /// seen instead, so a minute keeps its Seq while the camera stores more.
    /// </summary>
    public class CameraRecordings
    {
        readonly Camera _cam;
        readonly object _lock = new object();
        readonly List<string> _keys = new List<string>();           // what tells each event apart, oldest first; Seq = place here
        readonly List<RecMinute> _events = new List<RecMinute>();   // the events with a readable time, oldest first
        readonly RecBlock _block = new RecBlock { Path = "" };      // the whole store is one block
        DateTime _listedAt = DateTime.MinValue;

        // Until its clip is read, an event is taken to span this much around its alarm second (the
        // pictures stored before and after it); the clip's own timestamps then replace the guess.
        const int GuessBefore = 5, GuessAfter = 5;
        // A walk of the store asks once per event: this bounds the first listing of a full card.
        const int MaxEvents = 1000;

        public CameraRecordings(Camera cam) { _cam = cam; }

        HttpResult Ask(long offset, string rest, int timeoutMs, int maxBytes)
        {
            return CameraApi.Get(_cam.Host, _cam.Port, "/control/event.jpg?sequence=head&offset=" + (-offset) + rest,
                _cam.User, Secrets.Unprotect(_cam.PasswordProtected), timeoutMs, maxBytes);
        }

        /// <summary>Walks back from the newest event to the newest one already known; those before it
        /// are new. Not meeting it at all means the camera's store is not the one listed (emptied, or
        /// another camera at this address): the list starts again. Call under _lock.</summary>
        void Update()
        {
            _listedAt = DateTime.Now;
            string known = _keys.Count > 0 ? _keys[_keys.Count - 1] : null;
            var fresh = new List<string>();
            bool met = false;
            for (int off = 0; off < MaxEvents; off++)
            {
                var r = Ask(off, "&output=evtinfo", 6000, 1 << 20);
                if (r.Status == 0) return;                      // no answer: keep what was listed, try again later
                string info = r.Ok ? CameraApi.HtmlToText(r.Text ?? "").Trim() : "";
                if (info.Length == 0) break;                    // past the oldest stored event
                if (Key(info) == known) { met = true; break; }
                fresh.Add(info);
            }
            if (fresh.Count == 0 && met) return;
            if (!met) { _keys.Clear(); _events.Clear(); }
            for (int i = fresh.Count - 1; i >= 0; i--)
            {
                _keys.Add(Key(fresh[i]));
                DateTime t;
                if (!EventTime(fresh[i], out t)) continue;      // no time to place it by: it only keeps the count
                _events.Add(new RecMinute { Path = "", Remote = this, Seq = _keys.Count - 1,
                    Start = t.AddSeconds(-GuessBefore), End = t.AddSeconds(GuessAfter) });
            }
            _block.LastWrite = _events.Count > 0 ? _events[_events.Count - 1].End : DateTime.MinValue;
            _block.Minutes = null;                              // ArchiveCamera lists the block's minutes again
        }

        /// <summary>An event is known again by its time and name: the rest of its evtinfo may change while
        /// the camera still adds the pictures after the alarm (the clip's size, for one).</summary>
        static string Key(string info)
        {
            string ev = Regex.Match(info, @"(?im)^\s*(?:event|events|trigger|ev)\s*[:=]\s*(.+?)\s*$").Value;
            string when = Regex.Match(info, @"(\d{4}-\d{2}-\d{2})[ T_]+(\d{1,2}:\d{2}:\d{2})").Value;
            return when.Length > 0 ? when + "\n" + ev : info;
        }

        /// <summary>The alarm's date and time in the camera's evtinfo ("2023-05-01 14:03:22", as
        /// CameraEventsForm.LabelFor reads it).</summary>
        static bool EventTime(string info, out DateTime t)
        {
            t = DateTime.MinValue;
            Match m = Regex.Match(info, @"(\d{4}-\d{2}-\d{2})[ T_]+(\d{1,2}:\d{2}:\d{2})");
            return m.Success && DateTime.TryParseExact(m.Groups[1].Value + " " + m.Groups[2].Value, "yyyy-MM-dd H:mm:ss",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out t);
        }

        void Refresh()
        {
            // Listed on open and then every 30 s at most, like a recording folder.
            if ((DateTime.Now - _listedAt).TotalSeconds >= 30) Update();
        }

        public List<RecBlock> Blocks()
        {
            lock (_lock)
            {
                Refresh();
                return _events.Count == 0 ? new List<RecBlock>() : new List<RecBlock> { _block };
            }
        }

        public List<RecMinute> MinutesOf(RecBlock blk)
        {
            lock (_lock) { Refresh(); return new List<RecMinute>(_events); }
        }

        public bool Range(out DateTime first, out DateTime last)
        {
            lock (_lock)
            {
                Refresh();
                first = last = DateTime.MinValue;
                if (_events.Count == 0) return false;
                first = _events[0].Start; last = _events[_events.Count - 1].End;
                return true;
            }
        }

        /// <summary>The camera's offset for an event now: first catches up with events stored since the
        /// listing. -1 when it is not stored any more.</summary>
        long OffsetOf(long seq, out RecMinute minute)
        {
            lock (_lock)
            {
                Update();
                minute = _events.Find(m => m.Seq == seq);
                return seq >= 0 && seq < _keys.Count ? _keys.Count - 1 - seq : -1;
            }
        }

        /// <summary>The event's stored clip (MxPEG); its timestamps become the minute's exact span.</summary>
        public byte[] Clip(long seq)
        {
            RecMinute m;
            long off = OffsetOf(seq, out m);
            if (off < 0) return new byte[0];
            var r = Ask(off, "&output=mxg", 60000, 256 * 1024 * 1024);
            // Any body under 100 bytes counts as no clip (as CameraEventsForm.FetchClip).
            if (!r.Ok || r.Body == null || r.Body.Length < 100) return new byte[0];
            MxIndex ix = MxIndex.Build(r.Body, r.Body.Length);
            if (m != null && ix.HasTimestamps && ix.FirstTs > 0)
            {
                DateTime s = ArchiveCamera.FromCameraTime(ix.FirstTs);
                if (s.Year >= 2000) lock (_lock) { m.Start = s; m.End = s.AddSeconds(ix.Duration); }
            }
            return r.Body;
        }

        /// <summary>The event's picture: small (the events list's preview) or full; null when none.</summary>
        public byte[] Snapshot(long seq, bool tiny)
        {
            RecMinute m;
            long off = OffsetOf(seq, out m);
            if (off < 0) return null;
            var r = Ask(off, tiny ? "&preview&size=320x240&quality=60&error=empty" : "&quality=85&error=empty", 10000, 4 * 1024 * 1024);
            return r.Ok && r.Body != null && r.Body.Length > 4 && r.Body[0] == 0xFF && r.Body[1] == 0xD8 ? r.Body : null;
        }
    }
}
