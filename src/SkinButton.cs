/*
 * A flat Button that paints itself. The constructor's accent flag picks a gold or a slate
 * three-stop gradient, and mouse enter and leave toggle a hover flag and repaint. Each paint
 * derives its final colours from the enabled state and hover, then draws the fill, a one-pixel
 * border and centred text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Pioneer.Launcher {

    // 自绘按钮：主按钮用金属色，其余用藍灰色；hover 提亮，停用时混入底色。
    public sealed class SkinButton : Button {
        /// <summary>
        /// True while the pointer is over the button; it is only read in OnPaint.
        /// </summary>
        private bool _hot;

        public SkinButton(bool accent) {
            Primary = accent;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.Transparent;
        }

        public bool Primary { get; }

        protected override void OnMouseEnter(EventArgs e) { _hot = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hot = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Color gradA, gradB, gradC, border, ink;
            if (Primary) {
                gradA = Skin.Hsl(42, 0.34, 0.28);
                gradB = Skin.Hsl(42, 0.32, 0.18);
                gradC = Skin.Hsl(42, 0.28, 0.11);
                border = Skin.Bevel;
                ink = Skin.Bevel;
            } else {
                gradA = Color.FromArgb(58, 71, 89);
                gradB = Color.FromArgb(42, 53, 67);
                gradC = Color.FromArgb(28, 37, 49);
                border = Skin.BevelDeep;
                ink = Skin.Ink;
            }

            // Disabled takes precedence over hover, so a disabled button under the cursor still
            // paints faded.
            if (!Enabled) {
                gradA = Blend(gradA, Skin.Body, 0.6f); gradB = Blend(gradB, Skin.Body, 0.6f);
                gradC = Blend(gradC, Skin.Body, 0.6f); border = Blend(border, Skin.Body, 0.6f);
                ink = Blend(ink, Skin.Body, 0.55f);
            } else if (_hot) {
                border = Skin.Bevel;
                // Lighten truncates: the slate top (58, 71, 89) at 0.12 becomes (81, 93, 108).
                gradA = Lighten(gradA, 0.12f); gradB = Lighten(gradB, 0.12f); gradC = Lighten(gradC, 0.12f);
            }

            Rectangle area = new Rectangle(0, 0, Width, Height);
            using (LinearGradientBrush fill = new LinearGradientBrush(
                new Rectangle(0, 0, Width, Height + 1), gradA, gradC, LinearGradientMode.Vertical)) {
                fill.InterpolationColors = new ColorBlend {
                    Colors = new[] { gradA, gradB, gradC },
                    Positions = new[] { 0f, Primary ? 0.50f : 0.48f, 1f },
                };
                g.FillRectangle(fill, area);
            }
            // Width - 1 and Height - 1 keep the pen's right and bottom edges inside the control.
            using (Pen pen = new Pen(border)) g.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);

            using (StringFormat format = new StringFormat {
                Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center,
            })
            using (SolidBrush brush = new SolidBrush(ink)) {
                g.DrawString(Text, Font, brush, area, format);
            }
        }

        /// <summary>
        /// A linear mix from a toward b by t, truncated: Ink (226, 228, 233) blended 0.55 toward
        /// Body (24, 26, 31) gives (114, 116, 121).
        /// </summary>
        private static Color Blend(Color a, Color b, float t) {
            return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
        }

        /// <summary>
        /// Moves each channel the fraction k of the way to 255, so results stay within 0..255 for k
        /// in 0..1.
        /// </summary>
        private static Color Lighten(Color c, float k) {
            return Color.FromArgb((int)(c.R + (255 - c.R) * k), (int)(c.G + (255 - c.G) * k), (int)(c.B + (255 - c.B) * k));
        }
    }
}
