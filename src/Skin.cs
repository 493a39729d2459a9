/*
 * Central palette and font factory shared by every custom control. Backgrounds, text and status
 * colours are fixed RGB fields, while the four metal shades are computed once at type
 * initialisation through Hsl so they stay on one hue. Controls read these static fields each time
 * they paint rather than holding copies.
 */
using System;
using System.Drawing;

namespace Pioneer.Launcher {

    // 界面配色與字型：
    //   - 界面字一律微软正黑体
    //   - 金属色全部從同一個色相（42°）推出
    //   - 状态色與按鈕色另用固定色
    public static class Skin {

        /// <summary>
        /// Returns a new Font on every call, so the caller owns it and must dispose it when done.
        /// </summary>
        public static Font Ui(float size, FontStyle style = FontStyle.Regular) {
            return new Font("Microsoft JhengHei UI", size, style);
        }

        // HSL 轉 RGB（S/L 用 0..1），金属几色都从同一个色相底下推出來，
        // 拆成直接写十六进位会丢掉那层关系。
        public static Color Hsl(double hDeg, double s, double l) {
            // Worked through for Bevel, Hsl(42, 0.53, 0.54): chroma = (1 - |1.08 - 1|) * 0.53 =
            // 0.4876, h = 0.7 falls in the first sextant, x = 0.4876 * 0.7 = 0.3413, m = 0.54 -
            // 0.2438 = 0.2962, giving RGB (200, 163, 76).
            double chroma = (1 - Math.Abs(2 * l - 1)) * s;
            // Wraps any degree value into 0..360 before splitting it into six 60° sextants, so -30
            // behaves as 330.
            double h = ((hDeg % 360) + 360) % 360 / 60;
            double x = chroma * (1 - Math.Abs(h % 2 - 1));
            double r1 = 0, g1 = 0, b1 = 0;
            if (h < 1) { r1 = chroma; g1 = x; }
            else if (h < 2) { r1 = x; g1 = chroma; }
            else if (h < 3) { g1 = chroma; b1 = x; }
            else if (h < 4) { g1 = x; b1 = chroma; }
            else if (h < 5) { r1 = x; b1 = chroma; }
            else { r1 = chroma; b1 = x; }
            double m = l - chroma / 2;
            return Color.FromArgb(
                (int)Math.Round((r1 + m) * 255),
                (int)Math.Round((g1 + m) * 255),
                (int)Math.Round((b1 + m) * 255));
        }

        // ---- 底 ----

        public static readonly Color Body = Color.FromArgb(24, 26, 31);
        public static readonly Color Edge = Color.FromArgb(58, 64, 72);

        // ---- 标题列 ----

        public static readonly Color TitleBar = Color.FromArgb(34, 37, 44);
        public static readonly Color TitleLine = Color.FromArgb(46, 51, 59);
        public static readonly Color TitleInk = Color.FromArgb(201, 205, 213);
        public static readonly Color CloseHover = Color.FromArgb(232, 106, 96);

        // ---- 字 ----

        public static readonly Color Ink = Color.FromArgb(226, 228, 233);
        public static readonly Color Dim = Color.FromArgb(140, 147, 160);
        public static readonly Color Faint = Color.FromArgb(110, 118, 131);

        // ---- 金属 ----

        public static readonly Color Bevel = Hsl(42, 0.53, 0.54);
        public static readonly Color BevelLit = Hsl(42, 0.72, 0.74);
        public static readonly Color BevelDark = Hsl(42, 0.46, 0.24);
        public static readonly Color BevelDeep = Hsl(42, 0.44, 0.13);

        // ---- 状态 ----

        public static readonly Color Ok = Color.FromArgb(78, 158, 86);
        public static readonly Color Warn = Color.FromArgb(222, 154, 92);
        public static readonly Color Bad = Color.FromArgb(184, 67, 59);

        // ---- 框/面板 ----

        public static readonly Color FieldBack = Color.FromArgb(34, 37, 44);
        public static readonly Color PanelBack = Color.FromArgb(26, 29, 35);
    }
}
