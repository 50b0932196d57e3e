/*
 * Parses a tab-separated health log into SystemMessage records and rates each one. Parse splits
 * the text into lines, anchors on the time column, carries the last seen date forward to rows
 * without one, peels off an optional service and process column, and joins what is left as the
 * message text. Classify then sets Level and Advice, first from the Known table of specific
 * problems and otherwise from general keyword patterns in severity order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace MxScout.Core
{
    // One line from the camera's health log, with a rating and plain-English advice.
    public class SystemMessage
    {
        public MsgLevel Level;
        public string Date = "", Time = "", Service = "", Process = "";
        public string Text = "";
        /// <summary>
        /// Stays empty unless a Known entry matches, and the last two Known entries set it to empty
        /// anyway.
        /// </summary>
        public string Advice = "";
    }

    public static class SystemMessages
    {
        // services the camera files its health messages under (from real cameras)
        static readonly HashSet<string> Services = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "BOOT", "CONCIERGE", "CONFIG", "DOT1X", "DYNDNS", "EMAIL", "EVENT", "FTP",
            "IPMSG", "IMG-LNK", "MXBUS", "MXM", "STATUS", "STORAGE", "STREAM", "VOIP",
            "NETWORK", "NTP", "TIME", "SYSTEM", "AUDIO", "SIP"
        };

        // Common camera problems in plain English
        static readonly (Regex rx, MsgLevel level, string advice)[] Known =
        {
            (new Regex(@"file ?server.*(time[ds]? ?out|not reachable|unreachable|failed|error|check disabled)", RegexOptions.IgnoreCase), MsgLevel.Error,
             "The camera can't reach the file server (NAS/PC share) it records to, so NOTHING is being recorded there - no history to play back. "
             + "Check that the file server is switched on, its address, share name, user and password in the camera's Recording/Storage setup, "
             + "and that the share has free space. Then use Camera Actions > Test Recording Server."),
            (new Regex(@"(sd ?card|flash ?card|microsd).*(error|fail|full|defect|not)", RegexOptions.IgnoreCase), MsgLevel.Error,
             "Problem with the camera's memory card - recordings on the card may be missing. The card may be full, worn out or need formatting."),
            (new Regex(@"(storage|recording).*(full|no space|overflow)", RegexOptions.IgnoreCase), MsgLevel.Error,
             "The recording storage is full. Old recordings should be overwritten automatically - check the storage limits in the camera's Recording setup."),
            (new Regex(@"(ntp|time ?server).*(fail|error|not|unreachable|time[ds]? ?out)", RegexOptions.IgnoreCase), MsgLevel.Warning,
             "The camera can't set its clock from its time server. Its clock may drift, so recordings show at the wrong time. "
             + "Check the time server in its setup, then Camera Actions > Sync Clock Now."),
            (new Regex(@"(e-?mail|smtp).*(fail|error|not|refused|time[ds]? ?out)", RegexOptions.IgnoreCase), MsgLevel.Warning,
             "An e-mail notification couldn't be sent. Check the mail server, user and password in the camera's E-Mail profiles."),
            (new Regex(@"(temperature|overheat|too hot)", RegexOptions.IgnoreCase), MsgLevel.Warning,
             "The camera reports a temperature problem. Sun on the housing or no airflow can cause picture problems and reboots."),
            (new Regex(@"messages deleted", RegexOptions.IgnoreCase), MsgLevel.Info, ""),
            (new Regex(@"stored configuration", RegexOptions.IgnoreCase), MsgLevel.Ok, ""),
        };

        // Parse the camera's message table
        public static List<SystemMessage> Parse(string text)
        {
            var list = new List<SystemMessage>();
            string lastDate = "";
            // Null text is treated as empty and yields an empty list; removing carriage returns
            // lets CRLF and LF input split the same way.
            foreach (var line in (text ?? "").Replace("\r", "").Split('\n'))
            {
                var cols = line.Split('\t').Select(c => c.Trim()).ToList();
                // Single-column or blank lines cannot hold a time plus a message, so they are
                // skipped.
                if (cols.Count < 3) continue;
                // anchor on the time column (HH:MM:SS) - robust either side of it
                int ti = cols.FindIndex(c => Regex.IsMatch(c, @"^\d{1,2}:\d{2}:\d{2}$"));
                if (ti < 0) continue;
                // The column before the time counts as a date only if it has the yyyy-MM-dd shape;
                // otherwise the date from the last row that had one is reused.
                string d = ti > 0 ? cols[ti - 1] : "";
                if (Regex.IsMatch(d, @"^\d{4}-\d{2}-\d{2}$")) lastDate = d;
                // Empty columns are dropped here so blank padding does not shift the service and
                // process positions below.
                var rest = cols.Skip(ti + 1).Where(c => c.Length > 0).ToList();
                if (rest.Count == 0) continue;
                var m = new SystemMessage { Date = lastDate, Time = cols[ti] };
                int i = 0;
                // A column is taken as the service if it is a known name, or if it looks like an
                // uppercase tag of 2 to 12 characters; it is stored uppercased.
                if (i < rest.Count && (Services.Contains(rest[i]) || Regex.IsMatch(rest[i], @"^[A-Z][A-Z0-9\-]{1,11}$")))
                    m.Service = rest[i++].ToUpperInvariant();
                // The check against Count - 1 keeps at least one column for Text; with rest
                // ["STORAGE", "mountd[12]", "disk full"], Service is STORAGE, Process is
                // mountd[12] and Text is "disk full", but with ["STORAGE", "disk"] the word disk
                // stays as Text.
                if (i < rest.Count - 1 && Regex.IsMatch(rest[i], @"^[\w\-\.]+(\[\d+\])?$"))
                    m.Process = rest[i++];
                m.Text = string.Join(" ", rest.Skip(i));
                Classify(m);
                list.Add(m);
            }
            return list;
        }

        public static void Classify(SystemMessage m)
        {
            // Known entries are tried in order and the first match wins, so "file server timed
            // out" gets the first entry's Error and advice rather than a generic rating.
            foreach (var (rx, level, advice) in Known)
                if (rx.IsMatch(m.Text)) { m.Level = level; m.Advice = advice; return; }

            string t = m.Text;
            // Error words are checked before warning and success words, so "upload failed,
            // retrying" is rated Error.
            if (Regex.IsMatch(t, @"\b(error|fail(ed|ure)?|fatal|critical|denied|lost|unreachable|time[ds]? ?out|defect|abort(ed)?|cannot|can't|unable)\b", RegexOptions.IgnoreCase))
                { m.Level = MsgLevel.Error; return; }
            if (Regex.IsMatch(t, @"\b(warn(ing)?|retry(ing)?|disabled|low|full|missing|not found)\b", RegexOptions.IgnoreCase))
                { m.Level = MsgLevel.Warning; return; }
            if (Regex.IsMatch(t, @"\b(ok|success(ful(ly)?)?|connected|started|stored|completed?)\b", RegexOptions.IgnoreCase))
            { m.Level = MsgLevel.Ok; return; }
            // Text matching none of the patterns falls back to Info.
            m.Level = MsgLevel.Info;
        }
    }
}
