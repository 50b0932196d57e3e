/*
 * Builds and runs the navigator pane: a split view with a tree of layout folders and layouts over
 * a list of known cameras, plus section headers, a filter box and the soft-button and PTZ panels.
 * BuildNavigator wires the controls and their events once, and RebuildTree and RebuildKnown later
 * refill both views from ConfigStore.Config, filtered by the filter text and by Users visibility.
 * Selecting or activating an entry makes _grid show a layout or a single camera, and AfterShow
 * then refreshes the state that depends on it. Drag and drop carries ids in a DataObject:
 * "MxScout.NavNode" moves tree nodes, and camera drags carry the first id in
 * CameraTile.DragFormatCamera plus all ids comma-joined in "MxScout.CameraIds". _rebuildingTree is
 * set while the tree is refilled so that its events neither change the grid nor the saved config.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using MxScout.Core;

namespace MxScout.UI
{
    public partial class MainForm
    {
        /// <summary>
        /// Maps the two saved open flags to the split container. With both closed the whole _nav is
        /// hidden and its collapse flags are left as they were.
        /// </summary>
        private void ApplySections()
        {
            var cfg = ConfigStore.Config.Settings;
            bool lay = cfg.NavLayoutsOpen, src = cfg.NavSourcesOpen;
            _nav.Visible = lay || src;
            if (lay && src) { _nav.Panel1Collapsed = false; _nav.Panel2Collapsed = false; }
            else if (lay) { _nav.Panel1Collapsed = false; _nav.Panel2Collapsed = true; }
            else if (src) { _nav.Panel2Collapsed = false; _nav.Panel1Collapsed = true; }
            // The bottom "Video Sources" header appears only while that section is closed, so it
            // can still be reopened with the panel hidden.
            _hdrSourcesOut.Visible = !src;
            // Each header's Tag must hold an Action, or this cast throws; invoking it lets each
            // header update itself to the new flags.
            foreach (var h in new[] { _hdrLayouts, _hdrSourcesIn, _hdrSourcesOut }) ((Action)h.Tag)();
            ConfigStore.ScheduleSave();
        }

        private Control Header(string text) => new Label
        {
            Text = text, Dock = DockStyle.Top, Height = Dpi.S(24),
            Font = new Font("Segoe UI", Dpi.Pt(8.5f), FontStyle.Bold),
            ForeColor = Color.FromArgb(70, 80, 100), BackColor = Color.FromArgb(222, 228, 238),
            TextAlign = ContentAlignment.MiddleLeft, Padding = Dpi.Pad(6, 0, 0, 0)
        };

        /// <summary>
        /// The order of the Controls.Add calls below decides how docked controls stack, because
        /// WinForms docks the last-added control first; so the "Navigator" label added last sits
        /// above the filter, which sits above the controls added before it.
        /// </summary>
        private void BuildNavigator()
        {
            // These image keys are the ones RebuildTree and RebuildKnown assign, and the tree and
            // the camera list share the same ImageList.
            _treeIcons.Images.Add("folder", Icons.Get("folder", Dpi.S(18)));
            _treeIcons.Images.Add("layout", Icons.Get("layout", Dpi.S(18)));
            _treeIcons.Images.Add("camera", Icons.Get("camera", Dpi.S(18)));
            _treeIcons.Images.Add("film", Icons.Film(Dpi.S(18)));
            _treeIcons.Images.Add("online", Icons.OnlineDot(true, Dpi.S(18)));
            _treeIcons.Images.Add("offline", Icons.OnlineDot(false, Dpi.S(18)));
            _tree.ImageList = _treeIcons;
            _known.SmallImageList = _treeIcons;

            _tips.SetToolTip(_filter, "Type part of a name to show only the layouts and cameras that match. Clear it to show everything.");
            SetCue(_filter, "Filter layouts and cameras...");
            // Any filter change refills both views, since both use Matches.
            _filter.TextChanged += (s, e) => { RebuildTree(); RebuildKnown(); };
            _hdrLayouts = SectionHeader("Layouts", () => ConfigStore.Config.Settings.NavLayoutsOpen,
                () => { var x = ConfigStore.Config.Settings; x.NavLayoutsOpen = !x.NavLayoutsOpen; ApplySections(); });
            // Two headers toggle the same flag: this one sits inside Panel2 above the list, and
            // the one below docks to the bottom of _main.Panel1 for when the section is closed.
            _hdrSourcesIn = SectionHeader("Video Sources", () => ConfigStore.Config.Settings.NavSourcesOpen, ToggleSources);
            _hdrSourcesOut = SectionHeader("Video Sources", () => ConfigStore.Config.Settings.NavSourcesOpen, ToggleSources);
            _hdrSourcesOut.Dock = DockStyle.Bottom;
            _nav.Panel1.Controls.Add(_tree);
            _nav.Panel2.Controls.Add(_known);
            _nav.Panel2.Controls.Add(_hdrSourcesIn);
            _main.Panel1.Controls.Add(_nav);
            _main.Panel1.Controls.Add(_hdrSourcesOut);
            _main.Panel1.Controls.Add(_hdrLayouts);

            // Both panels get a delegate instead of a tile, so they read whichever tile is active
            // at the moment they act.
            _soft = new SoftButtonPanel(_tips, () => _grid.ActiveTile, RunMxAction);
            _main.Panel1.Controls.Add(_soft);
            _ptz = new PtzPanel(_tips, () => _grid.ActiveTile);
            _main.Panel1.Controls.Add(_ptz);
            // Applies the saved open or closed state before the first layout; this also schedules
            // a save.
            ApplySections();

            _main.Panel1.Controls.Add(_filter);
            _main.Panel1.Controls.Add(new Label
            {
                Text = "Navigator", Dock = DockStyle.Top, Height = Dpi.S(26),
                Font = new Font("Segoe UI", Dpi.Pt(10f), FontStyle.Bold),
                BackColor = Color.FromArgb(200, 212, 230),
                TextAlign = ContentAlignment.MiddleLeft, Padding = Dpi.Pad(6, 0, 0, 0)
            });

            _tips.SetToolTip(_tree, "LAYOUTS: your pages of cameras, organized in folders.\n\n" +
                "  Click a layout to show it.   Click a camera under a layout to show just that camera.\n" +
                "  Drag cameras from VIDEO SOURCES onto a layout's name to add them.\n" +
                "  Drag a layout onto a folder to move it.  F2 renames.  Right-click for more.");
            _tips.SetToolTip(_known, "VIDEO SOURCES: every camera MxScout knows.\n\n" +
                "  Click a camera to show it on its own.\n" +
                "  Drag cameras onto the grid (or onto a layout in the tree) to add them to a layout.\n" +
                "  Ctrl/Shift+click to select several, then drag them all at once.\n" +
                "  Right-click for Camera Properties (password, recordings folder) and more.");

            _known.Columns.Add("Camera", Dpi.S(180));
            _known.Columns.Add("IP Address", Dpi.S(100));
            _known.Columns.Add("Model", Dpi.S(60));
            _known.ShowItemToolTips = true;
            _known.Resize += (s2, e2) => FitKnownColumns();
            _tree.AfterSelect += Tree_AfterSelect;
            // Only layouts and folders can be renamed; camera nodes carry a Camera Tag and their
            // edit is cancelled.
            _tree.BeforeLabelEdit += (s, e) => { if (!(e.Node.Tag is NavNode)) e.CancelEdit = true; };
            _tree.AfterLabelEdit += Tree_AfterLabelEdit;
            _tree.ItemDrag += Tree_ItemDrag;
            _tree.DragOver += Tree_DragOver;
            _tree.DragEnter += Tree_DragOver;
            _tree.DragDrop += Tree_DragDrop;
            // The right-clicked node is selected first so that the menu acts on it; this also
            // raises AfterSelect and shows that node.
            _tree.NodeMouseClick += (s, e) => { if (e.Button == MouseButtons.Right) { _tree.SelectedNode = e.Node; BuildTreeMenu(e.Node).Show(_tree, e.Location); } };
            // A right-click on empty space opens the menu with a null node.
            _tree.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right && _tree.GetNodeAt(e.Location) == null) BuildTreeMenu(null).Show(_tree, e.Location); };
            // Delete is marked handled even when the permission check refuses.
            _tree.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) { if (Users.Check(Perm.EditLayouts, "delete a layout")) DeleteSelectedNode(); e.Handled = true; } };
            // Expansion is saved only for folders and only when the user caused it, not while
            // RebuildTree refills the tree.
            _tree.AfterExpand += (s, e) => { if (_rebuildingTree) return; var n = e.Node.Tag as NavNode; if (n != null && n.IsFolder) { n.Expanded = true; ConfigStore.ScheduleSave(); } };
            _tree.AfterCollapse += (s, e) => { if (_rebuildingTree) return; var n = e.Node.Tag as NavNode; if (n != null && n.IsFolder) { n.Expanded = false; ConfigStore.ScheduleSave(); } };
            _known.ItemDrag += (s, e) =>
            {
                // Every list item's Tag is a Camera, as RebuildKnown sets it.
                var cams = _known.SelectedItems.Cast<ListViewItem>().Select(i => (Camera)i.Tag).ToList();
                if (cams.Count == 0) return;
                var d = new DataObject();
                // The first id goes in the single-camera format, for drop targets that take one
                // camera; all ids go comma-joined, e.g. cameras A, B and C give "A,B,C".
                d.SetData(CameraTile.DragFormatCamera, cams[0].Id);
                d.SetData("MxScout.CameraIds", string.Join(",", cams.Select(c => c.Id)));
                _known.DoDragDrop(d, DragDropEffects.Copy);
            };
            _known.SelectedIndexChanged += (s, e) =>
            {
                // Only a left-mouse selection of exactly one item in the focused list switches the
                // grid, so keyboard moves and Ctrl/Shift multi-selection do not.
                if (_known.SelectedItems.Count == 1 && _known.Focused && System.Windows.Forms.Control.MouseButtons == MouseButtons.Left)
                    ShowSingleCamera((Camera)_known.SelectedItems[0].Tag);
            };
            _known.ItemActivate += (s, e) => { if (_known.SelectedItems.Count > 0) ShowSingleCamera((Camera)_known.SelectedItems[0].Tag); };
            _known.MouseUp += (s, e) => { if (e.Button == MouseButtons.Right) BuildKnownMenu().Show(_known, e.Location); };
            _known.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) { if (Users.Check(Perm.ManageCameras, "remove cameras")) RemoveSelectedCameras(); e.Handled = true; } };
            // For a drop on the grid, AddExtraDroppedCameras adds the ids after the first from a
            // multi-camera drag.
            _grid.DragDrop += (s, e) => AddExtraDroppedCameras(e.Data);
        }

        private static void SetCue(TextBox box, string cue)
        {
            // The cue banner needs a window handle, so it is set once the handle exists; wParam 1
            // keeps it shown while the box has focus, and any failure is ignored.
            box.HandleCreated += (s, e) => { try { SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, cue); } catch { } };
        }

        /// <summary>
        /// Compares leading digit runs as numbers, e.g. "2 Door" before "10 Lobby", and falls back
        /// to an ordinal case-insensitive compare. If either side has no leading digits, the
        /// numbers are equal ("5a" and "05b"), or a run does not fit a long, the whole strings are
        /// compared, so "Cam 10" sorts before "Cam 2".
        /// </summary>
        private static int NaturalCompare(string a, string b)
        {
            var na = System.Text.RegularExpressions.Regex.Match(a ?? "", @"^\d+");
            var nb = System.Text.RegularExpressions.Regex.Match(b ?? "", @"^\d+");
            if (na.Success && nb.Success && long.TryParse(na.Value, out var ia) && long.TryParse(nb.Value, out var ib) && ia != ib)
                return ia.CompareTo(ib);
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A blank or whitespace filter matches everything; null text is treated as empty and so
        /// fails any other filter.
        /// </summary>
        private bool Matches(string text)
            => _filter.Text.Trim().Length == 0 || (text ?? "").IndexOf(_filter.Text.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

        public void RebuildTree()
        {
            _rebuildingTree = true;
            // The selection is remembered by id, because the nodes are recreated. A camera is
            // keyed as "cameraId|layoutId" since the same camera can sit under several layouts.
            string selId = (_tree.SelectedNode?.Tag as NavNode)?.Id;
            string selCam = _tree.SelectedNode?.Tag is Camera sc ? sc.Id + "|" + (_tree.SelectedNode.Parent?.Tag as NavNode)?.Id : null;
            _tree.BeginUpdate();
            _tree.Nodes.Clear();
            TreeNode toSelect = null;
            void Add(TreeNodeCollection host, List<NavNode> nodes)
            {
                foreach (var n in nodes)
                {
                    if (n.IsFolder)
                    {
                        // A folder the user may not see is skipped with its whole subtree.
                        if (Users.Enabled && Users.Current != null && !Users.CanSeeLayout(n.Id)) continue;
                        // A folder is kept if its name or anything below it matches; its children
                        // are then filtered one by one.
                        if (_filter.Text.Trim().Length > 0 && !SubtreeMatches(n)) continue;
                        var fn = host.Add("folder:" + n.Id, n.Name, "folder", "folder");
                        fn.Tag = n;
                        Add(fn.Nodes, n.Children);
                        if (n.Id == selId) toSelect = fn;
                    }
                    else
                    {
                        if (Users.Enabled && Users.Current != null && !Users.CanSeeLayout(n.Id)) continue;
                        // A layout is kept if its name or any assigned camera's display name
                        // matches; once kept, all of its cameras the user can see are listed, not
                        // only the matching ones.
                        if (_filter.Text.Trim().Length > 0 && !Matches(n.Name) &&
                            !ConfigStore.Config.AssignedCameras(n).Any(c => Matches(c.Display))) continue;
                        var ln = host.Add("layout:" + n.Id, n.Name, "layout", "layout");
                        ln.Tag = n;
                        if (n.Id == selId) toSelect = ln;
                        foreach (var c in ConfigStore.Config.AssignedCameras(n))
                        {
                            if (!Users.CanSee(c)) continue;
                            var item = ln.Nodes.Add("cam:" + n.Id + ":" + c.Id, c.Display, "camera", "camera");
                            if (c.Id + "|" + n.Id == selCam) toSelect = item;
                            if (c.IsRecordingOnly) { item.ImageKey = item.SelectedImageKey = "film"; }
                            else { bool? on = CameraWatcher.IsOnline(c); item.ImageKey = item.SelectedImageKey = !on.HasValue ? "camera" : on.Value ? "online" : "offline"; }
                            item.Tag = c;
                            item.ToolTipText = ConfigStore.Config.AssignedCameras(n).Count > 1
                                ? "Click to watch just this camera"
                                : "Click to open this layout";
                        }
                    }
                }
            }
            Add(_tree.Nodes, ConfigStore.Config.Layouts);
            _tree.ShowNodeToolTips = true;
            // The selection is restored while _rebuildingTree is still true, so Tree_AfterSelect
            // ignores it and the grid is not changed.
            if (toSelect != null) _tree.SelectedNode = toSelect;
            _tree.EndUpdate();
            _rebuildingTree = false;
        }

        /// <summary>
        /// Recurses through nested folders. Layouts are matched by their name or by the display
        /// names of their camera ids; an id with no camera gives null, which fails a non-empty
        /// filter.
        /// </summary>
        private bool SubtreeMatches(NavNode folder)
        {
            if (Matches(folder.Name)) return true;
            foreach (var child in folder.Children)
                if (child.IsFolder ? SubtreeMatches(child)
                    : Matches(child.Name) || child.CameraIds.Any(id => Matches(ConfigStore.Config.FindCamera(id)?.Display)))
                    return true;
            return false;
        }

        /// <summary>
        /// Builds a signature from every shown field of the filtered cameras plus the last
        /// recording scan time. If it and the item count are unchanged, only online icons and
        /// tooltips are updated in place; otherwise the list is rebuilt, keeping the selection by
        /// camera id.
        /// </summary>
        public void RebuildKnown()
        {
            // With users enabled but nobody logged in, the list is empty.
            var cams = ConfigStore.Config.Cameras.Where(c => Users.CanSee(c) && (!Users.Enabled || Users.Current != null) &&
                (Matches(c.Display) || Matches(c.Host))).ToList();
            string sig = string.Join("\n", cams.Select(c => c.Id + "|" + c.Display + "|" + c.Host + "|" + c.Port + "|" + c.Model + "|" + c.Firmware + "|" + c.Kind + "|" + c.Mac + "|" + c.RecordingFolder + "|" + c.PlaybackVia
                + "|" + c.ClipFiles.Count + "|" + c.SourcePath)) + "|" + RecordingLibrary.LastScan.Ticks;
            if (sig == _knownSig && _known.Items.Count == cams.Count)
            {
                foreach (ListViewItem item in _known.Items)
                {
                    var c = (Camera)item.Tag;
                    // Recording-only items have no online state to refresh.
                    if (c.IsRecordingOnly) continue;
                    bool? on = CameraWatcher.IsOnline(c);
                    string key = !on.HasValue ? "camera" : on.Value ? "online" : "offline";
                    if (item.ImageKey != key)
                    {
                        item.ImageKey = key;
                        // Swaps only the parenthesised status inside the tooltip built further
                        // down, which uses these same three texts.
                        item.ToolTipText = System.Text.RegularExpressions.Regex.Replace(item.ToolTipText,
                            @"\((checking\.\.\.|ONLINE|OFFLINE - not answering)\)",
                            "(" + (!on.HasValue ? "checking..." : on.Value ? "ONLINE" : "OFFLINE - not answering") + ")");
                    }
                }
                return;
            }
            _knownSig = sig;
            var selIds = new HashSet<string>(_known.SelectedItems.Cast<ListViewItem>().Select(i => ((Camera)i.Tag).Id));
            _known.BeginUpdate();
            _known.Items.Clear();
            var sorted = cams.ToList();
            sorted.Sort((a, b) => NaturalCompare(a.Display, b.Display));
            foreach (var c in sorted)
            {
                ArchiveCamera arch = RecordingLibrary.Match(c);
                if (c.IsRecordingOnly)
                {
                    // For recordings the address column shows what they are: kind "clips" with 1
                    // file gives "(clip)" and with 3 files "(3 clips)", and any other kind gives
                    // "(recordings)".
                    string kind = c.Kind == "clips" ? (c.ClipFiles.Count == 1 ? "(clip)" : $"({c.ClipFiles.Count} clips)") : "(recordings)";
                    var recordingsItem = new ListViewItem(new[] { c.Display, kind, c.Model }) { Tag = c, ImageKey = "film" };
                    recordingsItem.ToolTipText = c.Display + "   - recordings, no live camera\n" + c.SourcePath +
                        "\n\nPlays in Playback mode (F6). Click to show it.  Drag onto the grid or a layout.  Right-click for more.";
                    if (selIds.Contains(c.Id)) recordingsItem.Selected = true;
                    _known.Items.Add(recordingsItem);
                    continue;
                }
                bool? online = CameraWatcher.IsOnline(c);
                // The port is shown only when set and not 80, e.g. host cam1 with port 8080 gives
                // "cam1:8080", and with port 80 just "cam1".
                string addr = c.Host + (c.Port > 0 && c.Port != 80 ? ":" + c.Port : "");
                var item = new ListViewItem(new[] { c.Display, addr, c.Model })
                {
                    Tag = c,
                    ImageKey = !online.HasValue ? "camera" : online.Value ? "online" : "offline"
                };
                // The status text here must stay in the form the regex above replaces.
                item.ToolTipText = c.Display + "   (" + (!online.HasValue ? "checking..." : online.Value ? "ONLINE" : "OFFLINE - not answering") + ")\n"
                    + addr + "   MAC " + c.Mac + "\nModel " + c.Model + "  " + c.Firmware + "\n"
                    + (arch == null ? "Recordings: not found"
                        : arch.ThroughCamera ? "Recordings: played back through the camera (no recording folder reachable from this PC)"
                        : "Recordings: " + arch.Folder)
                    + "\n\nClick to show it.  Drag onto the grid or a layout.  Right-click for more.";
                if (selIds.Contains(c.Id)) item.Selected = true;
                _known.Items.Add(item);
            }
            _known.EndUpdate();
        }

        private void Tree_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // Selections made by RebuildTree are ignored. A layout is shown and remembered as the
            // last layout, and a camera node shows that camera alone; folders do nothing.
            if (_rebuildingTree) return;
            if (e.Node?.Tag is NavNode layout && !layout.IsFolder)
            {
                _grid.ShowLayout(layout);
                ConfigStore.Config.LastLayoutId = layout.Id;
                ConfigStore.ScheduleSave();
                AfterShow();
            }
            else if (e.Node?.Tag is Camera camera)
            {
                _grid.ShowSingle(camera);
                AfterShow();
            }
        }

        private void ShowSingleCamera(Camera c)
        {
            _grid.ShowSingle(c);
            AfterShow();
        }

        /// <summary>
        /// Runs after the grid's content changes. If there are playback tiles and all their cameras
        /// are recording-only, it jumps to the recordings, then updates the timeline, title and
        /// buttons.
        /// </summary>
        private void AfterShow()
        {
            RefreshModeState();
            var playbackCams = _grid.Tiles.Where(t => t.Camera != null && t.Mode == ViewMode.Playback).Select(t => t.Camera).ToList();
            if (playbackCams.Count > 0 && playbackCams.All(c => c.IsRecordingOnly))
                JumpToRecordings(false);
            UpdateTimelineArchives();
            UpdateTitleAndStatus();
            UpdateGridButtons();
        }

        private void Tree_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            // Permission is checked before the label. A null Label means the edit ended without a
            // change, and a blank name cancels the edit.
            if (!Users.Check(Perm.EditLayouts, "rename a layout")) { e.CancelEdit = true; return; }
            if (e.Label != null && e.Node.Tag is NavNode n)
            {
                if (e.Label.Trim().Length == 0) { e.CancelEdit = true; return; }
                n.Name = e.Label.Trim();
                ConfigStore.NotifyChanged("layouts");
                UpdateTitleAndStatus();
            }
        }

        private void Tree_ItemDrag(object sender, ItemDragEventArgs e)
        {
            // Without layout-edit permission no drag starts. Copy and Move are both allowed, and
            // Tree_DragOver picks the one that applies.
            if (!Users.Can(Perm.EditLayouts)) return;
            var node = (TreeNode)e.Item;
            var data = new DataObject();
            if (node.Tag is NavNode n) data.SetData("MxScout.NavNode", n.Id);
            else if (node.Tag is Camera c) data.SetData(CameraTile.DragFormatCamera, c.Id);
            _tree.DoDragDrop(data, DragDropEffects.Copy | DragDropEffects.Move);
        }

        private void Tree_DragOver(object sender, DragEventArgs e)
        {
            Point pt = _tree.PointToClient(new Point(e.X, e.Y));
            TreeNode target = _tree.GetNodeAt(pt);
            // Only the node under the pointer is highlighted; the previous one is reset when the
            // pointer moves on.
            if (!ReferenceEquals(_dropTarget, target))
            {
                if (_dropTarget != null) _dropTarget.BackColor = Color.Empty;
                _dropTarget = target;
                if (target != null) target.BackColor = Color.FromArgb(200, 225, 255);
            }
            if (e.Data.GetDataPresent("MxScout.NavNode"))
            {
                var n = ConfigStore.Config.FindNode(e.Data.GetData("MxScout.NavNode") as string);
                var dest = target?.Tag as NavNode;
                // A node may move anywhere except onto itself or into its own subtree; a null dest
                // (empty space) means the top level.
                e.Effect = n != null && !ReferenceEquals(dest, n) && !IsInside(dest, n) ? DragDropEffects.Move : DragDropEffects.None;
            }
            else if (e.Data.GetDataPresent(CameraTile.DragFormatCamera))
            {
                // Cameras may be dropped on a layout or on a camera node, which stands for its
                // parent layout; folders refuse them.
                var dest = (target?.Tag as NavNode) ?? target?.Parent?.Tag as NavNode;
                e.Effect = dest != null && !dest.IsFolder ? DragDropEffects.Copy : DragDropEffects.None;
            }
            else e.Effect = DragDropEffects.None;
        }

        /// <summary>
        /// True when node is folder itself or lies anywhere below it; nulls give false.
        /// </summary>
        private static bool IsInside(NavNode node, NavNode folder)
        {
            if (node == null || folder == null) return false;
            if (ReferenceEquals(node, folder)) return true;
            foreach (var c in folder.Children) if (IsInside(node, c)) return true;
            return false;
        }

        private void Tree_DragDrop(object sender, DragEventArgs e)
        {
            if (_dropTarget != null) _dropTarget.BackColor = Color.Empty;
            // The drop uses the node that the last DragOver highlighted instead of testing the
            // point again.
            TreeNode target = _dropTarget;
            _dropTarget = null;
            // The highlight is cleared above even for a user who may not drop.
            if (!Users.Check(Perm.EditLayouts, "change a layout by dragging")) return;
            var cfg = ConfigStore.Config;
            if (e.Data.GetDataPresent("MxScout.NavNode"))
            {
                var node = cfg.FindNode(e.Data.GetData("MxScout.NavNode") as string);
                if (node == null) return;
                NavNode dest = target?.Tag as NavNode;
                // The checks from DragOver are repeated, since its effect does not stop a drop
                // here.
                if (ReferenceEquals(dest, node) || IsInside(dest, node)) return;
                // The node leaves its old list before the target index is read. E.g. moving index
                // 0 before a sibling at 2 in the same list finds that sibling at 1 and inserts
                // there; an index of -1 falls back to 0.
                cfg.ParentListOf(node)?.Remove(node);
                if (dest == null) cfg.Layouts.Add(node);
                else if (dest.IsFolder) { dest.Children.Add(node); dest.Expanded = true; }
                else
                {
                    var siblings = cfg.ParentListOf(dest) ?? cfg.Layouts;
                    siblings.Insert(Math.Max(0, siblings.IndexOf(dest)), node);
                }
                ConfigStore.NotifyChanged("layouts");
                RebuildTree();
            }
            else if (e.Data.GetDataPresent(CameraTile.DragFormatCamera))
            {
                // Dropping cameras onto a layout in the tree adds them to it.
                var layout = (target?.Tag as NavNode) ?? target?.Parent?.Tag as NavNode;
                if (layout == null || layout.IsFolder) return;
                // Ids already in the layout are skipped, and new ones keep the dropped order.
                foreach (var id in DroppedIds(e.Data))
                    if (!layout.CameraIds.Contains(id)) layout.CameraIds.Add(id);
                ConfigStore.NotifyChanged("layouts");
                RebuildTree();
                // The grid is rebuilt only if it is showing the changed layout.
                if (ReferenceEquals(_grid.Layout, layout)) _grid.Rebuild();
            }
        }

        /// <summary>
        /// Prefers the comma-joined list and drops empty pieces; otherwise uses the single id, or
        /// returns an empty list.
        /// </summary>
        private static List<string> DroppedIds(IDataObject d)
        {
            if (d.GetDataPresent("MxScout.CameraIds"))
                return ((string)d.GetData("MxScout.CameraIds")).Split(',').Where(x => x.Length > 0).ToList();
            return d.GetData(CameraTile.DragFormatCamera) is string s ? new List<string> { s } : new List<string>();
        }

        /// <summary>
        /// Acts only on multi-camera drags while the grid shows a layout; the first id is skipped
        /// and each other id goes to _grid.AddCamera.
        /// </summary>
        private void AddExtraDroppedCameras(IDataObject d)
        {
            if (!Users.Check(Perm.EditLayouts, "add cameras to a layout by dragging")) return;
            if (_grid.Layout == null || !d.GetDataPresent("MxScout.CameraIds")) return;
            foreach (var id in DroppedIds(d).Skip(1)) _grid.AddCamera(id);
        }
    }
}
