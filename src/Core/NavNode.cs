using System;
using System.Collections.Generic;

namespace MxScout.Core
{
    /// <summary>A layout or a folder of layouts in the navigator tree.</summary>
    public class NavNode
    {
        /// <summary>A new random ID per node; New Layout, New Folder and Duplicate never set it.</summary>
        public string Id = Guid.NewGuid().ToString("N");
        public string Name = "";
        public NavKind Kind;
        public bool Expanded;
        public List<string> CameraIds = new List<string>();      // "" = an empty slot of a Fixed grid
        public List<NavNode> Children = new List<NavNode>();
        public GridMode Grid;
        public int Columns, Rows;

        public bool IsFolder { get { return Kind == NavKind.Folder; } }
    }
}
