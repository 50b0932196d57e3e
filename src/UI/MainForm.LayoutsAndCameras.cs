/*
 * Builds the right-click menus for the layout tree, the camera list, the grid and single tiles,
 * and runs the dialogs and edits behind them: scanning, adding cameras, creating, copying and
 * deleting layouts and folders, removing cameras, setting passwords and changing grid shape. Every
 * edit changes ConfigStore.Config in place, then calls ConfigStore.NotifyChanged with "layouts" or
 * "cameras" and rebuilds the affected view (tree, camera list or grid). Each menu is built new on
 * each call, and its Opening event runs Tidy over its items just before it appears.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Media;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Chooses the target folder for "New Layout" and "New Folder": the clicked node if it is a
        /// folder, otherwise the nearest folder above it from ParentFolderOf. When neither exists,
        /// null is passed on. Layout nodes then get rename, delete, duplicate and playback items;
        /// camera nodes under a layout get remove, tool and property items.
        /// </summary>
        private ContextMenuStrip BuildTreeMenu(TreeNode node)
        {
            var m = new ContextMenuStrip();
            m.Opening += (s0, e0) => Tidy(m.Items);
            var folder = node?.Tag as NavNode;
            // A layout is not a valid folder target, so it is cleared here and the lambdas fall
            // back to the layout's enclosing folder.
            if (folder != null && !folder.IsFolder) folder = null;
            m.Items.Add(MI("New Layout here...", "newlayout", Keys.None, delegate (object s, EventArgs e) { NewLayout(folder ?? ParentFolderOf(node)); }));
            m.Items.Add(MI("New Folder here...", "newfolder", Keys.None, delegate (object s, EventArgs e) { NewFolder(folder ?? ParentFolderOf(node)); }));
            var nn = node?.Tag as NavNode;
            if (nn != null)
            {
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add(MI("Rename  (F2)", "rename", Keys.None, delegate (object s, EventArgs e) { node.BeginEdit(); }));
                m.Items.Add(MI("Delete", "delete", Keys.None, delegate (object s, EventArgs e) { DeleteSelectedNode(); }));
                if (!nn.IsFolder)
                {
                    m.Items.Add(new ToolStripSeparator());
                    m.Items.Add(MI("Duplicate Layout", null, Keys.None, delegate (object s, EventArgs e)
                    {
                        // The copy gets its own CameraIds list, so later edits to either layout
                        // leave the other alone. Grid mode and size are carried over.
                        var copy = new NavNode { Kind = NavKind.Layout, Name = nn.Name + " (copy)", CameraIds = new List<string>(nn.CameraIds), Grid = nn.Grid, Columns = nn.Columns, Rows = nn.Rows };
                        // When ParentListOf finds no parent list, the top-level Layouts list is
                        // used. If nn is not in that list, IndexOf gives -1 and the copy is
                        // inserted at index 0.
                        var parentList = ConfigStore.Config.ParentListOf(nn) ?? ConfigStore.Config.Layouts;
                        parentList.Insert(parentList.IndexOf(nn) + 1, copy); ConfigStore.NotifyChanged("layouts"); RebuildTree();
                    }));
                    // Selects this layout's tree node and all tiles, then switches to playback
                    // mode, in that order.
                    m.Items.Add(MI("Play Back This Layout", "playback", Keys.None, delegate (object s, EventArgs e) { _tree.SelectedNode = node; _grid.SelectAll(); SetMode(ViewMode.Playback); }));
                }
            }
            else
            {
                var cam = node?.Tag as Camera;
                if (cam != null)
                {
                    // "Remove from" is offered only when the camera node's parent is a layout,
                    // because the lambda edits that layout's CameraIds.
                    var lay = node.Parent?.Tag as NavNode;
                    if (lay != null)
                    {
                        m.Items.Add(new ToolStripSeparator());
                        m.Items.Add(MI("Remove from \"" + lay.Name + "\"", "delete", Keys.None, delegate (object s, EventArgs e) {
                            // Only the first matching slot is changed. In a Fixed grid the slot is
                            // blanked to keep the other cameras in place, so [A,B,C] becomes
                            // [A,"",C]. In Auto it is removed, giving [A,C].
                            int i = lay.CameraIds.IndexOf(cam.Id);
                            if (i >= 0)
                            {
                                if (lay.Grid == GridMode.Fixed) lay.CameraIds[i] = ""; else lay.CameraIds.RemoveAt(i);
                            }
                            // The grid is rebuilt only when it is showing the layout that was
                            // edited.
                            ConfigStore.NotifyChanged("layouts"); RebuildTree(); if (_grid.Layout == lay) _grid.Rebuild();
                        }));
                        AddCameraTools(m, cam);
                        m.Items.Add(MI("Camera Properties...", "settings", Keys.None, delegate (object s, EventArgs e) { ShowCameraProps(cam); }));
                    }
                }
            }
            return m;
        }

        /// <summary>
        /// Starts at the parent and climbs past non-folder nodes (layouts), returning the first
        /// folder found. Returns null at the top level. A camera under a layout inside folder F
        /// gives F.
        /// </summary>
        private NavNode ParentFolderOf(TreeNode node)
        {
            var p = node?.Parent;
            while (p != null && !(p.Tag is NavNode nn && nn.IsFolder)) p = p.Parent;
            return p?.Tag as NavNode;
        }

        private ContextMenuStrip BuildKnownMenu()
        {
            var m = new ContextMenuStrip();
            m.Opening += (s0, e0) => Tidy(m.Items);
            // Every selected item's Tag is cast to Camera. The menu acts on the selection as it
            // was when the menu was built.
            var cams = _known.SelectedItems.Cast<ListViewItem>().Select(i => (Camera)i.Tag).ToList();
            if (cams.Count > 0)
            {
                // With several cameras selected, "Show", the camera tools and "Properties" use
                // only cams[0]. "Add to Layout", "New Layout" and passwords apply to all of them.
                m.Items.Add(MI("Show " + (cams.Count == 1 ? "This Camera" : "First Camera"), "camera", Keys.None, delegate (object s, EventArgs e) { ShowSingleCamera(cams[0]); }));
                // Offered only while the grid holds a layout, and its name is fixed into the item
                // text at build time.
                if (_grid.Layout != null) m.Items.Add(MI("Add to Layout \"" + _grid.Layout.Name + "\"", "layout", Keys.None, delegate (object s, EventArgs e) { foreach (var c in cams) _grid.AddCamera(c.Id); }));
                m.Items.Add(MI("New Layout with " + (cams.Count == 1 ? "This Camera" : $"These {cams.Count} Cameras") + "...", "newlayout", Keys.None, delegate (object s, EventArgs e) { NewLayout(null, cams); }));
                m.Items.Add(new ToolStripSeparator());
                AddCameraTools(m, cams[0]);
                m.Items.Add(MI("Camera Properties...", "settings", Keys.None, delegate (object s, EventArgs e) { ShowCameraProps(cams[0]); }));
                m.Items.Add(MI("User && Password...", "password", Keys.None, delegate (object s, EventArgs e) { SetPasswords(cams); }));
                m.Items.Add(new ToolStripSeparator());
                m.Items.Add(MI("Remove from MxScout...", "delete", Keys.None, delegate (object s, EventArgs e) { RemoveSelectedCameras(); }));
            }
            else
            {
                m.Items.Add(MI("Scan for Cameras...", "scan", Keys.None, delegate (object s, EventArgs e) { ShowScan(); }));
                m.Items.Add(MI("Add Camera by Address...", "addcam", Keys.None, delegate (object s, EventArgs e) { AddCameraByAddress(); }));
            }
            return m;
        }

        /// <summary>
        /// The preset sizes are square Fixed grids. Auto passes 0 x 0, which SetGrid does not store
        /// as Columns and Rows.
        /// </summary>
        private ContextMenuStrip BuildGridMenu()
        {
            var m = new ContextMenuStrip();
            m.Opening += (s0, e0) => Tidy(m.Items);
            m.Items.Add(MI("Auto Grid", "gridauto", Keys.None, delegate (object s, EventArgs e) { SetGrid(GridMode.Auto, 0, 0); }));
            m.Items.Add(MI("2 x 2", "grid2", Keys.None, delegate (object s, EventArgs e) { SetGrid(GridMode.Fixed, 2, 2); }));
            m.Items.Add(MI("3 x 3", "grid3", Keys.None, delegate (object s, EventArgs e) { SetGrid(GridMode.Fixed, 3, 3); }));
            m.Items.Add(MI("4 x 4", "grid4", Keys.None, delegate (object s, EventArgs e) { SetGrid(GridMode.Fixed, 4, 4); }));
            return m;
        }

        ContextMenuStrip _tileMenu;     // the last tile menu, disposed when the next one opens

        /// <summary>
        /// Items depend on the tile. An empty tile gets one disabled hint. A live tile offers
        /// instant replay, while other modes offer export. "Remove from" appears only when a layout
        /// is shown.
        /// </summary>
        private void ShowTileMenu(CameraTile tile, Point p)
        {
            // Each right-click makes a new menu; the one before is done by now and is let go here.
            _tileMenu?.Dispose();
            var m = _tileMenu = new ContextMenuStrip();
            m.Opening += (s0, e0) => Tidy(m.Items);
            if (tile.Camera != null)
            {
                var cam = tile.Camera;
                m.Items.Add(MI(_grid.MaximizedTile == tile ? "Back to the Grid  (Esc)" : "Show Full Size  (double-click)", "fullscreen", Keys.None, delegate (object s, EventArgs e) { _grid.ToggleMaximize(tile); }));
                // The tile is made active before InstantReplay(60) runs, and the 60 is in seconds,
                // matching the item's "1 minute ago".
                if (tile.Mode == ViewMode.Live) m.Items.Add(MI("Instant Replay (1 minute ago)", "replay", Keys.None, delegate (object s, EventArgs e) { _grid.SetActive(tile); InstantReplay(60); }));
                else m.Items.Add(MI("Export This Camera...", "export", Keys.None, delegate (object s, EventArgs e) { ShowExport(cam); }));
                m.Items.Add(MI("Return to Home View  (Home)", null, Keys.None, delegate (object s, EventArgs e) { _ptz.HomeFor(tile); }, "Back to the camera's normal full picture: MxScout's zoom off, and the camera's own zoom (vPTZ) back to 1x and centered."));
                m.Items.Add(MI("Save Snapshot", "snapshot", Keys.None, delegate (object s, EventArgs e) { Snapshot(tile); }));
                // CopyPicture can return null, for example with no frame yet, and then the
                // clipboard is left unchanged.
                m.Items.Add(MI("Copy Picture", null, Keys.None, delegate (object s, EventArgs e) { var bmp = tile.CopyPicture(); if (bmp != null) Clipboard.SetImage(bmp); }));
                m.Items.Add(new ToolStripSeparator());
                AddCameraTools(m, cam);
                m.Items.Add(MI("Camera Properties...", "settings", Keys.None, delegate (object s, EventArgs e) { ShowCameraProps(cam); }));
                if (_grid.Layout != null)
                {
                    m.Items.Add(new ToolStripSeparator());
                    m.Items.Add(MI("Remove from \"" + _grid.Layout.Name + "\"", "delete", Keys.None, delegate (object s, EventArgs e) { _grid.RemoveTileCamera(tile); }));
                }
            }
            else m.Items.Add(new ToolStripMenuItem("Drag a camera here from VIDEO SOURCES") { Enabled = false });
            // p is in the tile's own client coordinates.
            m.Show(tile, p);
        }

        // === scan / dialogs ================================================================================
        private void ShowScan()
        {
            // Whatever the dialog result, first run is marked done and cameras are announced
            // changed. The created layout is selected if the scan made one; otherwise the grid is
            // rebuilt to pick up new cameras.
            using (var dlg = new ScanForm(_tips))
            {
                dlg.ShowDialog(this);
                ConfigStore.Config.FirstRunDone = true;
                ConfigStore.NotifyChanged("cameras");
                RebuildTree(); RebuildKnown();
                if (dlg.CreatedLayout != null) SelectLayout(dlg.CreatedLayout); else _grid.Rebuild();
            }
        }

        /// <summary>
        /// The scan opens only on a first run with no cameras. BeginInvoke defers it to the message
        /// loop, so the caller finishes before the modal dialog opens.
        /// </summary>
        private void FirstRun()
        {
            var cfg = ConfigStore.Config;
            if (cfg.FirstRunDone || cfg.Cameras.Count > 0) return;
            BeginInvoke(new Action(ShowScan));
        }

        private void OpenStartLayout()
        {
            var cfg = ConfigStore.Config;
            // The last layout is used only when ReopenLastLayout is set and its id still finds a
            // node. A missing id or a folder falls back to the first layout in AllNodes order,
            // then to an empty grid.
            var start = cfg.Settings.ReopenLastLayout ? cfg.FindNode(cfg.LastLayoutId) : null;
            if (start == null || start.IsFolder) start = cfg.AllNodes().FirstOrDefault(x => !x.IsFolder);
            if (start != null) SelectLayout(start);
            else { _grid.ShowNothing(); UpdateTitleAndStatus(); }
        }

        // Show a layout page in the grid and highlight its entry in the VIDEO SOURCES tree.
        private void SelectLayout(NavNode n)
        {
            // The tree is rebuilt first so that a just-added node has a TreeNode to find.
            RebuildTree();
            TreeNode found = null;
            // Searches the whole tree recursively without stopping early, so if a node appeared
            // twice the last match would win.
            void Find(TreeNodeCollection c) { foreach (TreeNode x in c) { if (x.Tag == n) found = x; Find(x.Nodes); } }
            Find(_tree.Nodes);
            // Selecting the tree node is left to show the layout. The direct ShowLayout path runs
            // only when no tree node refers to n.
            if (found != null) { _tree.SelectedNode = found; found.EnsureVisible(); }
            else { _grid.ShowLayout(n); AfterShow(); }
        }

        private void AddCameraByAddress()
        {
            using (var dlg = new ScanForm(_tips))
            {
                // Once the scan dialog is on screen, its button with this exact text is clicked to
                // jump straight to address entry. If no button has that text, the dialog just
                // opens normally.
                dlg.Shown += (s, e) => { var btn = FindButton(dlg, "Add by Address..."); btn?.PerformClick(); };
                dlg.ShowDialog(this);
            }
            // Runs whatever the dialog result, so any camera added inside it reaches the list.
            ConfigStore.NotifyChanged("cameras"); RebuildKnown();
        }

        /// <summary>
        /// Depth-first search through nested controls that returns the first Button whose Text
        /// matches exactly, or null.
        /// </summary>
        private static Button FindButton(Control root, string text)
        {
            foreach (Control c in root.Controls)
            {
                if (c is Button b && b.Text == text) return b;
                var found = FindButton(c, text); if (found != null) return found;
            }
            return null;
        }

        private void NewLayout(NavNode folder, List<Camera> cams = null)
        {
            // The suggested name is the camera's Display when exactly one camera is given,
            // otherwise "New Layout". A null result means the dialog was cancelled.
            var r = NewLayoutDialog.Ask(this, _tips, "New Layout", cams != null && cams.Count == 1 ? cams[0].Display : "New Layout", folder);
            if (r == null) return;
            var n = new NavNode { Kind = NavKind.Layout, Name = r.Item1 };
            // Camera ids are added in selection order, and a layout made from the tree starts
            // empty.
            if (cams != null) n.CameraIds.AddRange(cams.Select(c => c.Id));
            (r.Item2 != null ? r.Item2.Children : ConfigStore.Config.Layouts).Add(n);
            // The target folder is expanded so the new layout is visible when it is selected.
            if (r.Item2 != null) r.Item2.Expanded = true;
            ConfigStore.NotifyChanged("layouts"); SelectLayout(n);
        }

        private void NewFolder(NavNode parent = null)
        {
            var r = NewLayoutDialog.Ask(this, _tips, "New Folder", "New Folder", parent);
            if (r == null) return;
            var n = new NavNode { Kind = NavKind.Folder, Name = r.Item1 };
            (r.Item2 != null ? r.Item2.Children : ConfigStore.Config.Layouts).Add(n);
            ConfigStore.NotifyChanged("layouts"); RebuildTree();
        }

        private void DeleteSelectedNode()
        {
            var n = _tree.SelectedNode?.Tag as NavNode;
            if (n == null) return;
            string what = n.IsFolder ? "the folder \"" + n.Name + "\" and everything in it" : "the layout \"" + n.Name + "\"";
            if (MessageBox.Show(this, "Delete " + what + "?\n\nThe cameras stay in VIDEO SOURCES - only the layout page is removed.", "Delete", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Taking the node out of its parent list drops a folder's whole subtree with it. If
            // ParentListOf returns null, nothing is removed but views are still refreshed.
            ConfigStore.Config.ParentListOf(n)?.Remove(n);
            // The grid is cleared when it shows the deleted layout or, per IsInside, one inside a
            // deleted folder.
            if (_grid.Layout != null && (_grid.Layout == n || IsInside(_grid.Layout, n))) _grid.ShowNothing();
            ConfigStore.NotifyChanged("layouts"); RebuildTree(); UpdateTitleAndStatus();
        }

        private void RemoveSelectedCameras()
        {
            var cams = _known.SelectedItems.Cast<ListViewItem>().Select(i => (Camera)i.Tag).ToList();
            if (cams.Count == 0) return;
            if (MessageBox.Show(this, "Remove " + (cams.Count == 1 ? "\"" + cams[0].Display + "\"" : cams.Count.ToString() + " cameras") + " from MxScout?\n\nThey're also taken out of every layout. The cameras themselves and their recordings aren't touched.", "Remove Cameras", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var cfg = ConfigStore.Config;
            foreach (var c in cams)
            {
                cfg.Cameras.Remove(c);
                // For "folder" cameras, the recording folder goes on the ignore list unless
                // SamePath finds it already there, so the list gets no duplicates.
                if (c.Kind == "folder" && !cfg.Settings.IgnoredRecordingFolders.Any(x => RecordingSources.SamePath(x, c.RecordingFolder))) cfg.Settings.IgnoredRecordingFolders.Add(c.RecordingFolder);
                // Unlike the tree menu, every occurrence in every layout is cleared. The loop runs
                // backwards so RemoveAt does not shift slots still to be checked, and Fixed
                // layouts blank the slot instead.
                foreach (var lay in cfg.AllNodes().Where(x => !x.IsFolder))
                    for (int i = lay.CameraIds.Count - 1; i >= 0; i--)
                        if (lay.CameraIds[i] == c.Id) { if (lay.Grid == GridMode.Fixed) lay.CameraIds[i] = ""; else lay.CameraIds.RemoveAt(i); }
            }
            // A single-camera view of a removed camera is cleared. Layout tiles refresh through
            // the "cameras" notification.
            if (_grid.SingleCamera != null && cams.Contains(_grid.SingleCamera)) _grid.ShowNothing();
            ConfigStore.NotifyChanged("cameras");
        }

        private void SetPasswords(List<Camera> cams)
        {
            // The user box is prefilled from the first camera only. On OK, every selected camera
            // gets the same user and the protected password.
            using (var dlg = new PasswordDialog(_tips, cams.Count == 1 ? cams[0].Display : $"{cams.Count} cameras", cams[0].User))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                foreach (var c in cams) { c.User = dlg.User; c.PasswordProtected = Secrets.Protect(dlg.Password); }
                ConfigStore.NotifyChanged("cameras");
            }
        }

        private void ShowCameraProps(Camera cam)
        {
            using (var dlg = new CameraPropertiesForm(_tips, cam)) dlg.ShowDialog(this);
        }

        /// <summary>
        /// Needs a layout, because grid shape is stored on the layout.
        /// </summary>
        private void SetGrid(GridMode mode, int cols, int rows)
        {
            var n = _grid.Layout;
            if (n == null) { MessageBox.Show(this, "Pick a layout first - the grid shape belongs to a layout.", "Grid"); return; }
            // Going from Auto to Fixed, the requested size is grown until every non-empty camera
            // fits, widening first when cols <= rows. A 2x2 with 7 cameras becomes 3x2 (6), then
            // 3x3 (9). Fixed to Fixed is never grown, so cameras past the last slot are not
            // placed.
            if (mode == GridMode.Fixed && n.Grid == GridMode.Auto)
            {
                int live = n.CameraIds.Count(id => id.Length > 0);
                while (cols * rows < live) { if (cols <= rows) cols++; else rows++; }
            }
            n.Grid = mode; if (mode == GridMode.Fixed) { n.Columns = cols; n.Rows = rows; }
            // Auto has no fixed slots, so the blank placeholders Fixed mode keeps are dropped.
            if (mode == GridMode.Auto) n.CameraIds.RemoveAll(string.IsNullOrEmpty);
            ConfigStore.NotifyChanged("layouts"); _grid.Rebuild(); UpdateGridButtons(); UpdateTitleAndStatus();
        }

        private void CustomGrid()
        {
            string ans = InputDialog.Ask(this, _tips, "Custom Grid", "Columns x rows (for example 5x4 or 8x6):", "5x4");
            if (ans == null) return;
            // Takes the first "number x number" anywhere in the answer, with x, X or * and
            // optional spaces. Text with no match, or a cancelled dialog, changes nothing.
            var m = Regex.Match(ans, @"(\d+)\s*[xX*]\s*(\d+)");
            if (!m.Success) return;
            // Each side is clamped to the range 1 to 12. For example, "20x0" becomes 12 x 1; a digit
            // run too long for an int counts as more than 12.
            int Side(string v) => Math.Max(1, Math.Min(12, int.TryParse(v, out int c) ? c : 12));
            SetGrid(GridMode.Fixed, Side(m.Groups[1].Value), Side(m.Groups[2].Value));
        }

        /// <summary>
        /// Only exact 1x1, 2x2, 3x3 and 4x4 Fixed shapes check a button, so a custom 5x4 leaves all
        /// of them unchecked.
        /// </summary>
        private void UpdateGridButtons()
        {
            var n = _grid.Layout;
            _tbGridAuto.Checked = n != null && n.Grid == GridMode.Auto;
            _tbGrid1.Checked = n != null && n.Grid == GridMode.Fixed && n.Columns == 1 && n.Rows == 1;
            _tbGrid2.Checked = n != null && n.Grid == GridMode.Fixed && n.Columns == 2 && n.Rows == 2;
            _tbGrid3.Checked = n != null && n.Grid == GridMode.Fixed && n.Columns == 3 && n.Rows == 3;
            _tbGrid4.Checked = n != null && n.Grid == GridMode.Fixed && n.Columns == 4 && n.Rows == 4;
        }

    }
}
