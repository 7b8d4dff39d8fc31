/*
 * Draws a decorative panel with a wireframe globe, built from coastline polylines, point dots and
 * a latitude/longitude grid that the constructor reads once. Each paint turns the globe by a yaw
 * angle and a tilt, projects it orthographically, and adds glow, orbit rings and fixed text. A 40
 * ms timer advances the yaw and repaints while animation is on, no drag is active, the control is
 * visible and its form is not minimized. Dragging with the left button changes yaw and tilt
 * directly. OnPaint sets the centre, the radius and the sine/cosine cache that Rotate and Project
 * read, so those helpers give meaningful results only during a paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace RustColor
{
    internal sealed class OrbScene : Control
    {
        /// <summary>
        /// Point on the unit sphere with Y up; after Rotate, Z is depth and is positive toward the
        /// viewer.
        /// </summary>
        private struct V { internal float X, Y, Z; internal V(float x, float y, float z) { X = x; Y = y; Z = z; } }
        private readonly Palette p;
        private readonly Timer timer;
        private readonly List<V[]> coasts = new List<V[]>();
        private readonly List<V> dots = new List<V>();
        private readonly List<V[]> grid = new List<V[]>();
        private bool drag;
        private Point last;
        /// <summary>
        /// Yaw about the vertical axis and pitch about the horizontal axis, in radians; dragging
        /// keeps tilt within ±1.35.
        /// </summary>
        private float angle = 0.38f, tilt = 0.120f;
        /// <summary>
        /// Cosines and sines of angle and tilt, plus the screen centre and radius, all recomputed
        /// at the start of every OnPaint.
        /// </summary>
        private float ca, sa, ct, st, cx, cy, radius;
        internal bool Animated = true;
        internal OrbScene(Palette palette)
        {
            p = palette; DoubleBuffered = true; Cursor = Cursors.SizeAll;
            AccessibleName = "Голограмма Земли: перетащите мышью для вращения";
            // A missing file or a malformed number makes the constructor throw. After a
            // two-character prefix, each line holds ';'-separated "lon,lat" pairs parsed with the
            // invariant culture, so "C:10,20;11,21" becomes a two-point coast path.
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Art", "earth.txt")))
            {
                if (line.Length < 3) continue;
                string[] parts = line.Substring(2).Split(';'); V[] path = new V[parts.Length];
                for (int i = 0; i < path.Length; i++) { string[] ll = parts[i].Split(','); path[i] = Geo(double.Parse(ll[0], CultureInfo.InvariantCulture), double.Parse(ll[1], CultureInfo.InvariantCulture)); }
                // A line starting with 'C' stays a separate polyline; a line with any other first
                // character has its points merged into the shared dot list.
                if (line[0] == 'C') coasts.Add(path); else dots.AddRange(path);
            }
            // Eleven parallels from -75° to 75° in 15° steps, each with 121 points at 3° spacing
            // from -180° to 180°, so the ring closes on itself.
            for (int lat = -75; lat <= 75; lat += 15) { V[] path = new V[121]; for (int i = 0; i < path.Length; i++) path[i] = Geo(i * 3 - 180, lat); grid.Add(path); }
            // Twenty-four meridians, each with 61 points running pole to pole in 3° steps.
            for (int lon = -180; lon < 180; lon += 15) { V[] path = new V[61]; for (int i = 0; i < path.Length; i++) path[i] = Geo(lon, i * 3 - 90); grid.Add(path); }
            timer = new Timer { Interval = 40 };
            // At 0.008 rad per 40 ms tick, the globe turns about 0.2 rad per second.
            timer.Tick += delegate { if (Animated && !drag && Visible && FindForm() != null && FindForm().WindowState != FormWindowState.Minimized) { angle += 0.008f; Invalidate(); } };
            timer.Start();
        }
        /// <summary>
        /// Longitude 0 and latitude 0 map to (0,0,1), facing the viewer before rotation, and
        /// latitude 90 maps to (0,1,0).
        /// </summary>
        private static V Geo(double lon, double lat)
        {
            lon *= Math.PI / 180; lat *= Math.PI / 180;
            return new V((float)(Math.Cos(lat) * Math.Sin(lon)), (float)Math.Sin(lat), (float)(Math.Cos(lat) * Math.Cos(lon)));
        }
        protected override void Dispose(bool disposing) { if (disposing) timer.Dispose(); base.Dispose(disposing); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { drag = true; last = e.Location; Capture = true; } }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Each pixel moved turns the yaw by 0.012 rad and the tilt by 0.010 rad; tilt is
            // clamped to ±1.35 rad.
            if (drag) { angle += (e.X - last.X) * 0.012f; tilt = Math.Max(-1.35f, Math.Min(1.35f, tilt + (e.Y - last.Y) * 0.010f)); last = e.Location; Invalidate(); }
        }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); drag = false; Capture = false; }
        /// <summary>
        /// If capture is lost without a mouse-up, the drag still ends, so the timer can resume
        /// turning the globe.
        /// </summary>
        protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) drag = false; }
        /// <summary>
        /// Applies yaw about Y first and then pitch about X; the order matters because the two
        /// rotations do not commute.
        /// </summary>
        private V Rotate(V v) { float x = v.X * ca + v.Z * sa, z = -v.X * sa + v.Z * ca; return new V(x, v.Y * ct - z * st, v.Y * st + z * ct); }
        /// <summary>
        /// Orthographic projection: Z is dropped and Y is flipped, because screen Y grows downward.
        /// </summary>
        private PointF Project(V v) { return new PointF(cx + v.X * radius, cy - v.Y * radius); }
        /// <summary>
        /// Draws only the parts of a polyline on the chosen hemisphere, Z ≥ 0 for front and Z ≤ 0
        /// for back. A segment that crosses Z = 0 is cut at t = prev.Z / (prev.Z - cur.Z); for
        /// prev.Z 0.2 and cur.Z -0.1 this gives t = 2/3.
        /// </summary>
        private void Line(Graphics g, Pen pen, V[] path, bool front)
        {
            if (path.Length < 2) return;
            V prev = Rotate(path[0]);
            for (int i = 1; i < path.Length; i++)
            {
                V cur = Rotate(path[i]);
                float pd = front ? prev.Z : -prev.Z, cd = front ? cur.Z : -cur.Z;
                if (pd >= 0 || cd >= 0)
                {
                    V a = prev, b = cur;
                    // The endpoint on the hidden side is replaced by the interpolated point on the
                    // Z = 0 plane.
                    if (pd < 0 || cd < 0) { float t = prev.Z / (prev.Z - cur.Z); V c = new V(prev.X + (cur.X - prev.X) * t, prev.Y + (cur.Y - prev.Y) * t, 0); if (pd < 0) a = c; else b = c; }
                    g.DrawLine(pen, Project(a), Project(b));
                }
                prev = cur;
            }
        }
        /// <summary>
        /// Traces a 100-step ellipse whose y gets an extra cos(a)·slope term, which tilts it. Steps
        /// 1–50 form the lower screen half, drawn when back is true; steps 51–100 form the upper
        /// half, drawn otherwise.
        /// </summary>
        private void Orbit(Graphics g, float rx, float ry, float slope, bool back, Pen pen)
        {
            PointF prev = PointF.Empty;
            for (int i = 0; i <= 100; i++)
            {
                double a = Math.PI * 2 * i / 100;
                PointF cur = new PointF(cx + (float)Math.Cos(a) * rx, cy + (float)Math.Sin(a) * ry + (float)Math.Cos(a) * slope);
                if (i > 0 && (back ? i <= 50 : i > 50)) g.DrawLine(pen, prev, cur);
                prev = cur;
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing with the parent's colour makes the corners outside the rounded clip blend
            // in.
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Parent == null ? p.Bg : Parent.BackColor);
            RectangleF panel = new RectangleF(0, 0, Width - 1, Height - 1);
            using (GraphicsPath clip = PaintKit.Round(panel, 20))
            {
                g.SetClip(clip);
                using (LinearGradientBrush gradient = new LinearGradientBrush(panel, p.Card, Palette.Blend(p.Bg, p.Accent, 0.055), 25)) g.FillRectangle(gradient, panel);
                using (Pen fine = new Pen(Color.FromArgb(22, p.Muted)))
                {
                    // Starting at -Height lets the slanted hatch lines, which shift 110 px right
                    // per panel height, also cover the left edge.
                    for (int x = -Height; x < Width + Height; x += 40) g.DrawLine(fine, x, 0, x + 110, Height);
                    for (int y = 4; y < Height + 30; y += 32) g.DrawLine(fine, 0, y, Width, y - 24);
                }
                const string mono = "Consolas";
                // Sets the centre right of middle and the radius to the smaller of 35.5% of the
                // height and 16% of the width; a 600×320 panel gives min(113.6, 96) = 96.
                cx = Width * 0.735f; cy = Height * 0.49f; radius = Math.Min(Height * 0.355f, Width * 0.16f);
                // These must be set before any Rotate call below.
                ca = (float)Math.Cos(angle); sa = (float)Math.Sin(angle); ct = (float)Math.Cos(tilt); st = (float)Math.Sin(tilt);
                Color accent = p.Accent; float halo = radius * 1.48f;
                using (GraphicsPath path = new GraphicsPath())
                {
                    path.AddEllipse(cx - halo, cy - halo, halo * 2, halo * 2);
                    using (PathGradientBrush b = new PathGradientBrush(path)) { b.CenterColor = Color.FromArgb(56, accent); b.SurroundColors = new[] { Color.FromArgb(0, accent) }; g.FillPath(b, path); }
                }
                using (Pen dot = new Pen(Color.FromArgb(65, accent), .75f)) { dot.DashStyle = DashStyle.Dot; g.DrawEllipse(dot, cx - radius * 1.52f, cy - radius * 1.2f, radius * 3.04f, radius * 2.4f); }
                // Back halves of both orbits are drawn before the globe disc, so the disc covers
                // them.
                using (Pen orbit = new Pen(Color.FromArgb(125, accent), 1)) { Orbit(g, radius * 1.67f, radius * .35f, -radius * .4f, true, orbit); Orbit(g, radius * 1.48f, radius * .45f, radius * .24f, true, orbit); }
                RectangleF earth = new RectangleF(cx - radius, cy - radius, radius * 2, radius * 2);
                // The near-opaque disc hides the background hatch; the rear grid then goes on
                // faintly (alpha 24) and the front grid more strongly (alpha 66).
                using (SolidBrush space = new SolidBrush(Color.FromArgb(210, p.Bg))) g.FillEllipse(space, earth);
                using (Pen ocean = new Pen(Color.FromArgb(24, accent), .65f)) foreach (V[] path in grid) Line(g, ocean, path, false);
                using (Pen ocean = new Pen(Color.FromArgb(66, accent), .65f)) foreach (V[] path in grid) Line(g, ocean, path, true);
                using (SolidBrush back = new SolidBrush(Color.FromArgb(110, accent)), front = new SolidBrush(Color.FromArgb(202, accent))) foreach (V dotp in dots)
                {
                    // Dots with Z below 0.01 lie behind the globe or on its edge and are skipped;
                    // dots with Z above 0.5 face the viewer and are drawn larger and brighter.
                    V r = Rotate(dotp); if (r.Z < 0.01f) continue; PointF sp = Project(r); float size = r.Z > .5f ? 1.55f : 1.05f;
                    g.FillEllipse(r.Z > .5f ? front : back, sp.X - size / 2, sp.Y - size / 2, size, size);
                }
                // Each coast is stroked twice, first as a wide faint glow and then as a thin
                // bright line on top.
                using (Pen glow = new Pen(Color.FromArgb(37, accent), 3)) foreach (V[] path in coasts) Line(g, glow, path, true);
                using (Pen coast = new Pen(Color.FromArgb(205, accent), .95f)) foreach (V[] path in coasts) Line(g, coast, path, true);
                // Draws from widest to narrowest: six faint strokes 8.75 px down to 2.5 px wide,
                // then a sharp bright rim when i is 1.
                for (int i = 7; i >= 1; i--) using (Pen aura = new Pen(Color.FromArgb(i == 1 ? 230 : 12, accent), i == 1 ? 1.5f : i * 1.25f)) g.DrawEllipse(aura, earth);
                // Front halves of both orbits are drawn after the globe, so they cross in front of
                // it.
                using (Pen orbit = new Pen(Color.FromArgb(175, accent), 1.1f)) { Orbit(g, radius * 1.67f, radius * .35f, -radius * .4f, false, orbit); Orbit(g, radius * 1.48f, radius * .45f, radius * .24f, false, orbit); }
                float vy = cy + radius * 1.20f;
                // Three flat ellipses that widen and deepen with i, centred 1.2 radii below the
                // globe centre.
                using (Pen vector = new Pen(Color.FromArgb(100, accent), 1)) for (int i = 0; i < 3; i++) { float rw = radius * (1.90f + i * .36f); g.DrawEllipse(vector, cx - rw / 2, vy - 5 - i * 3, rw, 10 + i * 6); }
                // Two bright arcs, 14°–68° and 105°–171°, which both lie on the lower half of the
                // ellipse.
                using (Pen arc = new Pen(Color.FromArgb(210, accent), 2)) { g.DrawArc(arc, cx - radius * 1.1f, vy - 9, radius * 2.2f, 18, 14, 54); g.DrawArc(arc, cx - radius * 1.1f, vy - 9, radius * 2.2f, 18, 105, 66); }
                using (Font small = new Font(mono, 11, FontStyle.Regular, GraphicsUnit.Pixel), display = PaintKit.Font(39, true), serif = PaintKit.Font(15, false))
                {
                    TextRenderer.DrawText(g, "FIG. RC.07   /   RUST VISUAL ENGINE", small, new Point(27, 24), p.Muted, TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, "Красивая", display, new Point(24, 66), p.Text, TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, "графика Rust", display, new Point(24, 110), p.Text, TextFormatFlags.NoPrefix);
                    using (Pen rule = new Pen(p.Accent, 2)) g.DrawLine(rule, 28, 169, 94, 169);
                    TextRenderer.DrawText(g, "Подбери собственный визуальный стиль", serif, new Point(25, 184), p.Muted, TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, "для красивой игры в Rust.", serif, new Point(25, 204), p.Muted, TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, "Цветовые профили  /  RGB  /  Гамма", serif, new Point(25, 239), p.Text, TextFormatFlags.NoPrefix);
                    // These two text lines are anchored to the bottom edge; the lines above use
                    // fixed offsets from the top.
                    TextRenderer.DrawText(g, "01  EARTH   /   02  MESH   /   03  COLOUR", small, new Point(26, Height - 44), p.Muted, TextFormatFlags.NoPrefix);
                    TextRenderer.DrawText(g, "ВРАЩАЙ МЫШЬЮ  /  3D PREVIEW", small, new Point(26, Height - 25), p.Accent, TextFormatFlags.NoPrefix);
                }
                // The clip is reset first so the border stroke along the clip path is not cut by
                // that same clip.
                g.ResetClip(); using (Pen line = new Pen(Color.FromArgb(65, p.Muted))) g.DrawPath(line, clip);
            }
        }
    }
}
