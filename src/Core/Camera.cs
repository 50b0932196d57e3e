using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MxScout.Core
{
    /// <summary>A camera, or a recordings folder / set of clips shown as one (Kind). Stored in the
    /// config through XmlSerializer.</summary>
    public class Camera
    {
        /// <summary>A new random ID per camera; layouts refer to cameras by ID.</summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public string Host = "";
        public int Port = 80;
        public string User = "";
        public string PasswordProtected = "";        // Secrets.Protect text
        public string Mac = "";
        public string Model = "";
        public string Firmware = "";
        public string CameraReportedShare = "";
        public string Kind = "";                     // "" a camera, "folder" or "clips"
        public string RecordingFolder = "";
        public bool RecordingFolderManual;
        public string SourcePath = "";
        public List<string> ClipFiles = new List<string>();
        public string PlaybackVia = "";              // "", "files" or "camera"
        public string DisplayMode = "";
        public bool AudioMuted;
        public bool PtzSwapX;
        public List<string> PtzPresets = new List<string>();   // Ptz.cs: "number|kind|..." lines
        [XmlIgnore] public bool PtzAway;

        public string Display { get { return string.IsNullOrEmpty(Name) ? Host : Name; } }
        public bool IsRecordingOnly { get { return Kind == "folder" || Kind == "clips"; } }
        public bool IsLive { get { return !IsRecordingOnly; } }

        /// <summary>The camera's own http URL for a path.</summary>
        public string WebUrl(string path)
        {
            path = path ?? "";
            return CameraApi.BaseUrl(Host, Port) + (path.StartsWith("/") ? path : "/" + path);
        }
    }
}
