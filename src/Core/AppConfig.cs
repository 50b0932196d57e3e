using System;
using System.Collections.Generic;
using System.Linq;

namespace MxScout.Core
{
    /// <summary>Everything MxScout keeps between runs (ConfigStore reads and writes it as XML).</summary>
    public class AppConfig
    {
        public AppSettings Settings = new AppSettings();
        public List<Camera> Cameras = new List<Camera>();
        public List<NavNode> Layouts = new List<NavNode>();        // the top level of the navigator
        public bool FirstRunDone;
        public string LastLayoutId = "";
        public string LastVersionSeen = "";
        public string WindowPlacement = "";
        public int NavigatorWidth, NavigatorSplit;

        public IEnumerable<NavNode> AllNodes()
        {
            var stack = new Stack<NavNode>(Enumerable.Reverse(Layouts));
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                yield return n;
                for (int i = n.Children.Count - 1; i >= 0; i--) stack.Push(n.Children[i]);
            }
        }

        public NavNode FindNode(string id)
        {
            return string.IsNullOrEmpty(id) ? null : AllNodes().FirstOrDefault(n => n.Id == id);
        }

        public Camera FindCamera(string id)
        {
            return string.IsNullOrEmpty(id) ? null : Cameras.FirstOrDefault(c => c.Id == id);
        }

        public Camera FindCameraByMac(string mac)
        {
            string m = Net.NormalizeMac(mac);
            return m == "" ? null : Cameras.FirstOrDefault(c => Net.NormalizeMac(c.Mac) == m);
        }

        public Camera FindCameraByHost(string host, int port)
        {
            return Cameras.FirstOrDefault(c => string.Equals(c.Host, host, StringComparison.OrdinalIgnoreCase) && c.Port == port);
        }

        /// <summary>The cameras of a layout in slot order, skipping empty slots and unknown IDs.</summary>
        public List<Camera> AssignedCameras(NavNode layout)
        {
            return layout.CameraIds.Select(FindCamera).Where(c => c != null).ToList();
        }

        /// <summary>The list that holds the node: Layouts for a top-level one, null when not found.</summary>
        public List<NavNode> ParentListOf(NavNode node)
        {
            if (Layouts.Contains(node)) return Layouts;
            return AllNodes().Select(n => n.Children).FirstOrDefault(c => c.Contains(node));
        }
    }
}
