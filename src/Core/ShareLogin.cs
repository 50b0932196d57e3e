/*
 * Logs in to the \\server\share root of a recording location through the Windows
 * WNetAddConnection2 call, with the location's user and the stored password passed through
 * Secrets.Unprotect. A root that connects is added to a case-insensitive set, so later calls skip
 * it; a failed one is not added, so the next call tries again. Connect returns "" on success or
 * when nothing needs doing, else a message to show.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace MxScout.Core
{
    /// <summary>
    /// Log in to a recording location's \\server\share with the user and password stored for it,
    /// once per share per run.
    /// </summary>
    public static class ShareLogin
    {
        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE res, string password, string user, int flags);

        /// <summary>"" when connected (or nothing to do), else what went wrong.</summary>
        public static string Connect(RecordingLocation loc)
        {
            // Only UNC paths with a user name set get a login; anything else returns "" and
            // Windows is never called.
            if (loc == null || string.IsNullOrEmpty(loc.User) || !loc.Path.StartsWith(@"\\")) return "";
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return "";
            string[] parts = loc.Path.TrimStart('\\').Split('\\');
            if (parts.Length < 2) return @"That doesn't look like \\server\share";
            // Windows connects per share, not per subfolder: \\nas\rec\cams becomes \\nas\rec.
            string root = @"\\" + parts[0] + @"\" + parts[1];
            lock (_done)
            {
                if (_done.Contains(root)) return "";
            }
            // Flags 0 means the connection is not saved to the Windows profile for the next
            // log-on.
            int err = WNetAddConnection2(new NETRESOURCE { lpRemoteName = root }, Secrets.Unprotect(loc.PasswordProtected), loc.User, 0);
            // 0 = connected, 1219 = already connected with other credentials, 85 = already connected
            if (err == 0 || err == 1219 || err == 85)
            {
                // 1219 is recorded too, so later scans don't keep retrying credentials while
                // Windows holds another login to that server.
                lock (_done) _done.Add(root);
                return err == 1219 ? "Windows is already connected to that server with a different login - it will use that one." : "";
            }
            switch (err)
            {
                case 5:
                case 86:
                case 1326:
                    return "The share refused the user name or password.";
                case 53:
                case 67:
                    return "The server or share wasn't found.";
                default:
                    return "Windows error " + err + " connecting to the share.";
            }
        }

        private static readonly HashSet<string> _done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            /// <summary>
            /// 1 is RESOURCETYPE_DISK, a file share.
            /// </summary>
            public int dwType = 1;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }
    }
}
