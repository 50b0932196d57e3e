using System;
using System.IO;
using System.Xml.Serialization;
using System.Threading;

namespace MxScout.Core {
    /// <summary>Loads/saves the user config and provides safe access. Panels read via getters at use-time,
    /// writes go through an update mini-api which rings a Changed event.</summary>
    public static class ConfigStore {
        public static AppConfig Config { get; private set; } = new AppConfig();
        public static bool IsFirstRun { get; private set; }
        public static event Action<string> Changed; // what key changed

        public static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belvelor", "MxScout"); } }
        public static string FilePath { get { return Path.Combine(Folder, "MxScout.xml"); } }

        public static void Load() {
            // First run is "no main file and no .bak": a save stopped between deleting the main
            // file and moving the new one in leaves only the .bak, which is then read below.
            IsFirstRun = !File.Exists(FilePath) && !File.Exists(FilePath + ".bak");
            if (IsFirstRun) { Config = new AppConfig(); return; }
            try { Config = ReadFile(FilePath); }
            catch { try { Config = ReadFile(FilePath + ".bak"); } catch { Config = new AppConfig(); } }
            if (Config.Settings == null) Config.Settings = new AppSettings();
        }
        static AppConfig ReadFile(string path) { var ser = new XmlSerializer(typeof(AppConfig)); using (var fs = File.OpenRead(path)) return (AppConfig)ser.Deserialize(fs); }

        public static void NotifyChanged(string what) {
            // A throwing subscriber must stop neither the other subscribers nor the save.
            foreach (Action<string> h in Changed?.GetInvocationList() ?? new Delegate[0]) { try { h(what); } catch { } }
            ScheduleSave();
        }

        static Timer _saveTimer;
        static readonly object _lock = new object();
        public static void ScheduleSave() {
            lock (_lock) {
                // Debounce: each change pushes the single 500 ms save further out, so bursts write
                // once.
                if (_saveTimer == null) _saveTimer = new Timer(_ => SaveNow(), null, 500, Timeout.Infinite);
                else _saveTimer.Change(500, Timeout.Infinite);
            }
        }
        public static void SaveNow() {
            lock (_lock) {
                try {
                    Directory.CreateDirectory(Folder);
                    string tmp = FilePath + ".tmp";
                    var ser = new XmlSerializer(typeof(AppConfig));
                    // Writes to .tmp first so a failed serialize leaves the current file intact.
                    using (var fs = File.Create(tmp)) ser.Serialize(fs, Config);
                    // The previous file becomes .bak before being replaced; Move won't overwrite,
                    // hence the Delete.
                    if (File.Exists(FilePath)) { try { File.Copy(FilePath, FilePath + ".bak", true); } catch { } File.Delete(FilePath); }
                    File.Move(tmp, FilePath);
                } catch { }
            }
        }
    }
}
