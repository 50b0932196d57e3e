/*
 * Two plain data holders: RecMinute describes one recording span with its source and times, and
 * RecBlock groups a list of such minutes under one path.
 */
using System;
using System.Collections.Generic;

namespace MxScout.Core
{
    public class RecMinute
    {
        public string Path;
        public bool IsFile;
        public CameraRecordings Remote;
        public long Seq;
        public DateTime Start, End;
        /// <summary>
        /// Only Start shows the date; End shows just its time of day, so a span crossing midnight
        /// reads as ending earlier than it starts.
        /// </summary>
        public override string ToString() { return string.Format("{0:yyyy-MM-dd HH:mm:ss} - {1:HH:mm:ss}", Start, End); }
    }
    public class RecBlock
    {
        public string Path;
        public DateTime LastWrite;
        public List<RecMinute> Minutes;
        public DateTime MinutesListedAt;
    }
}
