/*
 * A small transparent indicator: setting Tone repaints it as a faint full-size halo with a solid
 * core inset on every side.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Pioneer.Launcher {

    // 状态点：外圈半透明光晕，内圈实心。
    public sealed class StatusDot : Control {
        private Color _tone = Skin.Bevel;

        public StatusDot() {
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        public Color Tone { get { return _tone; } set { _tone = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Alpha 60 of 255 makes the halo about a quarter opaque over whatever lies behind it.
            using (SolidBrush halo = new SolidBrush(Color.FromArgb(60, _tone))) {
                g.FillEllipse(halo, 0, 0, Width, Height);
            }
            // The inset is a quarter of the width, at least 1: a 12-pixel dot gets a 6 by 6 core
            // at (3, 3). The height is inset by the same amount.
            int inset = Math.Max(1, Width / 4);
            using (SolidBrush core = new SolidBrush(_tone)) {
                g.FillEllipse(core, inset, inset, Width - inset * 2, Height - inset * 2);
            }
        }
    }
}
