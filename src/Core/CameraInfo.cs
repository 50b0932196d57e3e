using System.IO.Compression;

namespace MxScout.Core
{
    /// <summary>Basic facts about a camera.</summary>
    public class CameraInfo
    {
        /// <summary>
        /// All fields start empty so a fact the camera didn't report reads as "" and not null.
        /// </summary>
        public string Model = "", Firmware = "", Name = "", FactoryIp = "", Mac = "", RecordingShare = "";
    }
}
