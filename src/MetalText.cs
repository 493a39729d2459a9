/*
 * A transparent label that never takes focus and redraws on resize; its text is painted with a
 * vertical three-stop gradient built from the Skin metal shades.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Pioneer.Launcher {
    // 金属字：垂直渐层 亮 → 本体 → 暗。
    public sealed class MetalText : Control {
        public MetalText() {
            // Clearing Selectable keeps the label out of tab focus.
            SetStyle(ControlStyles.Selectable, false);
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                   | ControlStyles.SupportsTransparentBackColor
                   | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            Rectangle area = new Rectangle(0, 0, Width, Height);
            using (LinearGradientBrush brush = new LinearGradientBrush(
                new Rectangle(0, 0, Width, Height + 1),
                Skin.BevelLit, Skin.BevelDark, LinearGradientMode.Vertical)) {
                // The lit colour is at the top, the base metal at 55% of the height and the dark
                // colour at the bottom. The brush spans the whole control, so glyph colour depends
                // on where the text sits vertically.
                brush.InterpolationColors = new ColorBlend {
                    Colors = new[] { Skin.BevelLit, Skin.Bevel, Skin.BevelDark },
                    Positions = new[] { 0f, 0.55f, 1f },
                };
                // Only vertical centring is set, so the text stays left aligned.
                using (StringFormat format = new StringFormat {
                    LineAlignment = StringAlignment.Center,
                }) {
                    g.DrawString(Text, Font, brush, area, format);
                }
            }
        }
    }
}
