using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace MxScout.Core
{
    /// <summary>
    /// One person allowed to use MxScout: a name, a password and a group of rights.
    ///
    /// WHO THIS IS FOR, FIRST: anyone standing in front of the wall monitor or the TV.
    /// Six tiles of other people's hallways is a finding even when nobody is trying to
    /// cause a problem.
    ///
    /// WHO THIS IS NOT: protection against somebody who can read the settings file.
    /// Passwords are stored as a hash (PBKDF2, per-user salt) so the file on its own doesn't
    /// give them away, but this is not a locked filing cabinet - anyone with Windows on the
    /// machine can change the file and try again. It answers "who may use MxScout",
    /// it does NOT answer "what may a criminal do with the computer".
    /// </summary>
    public class UserAccount
    {
        /// <summary>
        /// A new random ID per account; groups and auto log-on refer to accounts by ID, not by
        /// name.
        /// </summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public string FullName = "";
        public string GroupId = "";
        public bool Disabled;
        public string Salt = "";
        public string Hash = "";
        /// <summary>
        /// Stored per user, so the hash can be checked with the round count it was made with even
        /// if the default changes.
        /// </summary>
        public int Rounds = 100000;

        /// <summary>
        /// An account without a hash can never log in, because VerifyPassword returns false.
        /// </summary>
        public bool HasPassword { get { return Hash.Length > 0; } }

        /// <summary>
        /// A shallow copy, which is a full copy here because every field is a string, bool or int.
        /// </summary>
        public UserAccount Clone() { return (UserAccount)MemberwiseClone(); }
    }

    /// <summary>
    /// A way of grouping people together, and what each group may do.
    ///
    /// "AllCameras" exists because most sites have exactly one lot to watch, and making
    /// the administrator tick every camera in two places is how people end up giving
    /// up and switching the whole thing off.
    /// </summary>
    public class UserGroup
    {
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public List<string> Rights = new List<string>();
        /// <summary>
        /// True means every camera, and CameraIds is then not used.
        /// </summary>
        public bool AllCameras = true;
        public List<string> CameraIds = new List<string>();

        /// <summary>
        /// Rights are stored as enum names, so renaming a Perm member makes saved groups lose that
        /// right.
        /// </summary>
        public bool Has(Perm r) { return Rights.Contains(r.ToString()); }

        public UserGroup Clone()
        {
            // The lists are copied, so editing the clone doesn't change the original group.
            return new UserGroup { Id = Id, Name = Name, Rights = System.Linq.Enumerable.ToList(Rights), AllCameras = AllCameras, CameraIds = System.Linq.Enumerable.ToList(CameraIds) };
        }
    }

    /// <summary>
    /// The whole thing, in code: what logging in means, the three groups MxScout starts
    /// with, and the access log.
    ///
    /// Two promises are worth more than the feature:
    ///    passing --reset-users switches the log-in screen off (a forgotten
    ///    administrator password used to mean re-imaging the machine)
    ///    every refusal is written down with the user's name
    /// </summary>
    public static class Users
    {
        /// <summary>
        /// NameOf uses First here, so every Perm value must have an entry or it throws.
        /// </summary>
        public static readonly (Perm Right, string Label, string Description)[] Catalog = new (Perm Right, string Label, string Description)[]
        {
            (Perm.Live,         "Watch live pictures", "See the cameras' live pictures. Without it the tiles stay dark."),
            (Perm.Audio,        "Hear sound",          "Listen to a camera's microphone (live and in recordings)."),
            (Perm.Playback,     "Play recordings",     "Playback mode, instant replay, go to date and time, the cameras' event lists."),
            (Perm.Export,       "Export video and snapshots", "Export recordings as video files, save or copy snapshots - anything that takes pictures out of MxScout."),
            (Perm.Ptz,          "Move and zoom cameras (PTZ)", "Use the camera's own zoom and pan (Camera vPTZ), which changes the picture for everyone. Zooming only inside MxScout is always allowed."),
            (Perm.SoftButtons,  "Use softbuttons",     "Click the softbuttons (LEDs, sounds, arm, zoom...). Buttons that need another right (e.g. Admin Menu) still need that right too."),
            (Perm.CameraConfig, "Change camera settings", "Camera Settings, save / restart / restore, configuration history, network address, camera logs, and opening the camera's own web pages (logged in)."),
            (Perm.ManageCameras,"Add and remove cameras","Scan for cameras, add, remove, camera properties and log-ins, recording locations."),
            (Perm.EditLayouts,  "Change layouts",      "Create, rename, delete layouts and folders; drag cameras into and around the grid; change the grid size."),
            (Perm.AppSettings,  "Change MxScout settings", "The Settings window, the softbutton editor, checking for updates."),
            (Perm.ManageUsers,  "Manage users and rights", "This window: users, groups, rights, log-in options. Only for administrators."),
            (Perm.Exit,         "Close MxScout",       "Exit the program. Leave it off for a wall monitor that should keep running."),
        };

        /// <summary>What a fresh install comes with. Nobody is ever without a way back in - the administrator group is named and ticked, not a special case in the code.</summary>
        public static List<UserGroup> DefaultGroups()
        {
            return new List<UserGroup> {
                new UserGroup { Id = "admins",    Name = "Administrators", Rights = System.Linq.Enumerable.ToList(System.Enum.GetNames(typeof(Perm))) },
                new UserGroup { Id = "operators", Name = "Operators",      Rights = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(new[] { Perm.Live, Perm.Audio, Perm.Playback, Perm.Export, Perm.Ptz, Perm.SoftButtons, Perm.Exit }, r => r.ToString())) },
                new UserGroup { Id = "viewers",   Name = "Viewers",        Rights = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(new[] { Perm.Live, Perm.Audio }, r => r.ToString())) },
            };
        }

        private static AppSettings S { get { return ConfigStore.Config.Settings; } }

        /// <summary>
        /// Turning on log-in with no users listed still leaves everything allowed.
        /// </summary>
        public static bool Enabled { get { return S.UsersEnabled && S.Users != null && S.Users.Count > 0; } }

        public static event Action Changed;
        public static void RaiseChanged() { if (Changed != null) Changed(); }

        /// <summary>Who is logged in right now - null while nobody is.</summary>
        public static UserAccount Current { get; private set; }
        /// <summary>
        /// Null as well when the user's GroupId matches no group.
        /// </summary>
        public static UserGroup CurrentGroup { get { return Current == null ? null : GroupOf(Current); } }

        public static UserGroup GroupOf(UserAccount u)
        {
            return System.Linq.Enumerable.FirstOrDefault(S.Groups ?? new List<UserGroup>(), g => g.Id == u.GroupId);
        }

        /// <summary>Make sure there are groups to choose from (old installs and hand-edited files may end up without any).</summary>
        public static void Ensure()
        {
            if (S.Users == null) S.Users = new List<UserAccount>();
            // An empty group list is replaced too, so there is always some group to pick.
            if (S.Groups == null || S.Groups.Count == 0) S.Groups = DefaultGroups();
        }

        /// <summary>Things the current user is allowed to do. With users off everything is allowed - single-user installs never see a log-on screen.</summary>
        public static bool Can(Perm r)
        {
            if (!Enabled) return true;
            UserGroup g = CurrentGroup;
            // A user whose group has disappeared may do nothing.
            return g != null && g.Has(r);
        }

        public static bool CanSee(Camera cam)
        {
            if (!Enabled || cam == null) return true;
            UserGroup g = CurrentGroup;
            // Camera IDs are compared exactly; no group means no camera.
            return g != null && (g.AllCameras || g.CameraIds.Contains(cam.Id));
        }

        /// <summary>May the current user see this layout or folder? Groups have no layout list, so
        /// a layout needs one camera the group may see, and a folder such a layout below it.</summary>
        public static bool CanSeeLayout(string nodeId)
        {
            var node = ConfigStore.Config.FindNode(nodeId);
            if (!Enabled || node == null) return true;
            if (node.IsFolder) return System.Linq.Enumerable.Any(node.Children, c => CanSeeLayout(c.Id));
            return System.Linq.Enumerable.Any(ConfigStore.Config.AssignedCameras(node), CanSee);
        }

        /// <summary>Say no (and leave a line in the access log) when the current user may not do this.</summary>
        public static bool Check(Perm r, string what)
        {
            if (Can(r)) return true;
            Log("REFUSED  " + Who + "  " + what + "  (needs: " + NameOf(r) + ")");
            return false;
        }

        public static string NameOf(Perm r)
        {
            return System.Linq.Enumerable.First(Catalog, c => c.Right == r).Label;
        }

        /// <summary>The name of who is logged in, for the log - "(nobody)" when nobody is.</summary>
        public static string Who { get { return Current == null ? "(nobody)" : Current.Name; } }

        // --- passwords ---

        public static void SetPassword(UserAccount u, string password)
        {
            byte[] salt = new byte[16];
            // A fresh 16-byte salt every time, so the same password gives a different hash each
            // time it is set.
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            // Always resets the count to the current default, which also updates an account saved
            // with an older count.
            u.Rounds = 100000;
            u.Salt = Convert.ToBase64String(salt);
            u.Hash = Convert.ToBase64String(Derive(password, salt, u.Rounds));
        }

        private static byte[] Derive(string password, byte[] salt, int rounds)
        {
            // PBKDF2 with SHA-256 giving 32 bytes; a null password is hashed as empty.
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(password ?? "", salt, rounds, HashAlgorithmName.SHA256))
                return kdf.GetBytes(32);
        }

        public static bool VerifyPassword(UserAccount u, string password)
        {
            if (!u.HasPassword) return false;
            try
            {
                byte[] want = Convert.FromBase64String(u.Hash);
                byte[] got = Derive(password, Convert.FromBase64String(u.Salt), u.Rounds);
                // constant-time enough for local use: no early exit on the first wrong byte - the loop visits every byte whether or not one matches
                int diff = want.Length ^ got.Length;
                for (int i = 0; i < Math.Min(want.Length, got.Length); i++) diff |= want[i] ^ got[i];
                return diff == 0;
            }
            catch { return false; }                      // a broken hash is a wrong password, not a crash
        }

        /// <summary>"" when the password is good enough, else what to tell the person (length only, and we say exactly that).</summary>
        public static string PasswordProblem(string p)
        {
            // Null counts as empty, and the only rule is a length of at least 6 characters.
            return (p ?? "").Length >= 6 ? "" : "Use at least 6 characters.";
        }

        // --- log-in ---

        /// <summary>How long log-in still waits after too many wrong passwords - 0 when fine, else seconds to wait.</summary>
        public static int WaitSeconds { get { return Math.Max(0, (int)Math.Ceiling((_waitUntil - DateTime.Now).TotalSeconds)); } }

        public static string LogIn(string name, string password)
        {
            // While waiting, the password is not checked at all and no attempt is logged.
            if (WaitSeconds > 0) return string.Format("Too many wrong passwords - wait {0} seconds and try again.", WaitSeconds);
            Ensure();
            // Names are trimmed and compared ignoring case, so the first account whose name
            // matches wins.
            UserAccount u = System.Linq.Enumerable.FirstOrDefault(S.Users, x => string.Equals(x.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
            if (u == null || u.Disabled || GroupOf(u) == null || !VerifyPassword(u, password))
            {
                // An unknown name still goes through a full hash with the default round count, so
                // it takes about as long as a real account.
                if (u == null) VerifyPassword(new UserAccount { Salt = Convert.ToBase64String(new byte[16]), Hash = Convert.ToBase64String(new byte[32]) }, password);  // same time spent whether the name exists - names are not a lock
                Log("WRONG    log-in for \"" + (name ?? "").Trim() + "\"" + (u != null && u.Disabled ? " (account switched off)" : ""));
                // The fifth failure in a row starts a 30-second wait and resets the count; the
                // count is shared by all names and kept only in memory.
                if (++_fails >= 5) { _fails = 0; _waitUntil = DateTime.Now.AddSeconds(30); return "Too many wrong passwords - wait 30 seconds and try again."; }
                // Only an existing account that is switched off gets told so; every other failure
                // gets the same message.
                return u == null || !u.Disabled ? "The name or password isn't right." : "This account is switched off. Ask an administrator.";
            }
            _fails = 0;
            Current = u;
            Log("LOG IN   " + u.Name + "  (" + GroupOf(u).Name + ")");
            RaiseChanged();
            return "";
        }

        private static int _fails;

        private static DateTime _waitUntil = DateTime.Now;    // not MinValue: WaitSeconds casts the gap to int, which overflows on that span

        /// <summary>Log in as the configured automatic account, if that still exists and is switched on.</summary>
        public static bool AutoLogIn()
        {
            Ensure();
            // An empty or stale AutoLogonUserId matches no user, so the start falls back to the
            // normal log-in.
            UserAccount u = System.Linq.Enumerable.FirstOrDefault(S.Users, x => x.Id == S.AutoLogonUserId && !x.Disabled);
            if (u == null || GroupOf(u) == null) return false;
            Current = u;
            Log("LOG IN   " + u.Name + "  (" + GroupOf(u).Name + ")  automatic");
            RaiseChanged();
            return true;
        }

        public static void LogOff(string why)
        {
            if (Current != null) Log("LOG OFF  " + Current.Name + "  " + why);
            Current = null;
            RaiseChanged();
        }

        /// <summary>Re-read who is logged in and what their group may do - after the rules have been changed in the settings window (a colleague switching someone's group to "can't change settings" must mean THEM, now).</summary>
        public static void Refresh()
        {
            if (Current != null)
            {
                UserAccount u = System.Linq.Enumerable.FirstOrDefault(S.Users ?? new List<UserAccount>(), x => x.Id == Current.Id && !x.Disabled);
                // Also logs out a user who was switched off or whose account was removed.
                Current = Enabled ? u : null;            // gone or off now - and with users switched off there is no-one to be logged in any more
            }
            // Raised even when nobody is logged in, so the screens update after any change to the
            // rules.
            RaiseChanged();
        }

        /// <summary>"" when there is somebody who can still get back in to manage users and rights - else the reason to stop (everybody switched off or gone is a lock only --reset-users can open).</summary>
        public static string LockoutProblem(List<UserAccount> users, List<UserGroup> groups)
        {
            // Needs at least one switched-on user with a password in a group that has ManageUsers;
            // an account without a password can't log in, so it doesn't count.
            if (!System.Linq.Enumerable.Any(users, u => !u.Disabled && u.HasPassword && System.Linq.Enumerable.Any(groups, g => g.Id == u.GroupId && g.Has(Perm.ManageUsers))))
                return "There must be at least one switched-on user with a password in a group that has \"Manage users and rights\" (normally Administrators) - otherwise nobody could change users or rights any more.";
            return "";
        }

        // --- reset ---

        /// <summary>The promise: --reset-users switches "Require log in" off and saves, so the next start has no log-in screen. Never clears the users themselves (they are useful again the moment it is switched back on).</summary>
        public static void ResetFromCommandLine()
        {
            S.UsersEnabled = false;
            // Cleared too, so the next log-in screen doesn't log someone in automatically when
            // log-in is switched back on.
            S.AutoLogonUserId = "";
            Log("RESET    \"Require log in\" switched off with --reset-users by Windows user " + Environment.UserName);
            // Saved right away, so it still takes effect if the program stops straight after.
            ConfigStore.SaveNow();
        }

        // --- the access log ---

        public static string LogFile { get { return Path.Combine(ConfigStore.Folder, "access.log"); } }

        private static readonly object _logLock = new object();

        /// <summary>One line per log-in, log-off and refusal, with the user's name and when. Quietly re-creates the file if it's gone.</summary>
        public static void Log(string line)
        {
            try
            {
                lock (_logLock)
                {
                    // Creates the folder if needed, so the first line can be written on a fresh
                    // install.
                    Directory.CreateDirectory(ConfigStore.Folder);
                    FileInfo fi = new FileInfo(LogFile);
                    // 2097152 bytes is 2 MB; each rotation overwrites the previous .old file.
                    if (fi.Exists && fi.Length > 2097152) { File.Copy(LogFile, LogFile + ".old", true); File.Delete(LogFile); }  // past 2 MB the old lines move to .old - two files at most
                    File.AppendAllText(LogFile, string.Format("{0:yyyy-MM-dd HH:mm:ss}  {1}\r\n", DateTime.Now, line), Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
