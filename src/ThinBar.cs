/*
 * A thin progress track with a gradient fill. Callers set Value as a fraction, which is clamped
 * and only repaints on a visible change. The five colour properties default to the Skin metal
 * shades.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Pioneer.Launcher {

    // 自绘的细进度条，不用 ProgressBar。
    public sealed class ThinBar : Control {
        private double _value;

        public Color TrackColour { get; set; } = Color.FromArgb(16, 19, 24);
        public Color TrackBorder { get; set; } = Color.FromArgb(46, 51, 59);
        public Color FillColour { get; set; } = Skin.Bevel;
        public Color FillLit { get; set; } = Skin.BevelLit;
        public Color FillDark { get; set; } = Skin.BevelDark;

        public ThinBar() {
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public double Value {
            get { return _value; }
            set {
                double v = Math.Max(0, Math.Min(1, value));
                // Changes under 0.0005 are dropped to avoid repaints from frequent tiny progress
                // reports.
                if (Math.Abs(v - _value) < 0.0005) return;
                _value = v;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            using (SolidBrush back = new SolidBrush(TrackColour)) g.FillRectangle(back, 0, 0, Width, Height);
            using (Pen pen = new Pen(TrackBorder)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);

            int innerW = Width - 2;
            int innerH = Height - 2;
            // The fill is drawn inside the one-pixel border: a 202-wide bar at Value 0.5 has
            // innerW 200 and fills 100 pixels.
            int filled = (int)Math.Round(innerW * _value);
            // There is nothing to draw at zero fill or when the control is too short to have an
            // interior.
            if (filled <= 0 || innerH <= 0) return;

            Rectangle fill = new Rectangle(1, 1, filled, innerH);
            // The gradient spans the full control height, so the vertical shading is the same
            // whatever the fill width.
            using (LinearGradientBrush brush = new LinearGradientBrush(
                new Rectangle(1, 0, filled, Height), FillLit, FillDark, LinearGradientMode.Vertical)) {
                brush.InterpolationColors = new ColorBlend {
                    Colors = new[] { FillLit, FillColour, FillDark },
                    Positions = new[] { 0f, 0.55f, 1f },
                };
                g.FillRectangle(brush, fill);
            }
        }
    }
}
