using System;
using System.Collections.Generic;

namespace MxScout.Core
{
    /// <summary>The user's choices (File > Settings and elsewhere); part of AppConfig.</summary>
    public class AppSettings
    {
        // ---- live view and tiles ----
        public bool AutoThrottle = true;
        public int FpsSingle = 15, FpsSmallGrid = 10, FpsMediumGrid = 5, FpsLargeGrid = 2;
        public int PreviewQuality = 60;
        public bool PauseWhenMinimized = true;
        public bool KeepAspect = true;
        public bool ShowNames = true;
        public bool ShowStats;
        public int TileGap = 2;

        // ---- navigator, PTZ and soft buttons ----
        public bool NavLayoutsOpen = true, NavSourcesOpen = true, NavButtonsOpen = true;
        public bool PtzOpen = true;
        public string PtzMode = "";                 // "local" = zoom in MxScout only
        public int PtzSpeed = 3;
        public bool PtzClickCenter;
        public List<SoftButton> SoftButtons;        // null until SoftButtons.Ensure fills it
        public bool SoftButtonsCustom;
        public bool CameraSoftButtons = true;       // also show the camera's own soft buttons

        // ---- sound, playback and export ----
        public bool SoundMuted;
        public int SoundVolume = 80;
        public bool PlaybackLinkAll;
        public string ExportFolder = "";            // "" = the default export folder
        public bool ExportSound = true;

        // ---- recording locations ----
        public List<RecordingLocation> RecordingLocations = new List<RecordingLocation>();
        public bool AutoAddRecordingFolders = true;
        public List<string> IgnoredRecordingFolders = new List<string>();

        // ---- finding and watching cameras ----
        public bool TryFactoryLogin = true;
        public bool WatchForCameras = true;
        public bool HealingMode = true;
        public List<string> WatchRanges = new List<string>();
        public List<string> IgnoredCameras = new List<string>();   // MACs, or IPs for devices without one
        public List<string> RemoteSites = new List<string>();      // "name|host|first port|last port" lines

        // ---- start-up, updates, configuration repository ----
        public bool ReopenLastLayout = true;
        public bool AutoUpdate = true;
        public bool ConfigRepoAuto = true;
        public string ConfigRepoFolder = "";        // "" = in the settings folder

        // ---- users ----
        public bool UsersEnabled;
        public List<UserAccount> Users = new List<UserAccount>();
        public List<UserGroup> Groups = new List<UserGroup>();
        public string AutoLogonUserId = "";
        public int LockAfterMinutes;
    }

    /// <summary>A folder or share where cameras record.</summary>
    public class RecordingLocation
    {
        public string Path = "", User = "", PasswordProtected = "";
    }
}
