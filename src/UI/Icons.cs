/*
 * Draws every image the UI uses in code and returns it at the requested pixel size. Get, Speaker,
 * Film, OnlineDot, StateDot and AppIcon all go through Draw, which makes a square bitmap and
 * scales its Graphics by px/16, so each painter writes its coordinates on a fixed 16-unit grid.
 * Get picks a drawing by name and often builds it from the shared helpers (Camera, Plus, Folder,
 * Grid, Triangle, Bar), drawing them one after another so later shapes cover earlier ones.
 * DrawSpeaker and DrawTape instead paint into a Graphics and rectangle the caller supplies, and
 * put its SmoothingMode back when they finish. The only state kept between calls is the cached
 * application icon.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using MxScout.Core;

namespace MxScout.UI
{
    /// <summary>
    /// Every picture the window shows, drawn here with GDI+ - the program ships no image files.
    /// Each small image is drawn on a 16 x 16 grid and scaled to the size asked for, so one
    /// drawing serves menus (16), the tree (18) and the toolbar (24) at any DPI.
    /// </summary>
    public static class Icons
    {
        /// <summary>
        /// The drawing palette. Ok is used for additions such as the plus badge and the export
        /// arrow. Bad is used for the live dot, the delete cross, the mute cross, the calendar
        /// header and the Error state. Accent is used for highlight strokes, and Ink for most glyph
        /// fills.
        /// </summary>
        public static readonly Color Ok = Color.FromArgb(30, 130, 50);
        public static readonly Color Bad = Color.FromArgb(200, 40, 40);
        public static readonly Color Accent = Color.FromArgb(0, 103, 184);
        public static readonly Color Ink = Color.FromArgb(40, 40, 40);
        /// <summary>The frame of a selected tile ("yellow frame" in the toolbar tips).</summary>
        public static readonly Color Selected = Color.FromArgb(255, 204, 0);

        /// <summary>
        /// Tells DrawSpeaker what to draw to the right of the speaker body. In this class, Speaker
        /// passes only Muted or Sounding.
        /// </summary>
        public enum SpeakerState { Muted, Sounding, Available }

        /// <summary>
        /// Null until the first AppIcon call. After that, every call returns this same Icon.
        /// </summary>
        private static Icon _app;

        /// <summary>One icon for every window; made once, because an icon handle is never freed.</summary>
        public static Icon AppIcon()
        {
            if (_app != null) return _app;
            // The bitmap is kept: under Mono the icon may still draw from it.
            var b = Draw(32, g =>
            {
                // The app icon is drawn at 32 px, so each grid unit covers 2 pixels. The dot at
                // (11.5, 1.5) with size 4 sits in the top-right corner above the camera body.
                Camera(g, Accent);
                using (var p = new SolidBrush(Selected)) g.FillEllipse(p, 11.5f, 1.5f, 4, 4);
            });
            _app = Icon.FromHandle(b.GetHicon());
            return _app;
        }

        /// <summary>The toolbar, menu and tree images by name; a new image each call. An unknown
        /// name gives an empty image, so a missing drawing never stops a menu from being built.</summary>
        public static Image Get(string name, int px)
        {
            // Each case below draws in 16-unit grid coordinates, and Draw scales them. At px 24
            // the scale is 1.5, so a point at (8, 8) lands on pixel (12, 12). A name that matches
            // no case paints nothing.
            return Draw(px, g =>
            {
                switch (name)
                {
                    case "camera": Camera(g, Ink); break;
                    // The base picture is drawn first and Plus is drawn after it. Plus starts with
                    // a white disk, so the badge covers the bottom-right corner of the base
                    // cleanly.
                    case "addcam": Camera(g, Ink); Plus(g, Ok); break;
                    case "scan":
                        // Magnifier: a circle spanning 2 to 10, with a handle from (9, 9) to (14,
                        // 14) that starts on the circle's rim.
                        using (var p = Stroke(Accent, 2)) { g.DrawEllipse(p, 2, 2, 8, 8); g.DrawLine(p, 9, 9, 14, 14); }
                        break;
                    // The reel's centre is (10.5, 10.5) and its radius is 3.5, so it spans 7 to 14
                    // and stays inside the folder body, which runs from y 5 to 14.
                    case "recordings": Folder(g); Reel(g, 10.5f, 10.5f, 3.5f); break;
                    case "settings": Gear(g); break;
                    case "live":
                        using (var b = new SolidBrush(Bad)) g.FillEllipse(b, 3, 3, 10, 10);
                        break;
                    // DrawTape takes an integer Rectangle, which here is given in grid units. It
                    // sets its own anti-aliasing and restores the previous mode.
                    case "playback": DrawTape(g, new Rectangle(1, 3, 14, 10)); break;
                    case "fullscreen":
                        using (var p = Stroke(Ink, 1.6f))
                        {
                            // Four corner brackets, each with arms 4 units long, at the corners
                            // (2, 2), (14, 2), (14, 14) and (2, 14).
                            g.DrawLines(p, new[] { new PointF(2, 6), new PointF(2, 2), new PointF(6, 2) });
                            g.DrawLines(p, new[] { new PointF(10, 2), new PointF(14, 2), new PointF(14, 6) });
                            g.DrawLines(p, new[] { new PointF(14, 10), new PointF(14, 14), new PointF(10, 14) });
                            g.DrawLines(p, new[] { new PointF(6, 14), new PointF(2, 14), new PointF(2, 10) });
                        }
                        break;
                    // The same 2 x 2 grid as grid2, but drawn in Accent instead of Ink.
                    case "layout": Grid(g, 2, Accent); break;
                    case "newlayout": Grid(g, 2, Accent); Plus(g, Ok); break;
                    case "folder": Folder(g); break;
                    case "newfolder": Folder(g); Plus(g, Ok); break;
                    case "rename":
                        using (var p = Stroke(Accent, 3)) g.DrawLine(p, 4, 12, 12, 4);
                        // Pencil: a thick stroke from (4, 12) to (12, 4), plus a small filled tip
                        // at its lower-left end.
                        using (var b = new SolidBrush(Ink)) g.FillPolygon(b, new[] { new PointF(2, 14), new PointF(2.5f, 11), new PointF(5, 13.5f) });
                        break;
                    case "delete":
                        using (var p = Stroke(Bad, 2.4f)) { g.DrawLine(p, 3, 3, 13, 13); g.DrawLine(p, 13, 3, 3, 13); }
                        break;
                    case "gridauto":
                        using (var p = Stroke(Accent, 1.4f))
                        {
                            // Two small boxes side by side on top of one wide box.
                            g.DrawRectangle(p, 1.5f, 2.5f, 6, 5); g.DrawRectangle(p, 8.5f, 2.5f, 6, 5);
                            g.DrawRectangle(p, 1.5f, 8.5f, 13, 5);
                        }
                        break;
                    case "grid1": Grid(g, 1, Ink); break;
                    case "grid2": Grid(g, 2, Ink); break;
                    case "grid3": Grid(g, 3, Ink); break;
                    case "grid4": Grid(g, 4, Ink); break;
                    // Play starts at x 4 and points right to 13, because the default width is 9.
                    // Reverse starts at 12 and points left to 3.
                    case "play": Triangle(g, 4, 1); break;
                    case "reverse": Triangle(g, 12, -1); break;
                    // Each triangle here is 7 wide. Fast-forward spans 1→8 and 8→15, so the two
                    // triangles touch. Rewind mirrors this as 8→1 and 15→8.
                    case "ffwd": Triangle(g, 1, 1, 7); Triangle(g, 8, 1, 7); break;
                    case "rew": Triangle(g, 8, -1, 7); Triangle(g, 15, -1, 7); break;
                    // The triangle is 8 wide (3→11) and is followed by a bar from 12 to 14.5. Step
                    // back mirrors it: a bar from 2 to 4.5, then a triangle from 13 back to 5.
                    case "stepfwd": Triangle(g, 3, 1, 8); Bar(g, 12); break;
                    case "stepback": Bar(g, 2); Triangle(g, 13, -1, 8); break;
                    // Two bars, covering 4 to 6.5 and 9.5 to 12.
                    case "pause": Bar(g, 4); Bar(g, 9.5f); break;
                    case "calendar":
                        // The white page is filled first, then the header band over its top 3
                        // units. The outline is drawn after both fills so the band does not cover
                        // it.
                        using (var b = new SolidBrush(Color.White)) g.FillRectangle(b, 2, 3, 12, 11);
                        using (var b = new SolidBrush(Bad)) g.FillRectangle(b, 2, 3, 12, 3);
                        using (var p = Stroke(Ink, 1)) g.DrawRectangle(p, 2, 3, 12, 11);
                        using (var b = new SolidBrush(Ink))
                            for (int r = 0; r < 2; r++) for (int c = 0; c < 3; c++) g.FillRectangle(b, 4 + c * 3.2f, 8 + r * 3, 1.8f, 1.8f);
                        break;
                    case "now": Clock(g); break;
                    case "replay":
                        // The arc starts at -60° and sweeps 300°, which leaves a 60° gap at the
                        // top. The arrowhead on the next line sits at the arc's starting end.
                        using (var p = Stroke(Accent, 2)) g.DrawArc(p, 3, 3, 10, 10, -60, 300);
                        using (var b = new SolidBrush(Accent)) g.FillPolygon(b, new[] { new PointF(10, 0.5f), new PointF(14, 4.5f), new PointF(9, 6) });
                        break;
                    case "export":
                        // An open-topped tray from y 9 to 14. The arrow's shaft rises from 11 to
                        // 3, and its head reaches 0.5.
                        using (var p = Stroke(Ink, 1.6f)) g.DrawLines(p, new[] { new PointF(2, 9), new PointF(2, 14), new PointF(14, 14), new PointF(14, 9) });
                        using (var p = Stroke(Ok, 2)) g.DrawLine(p, 8, 11, 8, 3);
                        using (var b = new SolidBrush(Ok)) g.FillPolygon(b, new[] { new PointF(4, 5), new PointF(8, 0.5f), new PointF(12, 5) });
                        break;
                    case "snapshot":
                        // The body and the raised top are filled first. A white lens ring and an
                        // Accent centre are then drawn on top.
                        using (var b = new SolidBrush(Ink)) { g.FillRectangle(b, 1, 5, 14, 9); g.FillRectangle(b, 5, 3, 6, 3); }
                        using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, 5, 6.5f, 6, 6);
                        using (var b = new SolidBrush(Accent)) g.FillEllipse(b, 6.5f, 8, 3, 3);
                        break;
                    case "help":
                        using (var b = new SolidBrush(Accent)) g.FillEllipse(b, 1, 1, 14, 14);
                        // The font size is given in pixels, so the world transform scales it like
                        // the shapes. It stays 9 grid units tall at any px.
                        using (var f = new Font(FontFamily.GenericSansSerif, 9, FontStyle.Bold, GraphicsUnit.Pixel))
                        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                            g.DrawString("?", f, Brushes.White, new RectangleF(1, 1.5f, 14, 14), sf);
                        break;
                    case "survey":
                        using (var b = new SolidBrush(Color.White)) g.FillRectangle(b, 3, 1, 10, 14);
                        using (var p = Stroke(Ink, 1))
                        {
                            g.DrawRectangle(p, 3, 1, 10, 14);
                            // Four text lines on the page, at y 4, 7, 10 and 13.
                            for (int i = 0; i < 4; i++) g.DrawLine(p, 5, 4 + i * 3, 11, 4 + i * 3);
                        }
                        break;
                    case "password":
                        // Key: a ring on the left, a shaft out to 14.5, and two teeth of different
                        // lengths.
                        using (var p = Stroke(Color.FromArgb(190, 140, 0), 2))
                        {
                            g.DrawEllipse(p, 1.5f, 4.5f, 6, 6);
                            g.DrawLine(p, 7.5f, 7.5f, 14.5f, 7.5f);
                            g.DrawLine(p, 12.5f, 7.5f, 12.5f, 11); g.DrawLine(p, 14.5f, 7.5f, 14.5f, 10);
                        }
                        break;
                    case "web":
                        using (var p = Stroke(Accent, 1.3f))
                        {
                            // Globe: an outer circle, a narrower ellipse as the meridian, and a
                            // line for the equator.
                            g.DrawEllipse(p, 1.5f, 1.5f, 13, 13); g.DrawEllipse(p, 5, 1.5f, 6, 13);
                            g.DrawLine(p, 1.5f, 8, 14.5f, 8);
                        }
                        break;
                }
            });
        }

        /// <summary>The sound button's picture; a new image each call (the caller disposes the old one).</summary>
        public static Image Speaker(int px, bool muted)
        {
            // The rectangle (1, 2, 14, 12) is in grid units. Because Draw has already scaled g,
            // DrawSpeaker's fractions of r end up at the requested size.
            return Draw(px, g => DrawSpeaker(g, new RectangleF(1, 2, 14, 12), muted ? SpeakerState.Muted : SpeakerState.Sounding, Ink));
        }

        /// <summary>
        /// A dark strip with two frames. Each edge has five sprocket holes spaced 2.8 apart, at y
        /// 2, 4.8, 7.6, 10.4 and 13.2.
        /// </summary>
        public static Image Film(int px)
        {
            return Draw(px, g =>
            {
                using (var b = new SolidBrush(Ink)) g.FillRectangle(b, 2, 1, 12, 14);
                using (var b = new SolidBrush(Color.White))
                    for (int i = 0; i < 5; i++) { g.FillRectangle(b, 3, 2 + i * 2.8f, 1.5f, 1.5f); g.FillRectangle(b, 11.5f, 2 + i * 2.8f, 1.5f, 1.5f); }
                using (var b = new SolidBrush(Color.FromArgb(120, 190, 255))) { g.FillRectangle(b, 5.5f, 2.5f, 5, 5); g.FillRectangle(b, 5.5f, 8.5f, 5, 5); }
            });
        }

        /// <summary>The light beside a camera in the lists: green online, grey hollow offline.</summary>
        public static Image OnlineDot(bool online, int px)
        {
            return Draw(px, g =>
            {
                // Online is a filled circle of diameter 8. Offline is a ring of diameter 7 drawn
                // with a 1.6 pen, offset by half a unit so the stroke stays inside the same 4 to
                // 12 box.
                if (online) using (var b = new SolidBrush(Color.FromArgb(40, 190, 70))) g.FillEllipse(b, 4, 4, 8, 8);
                else using (var p = Stroke(Color.Gray, 1.6f)) g.DrawEllipse(p, 4.5f, 4.5f, 7, 7);
            });
        }

        /// <summary>The status light of a found device in the scan list: a colour per state, and a
        /// mark inside it for the states that need something done.</summary>
        public static Image StateDot(DeviceState s, int px)
        {
            // The first matching state decides the colour. Any state not tested here falls through
            // to Silver.
            Color c = s == DeviceState.Ready ? Color.FromArgb(40, 190, 70)
                    : s == DeviceState.NeedsPassword ? Color.FromArgb(235, 170, 0)
                    : s == DeviceState.Error ? Bad
                    : s == DeviceState.DifferentSubnet ? Color.FromArgb(150, 90, 200)
                    : s == DeviceState.Recording ? Accent
                    : s == DeviceState.Checking ? Color.FromArgb(150, 190, 230)
                    : Color.Silver;     // NotMobotix, Available: nothing to do
            return Draw(px, g =>
            {
                using (var b = new SolidBrush(c)) g.FillEllipse(b, 2, 2, 12, 12);
                // Only NeedsPassword, Error and DifferentSubnet get a mark. The empty string for
                // every other state skips the text drawing.
                string mark = s == DeviceState.NeedsPassword ? "?" : s == DeviceState.Error ? "!" : s == DeviceState.DifferentSubnet ? "↔" : "";
                if (mark.Length > 0)
                    using (var f = new Font(FontFamily.GenericSansSerif, 8, FontStyle.Bold, GraphicsUnit.Pixel))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                        g.DrawString(mark, f, Brushes.White, new RectangleF(2, 2.5f, 12, 12), sf);
                // Checking adds an open white ring (a 270° arc) inside the dot.
                if (s == DeviceState.Checking) using (var p = Stroke(Color.White, 1.4f)) g.DrawArc(p, 5, 5, 6, 6, 0, 270);
            });
        }

        /// <summary>A speaker in r: crossed out in red when muted, with sound waves while it sounds.</summary>
        public static void DrawSpeaker(Graphics g, RectangleF r, SpeakerState state, Color color)
        {
            // The Graphics belongs to the caller. The mode is saved here and restored at the end.
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Every point is a fraction of r, so the speaker fits any rectangle. With r = (1, 2,
            // 14, 12), the body runs from x 1 to 1 + 0.45 × 14 = 7.3.
            float w = r.Width, h = r.Height;
            using (var b = new SolidBrush(color))
                g.FillPolygon(b, new[]
                {
                    new PointF(r.X, r.Y + h * .35f), new PointF(r.X + w * .2f, r.Y + h * .35f), new PointF(r.X + w * .45f, r.Y + h * .08f),
                    new PointF(r.X + w * .45f, r.Y + h * .92f), new PointF(r.X + w * .2f, r.Y + h * .65f), new PointF(r.X, r.Y + h * .65f)
                });
            // The pen is a tenth of the height, but never thinner than 1. For h = 12 it is 1.2,
            // and the mute cross uses 1.4 times that, which is 1.68.
            float pw = Math.Max(1f, h / 10f);
            if (state == SpeakerState.Muted)
                using (var p = new Pen(Bad, pw * 1.4f))
                {
                    // The cross sits in the right part of r, from 0.58 to 0.95 of its width,
                    // beside the body.
                    g.DrawLine(p, r.X + w * .58f, r.Y + h * .3f, r.X + w * .95f, r.Y + h * .7f);
                    g.DrawLine(p, r.X + w * .95f, r.Y + h * .3f, r.X + w * .58f, r.Y + h * .7f);
                }
            else
                // Available: one faint wave (sound can come); Sounding: two full waves.
                using (var p = new Pen(state == SpeakerState.Sounding ? color : Color.FromArgb(110, color), pw))
                {
                    // The inner wave is drawn for both Sounding and Available. For Available, its
                    // pen colour has alpha 110, which makes it faint. Sounding also gets the wider
                    // outer arc.
                    g.DrawArc(p, r.X + w * .3f, r.Y + h * .25f, w * .35f, h * .5f, -50, 100);
                    if (state == SpeakerState.Sounding) g.DrawArc(p, r.X + w * .25f, r.Y + h * .05f, w * .7f, h * .9f, -50, 100);
                }
            g.SmoothingMode = old;
        }

        /// <summary>A cassette: the tile's sign that it shows a recording.</summary>
        public static void DrawTape(Graphics g, Rectangle r)
        {
            var old = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // A translucent fill (alpha 210), so the tile behind the tape shows through slightly.
            using (var b = new SolidBrush(Color.FromArgb(210, 255, 236, 160))) g.FillRectangle(b, r);
            // The outline width is r.Height / 12, but at least 1. For a height of 10, 10 / 12 ≈
            // 0.83 is raised to 1.
            using (var p = new Pen(Color.FromArgb(90, 70, 0), Math.Max(1f, r.Height / 12f))) g.DrawRectangle(p, r);
            // Reel diameter and top offset. For a height of 10, d = 4.2 and the reels start 2.2
            // below r.Y.
            float d = r.Height * .42f, y = r.Y + r.Height * .22f;
            using (var b = new SolidBrush(Color.FromArgb(90, 70, 0)))
            {
                g.FillEllipse(b, r.X + r.Width * .18f, y, d, d);
                // The right reel mirrors the left one: it sits 0.18 of the width in from the right
                // edge.
                g.FillEllipse(b, r.Right - r.Width * .18f - d, y, d, d);
                // The tape band runs from the centre of the left reel to the centre of the right
                // reel. That distance is (w − 0.18w − d/2) − (0.18w + d/2) = 0.64w − d.
                g.FillRectangle(b, r.X + r.Width * .18f + d / 2, y + d * .7f, r.Width * .64f - d, Math.Max(1f, d * .2f));
            }
            g.SmoothingMode = old;
        }

        // ---- the drawing kit: a 16 x 16 grid scaled to px ----

        private static Bitmap Draw(int px, Action<Graphics> paint)
        {
            // Sizes of 0 or less still produce a 1 × 1 bitmap. The Graphics is disposed here, and
            // the caller owns the returned bitmap.
            var b = new Bitmap(Math.Max(1, px), Math.Max(1, px));
            using (var g = Graphics.FromImage(b))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Maps the 16-unit grid onto px pixels. For example, px 18 gives a scale of 1.125.
                g.ScaleTransform(px / 16f, px / 16f);
                paint(g);
            }
            return b;
        }

        /// <summary>
        /// Round caps keep line ends soft in every icon that strokes lines.
        /// </summary>
        private static Pen Stroke(Color c, float w) => new Pen(c, w) { StartCap = LineCap.Round, EndCap = LineCap.Round };

        /// <summary>
        /// Body from x 1 to 11, a lens-shaped wedge from 11 to 15, and a white circle in the body.
        /// </summary>
        private static void Camera(Graphics g, Color c)
        {
            using (var b = new SolidBrush(c))
            {
                g.FillRectangle(b, 1, 5, 10, 7);
                g.FillPolygon(b, new[] { new PointF(11, 8.5f), new PointF(15, 5.5f), new PointF(15, 11.5f) });
            }
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, 3, 6.5f, 4, 4);
        }

        private static void Plus(Graphics g, Color c)
        {
            // A white backing disk under the cross, centred at 12.25 like the two strokes. It
            // separates the badge from the picture beneath it.
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, 8.5f, 8.5f, 7.5f, 7.5f);
            using (var p = Stroke(c, 1.8f)) { g.DrawLine(p, 12.25f, 10, 12.25f, 14.5f); g.DrawLine(p, 10, 12.25f, 14.5f, 12.25f); }
        }

        private static void Folder(Graphics g)
        {
            using (var b = new SolidBrush(Color.FromArgb(240, 196, 70)))
            {
                // The tab and the body are filled. Only the body is outlined.
                g.FillRectangle(b, 1, 3, 6, 3);
                g.FillRectangle(b, 1, 5, 14, 9);
            }
            using (var p = Stroke(Color.FromArgb(170, 125, 20), 1)) g.DrawRectangle(p, 1, 5, 14, 9);
        }

        private static void Reel(Graphics g, float cx, float cy, float rad)
        {
            using (var b = new SolidBrush(Ink)) g.FillEllipse(b, cx - rad, cy - rad, rad * 2, rad * 2);
            // The white hub's radius is a third of rad.
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, cx - rad / 3, cy - rad / 3, rad / 1.5f, rad / 1.5f);
        }

        private static void Grid(Graphics g, int n, Color c)
        {
            // Each cell is 13/n grid units. For n = 3, cells are about 4.33, so the inner lines
            // fall at about 5.83 and 10.17.
            float cell = 13f / n;
            // Grids with more than 3 cells per side use a thinner pen so the cells stay open.
            using (var p = Stroke(c, n > 3 ? 1f : 1.4f))
            {
                g.DrawRectangle(p, 1.5f, 1.5f, 13, 13);
                // n − 1 inner lines are drawn in each direction. With n = 1 only the border is
                // drawn.
                for (int i = 1; i < n; i++) { g.DrawLine(p, 1.5f + i * cell, 1.5f, 1.5f + i * cell, 14.5f); g.DrawLine(p, 1.5f, 1.5f + i * cell, 14.5f, 1.5f + i * cell); }
            }
        }

        private static void Gear(Graphics g)
        {
            // Eight teeth, drawn as thick radial lines from radius 4 to 7 at every 45°. The body
            // disk (radius 5.5) is filled afterwards over their inner ends.
            using (var p = new Pen(Color.DimGray, 3))
                for (int i = 0; i < 8; i++)
                {
                    double a = i * Math.PI / 4;
                    g.DrawLine(p, 8 + (float)Math.Cos(a) * 4, 8 + (float)Math.Sin(a) * 4, 8 + (float)Math.Cos(a) * 7, 8 + (float)Math.Sin(a) * 7);
                }
            using (var b = new SolidBrush(Color.DimGray)) g.FillEllipse(b, 2.5f, 2.5f, 11, 11);
            // The white centre hole has radius 2.5 and is drawn last so it cuts through the body.
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, 5.5f, 5.5f, 5, 5);
        }

        private static void Clock(Graphics g)
        {
            using (var b = new SolidBrush(Color.White)) g.FillEllipse(b, 1.5f, 1.5f, 13, 13);
            // Face first, then one hand straight up to (8, 4) and one to the right to (11, 9.5),
            // both from the centre.
            using (var p = Stroke(Ink, 1.4f)) { g.DrawEllipse(p, 1.5f, 1.5f, 13, 13); g.DrawLine(p, 8, 8, 8, 4); g.DrawLine(p, 8, 8, 11, 9.5f); }
        }

        /// <summary>A play triangle from x pointing right (dir 1) or left (-1), w wide.</summary>
        private static void Triangle(Graphics g, float x, int dir, float w = 9)
        {
            // The base is at x, running from y 2.5 to 13.5. The tip is at x + dir × w on the
            // middle line y 8, so a dir of −1 mirrors the triangle.
            using (var b = new SolidBrush(Ink))
                g.FillPolygon(b, new[] { new PointF(x, 2.5f), new PointF(x + dir * w, 8), new PointF(x, 13.5f) });
        }

        private static void Bar(Graphics g, float x)
        {
            // The bar is 2.5 wide and 11 tall, the same height as the triangles.
            using (var b = new SolidBrush(Ink)) g.FillRectangle(b, x, 2.5f, 2.5f, 11);
        }
    }
}
