using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Xml.Serialization;

namespace MxScout.Core
{
    /// What the live tile actually shows, derived from the camera's answers.
    public enum DeviceState
    {
        Checking,          // access on its way still
        Ready,             // picture comes
        NeedsPassword,     // this camera needs its own user
        Error,             // camera error (timeout, wrong port, no license...)
        DifferentSubnet,   // PC and camera are in different address ranges
        NotMobotix,        // the server replied with data that is not from a MOBOTIX camera
        /// <summary>
        /// Distinct from Error: the live link is down but recording on the camera continues.
        /// </summary>
        Recording,         // the tile is reconnecting while the recording on the camera keeps running
        Available,         // a sighting only, with nothing to act on; the watcher ignores it
    }

    /// <summary>
    /// One frame's slice within a buffer: Offset and Length locate it, Ts is its timestamp, Key
    /// marks a key frame.
    /// </summary>
    public struct MxFrame
    {
        public int Offset;
        public int Length;
        public long Ts;
        public bool Key;
    }
}
