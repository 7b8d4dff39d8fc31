/*
 * Defines two owner-drawn controls that share a Palette. SoftSlider is an integer slider: mouse
 * presses, drags and the arrow, Home and End keys all go through the Value setter, which clamps
 * the value, updates the accessible description, repaints and raises ValueChanged only when the
 * value actually changes. CurvePreview plots three 256-entry channel curves from one ushort ramp
 * and shows a colour strip below them. Its Before flag chooses between Original and Current, and
 * its fields do not trigger a repaint on their own.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RustColor
{
    internal sealed class SoftSlider : Control
    {
        private readonly Palette p;
        private int value;
        internal readonly int Minimum;
        internal readonly int Maximum;
        private bool dragging;
        private bool hover;
        internal event EventHandler ValueChanged;
        /// <summary>
        /// When left empty, the filled part of the track uses the palette accent instead.
        /// </summary>
        internal Color Tint = Color.Empty;
        internal SoftSlider(Palette palette, int min, int max, int initial)
        {
            p = palette; Minimum = min; Maximum = max; value = initial;
            Cursor = Cursors.Hand;
            TabStop = true;
            AccessibleRole = AccessibleRole.Slider;
            SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }
        internal int Value
        {
            get { return value; }
            set
            {
                // With Minimum 0 and Maximum 100, setting 130 stores 100; setting the current
                // value again returns early and raises no event.
                int v = Math.Max(Minimum, Math.Min(Maximum, value));
                if (v == this.value) return;
                this.value = v;
                AccessibleDescription = v.ToString();
                Invalidate();
                if (ValueChanged != null) ValueChanged(this, EventArgs.Empty);
            }
        }
        private void Position(int x)
        {
            // Maps x onto a track from 10 to Width-10. With Width 220, range 0–100 and x = 110,
            // (110-10)/200 = 0.5 gives 50. The Max(1, …) guard keeps a narrow control from
            // dividing by zero.
            Value = Minimum + (int)Math.Round((Maximum - Minimum) * Math.Max(0, Math.Min(1, (x - 10) / (double)Math.Max(1, Width - 20))));
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus on click lets keyboard steps apply right after a mouse press.
            if (e.Button == MouseButtons.Left) { Focus(); dragging = true; Capture = true; Position(e.X); Invalidate(); }
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (dragging) Position(e.X);
        }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (dragging) { dragging = false; Capture = false; Invalidate(); } }
        protected override void OnMouseCaptureChanged(EventArgs e) { base.OnMouseCaptureChanged(e); if (!Capture) { dragging = false; Invalidate(); } }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        /// <summary>
        /// Reporting these keys as input keys keeps them from moving focus, so they reach
        /// OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { Keys k = keyData & Keys.KeyCode; if (k == Keys.Left || k == Keys.Right || k == Keys.Up || k == Keys.Down || k == Keys.Home || k == Keys.End) return true; return base.IsInputKey(keyData); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            switch (e.KeyCode)
            {
                // Steps by one unit, with Down acting like Left; the setter clamps at both ends.
                case Keys.Left: case Keys.Down: Value--; e.Handled = true; break;
                case Keys.Right: case Keys.Up: Value++; e.Handled = true; break;
                case Keys.Home: Value = Minimum; e.Handled = true; break;
                case Keys.End: Value = Maximum; e.Handled = true; break;
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Parent == null ? p.Card : Parent.BackColor);
            // Places the thumb on the same 10..Width-10 track that Position uses.
            float x = 10 + (float)((Width - 20) * (value - Minimum)) / (Maximum - Minimum); float cy = Height / 2f;
            PaintKit.Fill(g, p.Track, new RectangleF(10, cy - 3, Width - 20, 6), 3);
            if (x > 10) PaintKit.Fill(g, Tint.IsEmpty ? p.Accent : Tint, new RectangleF(10, cy - 3, x - 10, 6), 3);
            // A glow ring shows while the slider is hovered, focused or being dragged.
            if (hover || Focused || dragging) using (SolidBrush glow = new SolidBrush(Palette.Blend(p.Card, p.Accent, 0.22))) g.FillEllipse(glow, x - 11, cy - 11, 22, 22);
            using (SolidBrush h = new SolidBrush(Enabled ? p.Text : p.Muted)) g.FillEllipse(h, x - 6, cy - 6, 12, 12);
        }
    }

    internal sealed class CurvePreview : Control
    {
        private readonly Palette p;
        /// <summary>
        /// Ramp layout: channel 0 at 0–255, channel 1 at 256–511 and channel 2 at 512–767, each
        /// holding 0..65535; at least 768 entries are needed.
        /// </summary>
        internal ushort[] Original;
        internal ushort[] Current;
        internal bool Before;
        internal CurvePreview(Palette palette)
        {
            p = palette; DoubleBuffered = true; SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); AccessibleName = "Предпросмотр кривой цветокоррекции";
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias; g.Clear(Parent == null ? p.Card : Parent.BackColor);
            PaintKit.Fill(g, p.Raised, new RectangleF(0, 0, Width, Height), 16);
            // With no ramp selected, only the rounded background is painted.
            ushort[] ramp = Before ? Original : Current; if (ramp == null) return;
            // The plot area is inset 16 px on each side and 12 px at the top, and leaves 41 px at
            // the bottom for the strip.
            int left = 16, top = 12, w = Width - 32, ph = Height - 53;
            using (Pen grid = new Pen(p.Track)) for (int i = 0; i <= 4; i++) { float x = left + w * i / 4f, y = top + ph * i / 4f; g.DrawLine(grid, x, top, x, top + ph); g.DrawLine(grid, left, y, left + w, y); }
            // A dashed identity diagonal from bottom-left to top-right, for comparison with the
            // curves.
            using (Pen diag = new Pen(p.Muted)) { diag.DashStyle = DashStyle.Dash; g.DrawLine(diag, left, top + ph, left + w, top); }
            // One colour per channel, in the same order as the ramp layout; the middle channel
            // uses the accent.
            Color[] colors = { Palette.Hex("EF8C85"), p.Accent, Palette.Hex("91A6F4") };
            for (int c = 0; c < 3; c++)
            {
                PointF[] pts = new PointF[256];
                // Maps 65535 to the top of the plot and 0 to its bottom.
                for (int i = 0; i < 256; i++) pts[i] = new PointF(left + w * i / 255f, top + ph * (1 - ramp[c * 256 + i] / 65535f));
                using (Pen pen = new Pen(colors[c], 1.6f)) g.DrawLines(pen, pts);
            }
            for (int i = 0; i < 256; i++)
            {
                int x0 = left + w * i / 256, x1 = left + w * (i + 1) / 256;
                // Dividing by 257 maps 0..65535 exactly onto 0..255, since 65535 / 257 = 255. Each
                // of the 256 swatches is at least 1 px wide and 15 px tall, starting 28 px above
                // the bottom edge.
                using (SolidBrush b = new SolidBrush(Color.FromArgb(ramp[i] / 257, ramp[256 + i] / 257, ramp[512 + i] / 257))) g.FillRectangle(b, x0, Height - 28, Math.Max(1, x1 - x0), 15);
            }
        }
    }
}
